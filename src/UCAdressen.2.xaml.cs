/*
 * Runs a WPF user control that lists a project's addresses and lets the user sort, select, add,
 * edit, delete, import and export them, and open plan windows for an address. Setup stores the
 * project and calls Reload. Reload can first bind rows from local storage, with a background task
 * filling in plan lists and authors, and then fetches addresses from AddressProvider and binds
 * them again with plans and users read inline. BindAddresses replaces the shared addresses and
 * addressesExt lists, applies the current sortColumn/sortDirection and sets the ItemsSource of IR.
 * Actions find their row through TryGetLastSelected, and most dialogs trigger a Reload once they
 * close.
 */
using ObriZa.Diagnostics;
using ObriZa.Entities;
using ObriZa.Exports;
using ObriZa.LocalStorage;
using Microsoft.Win32;
using ModernWpf.Controls;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCAdressen.xaml
    /// </summary>
    public partial class UCAdressen : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Assigned by Setup; Reload, the import, export and copy dialogs all read project.Id, so
        /// Setup must run before any of them.
        /// </summary>
        public Project project;
        /// <summary>
        /// Backing store for LoadingBarHeight; the property only stores and returns it, with no
        /// change notification.
        /// </summary>
        public double _LoadingBarHeight;

        public UCAdressen()
        {
            // Times InitializeComponent under its own metric so XAML load cost is visible apart
            // from data loading.
            using (PerfMetrics.Measure("ui.adressen.initcomponent"))
            {
                InitializeComponent();
            }
        }

        /// <summary>
        /// Awaits Reload with localFirst set, so rows from local storage appear before the provider
        /// fetch completes.
        /// </summary>
        public async Task Setup(Project prjct)
        {
            using var _ = PerfMetrics.Measure("ui.adressen.setup");
            project = prjct;
            await Reload(true);
        }

        public double LoadingBarHeight
        {
            get { return _LoadingBarHeight; }
            set
            {
                _LoadingBarHeight = value;
            }
        }


        /// <summary>
        /// Raw address list from the most recent bind, replaced as a whole by BindAddresses;
        /// TryOpenPlanAdres(Plan) searches it to find a plan's address.
        /// </summary>
        private List<Address> addresses = new ();
        /// <summary>
        /// Display rows rebuilt on every bind and possibly reordered by the active sort; selection,
        /// delete and the background plan fill all read this list.
        /// </summary>
        private List<AddressExtended> addressesExt = new ();
        /// <summary>
        /// Row remembered by TryGetLastSelected and by Button_Click when a row is checked; cleared
        /// when that same row is unchecked.
        /// </summary>
        private AddressExtended LastSelected;

        /// <summary>
        /// Holds the Tag string of the clicked header button; an empty string or a direction of 0
        /// means rows keep provider order.
        /// </summary>
        private string sortColumn = "";
        private int sortDirection = 0; // 0 none, 1 ascending, -1 descending

        /// <summary>
        /// With localFirst, rows are bound twice: once from AddressService without plans, then
        /// again from AddressProvider with plans and authors. Without it, only the second bind
        /// runs.
        /// </summary>
        public async Task Reload(bool localFirst = false)
        {
            using var _total = PerfMetrics.Measure("ui.adressen.reload.total");

            if (localFirst)
            {
                // Phase 1: Quick load from local database (instant!)
                List<Address> localAddresses;
                using (PerfMetrics.Measure("ui.adressen.reload.local.bind"))
                {
                    // The local read and first bind run synchronously on the calling thread,
                    // before anything is awaited.
                    localAddresses = AddressService.GetProjectAddresses(project.Id);
                    BindAddresses(localAddresses, fetchPlansAndUsers: false); // Show immediately without plans
                }

                // Phase 1b: Populate plans + authors off the UI thread, then post back.
                _ = Task.Run(() =>
                {
                    try
                    {
                        // The plan lookup and user list are read on a thread-pool thread; only the
                        // final assignment to rows is posted back.
                        using (PerfMetrics.Measure("ui.adressen.reload.plans.bg"))
                        {
                            // Reads the shared addresses field, not localAddresses, so it uses
                            // whichever list is assigned when the task actually runs.
                            var addressIds = addresses.Select(a => a.Id).ToList();
                            var lookup = PlanService.GetAllPlansForAddressesNonDeletedLocalBulk(addressIds);
                            var users = UserService.GetAllUsers();

                            // Row objects are bound to the UI, so updates are marshalled to the
                            // dispatcher. The loop then walks whatever addressesExt holds when the
                            // posted action runs, which may already be the rows from the second
                            // bind.
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                            {
                                using (PerfMetrics.Measure("ui.adressen.reload.plans.bg.apply"))
                                {
                                    foreach (var ae in addressesExt)
                                    {
                                        // Plans are ordered newest UpdatedAt first, so index 0 is
                                        // the latest plan. Addresses without plans get an empty
                                        // list.
                                        var aePlans = lookup.Contains(ae.Id)
                                           ? lookup[ae.Id].OrderByDescending(p => p.UpdatedAt).ToList()
                                                  : new List<PlanListItem>();
                                        ae.SetPlans(aePlans);
                                        if (aePlans.Count > 0)
                                        {
                                            var latestPlan = aePlans[0];
                                            // The author is only overwritten when the latest
                                            // plan's user exists in the user list; otherwise the
                                            // row keeps its previous Author.
                                            var user = users.Find(x => x.Id == latestPlan.UserId);
                                            if (user != null) ae.Author = user.Username;
                                        }
                                    }
                                }
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only logged; rows stay as the first bind left them
                        // until the second bind replaces them.
                        Log.Warning(ex, "Background plan-fill for address list failed.");
                    }
                });
            }

            using (PerfMetrics.Measure("ui.adressen.reload.fetch.addresses"))
            {
                // The provider result replaces the local list; the following bind reads plans and
                // users inline on this thread.
                addresses = await AddressProvider.GetAll(project.Id);
            }
            BindAddresses(addresses, fetchPlansAndUsers: true);
        }

        // Build and bind the in-memory display model. Optionally also enriches each
        // row with the per-address plan list and the latest plan's author username --
        // the two reads can be skipped (e.g. in the local-first pass) and filled in later.
        private void BindAddresses(List<Address> addresses, bool fetchPlansAndUsers = true)
        {
            // The parameter shadows the field, so this assignment is what makes the bound list the
            // current addresses.
            this.addresses = addresses;
            addressesExt = new List<AddressExtended>();

            var addressIds = addresses.Select(a => a.Id).ToList();

            // Left null when enrichment is skipped; rows then keep only what InitFrom copied, with
            // no plan list or author.
            ILookup<string, PlanListItem> plansByAddress = null;
            if (fetchPlansAndUsers)
            {
                using (PerfMetrics.Measure("ui.adressen.reload.fetch.plans"))
                {
                    plansByAddress = PlanService.GetAllPlansForAddressesNonDeletedLocalBulk(addressIds);
                }
            }

            List<User> users = null;
            if (fetchPlansAndUsers)
            {
                using (PerfMetrics.Measure("ui.adressen.reload.fetch.users"))
                {
                    users = UserService.GetAllUsers();
                }
            }

            using (PerfMetrics.Measure("ui.adressen.reload.build.extended"))
            {
                foreach (var addr in addresses)
                {
                    AddressExtended adrE = new AddressExtended();
                    adrE.InitFrom(addr);
                    if (plansByAddress != null)
                    {
                        // A missing key gives an empty list, so plans is never null whenever a
                        // lookup was read.
                        adrE.plans = plansByAddress.Contains(addr.Id)
                            ? plansByAddress[addr.Id].ToList()
                            : new List<PlanListItem>();
                        // The comparer swaps its arguments to sort descending. Plans updated on
                        // days 3, 1 and 5 end up in order 5, 3, 1, so First() below is the newest.
                        adrE.plans.Sort((x, y) => DateTime.Compare(y.UpdatedAt, x.UpdatedAt));

                        // Find author of last plan (newest plan, index 0 after sort)
                        if (adrE.plans.Count > 0)
                        {
                            var latestPlan = adrE.plans.First();
                            // users is read under the same flag as the lookup, so it is set
                            // whenever this branch runs; the null-conditional only guards a null
                            // result.
                            var user = users?.Find(x => x.Id == latestPlan.UserId);
                            if (user != null) adrE.Author = user.Username;
                        }
                    }

                    addressesExt.Add(adrE);
                }
            }

            PerfMetrics.Observe("ui.adressen.reload.row.count", addressesExt.Count);

            // apply sorting
            if (sortColumn != "" && sortDirection != 0)
            {
                if (sortColumn == "nummer") addressesExt = addressesExt.OrderBy(x => x.Number).ToList();
                if (sortColumn == "straat") addressesExt = addressesExt.OrderBy(x => x.Street).ToList();
                if (sortColumn == "postcode") addressesExt = addressesExt.OrderBy(x => x.PostCode).ToList();
                if (sortColumn == "gemeente") addressesExt = addressesExt.OrderBy(x => x.Municipality).ToList();

                if (sortColumn == "status") addressesExt = addressesExt.OrderBy(x => x.StatusDescr).ToList();
                if (sortColumn == "synchronisatie") addressesExt = addressesExt.OrderBy(x => x.SyncStatusDescr).ToList();

                if (sortColumn == "versies") addressesExt = addressesExt.OrderBy(x => x.PlanCountDescr).ToList();

                if (sortDirection == -1) addressesExt.Reverse();
            }

            using (PerfMetrics.Measure("ui.adressen.reload.bind"))
            {
                // Clearing the source first makes the control drop its old items before it binds
                // the freshly built list.
                IR.ItemsSource = null;
                IR.ItemsSource = addressesExt;
                UiRefresh.Refresh(IR);
            }
        }

        private void BNieuwAdres_Click(object sender, RoutedEventArgs e)
        {
            // Passing no address opens the detail dialog to create a new one.
            ShowWAdresDetail();
        }

        private void BExportAdres_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Targets every checked row. If none are checked, it falls back to the single row from
        /// TryGetLastSelected. It asks for confirmation before deleting the addresses together with
        /// all their designs.
        /// </summary>
        private async void BDeleteAdres_Click(object sender, RoutedEventArgs e)
        {
            // Check if there are any checked items
            var checkedItems = addressesExt.Where(x => x.IsSelected).ToList();
            if (checkedItems.Count == 0)
            {
                // Fallback to currently selected item in the list
                var lastSelected = TryGetLastSelected();
                if (lastSelected != null)
                    checkedItems = new List<AddressExtended>() { lastSelected };
            }

            if (checkedItems.Count == 0)
            {
                System.Windows.MessageBox.Show("Selecteer een adres om te verwijderen.", Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = System.Windows.MessageBox.Show("Adres, INCLUSIEF alle ontwerpen van dit adres verwijderen?", Global.Config.CompanyName, MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                foreach (var adres in checkedItems)
                {
                    // Deletes run one at a time; an exception ends the loop and skips the Reload
                    // below.
                    await AddressProvider.DeleteAddress(adres.Id);
                }
                await Reload();
            }
        }

        /// <summary>
        /// Shows the detail window modally, so Reload only starts after the dialog closes; it is
        /// not awaited.
        /// </summary>
        public void ShowWAdresDetail(Address a = null)
        {
            var w = new WAdresDetail();

            w.Setup(project, a);
            w.ShowDialog();
            Reload();
        }

        /// <summary>
        /// Tries three sources in order: the list's current selection (remembered as LastSelected),
        /// then the remembered row, then the first checked row in display order.
        /// </summary>
        public AddressExtended? TryGetLastSelected()
        {
            if (IR.SelectedItem != null)
            {
                // If the selected item is not an AddressExtended, the cast yields null and null is
                // returned without trying the other sources.
                LastSelected = IR.SelectedItem as AddressExtended;
                return LastSelected;
            }
            if (LastSelected != null)
                return LastSelected;

            var chkItems = addressesExt.Where(x => x.IsSelected).ToList();
            if (chkItems.Count > 0)
                return chkItems[0];
            return null;
        }

        public void TryOpenAdres()
        {
            var adres = TryGetLastSelected();
            if (adres != null)
            {
                // Hands the row on as an Address for the detail dialog.
                Address addr = adres;
                ShowWAdresDetail(addr);
            }
        }

        /// <summary>
        /// Returns before taking the loading lock when no address is given. Otherwise it takes the
        /// lock, fetches the latest plan and passes it to OpenPlan, which releases the lock.
        /// </summary>
        public async void TryOpenPlanAdres(Address _address = null)
        {
            var address = _address;
            if (_address == null)
                return;

            if (!PlanLoadingManager.Instance.TryLockLoading())
            {
                System.Windows.MessageBox.Show("Already loading.");
                return;
            }

            var planTo = await PlanProvider.GetLatestPlanForAddress(address);
            OpenPlan(planTo, address);
        }

        /// <summary>
        /// Looks up the plan's address in the current addresses list. The lock is released here if
        /// the address is missing, and in OpenPlan otherwise.
        /// </summary>
        public async void TryOpenPlanAdres(Plan plan)
        {
            if (!PlanLoadingManager.Instance.TryLockLoading())
            {
                System.Windows.MessageBox.Show("Already loading.");
                return;
            }

            var address = addresses.Find(x => x.Id == plan.AddressId);
            if (address == null)
            {
                PlanLoadingManager.Instance.UnlockLoading();
                System.Windows.MessageBox.Show("Adres niet gevonden.");
                return;
            }

            OpenPlan(plan, address);
        }

        public void OpenPlan(Plan plan, Address address)
        {
            // Posted at Background priority so the window is created after pending UI work. The
            // lock is released once the plan is initialized but before the modal dialog, and the
            // list reloads after it closes.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(async () =>
            {
                var w = new WPlan(plan);
                await w.ucPlan.initFromPlanAsync(plan, address, project);
                w.Title = address.GetOneLineDescription();
                PlanLoadingManager.Instance.UnlockLoading();
                w.ShowDialog();
                await Reload();
            }));
        }

        private void BWijzigAdres_Click(object sender, RoutedEventArgs e)
        {
            TryOpenAdres();
        }

        private void BAdresOpen_Click(object sender, RoutedEventArgs e)
        {
            // Row buttons live in the item template, so the row comes from the button's
            // DataContext.
            var adresE = (sender as FrameworkElement).DataContext as AddressExtended;
            if (adresE != null)
                TryOpenPlanAdres((Address)adresE);
        }

        private void BPlanAdres_Click(object sender, RoutedEventArgs e)
        {
            var adres = TryGetLastSelected();
            if (adres == null)
            {
                System.Windows.MessageBox.Show("Selecteer een adres");
                return;
            }
            // Uses the selected row, not a row button, to open its latest plan.
            Address addr = adres;
            TryOpenPlanAdres(addr);
        }

        private void BNewPlan_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Starting a URL directly can fail when shell execution is not enabled. On Windows it
        /// retries with UseShellExecute after escaping ampersands with a caret; on other platforms
        /// the original exception is rethrown.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch
            {
                // hack because of this: https://github.com/dotnet/corefx/issues/10361
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    url = url.Replace("&", "^&");
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                else
                {
                    throw;
                }
            }
        }

        public void TryOpenGoogleMapsForAdres()
        {
            var adres = TryGetLastSelected();
            if (adres != null)
            {
                var url = "https://www.google.com/maps/place/";
                // Only spaces are replaced: "Kerkstraat 12 9000 Gent" becomes
                // "Kerkstraat+12+9000+Gent", and other characters go into the URL unencoded.
                var q = $"{adres.Street} {adres.Number} {adres.PostCode} {adres.Municipality}";
                OpenUrl(url + q.Replace(" ", "+"));
            }
        }

        private void BPlanGoogleAdres_Click(object sender, RoutedEventArgs e)
        {
            TryOpenGoogleMapsForAdres();
        }

        private void BImportAdressen_Click(object sender, RoutedEventArgs e)
        {
            // Lets the user pick an Excel file from the Documents folder. The import window runs
            // modally with the file and project id, and the list reloads afterwards.
            var dlg = new OpenFileDialog();

            // Configure open file dialog box
            dlg.Filter = "Excel Files|*.xls;*.xlsx;*.xlsm"; // Filter files by extension
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                WImportAdressen w = new WImportAdressen(dlg.FileName, project.Id);
                w.ShowDialog();
                Reload();
            }
        }

        private void BOverzichtsplan_Click(object sender, RoutedEventArgs e)
        {
            // Opens the options window for the project and returns without reloading.
            WOverzichtsplanOptions w = new WOverzichtsplanOptions(project.Id, "", true, true);
            w.ShowDialog();
        }

        private void BCopyPlanToAdres_Click(object sender, RoutedEventArgs e)
        {
            var w = new WCopyPlan(project.Id);
            w.ShowDialog();
        }

        /// <summary>
        /// Returns the newest plan of the selected row with its address. success is false when
        /// nothing is selected (silently) or when the address has no plans (with a message).
        /// </summary>
        private async Task<(Plan plan, Address address, bool success)> GetLatestPlan()
        {
            var adres = TryGetLastSelected();
            if (adres != null)
            {
                Address addr = adres;
                var alPlans = await PlanProvider.GetAllPlansForAddress(addr.Id.ToString());
                if (alPlans == null || alPlans.Count == 0)
                {
                    System.Windows.MessageBox.Show("Geen plannen voor dit adres gevonden.");
                    return (null, null, false);
                }
                // Sorted ascending by UpdatedAt so Last() is the newest: plans from days 2, 7 and
                // 4 yield the day-7 plan.
                alPlans.Sort((x, y) => DateTime.Compare(x.UpdatedAt, y.UpdatedAt));
                return (alPlans.Last(), addr, true);
            }
            return (null, null, false);
        }

        private async void BAfdrukken_Click(object sender, RoutedEventArgs e)
        {
            var (plan, address, success) = await GetLatestPlan();
            if (!success) return;

            // Builds a plan control that is never shown and initializes it only to pass its plan
            // to the print preview in printing mode.
            var ucPlan = new UCPlan();
            await ucPlan.initFromPlanAsync(plan, address, project);
            ucPlan.plan.isPrinting = true;
            var wapV = new WAfdrukVoorbeeld(ucPlan.plan, true);
            wapV.ShowDialog();
        }

        private async void BExportDXF_Click(object sender, RoutedEventArgs e)
        {
            var (plan, address, success) = await GetLatestPlan();
            if (!success) return;

            // Without stored plan data there is nothing to parse, so the export stops quietly.
            if (plan.Data == null) return;

            PlanFile pld = new PlanFile();
            PlanView plgp = pld.ReadPlanFromData(plan.Data);

            var wDXFOpt = new WDXFExportOptions();
            if (wDXFOpt.ShowDialog() != true)
                return;

            // The state chosen in the options dialog drives both the default file name and the
            // exporter.
            string selState = wDXFOpt.SelectedState;

            // Generate default filename with new naming convention
            string filename = "Export Bralatra";
            if (address != null)
            {
                string projectPrefix = "";
                if (project != null)
                {
                    projectPrefix = project.Name + "_";
                }

                // With project "P1", street "Kerkstraat" and number "12", state "BTOT2" gives
                // "P1_Kerkstraat_12", and any other state such as "X" gives "P1_Kerkstraat_12_X".
                // Without a project the prefix is left out.
                if (selState == "BTOT2")
                {
                    filename = projectPrefix + address.Street + "_" + address.Number;
                }
                else
                {
                    filename = $"{projectPrefix}{address.Street}_{address.Number}_{selState}";
                }
            }

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.RestoreDirectory = true;
            sfd.FileName = filename;
            // Offers .dxf and .dwg; the chosen path and the selected state are passed to the
            // exporter as they are.
            sfd.Filter = "DXF file (*.DXF)|*.dxf|DWG file (*.DWG)|*.dwg";
            if (sfd.ShowDialog() == true)
            {
                string selectedFilename = sfd.FileName;
                var dxfE = new DXFExporter(plan, new List<Address>() { address }, plgp);
                dxfE.ExportTo(selectedFilename, selState);
            }
        }

        private void BShare_Click(object sender, RoutedEventArgs e)
        {
                // Opens the context menu declared on the clicked button itself, to its left; a
                // button without one does nothing.
                ContextMenu menu = ContextMenuService.GetContextMenu(sender as DependencyObject);
                if (menu == null) return;

                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Left;
                menu.PlacementTarget = sender as UIElement;
                menu.IsOpen = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the row's check state. Checking a row makes it LastSelected; unchecking
            // clears LastSelected only when it points to the row with the same Id.
            var adresE = (sender as FrameworkElement).DataContext as AddressExtended;
            if (adresE != null)
            {
                if (!adresE.IsSelected)
                {
                    LastSelected = adresE;
                    adresE.IsSelected = true;
                }
                else
                {
                    if (LastSelected != null && adresE.Id == LastSelected.Id)  
                        LastSelected = null;
                    adresE.IsSelected = false;
                }
            }
        }

        private void ExpandRow(object sender, RoutedEventArgs e)
        {
            // Flips the row's detail panel open or closed.
            var adresE = (sender as FrameworkElement).DataContext as AddressExtended;
            if (adresE != null)
                adresE.IsDetailOpen = !adresE.IsDetailOpen;
        }

        private void AppBarButton_Click(object sender, RoutedEventArgs e)
        {

        }


        private void BHistoriek_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no row can be resolved; the history window closes before the list
            // reloads.
            var adres = TryGetLastSelected();
            if (adres == null)
                return;

            var w = new WAddressHistory(adres, project);
            w.ShowDialog();
            Reload();
        }

        /// <summary>
        /// Colours the header whose Tag matches sortColumn light green for ascending or light red
        /// for descending, and every other header white.
        /// </summary>
        private void SetSortButtons()
        {
            // Set button colors for sorting indication
            List<Button> buttons = new ();
            buttons.Add(BNummer);
            buttons.Add(BStraat);
            buttons.Add(BPostcode);
            buttons.Add(BGemeente);
            buttons.Add(BStatus);
            buttons.Add(BVersies);
            buttons.Add(BSynchronisatie);

            foreach (Button b in buttons)
            {
                var tag = b.Tag as string;
                if (tag == sortColumn && sortDirection != 0)
                {
                    if (sortDirection == 1)
                        b.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 255, 230)); // light green
                    else if (sortDirection == -1)
                        b.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 230, 230)); // light red
                }
                else
                {
                    b.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)); // white
                }
            }
        }

        /// <summary>
        /// Cycles the direction 0 → 1 → -1 → 0, so every third click on the same header removes the
        /// sort.
        /// </summary>
        private void ToggleSortDirection()
        {
            if (sortDirection == 0) sortDirection = 1;
            else if (sortDirection == 1) sortDirection = -1;
            else if (sortDirection == -1) sortDirection = 0;
        }

        /// <summary>
        /// Clicking a new column starts ascending; clicking the same column cycles through
        /// descending, then no sort. Header colours update first, then Reload runs without
        /// localFirst and is not awaited.
        /// </summary>
        private void SetSortColumn(string col)
        {
            if (sortColumn == col)
            {
                ToggleSortDirection();
            }
            else
            {
                sortColumn = col;
                sortDirection = 1;
            }

            SetSortButtons();
            Reload();
        }

        private void SortColumn(object sender, RoutedEventArgs e)
        {
            // The column key comes from the header button's Tag, matching the strings
            // BindAddresses compares against.
            var btn = sender as Button;
            var col = (btn?.Tag as string);
            SetSortColumn(col);
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void ListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Builds a menu with one entry per user in local storage, each entry holding its User in
        /// Tag, and opens it to the left of the clicked button.
        /// </summary>
        private void BChangeAuthor_Click(object sender, RoutedEventArgs e)
        {
            var selectedAddress = TryGetLastSelected();
            if (selectedAddress == null)
            {
                System.Windows.MessageBox.Show("Selecteer eerst een adres om de tekenaar te wijzigen.", "Geen Adres Geselecteerd", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Get all users from LocalDB (more reliable)
            var users = UserService.GetAllUsers();
            if (users == null || !users.Any())
            {
                System.Windows.MessageBox.Show("Kon geen gebruikers vinden om als tekenaar in te stellen.", "Geen Gebruikers Gevonden", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var contextMenu = new ContextMenu();
            foreach (var user in users)
            {
                var menuItem = new MenuItem
                {
                    Header = user.Username,
                    Tag = user // Store the user object in the Tag property
                };
                menuItem.Click += ChangeAuthorMenuItem_ClickAsync;
                contextMenu.Items.Add(menuItem);
            }

            if (sender is Button button)
            {
                contextMenu.PlacementTarget = button;
                contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Left;
                contextMenu.IsOpen = true;
            }
        }
        
        private void ChangeAuthorMenuItem_ClickAsync(object sender, RoutedEventArgs e)
        {
            // The row is looked up again when the entry is clicked, not taken from when the menu
            // was built.
            var selectedAddress = TryGetLastSelected();
            if (selectedAddress == null) return;

            var menuItem = (MenuItem)sender;
            var selectedUser = menuItem.Tag as User;
            if (selectedUser == null) return;

            // The returned task is not awaited, so the handler returns before the upload and
            // reload finish.
            this.ChangeAuthorForAddress(selectedAddress, selectedUser.Id);
            
        }

        /// <summary>
        /// Sets the user of the address's latest plan, uploads that plan, then reloads. Row authors
        /// are derived from the latest plan's user, so the new author shows after the reload.
        /// </summary>
        private async Task ChangeAuthorForAddress(AddressExtended address, string userId)
        {

            // Get the latest plan for this address
            var plan = await PlanProvider.GetLatestPlanForAddress(address);

            // Update the plan
            plan.UserId = userId;
            await PlanProvider.PlanUploadDataAsync(plan);

            // Refresh list
            Reload();
        }
    }
}
