/*
 * Shows, for each kind of local data, how many records are waiting to be synchronised, and starts
 * a full synchronisation on demand. Each count is the number of deleted ids plus the number of
 * modified records from that entity's local service. Setup fills the counts, and the constructor
 * does not call it, so the owner has to call it before the counts appear. After every sync the
 * counts are computed again.
 */
using ObriZa.Diagnostics;
using ObriZa.Interface;
using ObriZa.LocalStorage;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

using System.Windows;
using System.Windows.Documents;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCSync.xaml
    /// </summary>
    public partial class UCSync : UserControl
    {
        public UCSync()
        {
            // The using declaration keeps the measurement open until the method ends, so it times
            // InitializeComponent.
            using var span = PerfMetrics.Measure("ui.sync.initcomponent");
            InitializeComponent();
        }

        public void Setup() 
        {
            using var span = PerfMetrics.Measure("ui.sync.setup");
            // Deleted and modified records are added together; 2 deleted and 3 modified addresses
            // show as 5.
            AddressCount.Text = (AddressService.GetAllDeletedAddressIds().Count + AddressService.GetAllModifiedAddress().Count).ToString();
            PlanCount.Text = (PlanService.GetAllDeletedPlanIds().Count + PlanService.GetAllModifiedPlans().Count).ToString();
            PictogramCount.Text = (PictogramService.GetAllDeletedPictogramIds().Count + PictogramService.GetAllModifiedPictograms().Count).ToString();
            PictogramFolderCount.Text = (PictogramFolderService.GetAllDeletedPictogramFolderIds().Count + PictogramFolderService.GetAllModifiedPictogramFolders().Count).ToString();
            AgentCount.Text = (AgentService.GetAllDeletedAgentIds().Count + AgentService.GetAllModifiedAgents().Count).ToString();
            ProjectCount.Text = (ProjectService.GetAllDeletedProjectIds().Count + ProjectService.GetAllModifiedProjects().Count).ToString();
            TemplateCount.Text = (TemplateService.GetAllDeletedTemplateIds().Count + TemplateService.GetAllModifiedTemplates().Count).ToString();
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // startup
            loader.Visibility = Visibility.Visible;
            var progressIndicator = new Progress<int>(x => loader.Value = x);

            // execute sync to server
            try
            {
                // The sync runs on a thread pool thread. This control passes true, whereas the
                // status bar passes false.
                await Task.Run(() => SyncManager.ExecuteSynchronization(progressIndicator, true));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[UCSync] Synchronization failed");
            }

            // refresh view
            loader.Visibility = Visibility.Hidden;
            // This runs after success and after a logged failure alike, so the counts always show
            // what is still pending.
            Setup();
        }
    }
}
