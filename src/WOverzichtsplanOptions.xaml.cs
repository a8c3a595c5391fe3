/*
 * Lets the user tick addresses of a project, merges the latest plan of each ticked address into
 * one overview plan, and then shows it or exports it to DXF/DWG. The first constructor starts an
 * unawaited Startup that fills the checklist and looks up the project. BLoadPlanClick runs
 * LoadPlans, which copies the ticked addresses into addresses and runs LoadPlan on a worker thread
 * with progress reporting. The open and export buttons are enabled only after that succeeds, so
 * OpenPlan and ExportPlan rely on planAssembler and project already being set. The second
 * constructor skips the checklist and builds the plan synchronously for the addresses within a
 * radius of a given one.
 */
using ObriZa.Entities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using ObriZa.Interface;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for WOverzichtsplanOptions.xaml
    /// </summary>
    public partial class WOverzichtsplanOptions : Window
    {
        /// <summary>
        /// Set by Startup from the project list; if several projects share the id, the last match
        /// wins. It stays null if none match, and it is used for window titles and export names.
        /// </summary>
        Project project;
        /// <summary>
        /// Replaced on every LoadPlan call; holds the combined view, reference point and extra GRB
        /// items that opening and export read.
        /// </summary>
        public PlanAssembler planAssembler { get; set; }
        /// <summary>
        /// When false, the open and export actions only close the window.
        /// </summary>
        private bool displayAfter = false;
        /// <summary>
        /// Whether LoadPlan also fetches GRB background data; the radius constructor leaves it
        /// false.
        /// </summary>
        private bool withGRB = false;
        public bool isActive = false;
        public bool isAvailable = false;

        /// <summary>
        /// One checklist row, ticked by default; it raises no change notifications.
        /// </summary>
        public class AddressCheckItem
        {
            public Address address { get; set; }
            public string label { get; set; }
            public bool ischecked { get; set; }
            public AddressCheckItem(Address address, string label)
            {
                this.address = address;
                this.label = label;
                ischecked = true;
            }
        }
        List<AddressCheckItem> addressList = new List<AddressCheckItem>();
        /// <summary>
        /// Only the addresses the next LoadPlan merges; LoadPlans rebuilds it from the ticked rows
        /// of addressList.
        /// </summary>
        List<Address> addresses = new List<Address>();
        string projectId = "";
        string excludeAddressId = "";

        public WOverzichtsplanOptions(string _projectId, string _excludeAddressId = "", bool _displayAfter = false, bool _withGRB = false)
        {
            InitializeComponent();
            ((App)Application.Current).WindowPlace.Register(this, "WOverzichtsplanOptions");
            DataContext = this;
            projectId = _projectId;
            excludeAddressId = _excludeAddressId;
            displayAfter = _displayAfter;
            withGRB = _withGRB;
            // Startup is async void, so the constructor returns before the list and project are
            // loaded; the open and export buttons are disabled before its first await.
            Startup();
        }
        /// <summary>
        /// Builds the combined plan without showing the checklist: it keeps every project address
        /// strictly closer than radius to a, then blocks until LoadPlan finishes, with no progress
        /// reporting and without GRB. If no address is in range, planAssembler stays null.
        /// </summary>
        public WOverzichtsplanOptions(Entities.Address a, string projectId, float radius)
        {
            this.addresses = new List<Address>();
            List<Entities.Address> allAddresses = new List<Address>();
            allAddresses = AsyncHelper.RunSync(() => AddressProvider.GetAll(projectId));
            foreach (var entry in allAddresses)
            {
                if (entry.GetPos().DistanceTo(a.GetPos()) < radius)
                {
                    this.addresses.Add(entry);
                }
            }
            if (this.addresses.Count == 0)
            {
                return;
            }
            AsyncHelper.RunSync(() => this.LoadPlan(null, this.withGRB));
        }
        private async void Startup()
        {
            // while loading, set UI to false
            SetAvailable(false);

            List<Address> allAddresses = await AddressProvider.GetAll(projectId);
            addressList = new();
            foreach (var address in allAddresses)
            {
                // Every address starts ticked except the excluded one.
                AddressCheckItem chItem = new AddressCheckItem(address, address.GetOneLineDescription());
                if (address.Id == excludeAddressId)
                {
                    chItem.ischecked = false;
                }
                addressList.Add(chItem);
            }
            AList.ItemsSource = addressList;

            // get project
            var projects = await ProjectProvider.GetAll();
            foreach (var p in projects)
            {
                if (p.Id == projectId)
                {
                    project = p;
                }
            }
        }
        public void SetSelected(bool b)
        {
            // Detaching and reattaching ItemsSource forces the list to re-read ischecked, because
            // the rows do not notify changes.
            AList.ItemsSource = null;
            foreach (var entry in addressList)
            {
                entry.ischecked = b;
            }
            AList.ItemsSource = addressList;
        }
        private void BSelectAllClick(object sender, RoutedEventArgs e)
        {
            SetSelected(true);
        }
        private void BSelectNoneClick(object sender, RoutedEventArgs e)
        {
            SetSelected(false);
        }
        private void SetActive(bool active)
        {
            isActive = active;
            // While a load runs, the load button is disabled, so a second load cannot start over
            // the first; the progress bar restarts at 0 both when a load starts and when it ends.
            BLoadPlan.IsEnabled = !active;
            SetProgress(0);
        }
        private void SetAvailable(bool available)
        {
            isAvailable = available;
            BOpenPlan.IsEnabled = available;
            BExportPlan.IsEnabled = available;
        }
        public void SetProgress(double val)
        {
            progressBar.Value = val;
        }
        private int CalcProgress(int num, int total)
        {
            // Integer percent, truncated: num 2 of total 3 gives 200 / 3 = 66. It is only called
            // inside the LoadPlan loop, so total is never 0.
            return (int)(num * 100 / total);
        }
        private async Task LoadPlan(IProgress<int> progress, bool withGRB = false)
        {
            this.planAssembler = new PlanAssembler();
            int totalCount = this.addresses.Count;
            for (int i = 0; i < this.addresses.Count; i++)
            {
                Plan lastPlan = await PlanProvider.GetLatestPlanForAddress(this.addresses[i]);
                if (lastPlan != null)
                {
                    this.planAssembler.TryAbsorb(lastPlan, this.addresses[i], withGRB);
                }
                // Reports the zero-based index after each address, so for 5 addresses the bar
                // shows 0, 20, 40, 60, 80 and never 100; SetActive(false) then resets it to 0.
                progress?.Report(CalcProgress(i, totalCount));
            }
            PlanFile planfile = new();
            // When no combined view was produced, serialisation is skipped; LoadPlans still treats
            // this as success, and OpenPlan or ExportPlan then show the invalid-plan message.
            if (planAssembler.totalPlanView == null)
            {
                return;
            }
            this.planAssembler.totalPlanView.homePos = this.planAssembler.refPoint;
            Layer grbLayer = this.planAssembler.totalPlanView.FindLayer(PlanView.backgroundStr, LayerType.background);
            // The background layer is emptied first, so without GRB the overview carries no
            // background items over from the absorbed plans.
            grbLayer.items.RemoveAll();
            if (withGRB)
            {
                GRBData grbData = await this.planAssembler.totalPlanView.AutoFetchGRB();
                // Features whose ids the assembler recorded as deleted are dropped from the
                // freshly fetched GRB data before it is inserted.
                grbData.RemoveFeaturesByIds(this.planAssembler.deletedFeatureIds);
                planAssembler.totalPlanView.InsertGRBItems(grbData, false);
                foreach ((LayerItems, MapVec) item in planAssembler.AdditionalGRBItems)
                {
                    // Converts each extra item's map position to a plan offset: taken relative to
                    // refPoint, y negated and scaled by 100. For example, an item at refPoint +
                    // (2, 3) is moved by (200, -300).
                    MapVec pos = item.Item2 - this.planAssembler.refPoint;
                    pos.y = -pos.y;
                    item.Item1.DoMove(pos.ToVec2f() * 100);
                    grbLayer.items.AddItems(item.Item1);
                }
            }
            // Writes the finished view back into its own planData bytes, which WPlan and the
            // exporter then read.
            planfile.FromPlan(this.planAssembler.totalPlanView);
            planAssembler.totalPlanView.planData.Data = planfile.GetByteArray();
        }
        private async Task OpenPlan()
        {
            if(this.displayAfter)
            {
                if(this.planAssembler.totalPlanView != null)
                {
                    // Shows the combined plan in a modal WPlan titled with the project name,
                    // relying on totalPlanAddress being set whenever totalPlanView is.
                    WPlan pW = new WPlan(this.planAssembler.totalPlanView.planData, true);
                    await pW.ucPlan.initFromPlanAsync(this.planAssembler.totalPlanView.planData,this.planAssembler.totalPlanAddress!, this.project,true);
                    pW.Title = "Overzichtsplan "+project.Name;
                    pW.ShowDialog();
                }
                else
                {
                    MessageBox.Show("Fout: Samengesteld plan ongeldig.");
                }
            } else
            {
                this.Close();
            }
        }
        private async void BLoadPlanClick(object sender, RoutedEventArgs e)
        {
            await LoadPlans();
        }
        private async Task LoadPlans()
        {
            this.SetActive(true);
            this.SetAvailable(false);
            // Rebuilt from the ticked rows on each load, so ticks changed after a load only affect
            // the next load; the export still uses this list.
            this.addresses = new();
            foreach (var entry in this.addressList)
            {
                if (entry.ischecked)
                {
                    this.addresses.Add(entry.address);
                }
            }
            // With nothing ticked, only the load button is re-enabled; open and export stay
            // disabled.
            if (this.addresses.Count == 0)
            {
                MessageBox.Show("Selecteer minstens 1 adres");
                // reset ui
                this.SetActive(false);
                return;
            }
            this.SetProgress(0);
            // Progress<int> is created on the UI thread, so reports from the worker thread are
            // posted back to it before SetProgress touches the progress bar.
            Progress<int> progress = new Progress<int>(report => { this.SetProgress(report); });
            try
            {
                // LoadPlan runs on a thread-pool thread to keep the window responsive; its
                // exceptions surface at this await.
                await Task.Run(() => LoadPlan(progress, this.withGRB));
            }
            catch (Exception ex)
            {
                // After a failure, open and export stay disabled because SetAvailable(false) was
                // already applied.
                MessageBox.Show("Fout bij laden van plan: " + ex.Message);
                // reset ui
                this.SetActive(false);
                return;
            }

            this.SetActive(false);
            this.SetAvailable(true);
        }
        private async Task ExportPlan()
        {
            if(this.displayAfter)
            {
                if (this.planAssembler.totalPlanView != null)
                {
                    WPlan pW = new WPlan(this.planAssembler.totalPlanView.planData, true);
                    await pW.ucPlan.initFromPlanAsync(this.planAssembler.totalPlanView.planData, this.planAssembler.totalPlanAddress!, this.project, true);
                    pW.Title = "Overzichtsplan " + project.Name;
                    SaveFileDialog saveFileDialog = new();
                    saveFileDialog.RestoreDirectory = true;
                    // Suggests the project number and name, trimmed and passed through
                    // FileNames.Sanitize, as the file name.
                    saveFileDialog.FileName = FileNames.Sanitize((project.Number + " " + project.Name).Trim());
                    saveFileDialog.Filter = "DXF file (*.DXF)|*.dxf|DWG file (*.DWG)|*.dwg";
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        // save the dxf
                        string exfileend = saveFileDialog.FileName;

                        // The full chosen path goes to the exporter together with the loaded
                        // addresses and a title block built from the project and those addresses.
                        var dxfExporter = new Exports.DXFExporter(this.planAssembler.totalPlanView!.planData, this.addresses, planAssembler.totalPlanView!)
                        {
                            TitleBlock = Exports.DXFExporter.TitleBlockInfo.For(project, addresses)
                        };
                        dxfExporter.ExportTo(exfileend, "BTOT2");
                    }
                }
                else
                {
                    MessageBox.Show("Fout: Samengesteld plan ongeldig.");
                }
            } else
            {
                this.Close();
            }
        }
        private async void BExportPlanClick(object sender, RoutedEventArgs e)
        {
            await ExportPlan();
        }
        private async void BOpenPlanClick(object sender, RoutedEventArgs e)
        {
            await OpenPlan();
        }
    }
}
