/*
 * Shows a print preview of a PlanView inside a chosen template and exports it to PDF or sends it
 * to a printer. Laden fetches the templates and selects the first one. Most UI changes then go
 * through Refresh: it rebuilds the template plan from the template bytes, shows the layer for the
 * chosen state, fits the zoom and repaints the SkiaSharp canvas from the plan's bitmap. The fields
 * templ, plan and childPlan are shared by all handlers. A small notice panel with a 10-second
 * timer reports exports and prints. The last PDF folder is stored through ConfigService under a
 * fixed key.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObriZa.Api;
using ObriZa.LocalStorage;
using ObriZa.Entities;
using System.ComponentModel;
using System.Linq;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for WAfdrukVoorbeeld.xaml
    /// </summary>
    public partial class WAfdrukVoorbeeld : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Replaced as a whole by Laden; the setter raises PropertyChanged so bindings on templates
        /// update.
        /// </summary>
        private ObservableCollection<Template> _templates;
        private Template _selectedTemplate;
        /// <summary>
        /// The plan being printed. This window edits its date, its layer visibility, its print
        /// state and its signatures directly, not a copy.
        /// </summary>
        public PlanView childPlan = null;
        /// <summary>
        /// When true, the date picker is disabled and the sign button stays hidden.
        /// </summary>
        public bool quickPrint = false;
        /// <summary>
        /// Template plan, rebuilt from the template data on every Refresh; it draws the frame and
        /// holds childPlan.
        /// </summary>
        public PlanView plan = null;
        /// <summary>
        /// The selected template; null until a selection is made, and LaadAfdrukvoorbeeld and
        /// printing return early while it is null.
        /// </summary>
        public Template templ = null;

        // The last folder that uitvoerbladen were saved to - suggested
        // pre-selected in the folder picker.
        private const string LastPdfFolderKey = "pdf.lastFolder";
        public ObservableCollection<Template> templates
        {
            get { return _templates; }
            set { _templates = value; RaisePropertyChanged("templates"); }
        }

        public Template selectedTemplate
        {
            get { return _selectedTemplate; }
        }

        /// <summary>
        /// Gives childPlan today's date if it has none, so the picker and the preview start with a
        /// value. Laden is async void, so the constructor returns before the templates arrive.
        /// </summary>
        public WAfdrukVoorbeeld(PlanView child, bool _quickPrint = false)
        {
            this.InitializeComponent();
            ((App)Application.Current).WindowPlace.Register(this, "WAfdrukVoorbeeld");
            this.DataContext = this;
            childPlan = child;
            quickPrint = _quickPrint;
            if (!childPlan.datum.HasValue)
                childPlan.datum = DateTime.Today;
            datePicker.SelectedDate = childPlan.datum;
            datePicker.IsEnabled = !quickPrint;

            Laden();
        }
        public async void Laden()
        {
            // Laden is async void, so the code after the await resumes on the UI thread and may
            // set ItemsSource directly.
            ObservableCollection<Template> items = new ObservableCollection<Template>(await TemplateProvider.GetAll());
            templates = items;

            // Only templates that carry Data are listed. Names containing "A3" come first because
            // false sorts before true, then alphabetical order applies: "B", "A4 staand", "A3
            // liggend" becomes "A3 liggend", "A4 staand", "B".
            ListBox1.ItemsSource = templates
                .Where(t => t.Data != null)
                .OrderBy(t => !t.Name.Contains("A3"))
                .ThenBy(t => t.Name);
            if (ListBox1.HasItems)
            {
                // Selects the first entry so a preview appears without any user action.
                ListBox1.SelectedIndex = 0;
                Refresh();
            }
        }

        void WAfdrukVoorbeeld_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void HerlaadAfdrukvoorbeeld()
        {
            // SelectedState index 0 maps to "BT"; any other index maps to "OT".
            LaadAfdrukvoorbeeld(templ, SelectedState.SelectedIndex == 0 ? "BT" : "OT");
        }

        /// <summary>
        /// Shows exactly one of the two state layers and sets childPlan.selectedPrintState to
        /// match; any value other than "BT" selects the designed state. If either layer is missing,
        /// nothing changes, including the print state.
        /// </summary>
        private void SetLayer(string BTOT = "BT")
        {
            Layer laagOntwerp = childPlan.FindLayer(PlanView.ontworpenToestandStr, null);
            Layer laagBestaand = childPlan.FindLayer(PlanView.bestaandeToestandStr, null);

            if (laagBestaand == null || laagOntwerp == null)
                return;

            if (BTOT == "BT")
            {
                laagOntwerp.visible = false;
                laagBestaand.visible = true;

                childPlan.selectedPrintState = PrintState.existing;
            }
            else
            {
                laagOntwerp.visible = true;
                laagBestaand.visible = false;
                childPlan.selectedPrintState = PrintState.designed;
            }
        }

        /// <summary>
        /// Builds a new plan from the template bytes on each call, so earlier zoom and size are
        /// discarded. Page bounds are set before the zoom fit, and childPlan is linked before the
        /// scale fit, which is given plan.
        /// </summary>
        public void LaadAfdrukvoorbeeld(Template t, string BTOT)
        {
            if (t == null)
                return;

            templ = t;
            templ.Data = t.Data;

            // Door te laden uit t.Data wordt plan niet geladen met Open(filename)
            // Dat zorgt ervoor dat een aantal eigenschapen niet ingevuld werden (zoals .filename etc.)
            // En dit zorgt voor bugs. Zie https://stackoverflow.com/questions/17489858/c-sharp-create-object-instance-without-calling-constructor
            PlanFile loader = new PlanFile();
            plan = loader.ReadPlanFromData(t.Data);

            plan.afdrukTemplateMode = true;
            plan.afdrukTemplate = t;
            plan.SetPageBounds();
            plan.isGridVisible = false;
            plan.childPlan = this.childPlan;
            plan.DoZoomFit();

            // When a custom tekenschaal is set, scale the canvas so the drawing is
            // rendered at that scale inside the frame, overriding auto-fit to the
            // afdrukbereik rectangle.
            float? customScale = GetCustomPrintScale();
            // A valid custom scale overrides the fit to the afdrukbereik; an empty or invalid
            // field falls back to that fit.
            if (customScale.HasValue)
                childPlan.DoZoomFitCustomScale(customScale.Value, plan);
            else
                childPlan.DoZoomFitAfdrukbereik();

            // Converts the canvas size from device-independent units to pixels: an 800-unit-wide
            // canvas at a DPI scale of 1.25 gives 1000 pixels.
            plan.SetSize((int)(canvas.ActualWidth * Global.GetDPIScale().x), (int)(canvas.ActualHeight * Global.GetDPIScale().y), 96);
            plan.RenderVariables();
        }

        /// <summary>
        /// Repeats the zoom fit because the canvas size or the scale may have changed since
        /// loading. Marking the plan dirty forces a new render, and InvalidateVisual makes
        /// PaintSurface copy the result.
        /// </summary>
        public void ReDraw()
        {
            if (plan == null)
                return;

            plan.DoZoomFit();

            if (childPlan != null)
            {
                float? customScale = GetCustomPrintScale();
                if (customScale.HasValue)
                    childPlan.DoZoomFitCustomScale(customScale.Value, plan);
                else
                    childPlan.DoZoomFitAfdrukbereik();
            }

            plan.isDirty = true;
            plan.Draw();
            canvas.InvalidateVisual();
        }

        void AUView_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            // Draws the plan's bitmap unscaled at the origin; the converted SKBitmap is disposed
            // after every paint. Nothing is drawn while plan or the bitmap is null.
            if (plan != null)
            {
                BitmapSource b = plan.GetBitmap();
                if (b != null)
                    using (SKBitmap skb = b.ToSKBitmap())
                        e.Surface.Canvas.DrawBitmap(skb, new SKPoint(0, 0));
            }
        }


        private void canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (plan != null)
            {
                // Clears the canvas of both plans before resizing to the new pixel size.
                // plan.childPlan is non-null here because LaadAfdrukvoorbeeld set it.
                plan.canvas = null;
                plan.childPlan.canvas = null;
                plan.SetSize((int)(canvas.ActualWidth * Global.GetDPIScale().x), (int)(canvas.ActualHeight * Global.GetDPIScale().y), 96);
                ReDraw();
            }
        }

        /// <summary>
        /// The preview takes no mouse input; these handlers do nothing.
        /// </summary>
        private void canvas_MouseWheel(object sender, MouseWheelEventArgs e) { }
        private void canvas_MouseMove(object sender, MouseEventArgs e) { }
        private void canvas_MouseDown(object sender, MouseButtonEventArgs e) { }
        private void canvas_MouseUp(object sender, MouseButtonEventArgs e) { }

        /// <summary>
        /// Builds "[Project_]Street_Number[_suffix]_plan[_BTOT]" and then sanitizes it. For
        /// example, project "P1", street "Kerkstraat", number "12", an empty suffix and "BT" give
        /// "P1_Kerkstraat_12_plan_BT". "BTOT2" adds no mode tag because the export adds _BT and _OT
        /// itself. Without an address the result is "adruk", even when there is a project.
        /// </summary>
        private string GetDefaultFilename(string BTOT)
        {
            Address address = childPlan.addressData;
            Project project = childPlan.projectData;

            string prefix = "";
            if (project != null)
                prefix = $"{project.Name}_";
            if (address != null)
            {
                string suffix = Revisions.Suffix(childPlan.planData);
                string number = (suffix == "" ? address.Number : address.Number + "_" + suffix);
                if (BTOT == "BTOT2")
                {
                    return FileNames.Sanitize($"{prefix}{address.Street}_{number}_plan");
                }
                else
                {
                    return FileNames.Sanitize($"{prefix}{address.Street}_{number}_plan_{BTOT}");
                }
            }
            return "adruk";
        }

        private void MenuOpslaan_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag chooses the export mode; an item without a string Tag exports
            // "BTOT".
            string BTOT = (sender as MenuItem)?.Tag as string ?? "BTOT";
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.FileName = GetDefaultFilename(BTOT);
            saveFileDialog.Filter = "PDF file (*.PDF)|*.pdf";
            string lastFolder = LastPdfFolder();
            if (lastFolder != null)
                saveFileDialog.InitialDirectory = lastFolder;

            if ((bool)saveFileDialog.ShowDialog(this))
            {
                string filename = saveFileDialog.FileName;
                // The folder is remembered only after a successful export, so a failed save does
                // not change the suggested folder.
                if (TryGeneratePDF(filename, BTOT))
                    RememberPdfFolder(System.IO.Path.GetDirectoryName(filename));
            }
        }

        /// <summary>
        /// Returns the stored folder only while it still exists. Otherwise it returns null, so
        /// callers fall back to a picker or to the dialog's default.
        /// </summary>
        private static string LastPdfFolder()
        {
            string path = ConfigService.GetByKey(LastPdfFolderKey)?.Value;
            return !string.IsNullOrEmpty(path) && System.IO.Directory.Exists(path) ? path : null;
        }

        private static void RememberPdfFolder(string folder)
        {
            // Empty or null folders are not stored.
            if (!string.IsNullOrEmpty(folder))
                ConfigService.SetByKey(LastPdfFolderKey, "string", folder);
        }

        /// <summary>Folder-only picker.</summary>
        private static string KiesPdfMap()
        {
            // The picker starts in the remembered folder, or in My Documents if there is none.
            // Cancel returns null.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Map voor de PDF's",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                SelectedPath = LastPdfFolder() ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            })
            {
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Quick export of both states: it asks for a folder only when none is remembered, and it
        /// writes without a file dialog. It then records the two files the export produces, for the
        /// notice buttons.
        /// </summary>
        private void MenuPdfBtOt_Click(object sender, RoutedEventArgs e)
        {
            string folder = LastPdfFolder() ?? KiesPdfMap();
            if (folder == null)
                return;

            string filename = System.IO.Path.Combine(folder, GetDefaultFilename("BTOT2") + ".pdf");
            if (!TryGeneratePDF(filename, "BTOT2"))
                return;

            RememberPdfFolder(folder);

            // BTOT2 writes name + "_BT.pdf" and name + "_OT.pdf"
            string baseName = System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(filename));
            // With folder C:\Plans and "X_plan.pdf", this gives C:\Plans\X_plan_BT.pdf and
            // C:\Plans\X_plan_OT.pdf.
            lastPdfFiles = new List<string> { baseName + "_BT.pdf", baseName + "_OT.pdf" };

            ShowPdfNotice(folder);
        }

        // The notice is a small panel rendered on top of the plan preview; it
        // closes itself after a while, and its buttons let the user open the
        // folder in Explorer or move the PDFs elsewhere.
        private readonly DispatcherTimer pdfNoticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// The files the notice buttons act on. Replaced after each quick export and after each
        /// successful move.
        /// </summary>
        private List<string> lastPdfFiles = new List<string>();

        private void ShowPdfNotice(string folder)
        {
            // The text names two PDFs because only the BTOT2 export calls this.
            ShowNotice("2 PDF's opgeslagen in " + folder, true);
        }

        /// <summary>Toont het korte bericht rechtsonder (zelfde kader als bij de
        /// PDF-export) de knoppen hebben geen betekenis bij een bericht zonder bestanden</summary>
        private void ShowNotice(string text, bool folderButtons)
        {
            // Stopping and restarting the timer gives each new notice a full 10 seconds. Removing
            // the handler before adding it keeps a single Tick subscription.
            PdfNoticeText.Text = text;
            BPdfMapOpenen.Visibility = BPdfAndereMap.Visibility = folderButtons ? Visibility.Visible : Visibility.Collapsed;
            PdfNotice.Visibility = Visibility.Visible;
            pdfNoticeTimer.Stop();
            pdfNoticeTimer.Tick -= PdfNoticeTimer_Tick;
            pdfNoticeTimer.Tick += PdfNoticeTimer_Tick;
            pdfNoticeTimer.Start();
        }

        private void PdfNoticeTimer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer here makes each notice hide only once.
            pdfNoticeTimer.Stop();
            PdfNotice.Visibility = Visibility.Collapsed;
        }

        private void BPdfMapOpenen_Click(object sender, RoutedEventArgs e)
        {
            // Opens Explorer with the first PDF that still exists selected. If none exists, it
            // opens the remembered folder; if that is gone too, nothing happens.
            string firstFile = lastPdfFiles.FirstOrDefault(System.IO.File.Exists);
            if (firstFile != null)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{firstFile}\"") { UseShellExecute = true });
            else if (LastPdfFolder() is string folder)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }

        private void BPdfAndereMap_Click(object sender, RoutedEventArgs e)
        {
            // The timer is paused while the picker is open so the notice stays visible; Cancel
            // resumes it.
            pdfNoticeTimer.Stop();

            string newFolder = KiesPdfMap();
            if (newFolder == null)
            {
                pdfNoticeTimer.Start();
                return;
            }

            try
            {
                List<string> moved = new List<string>();
                // Files that no longer exist are skipped and dropped from the new list. A target
                // with the same name is overwritten.
                foreach (string path in lastPdfFiles.Where(System.IO.File.Exists))
                {
                    string target = System.IO.Path.Combine(newFolder, System.IO.Path.GetFileName(path));
                    // When source and target resolve to the same path, compared without case, the
                    // move is skipped but the file stays in the list.
                    if (!string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                        System.IO.File.Move(path, target, overwrite: true);
                    moved.Add(target);
                }
                lastPdfFiles = moved;
                RememberPdfFolder(newFolder);
                ShowPdfNotice(newFolder);
            }
            catch (Exception ex)
            {
                // If a move fails partway, files moved earlier stay moved, and lastPdfFiles and
                // the remembered folder keep their old values.
                Serilog.Log.Warning(ex, "Moving PDFs to {Folder} failed", newFolder);
                MessageBox.Show(this, "De PDF's konden niet naar " + newFolder + " verplaatst worden.\n" + ex.Message,
                    Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void MenuPrinten_Click(object sender, RoutedEventArgs e)
        {
            // The Tag chooses the mode; without one, the "BT" state is printed.
            string BTOT = (sender as MenuItem)?.Tag as string ?? "BT";
            if (templ == null)
                return;

            if (PlanPrinter.InstalledPrinters().Count == 0)
            {
                MessageBox.Show(this, "Er is geen printer geïnstalleerd.", Global.Config.CompanyName);
                return;
            }

            using (var dialog = new System.Windows.Forms.PrintDialog
            {
                UseEXDialog = true,
                AllowSomePages = false,
                AllowSelection = false,
                AllowPrintToFile = false,
            })
            {
                // Preselects the printer from the last remembered print job, if there is one.
                string preferred = PlanPrinter.PreferredPrinter();
                if (preferred != null)
                    dialog.PrinterSettings.PrinterName = preferred;
                if (dialog.ShowDialog(new Win32Owner(this)) != System.Windows.Forms.DialogResult.OK)
                    return;

                // Bundles the template, printer, mode and both scales. A null custom scale is
                // passed as null.
                var choice = new PlanPrinter.Choice(templ, dialog.PrinterSettings.PrinterName, BTOT,
                    GetCustomPrintScale(), GetCustomOTScale());
                // The button is disabled and the wait cursor is shown during the await so no
                // second print starts. The finally block restores both, even on failure.
                PrintButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    await PlanPrinter.PrintAsync(childPlan, choice, dialog.PrinterSettings.Copies);
                    // The choice is remembered only after a successful print, as the notice tells
                    // the user.
                    PlanPrinter.Remember(choice);
                    ShowNotice("Naar " + choice.Printer + " gestuurd. De knop Printen in het plan print voortaan zo.", false);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "[WAfdrukVoorbeeld] Printing on {Printer} failed", choice.Printer);
                    MessageBox.Show(this, "Printen op " + choice.Printer + " is mislukt.\n\n" + ex.Message,
                        Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                    PrintButton.IsEnabled = true;
                }
            }
        }

        /// <summary>Parent window for the native print dialog - WPF windows do not
        /// expose their HWND through a cast.</summary>
        private sealed class Win32Owner : System.Windows.Forms.IWin32Window
        {
            /// <summary>
            /// Takes the WPF window's HWND through WindowInteropHelper so the WinForms dialog can
            /// be owned by this window.
            /// </summary>
            public Win32Owner(Window w) { Handle = new System.Windows.Interop.WindowInteropHelper(w).Handle; }

            public IntPtr Handle { get; }
        }

        /// <summary>
        /// Accepts a comma as the decimal separator and values in (0, 10]; empty, invalid or
        /// out-of-range text gives 1. For example, "0,5" gives 0.5 and "12" gives 1.
        /// </summary>
        private float GetCustomOTScale()
        {
            string scale = TBOTScale.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(scale))
                return 1f;
            scale = scale.Replace(',', '.');
            if (float.TryParse(scale, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && value > 0 && value <= 10)
                return value;
            return 1f;
        }

        private bool TryGeneratePDF(string filename, string BTOT)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                PDFExporter exporter = new PDFExporter(childPlan, templ);
                exporter.ExportTo(filename, BTOT, GetCustomOTScale());
                return true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PDF export to {Path} failed", filename);
                // An inner IOException gets a hint about the file being open elsewhere; any other
                // error shows its own message.
                string detail = ex.InnerException is IOException
                    ? "Is het bestand nog open in een ander programma?"
                    : ex.Message;
                MessageBox.Show(this, "De PDF kon niet opgeslagen worden.\n" + detail,
                    Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // Rebuilds the preview after every export attempt, successful or not.
                Refresh();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Rebuilds the template plan, applies the state layer and then redraws, so the drawn
        /// bitmap shows the selected state. Every step tolerates a null template or plan, so
        /// Refresh is safe to call before templates have loaded.
        /// </summary>
        public void Refresh()
        {
            HerlaadAfdrukvoorbeeld();
            SetLayer(SelectedState.SelectedIndex == 0 ? "BT" : "OT");
            ReDraw();
        }

        private async void Template_Selected(object sender, SelectionChangedEventArgs e)
        {
            // Index -1, when the selection is cleared, keeps the previous template.
            if (ListBox1.SelectedIndex >= 0)
            {
                templ = (Template)ListBox1.SelectedItem;
                Refresh();
            }

            // Buttons tonen
            SavePDFButton.Visibility = Visibility.Visible;
            SavePDFBTOTButton.Visibility = Visibility.Visible;
            PrintButton.Visibility = Visibility.Visible;
            SignButton.Visibility = quickPrint ? Visibility.Hidden : Visibility.Visible;
            SelectedState.Visibility = Visibility.Visible;
        }

        private void MenuSign_Click(object sender, RoutedEventArgs e)
        {
            if (childPlan == null)
                return;

            byte[] signature;
            // Index 0 edits the existing-state signature; any other index edits the designed-state
            // signature.
            if (SelectedState.SelectedIndex == 0)
                signature = childPlan.planData.ExistingStateSignature;
            else
                signature = childPlan.planData.DesignedStateSignature;

            WSign ws = new WSign(signature);
            ws.ShowDialog();

            // The new bytes are stored on planData only when the dialog returns true; Cancel
            // leaves the stored signature unchanged.
            if (ws.DialogResult == true)
            {
                byte[] sign = ws.Signature;

                if (SelectedState.SelectedIndex == 0)
                    childPlan.planData.ExistingStateSignature = sign;
                else
                    childPlan.planData.DesignedStateSignature = sign;

                Refresh();
            }
        }

        private void SelectedState_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (childPlan == null)
                return;

            if (SelectedState.SelectedIndex == 0)
            {
                // Refresh sets the print state again through SetLayer from the same index, unless
                // a state layer is missing.
                childPlan.selectedPrintState = PrintState.existing;
            }
            else
            {
                childPlan.selectedPrintState = PrintState.designed;
            }

            Refresh();
        }

        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (childPlan != null)
            {
                // Writes the date back to childPlan itself, not only to the preview.
                childPlan.datum = datePicker.SelectedDate;
                Refresh();
            }
        }

        /// <summary>
        /// Parse the user-typed custom tekenschaal. Accepts either
        /// "1 : 50" or "1/50" form, plus any whitespace. Returns null when
        /// the field is empty or unparseable, so the caller can fall back to
        /// the default fit-to-afdrukbereik behaviour.
        /// </summary>
        private float? GetCustomPrintScale()
        {
            string raw = TBCustomScale.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(raw))
                return null;

            // "1 : n" or "1/n" - split on ':' or '/' and trim the parts
            if (raw.Contains(":"))
            {
                // "1 : 50" splits into "1 " and " 50" and gives 50. "2:50", "1:2:3" and "1:2,5"
                // give null, because the comma does not parse under the invariant culture. Text
                // with a ':' never reaches the '/' branch.
                string[] parts = raw.Split(':');
                if (parts.Length == 2 && parts[0].Trim() == "1")
                {
                    if (float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float val) && val > 0 && val < 10000)
                        return val;
                }
            }
            else if (raw.Contains("/"))
            {
                string[] parts = raw.Split('/');
                if (parts.Length == 2 && parts[0].Trim() == "1")
                {
                    if (float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float val) && val > 0 && val < 10000)
                        return val;
                }
            }
            else
            {
                // Pure number: treat as "1 : n"
                if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float val) && val > 0 && val < 10000)
                    return val;
            }

            return null;
        }

        private void TBCustomScale_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refreshes on every keystroke once a preview exists. Half-typed text such as "1:"
            // parses as null, so the preview briefly falls back to the afdrukbereik fit.
            if (plan != null && childPlan != null)
                Refresh();
        }
    }
}
