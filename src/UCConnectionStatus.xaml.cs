/*
 * Shows a status bar with the connection state, the last synchronisation time and the count of
 * unsynchronised items, and runs the synchronisation. Connection and session events both lead to
 * SetConnectionInfo, which colours the bar. DoSync runs SyncManager off the UI thread and then
 * rebuilds the sync label from the stored lastSync value and the counts. A sync starts as soon as
 * the control is created, and the button starts one again.
 */
using ObriZa.Api;
using ObriZa.Interface;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCConnectionStatus.xaml
    /// </summary>
    public partial class UCConnectionStatus : UserControl
    {
        public UCConnectionStatus()
        {
            InitializeComponent();

            ConnectionManager.Instance.IsOnlineChanged += OnConnectionStatusChanged;
            // The session event is static on TokenRefresher, while the connection event comes from
            // the ConnectionManager singleton.
            TokenRefresher.SessionStateChanged += OnSessionExpired;
            SetConnectionInfo();

            SyncStatusLabel.Text = "Laatste synchr.: ";
            _ = DoSync();
        }

        private void SetConnectionInfo()
        {
            bool isOnline = ConnectionManager.Instance.IsOnline;
            bool sessionExpired = TokenRefresher.IsSessionExpired;
            // The state is read first, and the brush and text are then set through
            // Dispatcher.Invoke, so this works whichever thread raises the events.
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Being offline is checked before the session state, so an offline user never sees
                // the expired-session text.
                if (!isOnline)
                {
                    // orange background
                    this.BackgroundGrid.Background = new SolidColorBrush(Color.FromRgb(0xff, 0xa7, 0x26));
                    this.DescriptionLabel.Text = "Offline — wijzigingen worden lokaal bewaard";
                }
                else if (sessionExpired)
                {
                    // online but refresh token is dead - user must log in again to sync/save
                    this.BackgroundGrid.Background = new SolidColorBrush(Color.FromRgb(0xff, 0xa7, 0x26));
                    this.DescriptionLabel.Text = "Sessie verlopen — wijzigingen worden lokaal bewaard, log opnieuw in om te synchroniseren";
                }
                else
                {
                    this.BackgroundGrid.Background = new SolidColorBrush(Color.FromRgb(0xc8, 0xc8, 0xc8));
                    this.DescriptionLabel.Text = "";
                }
            }));
        }

        private void OnConnectionStatusChanged(object sender, EventArgs e)
        {
            SetConnectionInfo();
        }

        private void OnSessionExpired(object sender, EventArgs e)
        {
            SetConnectionInfo();
        }

        private void SetSyncResults(bool success)
        {
            string syncString = "Laatste synchr.: ";

            // Without a stored lastSync value the label shows "-" and no item count.
            var lastSync = LocalStorage.ConfigService.GetByKey("lastSync");
            if (lastSync != null)
            {
                // The stored value is parsed with the current culture and shown as day/month/year
                // with 24-hour time.
                DateTime syncTimestamp = DateTime.Parse(lastSync.Value);
                syncString += syncTimestamp.ToString("dd/MM/yyyy HH:mm:ss");

                // extra description fields
                Dictionary<string, int> itemCounts = SyncManager.GetSyncCounts();
                // The count is appended only when it is positive; with a total of 3 the label ends
                // with " | ongesynchroniseerde items: 3".
                if (itemCounts != null && itemCounts["total"] > 0)
                {
                    syncString += " | ongesynchroniseerde items: ";
                    syncString += itemCounts["total"].ToString();
                }
            }
            else
            {
                syncString += "-";
            }

            SyncStatusLabel.Text = syncString;
        }

        private async System.Threading.Tasks.Task DoSync()
        {
            // If a sync is already running, this returns at once and leaves the button and loader
            // as they are.
            if (SyncManager.isSyncing)
                return;

            // don't allow button press while sync is active
            SyncButton.IsEnabled = false;

            // loader animation
            loader.Visibility = Visibility.Visible;
            // Progress is created on the UI thread, so its reports from the background task update
            // the loader on the UI thread.
            var progressIndicator = new Progress<int>(x => loader.Value = x);

            //execute sync to server
            try
            {
                // The sync runs on a thread-pool thread, and its bool result is passed to
                // SetSyncResults after the await, back on the UI thread.
                SetSyncResults(await System.Threading.Tasks.Task.Run(() => SyncManager.ExecuteSynchronization(progressIndicator, false)));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "[UCConnectionStatus] Sync failed");
                // A failure is logged and the label is still rebuilt from whatever lastSync value
                // is stored.
                SetSyncResults(false);
            }
            finally
            {
                // end
                loader.Visibility = Visibility.Hidden;
                SyncButton.IsEnabled = true;
            }
        }

        private async void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            _ = DoSync();
        }

        private void ShowSyncStatus(object sender, RoutedEventArgs e)
        {
            new WSyncStatus().ShowDialog();
        }
    }
}
