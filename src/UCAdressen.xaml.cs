/*
 * Shows the addresses of one project as rows in the ListView IR and runs the actions on them: add,
 * edit, delete, import, open or print the latest plan, export it to DXF or DWG, show revisions and
 * history, and change the plan's deskundige. Setup stores the project and calls Reload. Reload can
 * first bind the locally stored addresses and fill their plans in the background, then fetches the
 * addresses through AddressProvider and binds again. BindAddresses wraps each Address in an
 * AddressExtended row, attaches its plans newest first, sets the author, applies the chosen column
 * sort and hands the list to IR. Many actions find their target row through TryGetLastSelected.
 * Opening a plan goes through the PlanLoadingManager lock, which the caller takes and OpenPlan
 * releases.
 */
using ObriZa.Entities;
using ObriZa.LocalStorage;
using ObriZa.Diagnostics;
using ObriZa.Exports;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Serilog;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCAdressen.xaml
    /// </summary>
    public partial class UCAdressen : UserControl
    {
        /// <summary>
        /// Set by Setup; Reload and the dialogs read project.Id, so Setup has to run before any of
        /// them.
        /// </summary>
        public Project project;


        /// <summary>
        /// The plain addresses of the last bind; TryOpenPlanAdres(Plan) looks up the plan's address
        /// here.
        /// </summary>
        List<Address> addresses = new List<Address>();
        /// <summary>
        /// The row objects bound to IR. They are rebuilt as new instances on every bind, so a
        /// reference kept across a reload points at a row that is no longer shown.
        /// </summary>
        List<ObriZa.Entities.AddressExtended> addressesExt = new List<ObriZa.Entities.AddressExtended>();


        public double _LoadingBarHeight = 25;
        /// <summary>
        /// The row last picked in the ListView or last checked; TryGetLastSelected looks it up
        /// again by Id after a reload.
        /// </summary>
        private AddressExtended LastSelected;

        public UCAdressen()
        {
            using (PerfMetrics.Measure("ui.adressen.initcomponent"))
                InitializeComponent();
        }

        public async Task Setup(Project prjct)
        {
            using var _ = PerfMetrics.Measure("ui.adressen.setup");
            project = prjct;

            // Passing true binds the locally stored addresses before the fetch, so the list is not
            // empty while AddressProvider.GetAll runs.
            await Reload(true);
        }

        public double LoadingBarHeight
        {
            set { _LoadingBarHeight = value; }
            get { return _LoadingBarHeight; }
        }

        /// <param name="localFirst">Display the local data right away before the addresses are fetched again.</param>
        public async Task Reload(bool localFirst = false)
        {
            using var _total = PerfMetrics.Measure("ui.adressen.reload.total");
            // With localFirst the list is bound twice: once here from local storage without plans
            // or authors, and again below from the fetched addresses with plans and authors.
            if (localFirst)
            {
                using (PerfMetrics.Measure("ui.adressen.reload.local.bind"))
                {
                    var local = AddressService.GetProjectAddresses(project.Id);
                    // With fetchPlansAndUsers false, plansByAddress stays null in BindAddresses,
                    // so these rows get no plans, no author and no drawn-content check until the
                    // background fill runs.
                    BindAddresses(local, fetchPlansAndUsers: false);
                }

                // Fill in the plan columns in the background, so the list shows right away.
                Task.Run(() =>
                {
                    try
                    {
                        List<PlanListItem> plans;
                        List<User> users;
                        using (PerfMetrics.Measure("ui.adressen.reload.plans.bg"))
                        {
                            // Bulk query: one pass over the local database for all addresses of
                            // the project instead of one query per address.
                            var addressIds = addresses.Select(a => a.Id).ToList();
                            // Addresses that have no plans are simply absent from the returned
                            // lookup.
                            var plansByAddress = PlanService.GetAllPlansForAddressesNonDeletedLocalBulk(addressIds);
                            users = UserService.GetAllUsers();

                            // The rows are bound to IR, so they are changed on the UI thread; the
                            // background task does not wait for this action to finish.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Put the latest plans on the addresses first.
                                using (PerfMetrics.Measure("ui.adressen.reload.plans.bg.apply"))
                                {
                                    foreach (var ae in addressesExt)
                                    {
                                        // Example: an address with plans updated at times 10 and
                                        // 12 gets them in the order 12, 10; an address missing
                                        // from the lookup gets an empty list.
                                        plans = plansByAddress.Contains(ae.Id)
                                            ? plansByAddress[ae.Id]
                                                .OrderByDescending(p => p.UpdatedAt)
                                                .ToList()
                                            : new List<PlanListItem>();
                                        ae.SetPlans(plans);
                                        // Author only changes for rows that have a plan, so a row
                                        // without plans keeps its current author; AuthorFor
                                        // returns an empty name when the active plan's version is
                                        // known to have no drawings.
                                        if (plans.Count > 0)
                                            ae.Author = AuthorFor(ae.ActivePlan, users);
                                    }

                                    // Blank the deskundige of plans without drawings.
                                    BlankAuthorsOfEmptyPlans();
                                }
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in the bulk plan query or the user fetch is only logged, and
                        // the rows keep what the local bind gave them.
                        Log.Warning(ex, "Background plan-fill for address list failed.");
                    }
                });
            }
            List<Address> fetched;
            using (PerfMetrics.Measure("ui.adressen.reload.fetch.addresses"))
                fetched = await AddressProvider.GetAll(project.Id);
            // This second bind loads plans and users and starts the drawn-content check, replacing
            // every row built from the local list.
            BindAddresses(fetched);
        }

        /// <summary>
        /// The parameter replaces the addresses field, and a new row list is built each time, so
        /// the previous row objects are dropped.
        /// </summary>
        private void BindAddresses(List<Address> addresses, bool fetchPlansAndUsers = true)
        {
            this.addresses = addresses;

            addressesExt = new List<AddressExtended>();

            // Plans per address in one bulk query instead of one query per address.
            var addressIds = addresses.Select(a => a.Id).ToList();
            // Stays null when fetchPlansAndUsers is false, which skips plan sorting, author
            // setting and the drawn-content check below.
            ILookup<string, PlanListItem> plansByAddress = null;
            if (fetchPlansAndUsers)
            {
                using var fetchPlans = PerfMetrics.Measure("ui.adressen.reload.fetch.plans");
                plansByAddress = PlanService.GetAllPlansForAddressesNonDeletedLocalBulk(addressIds);
            }

            // Stays null in the same case; AuthorFor returns an empty name when users is null.
            List<User> users = null;
            if (fetchPlansAndUsers)
            {
                using var fetchUsers = PerfMetrics.Measure("ui.adressen.reload.fetch.users");
                users = UserService.GetAllUsers();
            }

            using (PerfMetrics.Measure("ui.adressen.reload.build.extended"))
            {
                foreach (var a in addresses)
                {
                    var ae = new AddressExtended();
                    ae.InitFrom(a);

                    if (plansByAddress != null)
                    {
                        ae.plans = plansByAddress.Contains(a.Id)
                            ? plansByAddress[a.Id].ToList()
                            : new List<PlanListItem>();
                        // Comparing y with x sorts newest first: plans updated at times 3 and 5
                        // end up ordered 5, 3.
                        ae.plans.Sort((x, y) => DateTime.Compare(y.UpdatedAt, x.UpdatedAt));

                        // AuthorFor reads ActivePlan.VersionKey, so it is only called when the row
                        // has at least one plan.
                        if (ae.plans.Count > 0)
                            ae.Author = AuthorFor(ae.ActivePlan, users);
                    }

                    addressesExt.Add(ae);
                }
            }
            PerfMetrics.Observe("ui.adressen.reload.row.count", addressesExt.Count);

            // The chosen sort is applied on every bind, so it survives reloads; with sortDirection
            // 0 the rows keep the order the source returned.
            if (sortColumn != "" && sortDirection != 0)
            {
                if (sortColumn == "nummer") addressesExt = addressesExt.OrderBy(x => x.Number).ToList();
                if (sortColumn == "straat") addressesExt = addressesExt.OrderBy(x => x.Street).ToList();
                if (sortColumn == "postcode") addressesExt = addressesExt.OrderBy(x => x.PostCode).ToList();
                if (sortColumn == "gemeente") addressesExt = addressesExt.OrderBy(x => x.Municipality).ToList();
                if (sortColumn == "status") addressesExt = addressesExt.OrderBy(x => x.StatusDescr).ToList();
                if (sortColumn == "synchronisatie") addressesExt = addressesExt.OrderBy(x => x.SyncStatusDescr).ToList();
                // Rows without an active revision count as -1, so in ascending order they come
                // before revision 0.
                if (sortColumn == "rev") addressesExt = addressesExt.OrderBy(x => x.ActiveRevision ?? -1).ToList();
                if (sortColumn == "deskundige") addressesExt = addressesExt.OrderBy(x => x.Author).ToList();


                // Descending is the ascending order reversed. OrderBy is stable, so rows with
                // equal keys also come out in reverse of their input order.
                if (sortDirection == -1) addressesExt.Reverse();
            }

            using (PerfMetrics.Measure("ui.adressen.reload.bind"))
            {
                IR.ItemsSource = null;
                IR.ItemsSource = addressesExt;
                UiRefresh.Refresh(IR);
            }

            // Check in the background which active plans have no drawings.
            if (plansByAddress != null)
                BlankAuthorsOfEmptyPlans();
        }

        // Remembers per plan version whether it has any drawn content, so the plans aren't
        // checked again on every reload.
        private static readonly ConcurrentDictionary<string, bool> drawnByVersion = new();

        // A plan that is known to have no drawings shows no deskundige; otherwise the plan's
        // user is shown.
        private static string AuthorFor(PlanListItem latest, List<User> users)
        {
            // A version missing from the cache counts as drawn, so the user's name is shown until
            // BlankAuthorsOfEmptyPlans has checked that version.
            if (drawnByVersion.TryGetValue(latest.VersionKey, out var drawn) && !drawn)
                return "";
            // Returns the username of the user whose Id equals the plan's UserId, or an empty
            // string when users is null or no user matches.
            return users?.Find(delegate (User x) { return x.Id == latest.UserId; })?.Username ?? "";
        }

        /// <summary>Blanks the deskundige of every address whose active plan has no
        /// drawn content; plans already checked aren't checked again.</summary>
        private void BlankAuthorsOfEmptyPlans()
        {
            // Only rows that show an author and whose active plan version is not yet cached are
            // checked, since an empty author has nothing to blank. Several rows can share one
            // active plan Id; GroupBy keeps one plan per Id so ToDictionary gets no duplicate key.
            var unknown = addressesExt
                .Where(ae => ae.plans?.Count > 0 && !string.IsNullOrEmpty(ae.Author))
                .Select(ae => ae.ActivePlan)
                .Where(p => !drawnByVersion.ContainsKey(p.VersionKey))
                .GroupBy(p => p.Id)
                .Select(g => g.First())
                .ToDictionary(p => p.Id);
            // Returns early when every candidate version is already cached, so repeated reloads
            // don't read plan data again.
            if (unknown.Count == 0)
                return;

            // Plan data is read off the UI thread. The cache is a ConcurrentDictionary because it
            // is written here and read on the UI thread.
            Task.Run(() =>
            {
                try
                {
                    using (PerfMetrics.Measure("ui.adressen.drawncheck"))
                    {
                        // Each callback gets a plan Id and its data; the Id maps back through
                        // unknown to the version key, so the result is stored per version, not per
                        // plan.
                        PlanService.ForEachPlanData(unknown.Keys.ToList(), (id, data) =>
                            drawnByVersion[unknown[id].VersionKey] = PlanContent.HasDrawnContent(data));
                    }
                    PerfMetrics.Observe("ui.adressen.drawncheck.count", unknown.Count);

                    // Back on the UI thread, every row in the current list whose active plan
                    // version is known to have no drawings gets its author blanked. This includes
                    // rows bound after the check started.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        foreach (var ae in addressesExt)
                        {
                            var active = ae.ActivePlan;
                            if (active != null && drawnByVersion.TryGetValue(active.VersionKey, out var drawn) && !drawn)
                                ae.Author = "";
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // On failure the cache keeps whatever was stored before the exception, and no
                    // author is changed, because the dispatched action is never queued.
                    Log.Warning(ex, "Checking which plans have drawings failed; deskundige column left as is.");
                }
            });
        }


        private void BNieuwAdres_Click(object sender, RoutedEventArgs e)
        {
            ShowWAdresDetail();
        }

        private void BExportAdres_Click(object sender, RoutedEventArgs e)
        {

        }
        private async void BDeleteAdres_Click(object sender, RoutedEventArgs e)
        {
            // Checked rows take precedence; only when none are checked does the ListView selection
            // or the remembered row decide.
            List<AddressExtended> selectedList = (from x in addressesExt where x.IsSelected select x).ToList();
            if (selectedList.Count == 0)
            {
                var ae = TryGetLastSelected();
                if (ae != null)
                    selectedList = new List<AddressExtended>() { ae };
            }

            if (selectedList.Count == 0)
            {
                MessageBox.Show("Selecteer een adres om te verwijderen.", Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }


            // The deletes run one at a time, each awaited, and the list is reloaded once at the
            // end. If one delete throws, the remaining deletes and the reload don't run.
            if (MessageBox.Show("Adres, INCLUSIEF alle ontwerpen van dit adres verwijderen?", Global.Config.CompanyName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                foreach (var ae in selectedList)
                    await AddressProvider.DeleteAddress(ae.Id);

                await Reload();
            }
        }


        /// <summary>
        /// Shows the detail window modally for the given address, or with null when called without
        /// one. Reload starts after the window closes but is not awaited, so this method returns
        /// before the list is refreshed.
        /// </summary>
        public void ShowWAdresDetail(Address a = null)
        {
            WAdresDetail w = new WAdresDetail();
            w.Setup(project, a);
            w.ShowDialog();

            Reload();
        }

        /// <summary>
        /// Returns, in order, the ListView selection (remembering it), the remembered row, then the
        /// first checked row. The remembered row is looked up again by Id in the current list, and
        /// is forgotten when it is no longer there.
        /// </summary>
        public AddressExtended TryGetLastSelected()
        {
            // BindAddresses creates new row objects on every reload, so the remembered row is
            // swapped for the current row with the same Id, or for null when that address is gone.
            if (LastSelected != null)
                LastSelected = addressesExt.Find(x => x.Id == LastSelected.Id);

            // A ListView selection wins and also replaces the remembered row.
            if (IR.SelectedItem != null)
            {
                LastSelected = IR.SelectedItem as AddressExtended;
                return LastSelected;
            }
            else if (LastSelected != null)
            {
                return LastSelected;
            }
            else
            {
                List<AddressExtended> selectedList = (from x in addressesExt where x.IsSelected select x).ToList();

                if (selectedList.Count > 0)
                    return selectedList[0];
            }

            return null;
        }


        public void TryOpenAdres()
        {
            AddressExtended ae = TryGetLastSelected();
            if (ae != null)
            {
                Address a = ae as Address;
                ShowWAdresDetail(a);
            }
        }


        /// <summary>
        /// Does nothing without an address. The loading lock is taken here. When the plan fetch
        /// fails it is released here; otherwise OpenPlan releases it.
        /// </summary>
        public async void TryOpenPlanAdres(Address _address = null)
        {
            Address address = _address;
            if (_address == null)
                return;

            // TryLockLoading returns false while another plan is loading, so a second plan window
            // is not started.
            if (!PlanLoadingManager.Instance.TryLockLoading())
            {
                MessageBox.Show("Already loading.");
                return;
            }

            Plan plan;
            try
            {
                plan = await PlanProvider.GetLatestPlanForAddress(address);
            }
            catch (Exception ex)
            {
                PlanLoadingManager.Instance.UnlockLoading();
                Log.Error(ex, "[UCAdressen] Could not load plan for address {AddressId}", address.Id);
                MessageBox.Show("Het plan kon niet geladen worden: " + ex.Message);
                return;
            }

            // From here the lock belongs to OpenPlan, which releases it in its finally block.
            OpenPlan(plan, address);
        }

        /// <summary>
        /// Finds the plan's Address among the plain addresses of the last bind by plan.AddressId;
        /// if it is not there, the lock is released here and nothing opens.
        /// </summary>
        public async void TryOpenPlanAdres(Plan plan)
        {
            if (!PlanLoadingManager.Instance.TryLockLoading())
            {
                MessageBox.Show("Already loading.");
                return;
            }

            Address address = addresses.Find(x => x.Id == plan.AddressId);
            if (address == null)
            {
                PlanLoadingManager.Instance.UnlockLoading();
                MessageBox.Show("Adres niet gevonden.");
                return;
            }
            OpenPlan(plan, address);
        }

        /// <summary>
        /// Expects the caller to hold the loading lock. The lock is released in the finally block
        /// once the window is built or building failed, and that happens before the window is
        /// shown.
        /// </summary>
        public void OpenPlan(Plan plan, Address address, bool notActive = false)
        {
            // The work is queued at Background priority, so this method returns at once and the
            // plan is built after the dispatcher finishes higher-priority work.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)
            async delegate
                    {
                        WPlan w;
                        try
                        {
                            w = new WPlan(plan);
                            await w.ucPlan.initFromPlanAsync(plan, address, project);
                            var revisionSuffix = Revisions.Suffix(plan);
                            // Example: with revision suffix S and notActive true, the title is the
                            // address line followed by " - S (niet actief)"; an empty suffix adds
                            // nothing.
                            w.Title = address.GetOneLineDescription() + (revisionSuffix == "" ? "" : " - " + revisionSuffix) + (notActive ? " (niet actief)" : "");

                            // BRevisies_Click sets notActive when the chosen plan is not the
                            // active one; the banner then shows the revision name with the same
                            // marker.
                            if (notActive)
                                w.ucPlan.ShowRevisionBanner(ObriZa.Entities.Revisions.Name(plan.Revision) + " (niet actief)");
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "[UCAdressen] Could not open plan {PlanId}", plan?.Id);
                            MessageBox.Show("Het plan kon niet geopend worden: " + ex.Message);
                            // This return still runs the finally block, so the lock is released,
                            // and no window is shown or reload started.
                            return;
                        }
                        finally
                        {
                            PlanLoadingManager.Instance.UnlockLoading();
                        }

                        w.ShowDialog();

                        // After the modal plan window closes, the address list is reloaded from
                        // the provider.
                        await Reload();
                    });
        }




        #region Events Select Row

        private void BWijzigAdres_Click(object sender, RoutedEventArgs e)
        {
            TryOpenAdres();
        }

        private void BAdresOpen_Click(object sender, RoutedEventArgs e)
        {
            // The button sits in a row template, so its DataContext is that row's AddressExtended.
            AddressExtended ae = ((FrameworkElement)sender).DataContext as AddressExtended;
            if (ae != null)
            {
                TryOpenPlanAdres(ae as Address);
            }
        }

        private void BPlanAdres_Click(object sender, RoutedEventArgs e)
        {
            AddressExtended ae = TryGetLastSelected();
            if (ae == null)
            {
                MessageBox.Show("Selecteer een adres");
                return;
            }
            TryOpenPlanAdres(ae as Address);
        }

        private void BNewPlan_Click(object sender, RoutedEventArgs e)
        {

        }

        void OpenUrl(string url)
        {
            try
            {
                // Starts the URL directly first. If that throws, Windows retries with shell
                // execute after turning every & into ^&, and other platforms rethrow the original
                // exception.
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    url = url.Replace("&", "^&");
                    System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                else
                {
                    throw;
                }
            }
        }

        public void TryOpenGoogleMapsForAdres()
        {
            AddressExtended ae = TryGetLastSelected();
            if (ae != null)
            {
                string url = "https://www.google.com/maps/place/";
                var address = $"{ae.Street} {ae.Number} {ae.PostCode} {ae.Municipality}";
                // Only spaces become plus signs; for example street "S T", number "1", postcode
                // "P" and municipality "M" give place/S+T+1+P+M.
                OpenUrl(url + address.Replace(" ", "+"));
            }
        }

        private void BPlanGoogleAdres_Click(object sender, RoutedEventArgs e)
        {
            TryOpenGoogleMapsForAdres();
        }

        #endregion Events Select Row

        private void BImportAdressen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Excel Files|*.xls;*.xlsx;*.xlsm";
            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            if (ofd.ShowDialog() == true)
            {
                // The import window gets the file path and the project Id; after it closes, the
                // list is reloaded without awaiting.
                WImportAdressen wia = new WImportAdressen(ofd.FileName, project.Id);
                wia.ShowDialog();

                Reload();
            }
        }

        private void BOverzichtsplan_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the import, neither this window nor the copy-plan window below is followed by
            // a reload.
            WOverzichtsplanOptions wOP = new WOverzichtsplanOptions(project.Id, "", true, true);
            wOP.ShowDialog();
        }

        private void BCopyPlanToAdres_Click(object sender, RoutedEventArgs e)
        {
            WCopyPlan wc = new WCopyPlan(project.Id);

            wc.ShowDialog();
        }
        /// <summary>
        /// success is false when no row is selected, with no message, or when the address has no
        /// plans, with a message. On success PlanProvider.PickActivePlan chooses the plan from all
        /// plans of the address.
        /// </summary>
        private async Task<(Plan latest, Address address, bool success)> GetLatestPlan()
        {
            AddressExtended ae = TryGetLastSelected();

            if (ae != null)
            {
                Address a = ae;
                var latestPlan = await PlanProvider.GetAllPlansForAddress(a.Id.ToString());
                if (latestPlan == null || latestPlan.Count == 0)
                {
                    MessageBox.Show("Geen plannen voor dit adres gevonden.");
                    return (null, null, false);
                }
                return (PlanProvider.PickActivePlan(a, latestPlan), a, true);
            }
            return (null, null, false);
        }

        private async void BAfdrukken_Click(object sender, RoutedEventArgs e)
        {
            var latestPlan = await GetLatestPlan();

            if (latestPlan.success == false) return;

            // This UCPlan is never shown; it only loads the plan, whose plan object goes to the
            // print preview with isPrinting set.
            UCPlan ucPlan = new UCPlan();
            await ucPlan.initFromPlanAsync(latestPlan.latest, latestPlan.address, project);

            ucPlan.plan.isPrinting = true;
            WAfdrukVoorbeeld wAV = new WAfdrukVoorbeeld(ucPlan.plan, true);
            wAV.ShowDialog();
        }

        private async void BExportDXF_Click(object sender, RoutedEventArgs e)
        {
            var latestPlan = await GetLatestPlan();

            if (latestPlan.success == false) return;
            // The export stops silently when the picked plan has no data.
            if (latestPlan.latest.Data == null) return;

            var pf = new PlanFile();
            // The plan data is parsed into a separate object, which the exporter gets alongside
            // the plan itself.
            var pv = pf.ReadPlanFromData(latestPlan.latest.Data);
            pv.AttachToAddress(latestPlan.address);

            var dxfOptions = new WDXFExportOptions();
            if (dxfOptions.ShowDialog() != true) return;
            // Cancelling the options dialog stops before any file dialog appears; otherwise its
            // state string shapes the file name and the export.
            string state = dxfOptions.SelectedState;

            string fileName = "Export Bralatra";
            if (latestPlan.address != null)
            {
                string cmt = "";
                if (project != null) cmt = $"{project.Name}_";
                var revSuffix = Revisions.Suffix(latestPlan.latest);
                var addrNum = revSuffix == "" ? latestPlan.address.Number : $"{latestPlan.address.Number}_{revSuffix}";

                // Example: project "P", street "S", number "3" and revision suffix "R" give
                // "P_S_3_R" for state BTOT2 and "P_S_3_R_X" for state X; without a project the
                // "P_" part is left out. Both names go through FileNames.Sanitize.
                fileName = state == "BTOT2"
                    ? FileNames.Sanitize($"{cmt}{latestPlan.address.Street}_{addrNum}")
                    : FileNames.Sanitize($"{cmt}{latestPlan.address.Street}_{addrNum}_{state}");
            }

            var sfd = new SaveFileDialog();

            sfd.RestoreDirectory = true;
            sfd.FileName = fileName;
            sfd.Filter = "DXF file (*.DXF)|*.dxf|DWG file (*.DWG)|*.dwg";
            if (sfd.ShowDialog() == true)
            {
                string fn = sfd.FileName;
                var exporter = new DXFExporter(latestPlan.latest, new List<Address> { latestPlan.address }, pv);
                // The title block is built from the project, the address and the plan, and the
                // chosen path and state are handed to ExportTo.
                exporter.TitleBlock = DXFExporter.TitleBlockInfo.For(project, latestPlan.address, latestPlan.latest);
                exporter.ExportTo(fn, state);
            }
        }


        private void BShare_Click(object sender, RoutedEventArgs e)
        {
            // The share button's context menu is attached to the button itself. A left click opens
            // it below the button; without a menu nothing happens.
            var cm = ContextMenuService.GetContextMenu(sender as DependencyObject);
            if (cm == null) return;
            cm.Placement = PlacementMode.Bottom;
            cm.PlacementTarget = sender as UIElement;
            cm.IsOpen = true;
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the row's check mark. Checking also makes the row the remembered one.
            // Unchecking the remembered row forgets it, while unchecking any other row leaves the
            // remembered row alone.
            AddressExtended ae = ((FrameworkElement)sender).DataContext as AddressExtended;
            if (ae != null)
            {
                if (!ae.IsSelected)
                {
                    LastSelected = ae;
                    ae.IsSelected = true;
                }
                else
                {
                    if (LastSelected != null && ae.Id == LastSelected.Id)
                        LastSelected = null;

                    ae.IsSelected = false;
                }
            }
        }

        private void ExpandRow(object sender, RoutedEventArgs e)
        {
            AddressExtended ae = ((FrameworkElement)sender).DataContext as AddressExtended;
            if (ae != null)
            {
                ae.IsDetailOpen = !ae.IsDetailOpen;
            }
        }

        private void AppBarButton_Click(object sender, RoutedEventArgs e)
        {

        }

        private async void BRevisies_Click(object sender, RoutedEventArgs e)
        {
            // A click from a row button uses that row; otherwise the selected or remembered row is
            // used.
            var ae = (sender as FrameworkElement)?.DataContext as AddressExtended ?? TryGetLastSelected();
            if (ae == null)
            {
                MessageBox.Show(Window.GetWindow(this), "Selecteer eerst een adres.", Global.Config.CompanyName);
                return;
            }

            var w = new WRevisies(ae);
            w.Owner = Window.GetWindow(this);
            w.ShowDialog();
            // The reload is awaited before the chosen plan opens, and ae, still the row from
            // before the reload, is passed to OpenPlan as the address.
            await Reload();

            var plan = w.PlanToOpen;
            // If the loading lock can't be taken, the chosen plan is not opened and no message
            // appears; otherwise OpenPlan releases the lock. PlanToOpenIsActive false opens the
            // plan marked as not active.
            if (plan != null && PlanLoadingManager.Instance.TryLockLoading())
                OpenPlan(plan, ae, !w.PlanToOpenIsActive);
        }

        private void BHistoriek_Click(object sender, RoutedEventArgs e)
        {
            var ae = TryGetLastSelected();
            if (ae == null)
                return;

            new WAddressHistory(ae, project).ShowDialog();
            // The reload starts after the history window closes and is not awaited.
            Reload();
        }

        /// <summary>
        /// Holds the Tag of the sort button last clicked. Names must match the cases in
        /// BindAddresses; an unknown name sorts nothing, but direction -1 still reverses the list.
        /// </summary>
        string sortColumn = "";
        int sortDirection = 0;//-1=desc,0=off,1=asc

        private void SetSortButtons()
        {
            var btns = new List<Button>();

            btns.Add(BNummer);
            btns.Add(BStraat);
            btns.Add(BPostcode);
            btns.Add(BGemeente);
            btns.Add(BStatus);
            btns.Add(BVersies);
            btns.Add(BSynchronisatie);
            btns.Add(BAuthor);

            foreach (var btn in btns)
            {
                // Only the active column's button is tinted, light green for ascending and light
                // red for descending; the others, and every button when sorting is off, are white.
                if (btn.Tag as string == sortColumn && sortDirection != 0)
                {
                    if (sortDirection == 1)
                        btn.Background = (Brush)new SolidColorBrush(Color.FromRgb(230, 255, 230));
                    else if (sortDirection == -1)
                        btn.Background = (Brush)new SolidColorBrush(Color.FromRgb(255, 230, 230));
                }
                else
                {
                    btn.Background = (Brush)new SolidColorBrush(Color.FromRgb(255, 255, 255));
                }
            }
        }


        private void ToggleSortDirection()
        {
            // Clicking the same column cycles through ascending, descending and off: 0 to 1, 1 to
            // -1, -1 to 0.
            if (sortDirection == 0)
                sortDirection = 1;
            else if (sortDirection == 1)
                sortDirection = -1;
            else if (sortDirection == -1)
                sortDirection = 0;
        }

        private void SetSortColumn(string col)
        {
            if (sortColumn == col)
            {
                ToggleSortDirection();
            }
            else
            {
                // A different column always starts ascending.
                sortColumn = col;
                sortDirection = 1;
            }


            SetSortButtons();


            // Reload fetches the addresses again instead of reordering the current rows, and is
            // not awaited.
            Reload();
        }

        private void SortColumn(object sender, RoutedEventArgs e)
        {
            // The button's Tag is the column name that SetSortColumn stores and compares.
            string tag = ((sender as Button)!.Tag as string)!;
            SetSortColumn(tag);
        }


        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void BChangeAuthor_Click(object sender, RoutedEventArgs e)
        {
            var addressExt = TryGetLastSelected();
            if (addressExt == null)
            {
                MessageBox.Show("Selecteer eerst een adres om de tekenaar te wijzigen.", "Geen Adres Geselecteerd", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var allUsers = UserService.GetAllUsers();
            if (allUsers == null || !allUsers.Any())
            {
                MessageBox.Show("Kon geen gebruikers vinden om als tekenaar in te stellen.", "Geen Gebruikers Gevonden", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The current deskundige is the user of the newest plan by UpdatedAt, or null when the
            // address has no plans.
            var currentAuthorId = addressExt.plans?.OrderByDescending(p => p.UpdatedAt).FirstOrDefault()?.UserId;

            var addressLabel = $"{addressExt.Street} {addressExt.Number}, {addressExt.Municipality}";
            var dialog = new WKiesDeskundige(addressLabel, allUsers, currentAuthorId, geenToestaan: true)
            {
                Owner = Window.GetWindow(this)
            };

            // Cancelling, or picking the user that is already set, ends here without uploading
            // anything.
            if (dialog.ShowDialog() != true || dialog.GekozenUserId == currentAuthorId)
                return;

            // Upload the latest plan with the new deskundige
            ChangeAuthorForAddress(addressExt, dialog.GekozenUserId);
        }

        /// <summary>Changes the deskundige of an address by uploading its latest plan with the new user;
        /// an empty userId leaves no deskundige.</summary>
        private async void ChangeAuthorForAddress(AddressExtended address, string userId)
        {
            // As an async void method, it handles its own errors; every exception from the fetch
            // or upload is logged and shown here.
            try
            {
                var latestPlan = await PlanProvider.GetLatestPlanForAddress(address);
                // Without a plan (a new plan with no data comes back) nothing is stored: the
                // exception is caught below and shown as a failed change.
                if (latestPlan.Data == null || latestPlan.Data.Length == 0)
                    throw new InvalidOperationException("Address " + address.Id + " has no plan.");
                // The deskundige is stored as the plan's UserId and takes effect when the plan is
                // uploaded.
                latestPlan.UserId = userId;

                await PlanProvider.PlanUploadDataAsync(latestPlan);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Changing the deskundige of address {AddressId} failed", address.Id);
                MessageBox.Show(Window.GetWindow(this), "De deskundige kon niet worden gewijzigd.", Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Runs whether the upload succeeded or failed, so the rows show what the provider
            // returns afterwards.
            await Reload();
        }
    }
}
