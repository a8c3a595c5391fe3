/*
 * Window listing the plans of one address. Local non-deleted plans go in LocalDG and the server's
 * plan history goes in DG, with actions to delete, open or recover a plan. Loading runs
 * Window_Loaded, then Setup, then Reload. Opening runs BPlan_Click, then TryOpenPlanAdres, then
 * OpenPlan, holding the shared PlanLoadingManager lock while the plan window is built. Row buttons
 * find their Plan in their Tag. Successful actions end with Reload so both grids reflect the
 * change.
 */
using ObriZa.Entities;
using ObriZa.LocalStorage;
using ModernWpf.Controls;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for WAddressHistory.xaml
    /// </summary>
    public partial class WAddressHistory : Window
    {
        public AddressExtended address;
        public Project project;
        public List<LocalStorage.PlanLocal> plans { get; set; }

        public WAddressHistory(AddressExtended a, Project p)
        {
            InitializeComponent();

            // Registreer in RestoreWindowPlace zodat maten, locatie en maximized-state bewaard worden
            App app = (App)Application.Current;
            app.WindowPlace.Register(this, "WAddressHistory");

            address = a;
            project = p;
        }

        /// <summary>
        /// Marks the wheel event handled and re-raises it on the parent, so scrolling over a grid
        /// scrolls the surrounding container.
        /// </summary>
        private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled)
            {
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                eventArg.RoutedEvent = MouseWheelEvent;
                eventArg.Source = sender;
                var parent = ((Control)sender).Parent as UIElement;
                parent.RaiseEvent(eventArg);
            }
        }

        private void BPlanDelete_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Plan Verwijderen?", Global.Config.CompanyName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                Plan p = (Plan)((Button)sender).Tag;
                PlanService.DeletePlan(p.Id, true);
                PlanProvider.SyncAll();
                Reload();
            }
        }

        public void OpenPlan(Plan plan, Address address)
        {
            // Runs at background priority so the click handler returns first. The finally block
            // releases the lock taken in TryOpenPlanAdres on every path, including before
            // ShowDialog, so the lock is not held while the dialog is open.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(async () =>
            {
                WPlan pv = null;
                try
                {
                    pv = new WPlan(plan, false);
                    await pv.ucPlan.initFromPlanAsync(plan, address, project, false);
                    pv.Title = address.GetOneLineDescription();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[WAddressHistory] Could not open plan {PlanId}", plan?.Id);
                    MessageBox.Show("Het plan kon niet geopend worden: " + ex.Message);
                    // Skips the dialog, but the finally block still runs and unlocks.
                    return;
                }
                finally
                {
                    PlanLoadingManager.Instance.UnlockLoading();
                }
                pv.ShowDialog();
                await Reload();
            }));
        }
        public async void TryOpenPlanAdres(Plan plan)
        {
            // If the lock is taken the request is refused; otherwise unlocking becomes OpenPlan's
            // job.
            if (!PlanLoadingManager.Instance.TryLockLoading())
            {
                MessageBox.Show("Already loading.");
                return;
            }
            OpenPlan(plan, address);
        }

        private void BPlan_Click(object sender, RoutedEventArgs e)
        {
            Object o = ((Control)sender).Tag;
            TryOpenPlanAdres((Plan)o);
        }

        public void Setup()
        {
            Reload();
        }
        public async Task Reload()
        {
            // The local grid is filled before the network call, so it appears even when offline.
            // The early returns below leave DG with its previous items.
            plans = PlanService.GetAllAddressPlansNonDeletedLocal(address.Id);
            LocalDG.ItemsSource = plans;

            AddressLabel.Content = address.GetOneLineDescription();

            (List<Plan>? histories, bool connected) = await PlanProvider.GetAllPlanHistoriesAsync(address.Id);

            if (!connected)
            {
                MessageBox.Show("GEEN VERBINDING. Probeer later opnieuw.");
                StatusLabel.Content = "STATUS: GEEN VERBINDING.";
                return;
            }

            if (histories == null)
            {
                StatusLabel.Content = "STATUS: 0 plannen gevonden.";
                return;
            }

            StatusLabel.Content = $"STATUS: {histories.Count} plannen gevonden.";
            DG.ItemsSource = histories;
        }
        /// <summary>
        /// Guards BRecover_Click against re-entry while its awaits are pending, and is reset in
        /// finally.
        /// </summary>
        bool isRecovering;
        private async void BRecover_Click(object sender, RoutedEventArgs e)
        {
            if (isRecovering)
            {
                return;
            }
            if (DG.SelectedItem != null)
            {
                Plan p = DG.SelectedItem as Plan;
                if (p != null)
                {
                    isRecovering = true;
                    try
                    {
                        // Changes the selected history entry in place. The new id makes the upload
                        // a separate plan, and the latest plan's revision and name are carried
                        // over. A missing latest plan throws on the property access and lands in
                        // the catch like any other failure.
                        p.Id = Guid.NewGuid().ToString();
                        Plan latestPlan = await PlanProvider.GetLatestPlanForAddress(address);
                        p.RevisionNumber = latestPlan.Revision;
                        p.Name = latestPlan.Name;
                        await PlanProvider.PlanUploadDataAsync(p);
                        await PlanProvider.SetActivePlanAsync(address, p.Id);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "[WAddressHistory] Could not recover plan {PlanId}", p.Id);
                        MessageBox.Show("Het plan kon niet teruggezet worden: " + ex.Message);
                        return;
                    }
                    finally
                    {
                        isRecovering = false;
                    }
                    MessageBox.Show("Plan succesvol teruggezet.");
                    Reload();
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Setup();
        }
    }
}
