/*
 * Runs a full download sync and pushes queued local changes. ExecuteSynchronization fetches
 * agents, users, pictograms, pictogram folders, templates, projects, addresses, plans and WMTS
 * capabilities in that order, reporting progress from 0 to 100. The static isSyncing flag makes a
 * second call return false while one is running. After the download it counts pending local
 * changes with GetSyncCounts: it reports success only when online with nothing pending, and it
 * stamps and confirms the sync whenever the device is online. If the signed-in user turns out to
 * be deactivated locally, the credentials are cleared and the application shuts down.
 * UploadPendingChanges pushes addresses and then plans.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObriZa.Diagnostics;
using Serilog;

namespace ObriZa.Interface;

public static class SyncManager
{
    /// <summary>
    /// Returns false when a sync is already running, when offline, or when any local change is
    /// still pending after the download.
    /// </summary>
    public static async Task<bool> ExecuteSynchronization(IProgress<int> progress)
    {
        if (isSyncing) {
            // The skipped caller still gets a 100 report so its progress reaches completion
            // without syncing.
            progress.Report(100);
            return false;
        }
        // Only the users step catches its own exception; an exception in any other step goes to
        // the caller, and isSyncing is cleared on the way out.
        isSyncing = true;

        progress.Report(0);
        // This measure covers the whole method, post-sync checks included, and is disposed when
        // the method exits.
        using var _total = PerfMetrics.Measure("syncmgr.exec.total");
        try {

        using (PerfMetrics.Measure("syncmgr.agents")) await AgentProvider.GetAll();
        progress.Report(10);

        // A failed user download is only written to the console, so the 15 report is skipped and
        // the sync continues with pictograms.
        try {
            using (PerfMetrics.Measure("syncmgr.users")) {
                LocalStorage.UserService.SetUsers(await Api.UserProvider.GetAll());
                progress.Report(15);
            }
        }
        catch (Exception ex) { Console.WriteLine("Error syncing users: " + ex.Message); }

        using (PerfMetrics.Measure("syncmgr.pictograms")) await Api.PictogramProvider.GetAll();
        progress.Report(25);
        using (PerfMetrics.Measure("syncmgr.pictogramfolders")) await Api.PictogramFolderProvider.GetAll();
        progress.Report(35);
        using (PerfMetrics.Measure("syncmgr.templates")) await Api.TemplateProvider.GetAll();
        progress.Report(45);
        using (PerfMetrics.Measure("syncmgr.projects")) await ProjectProvider.GetAll();
        progress.Report(55);

        using (PerfMetrics.Measure("syncmgr.addresses")) await AddressProvider.GetAll(null);
        progress.Report(75);
        using (PerfMetrics.Measure("syncmgr.plans")) await PlanProvider.SyncAll();
        progress.Report(90);

        using (PerfMetrics.Measure("syncmgr.wmts.capabilities")) await Global.wmtsService.GetCapabilities();
        progress.Report(100);
        } finally {
            // Clearing the flag in finally keeps a thrown step from blocking later syncs; the
            // exception still propagates, and the post-sync checks below are skipped.
            isSyncing = false;
        }

        var counts = GetSyncCounts();
        Log.Information(
            "[SyncManager] Post-sync counts: plans={Plans}, addresses={Addresses}, projects={Projects}, agents={Agents}, pictograms={Pictograms}, pictogramFolders={PictogramFolders}, templates={Templates}, total={Total}",
            counts["plan"], counts["address"], counts["project"], counts["agent"],
            counts["pictogram"], counts["pictogramFolder"], counts["template"], counts["total"]);

        // Example: online with 0 pending gives true; online with 2 modified plans gives false;
        // offline always gives false.
        bool success = Api.ConnectionManager.Instance.IsOnline && counts["total"] == 0;
        if (Api.ConnectionManager.Instance.IsOnline)
        {
            // lastSync is stamped whenever the device is online, even when pending changes make
            // success false; format "s" gives a sortable local time without an offset.
            LocalStorage.ConfigService.SetByKey("lastSync", "dateTime", DateTime.Now.ToString("s"));
            LocalStorage.UserService.StampOnlineActivity();

            // Report to the server that this device has just completed a
            // successful sync with the current user.
            if (Global.Config.CurrentUser != null)
                await Api.UserProvider.ReportSyncConfirmation(Global.Config.CurrentUser.Id);
        }

        // Re-check deactivation against the freshly-synced state: if the
        // sync just discovered this user has been disabled, block them now
        // instead of waiting for the next login attempt to catch it.
        if (Global.Config.CurrentUser != null
            && LocalStorage.UserService.IsDeactivatedLocally(Global.Config.CurrentUser.Username))
        {
            // These steps match the deactivated branch of AuthInterface.TryLogin: the saved
            // password, session credentials, user and token are all cleared.
            Log.Warning("[SyncManager] Current user {Username} has been deactivated. Clearing credentials.", Global.Config.CurrentUser.Username);
            LocalStorage.ConfigService.SetByKey("lastPassword", "string", "");
            Api.TokenRefresher.ForgetSessionCredentials();
            Global.Config.CurrentUser = null;
            Global.Config.BearerToken = null;
            // Dispatch UI-bound work back to the UI thread — we may be on a worker thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                System.Windows.MessageBox.Show(
                    "Je account is gedeactiveerd. Neem contact op met de beheerder.",
                    Global.Config.CompanyName,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                // MessageBox.Show blocks until it is dismissed, so shutdown follows the user's
                // acknowledgement; Invoke also blocks the calling thread until then.
                System.Windows.Application.Current.Shutdown();
            });
        }
        // success was computed before the deactivation check, so it can be true even when the
        // application is shutting down.
        return success;
    }

    /// <summary>
    /// Each upload has its own try, so plans are still pushed when the address upload throws; both
    /// failures are only logged.
    /// </summary>
    public static async Task UploadPendingChanges()
    {
        using var _total = PerfMetrics.Measure("syncmgr.uploadpending");
        try { await AddressProvider.UploadPendingAsync(); }
        catch (Exception ex) { Log.Warning(ex, "[SyncManager] Address upload failed during background flush"); }
        try { await PlanProvider.UploadPendingAsync(); }
        catch (Exception ex) { Log.Warning(ex, "[SyncManager] Plan upload failed during background flush"); }
    }

    /// <summary>
    /// Each type counts deleted ids plus modified items; for example, 2 deleted addresses and 1
    /// modified plan give address 2, plan 1 and total 3.
    /// </summary>
    public static Dictionary<string, int> GetSyncCounts()
    {
        var aAddress = LocalStorage.AddressService.GetAllDeletedAddressIds().Count + LocalStorage.AddressService.GetAllModifiedAddress().Count;
        var aPlan = LocalStorage.PlanService.GetAllDeletedPlanIds().Count + LocalStorage.PlanService.GetAllModifiedPlans().Count;
        var aPictogram = LocalStorage.PictogramService.GetAllDeletedPictogramIds().Count + LocalStorage.PictogramService.GetAllModifiedPictograms().Count;
        var aPictogramFolder = LocalStorage.PictogramFolderService.GetAllDeletedPictogramFolderIds().Count + LocalStorage.PictogramFolderService.GetAllModifiedPictogramFolders().Count;
        var aAgent = LocalStorage.AgentService.GetAllDeletedAgentIds().Count + LocalStorage.AgentService.GetAllModifiedAgents().Count;
        var aProject = LocalStorage.ProjectService.GetAllDeletedProjectIds().Count + LocalStorage.ProjectService.GetAllModifiedProjects().Count;
        var aTemplate = LocalStorage.TemplateService.GetAllDeletedTemplateIds().Count + LocalStorage.TemplateService.GetAllModifiedTemplates().Count;
        var total = aAddress + aPlan + aPictogram + aPictogramFolder + aAgent + aProject + aTemplate;

        return new Dictionary<string, int>
        {
            { "address", aAddress },
            { "plan", aPlan },
            { "pictogram", aPictogram },
            { "pictogramFolder", aPictogramFolder },
            { "agent", aAgent },
            { "project", aProject },
            { "template", aTemplate },
            { "total", total }
        };
    }

    /// <summary>
    /// Set only while the download steps run; UploadQueue.TriggerAsync returns early while it is
    /// true.
    /// </summary>
    public static bool isSyncing;
}
