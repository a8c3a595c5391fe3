/*
 * A dialog that exports PDF plans for every address of one project into a chosen folder. On load
 * it fills the template, state and file-name choices and proposes a folder under My Documents.
 * BStart_Click checks the choices, creates the folder, locks the controls through ToggleUI and
 * awaits RunExportAsync. RunExportAsync walks the addresses, loads each one's latest plan and lot,
 * and writes one or two PDFs per address through PDFExporter. While a run is active, _isRunning
 * and _cts let the cancel button stop it instead of closing the window; an export failure ends the
 * run and its message appears in TBStatus.
 */
using ObriZa.Api;
using ObriZa.Entities;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObriZa
{
    public partial class WBulkPrintOptions : Window
    {
        /// <summary>
        /// Its Id selects the addresses; its Number, Name and Id feed the default folder and the
        /// file names.
        /// </summary>
        private readonly ProjectExtended _project;
        /// <summary>
        /// A new source is made for each run in BStart_Click and cancelled by BCancel_Click. The
        /// token is checked only before each address, so an export already under way finishes
        /// first.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;
        /// <summary>
        /// Set only through ToggleUI. It is true during a run, which blocks a second start and
        /// turns Cancel into a cancel request.
        /// </summary>
        private bool _isRunning = false;

        public WBulkPrintOptions(ProjectExtended project)
        {
            InitializeComponent();
            _project = project;
            // Setup waits for Loaded because it awaits TemplateProvider; the handler catches its
            // own exceptions since it is async void.
            this.Loaded += WBulkPrintOptions_Loaded;
        }

        private async void WBulkPrintOptions_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                TBStatus.Text = string.Empty;

                // Load templates and populate combobox
                var templates = await TemplateProvider.GetAll();
                // Keeps only templates with Data and lists names containing "A3" first, because
                // false sorts before true; the rest follow by name. For example, "B", "A3 plan",
                // "A" becomes "A3 plan", "A", "B". A null result gives an empty list and nothing
                // selected.
                var templList = templates?.Where(t => t.Data != null).OrderBy(t => !t.Name.Contains("A3")).ThenBy(t => t.Name).ToList() ?? new List<Template>();
                CBTemplate.ItemsSource = templList;
                if (templList.Count > 0) CBTemplate.SelectedIndex = 0;

                // Default state selection
                CBState.SelectedIndex = 2; // both

                // File name tag default selection (ProjectNumber)
                CBFileName.SelectedIndex = 0;

                // default folder in UI: Documents\BralatraExports\{ProjectNumber}
                var defaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BralatraExports", Sanitize(_project.Number ?? _project.Name ?? _project.Id));
                // The folder name takes Number, or Name when Number is null, or Id. Unlike
                // GetProjectNumber, a blank Number is kept here.
                TBFolder.Text = defaultFolder;
                // no silent creation - create folder only when user starts export
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WBulkPrintOptions_Loaded: Failed to load templates or init defaults for project {ProjectId}", _project?.Id);
                MessageBox.Show("Fout bij laden van templates: " + ex.Message);
            }
        }

        private void BChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            // A WinForms dialog used from WPF and disposed by the using block; cancelling it keeps
            // the current folder text.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.ShowNewFolderButton = true;
                dlg.Description = "Kies exportmap";
                var res = dlg.ShowDialog();
                if (res == System.Windows.Forms.DialogResult.OK)
                {
                    TBFolder.Text = dlg.SelectedPath;
                }
            }
        }

        // Start export
        private async void BStart_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second start; ToggleUI also disables BStart for the length of the
            // run.
            if (_isRunning) return;

            var selectedTemplate = CBTemplate.SelectedItem as Template;
            if (selectedTemplate == null)
            {
                MessageBox.Show("Selecteer een template.");
                return;
            }

            if (string.IsNullOrWhiteSpace(TBFolder.Text))
            {
                MessageBox.Show("Selecteer een doelmap.");
                return;
            }

            // Create target folder only when user starts the action
            try { if (!Directory.Exists(TBFolder.Text)) Directory.CreateDirectory(TBFolder.Text); }
            catch (Exception exDir) { MessageBox.Show("Kan doelmap niet aanmaken: " + exDir.Message); return; }

            // Reads the Tag strings of the selected items. With no selection or no string tag, the
            // state falls back to "BTOT" and the file name to "ProjectName". RunExportAsync treats
            // any state other than "BT", "OT" or "BTOT2" as the combined export.
            var stateTag = (CBState.SelectedItem as ComboBoxItem)?.Tag as string ?? "BTOT";
            var skipEmpty = CBSkipEmpty.IsChecked ?? false;
            var openFolder = CBOpenFolder.IsChecked ?? false;
            var fileNameTag = (CBFileName.SelectedItem as ComboBoxItem)?.Tag as string ?? "ProjectName";

            Log.Information("Bulk export starting. Project={ProjectId}, Template={TemplateName}, StateTag={StateTag}, SkipEmpty={SkipEmpty}, Folder={Folder}, OpenFolder={OpenFolder}", _project?.Id, (CBTemplate.SelectedItem as Template)?.Name, stateTag, skipEmpty, TBFolder.Text, openFolder);

            // Locks the controls before the await so they stay locked for the whole run. The
            // finally block unlocks them even if RunExportAsync throws.
            ToggleUI(false);
            _cts = new System.Threading.CancellationTokenSource();
            try
            {
                await RunExportAsync(selectedTemplate, stateTag, fileNameTag, skipEmpty, TBFolder.Text, openFolder, _cts.Token);
            }
            finally
            {
                ToggleUI(true);
            }
        }

        private void BCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isRunning)
            {
                // Only signals cancellation; the window stays open, and RunExportAsync reports
                // "Geannuleerd." at its next check.
                _cts?.Cancel();
                return;
            }
            this.Close();
        }

        /// <summary>
        /// The enabled argument is the inverse of running. When re-enabling, TBStatus keeps
        /// whatever RunExportAsync last wrote, such as "Klaar." or an error.
        /// </summary>
        private void ToggleUI(bool enabled)
        {
            _isRunning = !enabled;
            CBTemplate.IsEnabled = enabled;
            CBState.IsEnabled = enabled;
            CBSkipEmpty.IsEnabled = enabled;
            CBOpenFolder.IsEnabled = enabled;
            TBFolder.IsEnabled = enabled;
            BChooseFolder.IsEnabled = enabled;
            BStart.IsEnabled = enabled;
            progressBar.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            TBStatus.Text = enabled ? TBStatus.Text : "Bezig met exporteren...";
        }

        /// <summary>
        /// Runs on the UI context, so the progress and status updates between awaits touch the
        /// controls directly. For each address it skips a null entry or one without plan data. It
        /// then builds a plan view, attaches the address, project and plan, and updates the default
        /// print area from the lot. Next it detects which states have content and exports according
        /// to stateTag and skipEmpty. Cancellation and every other exception are caught at the end
        /// and shown in TBStatus, so nothing reaches BStart_Click.
        /// </summary>
        private async Task RunExportAsync(Template templ, string stateTag, string fileNameTag, bool skipEmpty, string folder, bool openFolder, System.Threading.CancellationToken token)
        {
            try
            {
                // With no addresses the method returns at once, and the folder is not opened.
                var addresses = await AddressProvider.GetAll(_project.Id);
                if (addresses == null || addresses.Count == 0)
                {
                    TBStatus.Text = "Geen adressen gevonden.";
                    Log.Warning("Bulk export: no addresses found for project {ProjectId}", _project?.Id);
                    return;
                }

                int total = addresses.Count; int index = 0;
                // The bar's maximum is the address count, and each address moves it in two half
                // steps.
                progressBar.Minimum = 0; progressBar.Maximum = total; progressBar.Value = 0;

                foreach (var addr in addresses)
                {
                    // Cancellation is checked once per address, before any of that address's work.
                    token.ThrowIfCancellationRequested();
                    index++;
                    TBStatus.Text = $"{index}/{total}: {addr.Street} {addr.Number}";
                    // The half step marks the address as in progress: the third of ten shows 2.5
                    // until it is done, then 3. A skipped address leaves the bar at its half step.
                    progressBar.Value = index - 0.5;

                    Log.Information("Bulk export: processing address {AddressId} - {Street} {Number}", addr?.Id, addr?.Street, addr?.Number);

                    // defensive null check
                    if (addr == null)
                    {
                        Log.Warning("Bulk export: encountered null address in list, skipping.");
                        continue;
                    }

                    // get latest plan for address
                    var plan = await PlanProvider.GetLatestPlanForAddress(addr);
                    // An address with no latest plan, or a plan without Data, is skipped without a
                    // file, and the run continues.
                    if (plan == null || plan.Data == null)
                    {
                        Log.Warning("Bulk export: no plan data for address {AddressId}", addr?.Id);
                        continue;
                    }

                    var pf = new PlanFile();
                    // The view receives the address, project and plan before the print area is
                    // updated from the lot and before export.
                    var planView = pf.ReadPlanFromData(plan.Data);
                    planView.AttachToAddress(addr);
                    planView.projectData = _project;
                    planView.planData = plan;
                    var pv = planView;

                    // load lot for address to update the default print area
                    var lot = await AddressProvider.GetAdressLot(addr, false);
                    pv.UpdateDefaultAfdrukbereik(lot);

                    // compute which states exist in this plan
                    bool includeBT = false, includeOT = false;
                    try
                    {
                        // These flags matter only when skipEmpty is set. Without it every branch
                        // below writes its files whatever the plan contains.
                        var (bt, ot) = planView.GetPrintableContentStates();
                        includeBT = bt;
                        includeOT = ot;
                    }
                    catch (Exception stateEx)
                    {
                        // Falling back to both states means a detection failure never causes a
                        // file to be skipped.
                        Log.Error(stateEx, "Bulk export: GetPrintableContentStates failed for address {AddressId}. Proceeding with both=true.", addr?.Id);
                        // default to both if state detection fails
                        includeBT = true;
                        includeOT = true;
                    }

                    // One exporter per address, reused when BTOT2 writes two files.
                    var exporter = new PDFExporter(planView, templ);

                    // determine filename base using selected tag
                    // get project label according to selected tag
                    string projLabel = GetProjectFileLabel(fileNameTag);
                    // An empty suffix leaves just the house number. With a suffix such as "B",
                    // number 12 becomes "12_B"; with label "P100" and street "Kerkstraat" the base
                    // is "P100_Kerkstraat_12_B_plan" before Sanitize cleans the whole string.
                    var revision = Revisions.Suffix(plan);
                    var numberOrRev = revision == "" ? addr.Number : addr.Number + "_" + revision;
                    var baseFileName = Sanitize(projLabel + "_" + addr.Street + "_" + numberOrRev + "_plan");

                    // Now perform export respecting skipEmpty and actual plan contents
                    if (stateTag == "BT")
                    {
                        // Without skipEmpty the BT file is written even when the plan has no BT
                        // content.
                        if (!skipEmpty || includeBT)
                        {
                            var path = Path.Combine(folder, baseFileName + "_BT.pdf");
                            try
                            {
                                exporter.ExportTo(path, "BT", 1.0f);
                                Log.Information("Bulk export: exported BT -> {Path}", path);
                            }
                            catch (Exception exBt)
                            {
                                Log.Error(exBt, "Bulk export: export failed (BT) for address {AddressId} to {Path}", addr?.Id, path);
                                // Rethrowing ends the whole run through the outer catch; files
                                // already written stay in the folder.
                                throw;
                            }
                        }

                    }
                    else if (stateTag == "OT")
                    {
                        // Same rule as BT: with skipEmpty, a plan without OT content gets no file.
                        if (!skipEmpty || includeOT)
                        {
                            var path = Path.Combine(folder, baseFileName + "_OT.pdf");
                            try
                            {
                                exporter.ExportTo(path, "OT", 1.0f);
                                Log.Information("Bulk export: exported OT -> {Path}", path);
                            }
                            catch (Exception exOt)
                            {
                                Log.Error(exOt, "Bulk export: export failed (OT) for address {AddressId} to {Path}", addr?.Id, path);
                                throw;
                            }
                        }
                    }
                    else if (stateTag == "BTOT2")
                    {
                        // BTOT2 writes two separate files, each gated on its own state. For
                        // example, skipEmpty with only OT content writes just _OT.pdf.
                        if (!skipEmpty || includeBT)
                        {
                            var pathBt = Path.Combine(folder, baseFileName + "_BT.pdf");
                            try
                            {
                                exporter.ExportTo(pathBt, "BT", 1.0f);
                                Log.Information("Bulk export: exported BT -> {Path}", pathBt);
                            }
                            catch (Exception exBt2)
                            {
                                Log.Error(exBt2, "Bulk export: export failed (BT/BTOT2) for address {AddressId} to {Path}", addr?.Id, pathBt);
                                throw;
                            }
                        }

                        if (!skipEmpty || includeOT)
                        {
                            var pathOt = Path.Combine(folder, baseFileName + "_OT.pdf");
                            try
                            {
                                exporter.ExportTo(pathOt, "OT", 1.0f);
                                Log.Information("Bulk export: exported OT -> {Path}", pathOt);
                            }
                            catch (Exception exOt2)
                            {
                                Log.Error(exOt2, "Bulk export: export failed (OT/BTOT2) for address {AddressId} to {Path}", addr?.Id, pathOt);
                                throw;
                            }
                        }
                    }
                    else // both
                    {
                        // With skipEmpty the combined mode picks the narrowest output. Both states
                        // give one unsuffixed combined PDF, one state gives that state's suffixed
                        // file, and neither gives no file for this address.
                        if (skipEmpty)
                        {
                            if (includeBT && includeOT)
                            {
                                var path = Path.Combine(folder, baseFileName + ".pdf");
                                try
                                {
                                    exporter.ExportTo(path, "BTOT", 1.0f);
                                    Log.Information("Bulk export: exported BTOT -> {Path}", path);
                                }
                                catch (Exception exBoth)
                                {
                                    Log.Error(exBoth, "Bulk export: export failed (BTOT) for address {AddressId} to {Path}", addr?.Id, path);
                                    throw;
                                }
                            }
                            else if (includeBT)
                            {
                                var path = Path.Combine(folder, baseFileName + "_BT.pdf");
                                try
                                {
                                    exporter.ExportTo(path, "BT", 1.0f);
                                    Log.Information("Bulk export: exported BT -> {Path}", path);
                                }
                                catch (Exception ex) { Log.Error(ex, "Bulk export: export failed (BT from BTOT) for address {AddressId} to {Path}", addr?.Id, path); throw; }
                            }
                            else if (includeOT)
                            {
                                var path = Path.Combine(folder, baseFileName + "_OT.pdf");
                                try
                                {
                                    exporter.ExportTo(path, "OT", 1.0f);
                                    Log.Information("Bulk export: exported OT -> {Path}", path);
                                }
                                catch (Exception ex) { Log.Error(ex, "Bulk export: export failed (OT from BTOT) for address {AddressId} to {Path}", addr?.Id, path); throw; }
                            }
                        }
                        else
                        {
                            // Without skipEmpty the combined mode always writes a single combined
                            // file, regardless of content.
                            var path = Path.Combine(folder, baseFileName + ".pdf");
                            try
                            {
                                exporter.ExportTo(path, "BTOT", 1.0f);
                                Log.Information("Bulk export: exported BTOT -> {Path}", path);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "Bulk export: export failed (BTOT) for address {AddressId} to {Path}", addr?.Id, path);
                                throw;
                            }
                        }
                    }

                    // Completes the full step for this address; skipped addresses never reach this
                    // line.
                    progressBar.Value = index;
                }

                // Reached only after every address is processed or skipped; skipped ones are not
                // reported in the status.
                TBStatus.Text = "Klaar.";
                Log.Information("Bulk export completed for project {ProjectId}. Folder={Folder}", _project?.Id, folder);
                if (openFolder)
                {
                    // Opens the folder through the shell; any failure is ignored and the status
                    // stays "Klaar.".
                    try { Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true, Verb = "open" }); } catch { }
                }
            }
            catch (OperationCanceledException)
            {
                // Files written before cancellation remain in the folder.
                TBStatus.Text = "Geannuleerd.";
                Log.Warning("Bulk export: cancelled for project {ProjectId}", _project?.Id);
            }
            catch (Exception ex)
            {
                TBStatus.Text = "Fout: " + ex.Message;
                Log.Error(ex, "Bulk export: failure for project {ProjectId}", _project?.Id);
            }
        }

        /// <summary>
        /// Any tag other than "ProjectNumber", including the "ProjectName" fallback, gives the
        /// name-first order.
        /// </summary>
        private string GetProjectFileLabel(string fileNameTag)
        {
            if (fileNameTag == "ProjectNumber") return GetProjectNumber();
            return GetProjectName();
        }

        /// <summary>
        /// Falls back from Number to Name to Id, skipping null or blank values; Id is returned even
        /// if it is blank.
        /// </summary>
        private string GetProjectNumber()
        {
            if (!string.IsNullOrWhiteSpace(_project?.Number)) return _project.Number;
            if (!string.IsNullOrWhiteSpace(_project?.Name)) return _project.Name;
            return _project.Id;
        }

        /// <summary>
        /// Mirror of GetProjectNumber with Name tried first.
        /// </summary>
        private string GetProjectName()
        {
            if (!string.IsNullOrWhiteSpace(_project?.Name)) return _project.Name;
            if (!string.IsNullOrWhiteSpace(_project?.Number)) return _project.Number;
            return _project.Id;
        }

        /// <summary>
        /// The same sanitizer serves both the default folder name and every export file name.
        /// </summary>
        private static string Sanitize(string name) => FileNames.Sanitize(name);
    }
}
