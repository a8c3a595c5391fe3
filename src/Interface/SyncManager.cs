using ObriZa.Api;
using ObriZa.DB;
using ObriZa.Diagnostics;
using ObriZa.LocalStorage;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ObriZa.Interface
{
    /// <summary>
    /// Entry point for a sync run. Only one run is active at a time, through the isSyncing flag,
    /// which the background uploader also reads so that it stays idle while a sync runs.
    /// </summary>
    public static class SyncManager
    {
        public static bool isSyncing = false;

        public static async Task<bool> ExecuteSynchronization(IProgress<int> progress, bool forceFull = false)
        {
            // A second caller returns false at once. It still reports 100 so that its progress
            // display closes instead of hanging.
            if (isSyncing)
            {
                progress.Report(100);
                return false;
            }
            isSyncing = true;
            try
            {
                return await ExecuteSynchronizationCore(progress, forceFull);
            }
            finally
            {
                // The flag is cleared in finally, so an exception thrown anywhere in the core
                // cannot leave every later sync and upload blocked.
                isSyncing = false;
            }
        }

        private static async Task<bool> ExecuteSynchronizationCore(IProgress<int> progress, bool forceFull)
        {
            progress.Report(0);

            using var _total = PerfMetrics.Measure("syncmgr.exec.total");

            // Incremental sync when possible: pull only what changed since the last cursor. A forced run,
            // a missing cursor, a due full sync or unsent local changes fall back to the full refresh.
            DateTimeOffset cursor = default;
            long deletedSince = 0;
            bool incremental;
            using (var _pre = PerfMetrics.Measure("syncmgr.precheck"))
                incremental = !forceFull
                    && ConnectionManager.Instance.IsOnline
                    && SyncCursors.TryLoad(out cursor, out deletedSince)
                    && !SyncCursors.FullSyncDue()
                    && !HasUnsentCentralChanges();

            // The header capture begins before the first request; the cursor advances only when the run
            // did not fail.
            SyncCursorRun run;

            if (incremental)
            {
                // Header capture has to start before IncrementalSync sends its first request.
                // Otherwise run.Failed would not cover that request.
                run = SyncCursorHeaders.BeginRun();
                var (result, liveSeqS) = await IncrementalSync.RunAsync(cursor, deletedSince, progress);

                // The cursor is saved only when the changes were applied and no request in the run
                // failed. The Failed result and a failed run both keep the old cursor.
                if (result == IncrementalSyncResult.Applied && !run.Failed)
                {
                    using (PerfMetrics.Measure("syncmgr.cursors.save"))
                    {
                        SyncCursors.SaveAfterIncremental(run, deletedSince, liveSeqS);
                        PerfMetrics.Count("syncmgr.mode.incremental");
                    }
                }
                else if (result == IncrementalSyncResult.CursorRejected)
                {
                    // The server no longer knows this cursor: drop it and take the full refresh below.
                    SyncCursors.Clear();
                    // Setting this to false sends the same call into the full refresh below, which
                    // starts its own header capture.
                    incremental = false;
                }
            }

            if (!incremental)
            {
                // A fresh run is started here, so failures from an incremental attempt that was
                // rejected do not block saving the cursor after the full refresh.
                run = SyncCursorHeaders.BeginRun();
                await RunFullSync(progress);
                PerfMetrics.Count("syncmgr.mode.full");

                // Only save a cursor if the full sync really went through: without one incremental sync
                // stays off until the next successful full sync.
                if (!run.Failed && ConnectionManager.Instance.IsOnline)
                    SyncCursors.SaveAfterFull(run);
                else
                    Log.Warning("[SyncManager] Full sync incomplete; incremental sync stays off until one succeeds");
            }

            // The progress values 0, 55, 75, 90 and 100 are fixed milestones. On the incremental
            // path, progress between 0 and 100 is reported by IncrementalSync.
            progress.Report(100);

            using (PerfMetrics.Measure("syncmgr.finish"))
                return FinishSync();
        }

        /// <summary>
        /// True when the local store holds shared rows the server has not received yet (soft-deleted or modified).
        /// </summary>
        private static bool HasUnsentCentralChanges()
        {
            // This opens a local database query on every sync precheck. Any count above zero in
            // the shared lists forces the full refresh.
            var counts = GetSyncCounts();
            // Addresses and plans are left out of this sum, so pending rows of those types do not
            // block an incremental run.
            return counts["agent"] + counts["project"] + counts["template"]
                + counts["pictogram"] + counts["pictogramFolder"] > 0;
        }

        /// <summary>
        /// Full refresh: load every list completely and replace the local data. Used when no cursor is available,
        /// when a full sync is due, when the cursor is rejected, or whenever a local change forbids an incremental run.
        /// </summary>
        private static async Task RunFullSync(IProgress<int> progress)
        {
            // The six lists load in parallel. Addresses load only after all of them finish, and
            // plans only after addresses, so this order must be kept.
            using (PerfMetrics.Measure("syncmgr.lists"))
                await Task.WhenAll(
                    Timed("syncmgr.agents", AgentProvider.GetAll),
                    Timed("syncmgr.users", SyncUsers),
                    Timed("syncmgr.pictograms", PictogramProvider.GetAll),
                    Timed("syncmgr.pictogramfolders", PictogramFolderProvider.GetAll),
                    Timed("syncmgr.templates", TemplateProvider.GetAll),
                    Timed("syncmgr.projects", ProjectProvider.GetAll)
                );
            progress.Report(55);

            using (PerfMetrics.Measure("syncmgr.addresses"))
                await AddressProvider.GetAll(null);
            progress.Report(75);

            using (PerfMetrics.Measure("syncmgr.plans"))
                await PlanProvider.SyncAll();
            progress.Report(90);
        }

        /// <summary>
        /// Wraps one step in its own timing metric so that the parallel steps are measured
        /// separately.
        /// </summary>
        private static async Task Timed(string metric, Func<Task> step)
        {
            using var _ = PerfMetrics.Measure(metric);
            await step();
        }

        /// <summary>
        /// Users are synced too; a failure must not abort the rest of the sync.
        /// </summary>
        private static async Task SyncUsers()
        {
            try
            {
                // Only exceptions from fetching or storing users are caught here. Failures in the
                // other parallel lists still propagate through Task.WhenAll.
                UserService.SetUsers(await UserProvider.GetAll());
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SyncManager] Users sync failed");
            }
        }

        /// <summary>
        /// Common tail of a sync run: WMTS capabilities, bookkeeping counts and last-sync markers. Returns
        /// whether the sync is considered complete.
        /// </summary>
        private static bool FinishSync()
        {
            // Capabilities are fetched only once per process while they are still null. The fetch
            // is fire-and-forget and does not delay the result, and its errors are only logged.
            if (Global.wmtsService.capabilities == null && ConnectionManager.Instance.IsOnline)
            {
                _ = Task.Run(async () =>
                {
                    try { using var _ = PerfMetrics.Measure("syncmgr.wmts.capabilities"); await Global.wmtsService.GetCapabilities(); }
                    catch (Exception ex) { Log.Warning(ex, "[SyncManager] Could not load the WMTS capabilities"); }
                });
            }

            // Counts are taken after the sync, so rows that are still pending count against
            // completeness.
            var dictCount = GetSyncCounts();

            Log.Information("[SyncManager] Post-sync counts: plans={Plans}, addresses={Addresses}, projects={Projects}, agents={Agents}, pictograms={Pictograms}, pictogramFolders={PictogramFolders}, templates={Templates}, total={Total}",
                dictCount["plan"],
                dictCount["address"],
                dictCount["project"],
                dictCount["agent"],
                dictCount["pictogram"],
                dictCount["pictogramFolder"],
                dictCount["template"],
                dictCount["total"]);

            // Complete = online AND nothing left to upload.
            bool complete = ConnectionManager.Instance.IsOnline && dictCount["total"] == 0;

            if (ConnectionManager.Instance.IsOnline)
            {
                // The last-sync time is saved as local time in the sortable "s" format, for
                // example 2024-03-05T14:07:09. It is written even when the run is incomplete, as
                // long as the app is online.
                ConfigService.SetByKey("lastSync", "dateTime", DateTime.Now.ToString("s"));
                UserService.StampOnlineActivity();

                if (Global.Config.CurrentUser != null)
                {
                    // The id is copied before the task starts, because CurrentUser may be set to
                    // null further down in this method.
                    string userId = Global.Config.CurrentUser.Id;
                    _ = Task.Run(() => UserProvider.ReportSyncConfirmation(userId));
                }

                // Config kan van de backoffice wijzigen; haal ze hier op.
                _ = Task.Run(SettingsProvider.RefreshAsync);
            }

            // If the backoffice has deactivated the current user, drop the stored credentials, log out and shut down.
            if (Global.Config.CurrentUser != null &&
                UserService.IsDeactivatedLocally(Global.Config.CurrentUser.Username))
            {
                // Deactivation is checked even when offline, using the locally stored user state.
                Log.Warning("[SyncManager] Current user {Username} has been deactivated. Clearing credentials.", Global.Config.CurrentUser.Username);

                // The stored password and the session credentials are cleared before shutdown, so
                // a restart cannot log in again silently.
                ConfigService.SetByKey("lastPassword", "string", "");
                TokenRefresher.ForgetSessionCredentials();
                Global.Config.CurrentUser = null;
                Global.Config.BearerToken = null;

                // MessageBox and Shutdown need the UI thread, and this method may run on a
                // background thread. Invoke blocks until the user closes the dialog.
                if (OperatingSystem.IsWindows() && Application.Current is { } app)
                    app.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("Je account is gedeactiveerd. Neem contact op met de beheerder.",
                            Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Warning);
                        app.Shutdown();
                    });
            }

            // When the user was deactivated, the return value is still produced, but the app is
            // already shutting down.
            return complete;
        }

        /// <summary>
        /// Push all locally modified/deleted items to the server (each provider uploads its own pending rows).
        /// Used by the background flush.
        /// </summary>
        public static async Task UploadPendingChanges()
        {
            using var _total = PerfMetrics.Measure("syncmgr.uploadpending");

            // A failing provider must not keep the others from uploading their pending rows.
            try { await AddressProvider.UploadPendingAsync(); }
            catch (Exception ex) { Log.Warning(ex, "[SyncManager] Address upload failed during background flush"); }

            // Only addresses and plans are uploaded here. Other pending types still count in
            // GetSyncCounts, so the flush trigger can keep firing for them.
            try { await PlanProvider.UploadPendingAsync(); }
            catch (Exception ex) { Log.Warning(ex, "[SyncManager] Plan upload failed during background flush"); }
        }

        /// <summary>row shape of the pending-item counts query</summary>
        private sealed class PendingCountsRow
        {
            public long Address { get; set; }
            public long Plan { get; set; }
            public long Pictogram { get; set; }
            public long PictogramFolder { get; set; }
            public long Agent { get; set; }
            public long Project { get; set; }
            public long Template { get; set; }
        }

        /// <summary>
        /// Each table adds its deleted rows and its modified rows separately. A row that is both
        /// deleted and modified is counted twice, for example one such row gives 2.
        /// </summary>
        private const string PendingCountsSql = @"
            SELECT
              (SELECT COUNT(*) FROM Addresses WHERE DeletedAt IS NOT NULL) + (SELECT COUNT(*) FROM Addresses WHERE ModifiedAt IS NOT NULL) AS Address,
              (SELECT COUNT(*) FROM Plans WHERE DeletedAt IS NOT NULL) + (SELECT COUNT(*) FROM Plans WHERE ModifiedAt IS NOT NULL) AS Plan,
              (SELECT COUNT(*) FROM Pictograms WHERE DeletedAt IS NOT NULL) + (SELECT COUNT(*) FROM Pictograms WHERE ModifiedAt IS NOT NULL) AS Pictogram,
              (SELECT COUNT(*) FROM PictogramFolders WHERE DeletedAt IS NOT NULL) + (SELECT COUNT(*) FROM PictogramFolders WHERE ModifiedAt IS NOT NULL) AS PictogramFolder,
              (SELECT COUNT(*) FROM Agents WHERE DeletedAt IS NOT NULL) + (SELECT COUNT(*) FROM Agents WHERE ModifiedAt IS NOT NULL) AS Agent,
              (SELECT COUNT(*) FROM Projects WHERE DeletedAt IS NOT NULL) + (SELECT COUNT(*) FROM Projects WHERE ModifiedAt IS NOT NULL) AS Project,
              (SELECT COUNT(*) FROM Templates WHERE DeletedAt IS NOT NULL) + (SELECT COUNT(*) FROM Templates WHERE ModifiedAt IS NOT NULL) AS Template;";

        /// <summary>
        /// Keys are address, plan, pictogram, pictogramFolder, agent, project, template and total.
        /// Callers index these keys directly.
        /// </summary>
        public static Dictionary<string, int> GetSyncCounts()
        {
            // Count all items that still need syncing (soft-deleted OR locally modified).
            using (PerfMetrics.Measure("syncmgr.pendingcounts"))
            {
                PendingCountsRow counts;
                using (LocalDbContext db = LocalDb.Lease())
                {
                    counts = db
                        .ExecuteRawSql<PendingCountsRow>(PendingCountsSql, null)
                        .Single();
                }

                // The narrowing casts from long to int are unchecked by default, so counts larger
                // than int.MaxValue would wrap.
                int address = (int)counts.Address;
                int plan = (int)counts.Plan;
                int pictogram = (int)counts.Pictogram;
                int pictogramFolder = (int)counts.PictogramFolder;
                int agent = (int)counts.Agent;
                int project = (int)counts.Project;
                int template = (int)counts.Template;
                int total = address + plan + pictogram + pictogramFolder + agent + project + template;

                return new Dictionary<string, int>
                {
                    ["address"] = address,
                    ["plan"] = plan,
                    ["pictogram"] = pictogram,
                    ["pictogramFolder"] = pictogramFolder,
                    ["agent"] = agent,
                    ["project"] = project,
                    ["template"] = template,
                    ["total"] = total
                };
            }
        }
    }
}
