/*
 * Shows the local sync state in a window: links to the local database file and log folder, the
 * number of unsynced items per entity kind, and a grid of recorded sync errors. The constructor
 * fills the labels from SyncManager.GetSyncCounts and then calls LoadSyncErrors. The retry
 * handlers reset entries through SyncErrorStore.Retry and then go through TriggerRetry, which
 * starts an upload and rebuilds the grid. CollectLogs_Click copies the log files to a temporary
 * folder and zips those copies to a path the user chooses.
 */
using ObriZa.DB;

using ObriZa.Interface;
using ObriZa.LocalStorage;
using ModernWpf.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for WSyncStatus.xaml
    /// </summary>
    public partial class WSyncStatus : Window
    {
	    public WSyncStatus()
	    {
		    InitializeComponent();

            localDatabaseLink.Content = LocalDbContext.GetFilePath();
            // The same logs path is built again in localLogsLink_Click and CollectLogs_Click, so
            // all three must stay identical.
            localLogsLink.Content = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriZa", "Logs");

            // Each label reads one fixed key from the returned counts, so these keys must match
            // the ones GetSyncCounts produces.
            var counts = SyncManager.GetSyncCounts();
            UnsyncedPlannen.Content = counts["plan"].ToString();
            UnsyncedAdressen.Content = counts["address"].ToString();
            UnsyncedPictogrammen.Content = counts["pictogram"].ToString();
            UnsyncedPictogramFolders.Content = counts["pictogramFolder"].ToString();
            UnsyncedAgents.Content = counts["agent"].ToString();
            UnsyncedProjecten.Content = counts["project"].ToString();
            UnsyncedTemplates.Content = counts["template"].ToString();

            LoadSyncErrors();
        }

        private void LoadSyncErrors()
        {
            var errors = SyncErrorStore.GetAll();
            // With no errors the panel is only hidden, and the grid and hint keep whatever they
            // held before.
            if (errors.Count == 0)
            {
                SyncErrorsPanel.Visibility = Visibility.Collapsed;
                return;
            }

            SyncErrorsPanel.Visibility = Visibility.Visible;
            // Descending on the bool puts permanent errors first, then higher attempt counts.
            // Status becomes "Geweigerd (403)" for a permanent error with status code 403,
            // "Geweigerd" when it has no code, and "Wacht" otherwise. RetrySelected_Click reads
            // EntityType and EntityId back from these rows by name.
            SyncErrorsGrid.ItemsSource = errors
                .OrderByDescending(e => e.IsPermanent)
                .ThenByDescending(e => e.AttemptCount)
                .Select(e => new
                {
                    e.EntityType,
                    e.EntityId,
                    e.AttemptCount,
                    e.LastError,
                    Status = e.IsPermanent ? $"Geweigerd{(e.StatusCode.HasValue ? $" ({e.StatusCode})" : "")}" : "Wacht"
                })
                .ToList();

            // The hint mentions refused items only when at least one error is permanent.
            var permanentCount = errors.Count(e => e.IsPermanent);
            SyncErrorsHint.Text = permanentCount > 0
                ? $"{permanentCount} item(s) werden door de server geweigerd en worden niet opnieuw geprobeerd. " +
                  "De overige items wachten op een verbinding en worden vanzelf verzonden."
                : "Deze items wachten op een verbinding en worden vanzelf opnieuw verzonden.";
        }

        private void RetrySelected_Click(object sender, RoutedEventArgs e)
        {
            // The rows are anonymous-type objects, so dynamic is used to reach their properties.
            // The casts below assume EntityType and EntityId hold strings.
            dynamic selected = SyncErrorsGrid.SelectedItem;
            if (selected == null)
            {
                MessageBox.Show("Selecteer eerst een item.", "Opnieuw proberen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SyncErrorStore.Retry((string) selected.EntityType, (string) selected.EntityId);
            TriggerRetry();
        }

        private void RetryAll_Click(object sender, RoutedEventArgs e)
        {
            // Every stored error is reset, permanent ones included.
            foreach (var error in SyncErrorStore.GetAll())
            {
                SyncErrorStore.Retry(error.EntityType, error.EntityId);
            }
            TriggerRetry();
        }

        private void TriggerRetry()
        {
            // The trigger is not awaited here, so the reload right after shows the store as left
            // by Retry, not the outcome of the upload.
            UploadQueue.TriggerAsync("manual-retry");
            LoadSyncErrors();
        }

        private void localDatabaseLink_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute hands the path to the shell, which opens it with the program the
            // shell associates with it.
            Process.Start(new ProcessStartInfo { FileName = LocalDbContext.GetFilePath(), UseShellExecute = true, Verb = "open" });
        }

        private void localLogsLink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo { FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriZa", "Logs"), UseShellExecute = true, Verb = "open" });
        }

        private void CollectLogs_Click(object? sender, RoutedEventArgs e)
        {
            string logsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriZa", "Logs");
            if (!Directory.Exists(logsDir))
            {
                MessageBox.Show("Log directory not found.", "Collect Logs", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only files named ObriZa_Log_*.txt directly in the logs folder are collected, not
            // those in subfolders.
            string[] files = Directory.GetFiles(logsDir, "ObriZa_Log_*.txt");
            if (files.Length == 0)
            {
                MessageBox.Show("No log files found to collect.", "Collect Logs", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The suggested name is stamped with local time in yyyyMMdd_HHmmss format.
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "ZIP Archive (*.zip)|*.zip",
                Title = "Save Log Files",
                FileName = $"ObriZa_Logs_{DateTime.Now:yyyyMMdd_HHmmss}.zip"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                // The Guid suffix gives each run its own temporary folder, so runs cannot collide.
                string tempDir = Path.Combine(Path.GetTempPath(), "ObriZaLogs_" + Guid.NewGuid().ToString());
                try
                {
                    Directory.CreateDirectory(tempDir);
                    var copiedFiles = new List<string>();

                    // We copy files to a temp directory to avoid file-lock errors with Serilog (FileShare.ReadWrite)
                    foreach (string file in files)
                    {
                        string dest = Path.Combine(tempDir, Path.GetFileName(file));
                        try
                        {
                            // A file that fails to copy is logged and skipped, so the archive may
                            // hold only some of the logs.
                            File.Copy(file, dest, true);
                            copiedFiles.Add(dest);
                        }
                        catch (IOException ioEx)
                        {
                            Serilog.Log.Warning(ioEx, $"Could not copy log file {Path.GetFileName(file)} to temporary location. It might still be locked.");
                        }
                    }

                    if (copiedFiles.Count == 0)
                    {
                        MessageBox.Show("No log files could be copied for zipping. They might all be in use.", "Collect Logs", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // This return still runs the finally block, which removes the temporary
                        // folder.
                        return;
                    }

                    string? directory = Path.GetDirectoryName(saveFileDialog.FileName);
                    if (directory != null && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // An existing target is deleted first because ZipFile.Open in Create mode
                    // fails when the file already exists.
                    if (File.Exists(saveFileDialog.FileName))
                    {
                        File.Delete(saveFileDialog.FileName);
                    }

                    using (var archive = System.IO.Compression.ZipFile.Open(saveFileDialog.FileName, System.IO.Compression.ZipArchiveMode.Create))
                    {
                        foreach (string file in copiedFiles)
                        {
                            // Entries use bare file names, so the archive is flat.
                            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, file, Path.GetFileName(file));
                        }
                    }

                    MessageBox.Show($"Log files succesvol opgeslagen:\n{saveFileDialog.FileName}", "Logs Collected", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // Any failure here, including the delete of an old archive or an error while
                    // zipping, is logged and reported to the user. The finally block still cleans
                    // up afterwards.
                    Serilog.Log.Error(ex, "Failed to create ZIP archive for logs.");
                    MessageBox.Show($"An error occurred while collecting logs: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Clean up temporary directory
                    if (Directory.Exists(tempDir))
                    {
                        // A cleanup failure is only logged, so it does not replace the result
                        // already shown.
                        try { Directory.Delete(tempDir, true); }
                        catch (Exception cleanupEx) { Serilog.Log.Warning(cleanupEx, "Failed to clean up temporary log copy directory."); }
                    }
                }
            }
        }
    }
}
