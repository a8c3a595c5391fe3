/*
 * Main application window. It shows or hides the users tab and the company-details menu according
 * to the current user's rights, and queues plan recovery and project-list setup as background
 * dispatcher work after construction. The other tabs get their content only when first selected,
 * through one Ensure method per tab, each guarded by its own nullable field. Menu handlers open
 * modal dialogs, switch the map id in Global.Config, or close the window. The logout paths first
 * set retvalue to "loggedout", so GetReturnValue can tell a logout apart from a plain close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObriZa.Diagnostics;
using ObriZa.Interface;
using Serilog;

namespace ObriZa
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Content for the lazily built tabs; each stays null until its tab is first selected, and
        /// the matching Ensure method then fills it once.
        /// </summary>
        UCOpdrachtgevers? _ucOpdrachtgevers;
        UCAfdrukTemplates? _ucAfdrukTemplates;
        UCUserManagement? _ucUserManagement;
        UCInstellingen? _ucInstellingen;
        UCSync? _ucSync;

        /// <summary>
        /// Stays "" on a plain close; both logout paths set "loggedout" before calling Close.
        /// </summary>
        public string retvalue = "";

        public MainWindow()
        {
            using (PerfMetrics.Measure("mainwindow.initcomponent"))
            {
                InitializeComponent();
            }

            ((App)System.Windows.Application.Current).WindowPlace.Register(this, "MainWindow");

            this.DataContext = this;
            // In the designer the constructor stops here, so the designer never touches the user,
            // config or recovery code below.
            if (Global.InDesignMode())
                return;

            Global.SetupSnapDist();
            Setup();
        }

        public void Setup()
        {
            using (PerfMetrics.Measure("mainwindow.setup"))
            {
                // The rights are read once per Setup call, so a change of rights after Setup does
                // not update these two entries.
                UsersTabItem.Visibility = Global.Config.CurrentUser.canManageProjectAccess() ? Visibility.Visible : Visibility.Collapsed;
                MenuBedrijfsgegevens.Visibility = Global.Config.CurrentUser.isAdmin() ? Visibility.Visible : Visibility.Collapsed;

                // Background priority queues this behind the dispatcher's higher-priority work
                // such as input and rendering. The async lambda runs as async void, so the
                // try/catch is what keeps a recovery failure from escaping; it is logged as a
                // warning and otherwise ignored.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(async () =>
                {
                    try
                    {
                        using (PerfMetrics.Measure("plan.recover.scan.total"))
                        {
                            await ObriZa.LocalStorage.PlanCheckpointService.TryRecoverPlans();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "TryRecoverPlans failed.");
                    }
                }));

                // Queued at the same priority after the recovery work, so it starts later. Once
                // recovery reaches its first await, though, this can run before recovery has
                // finished.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    using (PerfMetrics.Measure("mainwindow.setup.projecten.deferred"))
                    {
                        ucProjecten.Setup();
                    }
                }));
            }
        }

        public string GetReturnValue
        {
            get { return (retvalue); }
        }

        private async void MenuPrullenbak_Click(object sender, RoutedEventArgs e)
        {
            new WPrullenbak { Owner = this }.ShowDialog();
            // ShowDialog blocks until the trash dialog closes, so the project list is reloaded
            // only after any changes made in it.
            await ucProjecten.Reload(false);
        }
        
        private void MenuUitloggen_Click(object sender, RoutedEventArgs e)
        {
            AuthInterface.LogOut();

            retvalue = "loggedout";
            Close();
        }

        /// <summary>
        /// Same result as the menu logout, except that AuthInterface.LogOut is not called here.
        /// </summary>
        public void ForceLogout()
        {
            retvalue = "loggedout";
            Close();
        }

        private void MenuAfsluiten_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MenuBedrijfsgegevens_Click(object sender, RoutedEventArgs e)
        {
            new WBedrijfsgegevens { Owner = this }.ShowDialog();
        }

        private void MenuInfo_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show(Global.Config.CompanyName + " " + Global.Config.AppVersionString);
        }

        #region Ondergrond

        private void GRB_BSK_Clicked(object sender, RoutedEventArgs e)
        {
            Global.Config.MapId = "grb_bsk";
        }

        private void GRB_BSK_GRIJS_Clicked(object sender, RoutedEventArgs e)
        {
            Global.Config.MapId = "grb_bsk_grijs";
        }

        #endregion

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so selectors inside the tabs raise it
            // here too. A ListBox as source fails the cast and returns. A nested TabControl passes
            // the cast, but its selected item matches none of the tab items below, so nothing
            // happens.
            var tc = e.Source as TabControl;
            if (tc == null) return;

            var selected = tc.SelectedItem;

            if (selected == OpdrachtgeversTabItem)
                EnsureOpdrachtgeversTab();
            else if (selected == AfdrukTemplatesTabItem)
                EnsureAfdrukTemplatesTab();
            else if (selected == UsersTabItem)
                EnsureUsersTab();
            else if (selected == InstellingenTabItem)
                EnsureInstellingenTab();
            else if (selected == SyncTabItem)
            {
                // Sync's Setup runs on every selection of the tab, not only on creation; the !
                // holds because EnsureSyncTab has just assigned the field.
                EnsureSyncTab();
                _ucSync!.Setup();
            }
        }

        void EnsureOpdrachtgeversTab()
        {
            // The null check makes creation happen once; later selections reuse the same control
            // and its state.
            if (_ucOpdrachtgevers != null) return;
            using (PerfMetrics.Measure("mainwindow.tab.opdrachtgevers.instantiate"))
            {
                _ucOpdrachtgevers = new UCOpdrachtgevers();
                ucOpdrachtgeversHost.Content = _ucOpdrachtgevers;
                // Setup runs only after the control has become the host's content.
                _ucOpdrachtgevers.Setup();
            }
        }

        void EnsureAfdrukTemplatesTab()
        {
            if (_ucAfdrukTemplates != null) return;
            using (PerfMetrics.Measure("mainwindow.tab.afdruktemplates.instantiate"))
            {
                _ucAfdrukTemplates = new UCAfdrukTemplates();
                ucAdrukTemplatesHost.Content = _ucAfdrukTemplates;
            }
        }

        void EnsureUsersTab()
        {
            if (_ucUserManagement != null) return;
            using (PerfMetrics.Measure("mainwindow.tab.users.instantiate"))
            {
                _ucUserManagement = new UCUserManagement();
                ucUserManagementHost.Content = _ucUserManagement;
            }
        }

        void EnsureInstellingenTab()
        {
            if (_ucInstellingen != null) return;
            using (PerfMetrics.Measure("mainwindow.tab.instellingen.instantiate"))
            {
                _ucInstellingen = new UCInstellingen();
                ucInstellingenHost.Content = _ucInstellingen;
            }
        }

        void EnsureSyncTab()
        {
            if (_ucSync != null) return;
            using (PerfMetrics.Measure("mainwindow.tab.sync.instantiate"))
            {
                _ucSync = new UCSync();
                ucSyncHost.Content = _ucSync;
            }
        }
    }
}
