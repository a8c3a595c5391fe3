using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObriZa.Api;
using ObriZa.Diagnostics;
using ObriZa.Entities;
using ObriZa.LocalStorage;
using Newtonsoft.Json.Linq;
using Serilog;

namespace ObriZa
{
    /// <summary>
    /// The plan editor: shows the bitmap that PlanView renders, hands mouse, wheel and keys to
    /// it, and hosts the toolbar and the panels (layers, object palette, property editors,
    /// images, pictograms).
    /// </summary>
    public partial class UCPlan : UserControl
    {
        public PlanView plan;

        /// <summary>Snapshot() of the plan as last loaded or saved, to tell whether there are changes.</summary>
        string savedJson;
        /// <summary>The plan file as last loaded or saved: the state before the first undo step.</summary>
        byte[] openedData;
        bool zoomedToFit = false;
        Vec2f dpiScale = new Vec2f(1, 1);

        public UCPlan()
        {
            InitializeComponent();
            CBFloor.ItemsSource = new List<string> { "-1", "0", "1", "2", "3" };
        }

        /// <summary>
        /// Builds the PlanView for a stored plan: an empty plan gets the default layers, the parcel
        /// as print area and the GRB base data; otherwise the plan file is read. totaalPlan opens
        /// an overview plan, which cannot be saved.
        /// </summary>
        public async Task initFromPlanAsync(Plan planData, Address address, Project project, bool totaalPlan = false)
        {
            using (PerfMetrics.Measure("editor.open"))
            {
                PlanView pv;
                bool isNew = planData.Data == null || planData.Data.Length == 0;

                PlanLoadingManager.Instance.ProgressMessage = "plan inlezen";
                if (isNew)
                {
                    pv = new PlanView(planData);
                    pv.Setup();
                }
                else
                {
                    pv = new PlanFile().ReadPlanFromData(planData.Data);
                }

                pv.planData = planData;
                pv.planId = planData.Id;
                pv.projectData = project;
                pv.totaalPlanMode = totaalPlan;
                pv.SetPageBounds();
                pv.AttachToAddress(address);
                if (!isNew) pv.InsertTotalLayersIfNotExist();
                // The editor opens on the existing state (a stored plan would open on the hidden print
                // area), as undo reopens it, so undoing every step leaves no change.
                if (pv.GetBTLayer() != null) pv.SetSelectedLayer(pv.GetBTLayer());

                if (isNew && !totaalPlan)
                {
                    try
                    {
                        PlanLoadingManager.Instance.ProgressMessage = "perceel en GRB ophalen";
                        Lot perceel = await AddressProvider.GetAdressLot(address);
                        if (perceel != null) pv.SetAfdrukbereikForPerceel(perceel, 0.5f);

                        GRBData grbData = await pv.AutoFetchGRB();
                        if (grbData != null) pv.InsertGRBItems(grbData, true);

                        if (perceel != null) pv.ApplySmartAfdrukbereik(perceel);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[UCPlan] No parcel or GRB data for new plan of address {AddressId}", address?.Id);
                    }
                }

                Log.Information("[UCPlan] Opened plan {PlanId} (new: {IsNew}, overview: {Overview})", planData.Id, isNew, totaalPlan);
                SetPlan(pv);
            }
        }

        /// <summary>
        /// Shows a ready PlanView in the editor and joins it to the panels.
        /// </summary>
        public void SetPlan(PlanView pv)
        {
            zoomedToFit = false;
            Join(pv);
            MarkSaved();
        }

        void Join(PlanView pv)
        {
            plan = pv;

            plan.ForceRedraw = () => plan.isDirty = true;
            plan.curToolChanged = OnToolChanged;
            plan.selectionChanged = OnSelectionChanged;
            plan.selectedFloorChanged = () => CBFloor.Text = plan.toolFloor;

            BSave.Visibility = plan.totaalPlanMode ? Visibility.Collapsed : Visibility.Visible;
            BPrint.Visibility = plan.afdrukTemplateMode ? Visibility.Collapsed : Visibility.Visible;
            BPrinten.Visibility = plan.afdrukTemplateMode ? Visibility.Collapsed : Visibility.Visible;
            BGRB.Visibility = plan.afdrukTemplateMode ? Visibility.Collapsed : Visibility.Visible;
            BImportDXF.Visibility = plan.afdrukTemplateMode ? Visibility.Collapsed : Visibility.Visible;
            BUndo.Visibility = plan.afdrukTemplateMode ? Visibility.Collapsed : Visibility.Visible;
            BRedo.Visibility = plan.afdrukTemplateMode ? Visibility.Collapsed : Visibility.Visible;
            ucAddImage.ucTemplateImages.Visibility = plan.afdrukTemplateMode ? Visibility.Visible : Visibility.Collapsed;

            CBFloor.Text = plan.toolFloor;
            CBGrid.IsChecked = plan.isGridVisible;
            CBSnapGrid.IsChecked = plan.isSnapToGrid;
            CBSnapGRB.IsChecked = plan.isSnapToGRB;
            CBTiles.IsChecked = plan.showGRB_Tiles;
            CBAutoNumbering.IsChecked = plan.autoNumbering;
            CBAutoJumping.IsChecked = plan.autoJumping;

            ucLayers.Laden(plan, this);
            ucObjectOptions.Laden(plan, this);
            ucAddImage.Laden(plan);
            ucPictogrammen.Laden(plan);
            // UCEditImage reloads its resource list whenever it is loaded, also while collapsed.
            ucEditImage.Laden(plan, null);

            OnToolChanged();
            OnSelectionChanged(new List<object>());

            if (IsLoaded) ResizeCanvas();
        }

        void StepCheckpoint(int step)
        {
            if (plan.afdrukTemplateMode) return;

            PlanView pv = CheckpointManager.LoadCheckpoint(plan, step, openedData);
            if (pv != null) Join(pv);
        }

        public bool HasChanges => plan != null && !plan.totaalPlanMode && Snapshot() != savedJson;

        /// <summary>
        /// The plan's JSON without its image list, to which the pictogram panel adds the
        /// pictograms of the folder it shows; with the signatures, which the print preview sets.
        /// </summary>
        string Snapshot()
        {
            JObject json = JObject.Parse(plan.ToJSON());
            json.Remove("imageResources");
            json["existingStateSignature"] = plan.planData?.ExistingStateSignature;
            json["designedStateSignature"] = plan.planData?.DesignedStateSignature;
            return json.ToString();
        }

        bool closeConfirmed;

        /// <summary>
        /// On closing the host window, unsaved changes are offered for saving; Cancel, or a failed
        /// save, keeps the window open.
        /// </summary>
        public async void ConfirmClose(Window window, CancelEventArgs e)
        {
            if (closeConfirmed || !HasChanges) return;

            var answer = MessageBox.Show(window, "Wijzigingen opslaan?", Global.Config.CompanyName, MessageBoxButton.YesNoCancel);
            if (answer == MessageBoxResult.No) return;

            e.Cancel = true;
            if (answer == MessageBoxResult.Yes && await Save())
            {
                closeConfirmed = true;
                window.Close();
            }
        }

        public async Task<bool> Save()
        {
            try
            {
                if (plan.afdrukTemplateMode)
                {
                    PlanFile file = new PlanFile();
                    file.FromPlan(plan);
                    plan.afdrukTemplate.Data = file.GetByteArray();
                    await TemplateProvider.CreateOrUpdate(plan.afdrukTemplate);
                }
                else
                {
                    await PlanProvider.OverWritePlanFromPlanView(plan.planData, plan);
                    // saving removed the plan's checkpoints: undo restarts from here
                    plan.checkpointNr = 0;
                }
                MarkSaved();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[UCPlan] Could not save plan {PlanId}", plan.planId);
                MessageBox.Show("Het plan kon niet opgeslagen worden: " + ex.Message);
                return false;
            }
        }

        void MarkSaved()
        {
            savedJson = Snapshot();
            PlanFile file = new PlanFile();
            file.FromPlan(plan);
            openedData = file.GetByteArray();
        }

        public void ShowRevisionBanner(string text)
        {
            RevisionBannerText.Text = text;
            RevisionBanner.Visibility = Visibility.Visible;
        }

        public void FocusCanvasOrSelf()
        {
            if (!canvasHost.Focus()) Focus();
        }

        /// <summary>
        /// Reloads the object palette, whose icons follow the selected layer (BT_ or OT_).
        /// </summary>
        public void RefreshToolbox()
        {
            ucObjectOptions.Laden(plan, this);
        }

        /// <summary>
        /// Checks or unchecks the toolbar button of a tool; checking it also selects that tool.
        /// </summary>
        public void ToolbarSetToggleButton(string name, bool state)
        {
            foreach (var tb in ToolButtons)
            {
                tb.IsChecked = state ? (string)tb.Tag == name : ((string)tb.Tag == name ? false : tb.IsChecked);
            }

            if (state && Enum.TryParse(name, out PlanTool tool) && plan.curTool != tool)
            {
                plan.SetTool(tool, true);
            }
        }

        /// <summary>The tool buttons carry their PlanTool name in Tag; the check boxes have none.</summary>
        IEnumerable<ToggleButton> ToolButtons => toolbar.Children.OfType<ToggleButton>().Where(tb => tb.Tag is string);

        void OnToolChanged()
        {
            string name = plan.curTool.ToString();
            foreach (var tb in ToolButtons)
            {
                tb.IsChecked = (string)tb.Tag == name;
            }

            if (plan.curTool == PlanTool.image) sidePanel.SelectedItem = tabImages;
            else if (plan.curTool == PlanTool.pictogram) sidePanel.SelectedItem = tabPictograms;
        }

        void OnSelectionChanged(List<object> selected)
        {
            ucEditDot.Visibility = Visibility.Collapsed;
            ucEditLine.Visibility = Visibility.Collapsed;
            ucEditLineLeiding.Visibility = Visibility.Collapsed;
            ucEditCurve.Visibility = Visibility.Collapsed;
            ucEditTekstObject.Visibility = Visibility.Collapsed;
            ucEditImage.Visibility = Visibility.Collapsed;
            TNoSelection.Visibility = Visibility.Visible;

            // Properties are edited for one object at a time.
            if (selected == null || selected.Count != 1) return;

            // Loading an editor sets its fields and redraws; only the user's changes afterwards are undo steps.
            Action redraw = () => plan.isDirty = true;
            Action edited = () => { plan.isDirty = true; CheckpointManager.MakeCheckpoint(plan); };
            UserControl editor = null;

            if (selected[0] is DotObject dot)
            {
                ucEditDot.doRedraw = redraw;
                ucEditDot.propagateAfvoertTypeCallback = o => { plan.PropagateAfvoertType(o); edited(); };
                ucEditDot.Setup(dot);
                ucEditDot.doRedraw = edited;
                editor = ucEditDot;
            }
            else if (selected[0] is LineObject line)
            {
                if (line.lineType == LineType.leiding || line.lineType == LineType.afvoergeul)
                {
                    ucEditLineLeiding.doRedraw = redraw;
                    ucEditLineLeiding.propagateAfvoertTypeCallback = o => { plan.PropagateAfvoertType(o); edited(); };
                    ucEditLineLeiding.Setup(plan.GetCurLayer(), line);
                    Rebind(ucEditLineLeiding);
                    ucEditLineLeiding.doRedraw = edited;
                    editor = ucEditLineLeiding;
                }
                else
                {
                    ucEditLine.doRedraw = redraw;
                    ucEditLine.Setup(line);
                    Rebind(ucEditLine);
                    ucEditLine.doRedraw = edited;
                    editor = ucEditLine;
                }
            }
            else if (selected[0] is CurveObject curve)
            {
                ucEditCurve.doRedraw = redraw;
                ucEditCurve.Setup(curve);
                ucEditCurve.doRedraw = edited;
                editor = ucEditCurve;
            }
            else if (selected[0] is TekstObject tekst)
            {
                ucEditTekstObject.doRedraw = redraw;
                ucEditTekstObject.Laden(tekst);
                Rebind(ucEditTekstObject);
                ucEditTekstObject.Picker.refresh();
                ucEditTekstObject.doRedraw = edited;
                editor = ucEditTekstObject;
            }
            else if (selected[0] is ImageObject img)
            {
                ucEditImage.doRedraw = redraw;
                ucEditImage.Laden(plan, img);
                ucEditImage.doRedraw = edited;
                editor = ucEditImage;
            }

            if (editor != null)
            {
                editor.Visibility = Visibility.Visible;
                TNoSelection.Visibility = Visibility.Collapsed;
                sidePanel.SelectedItem = tabProperties;
            }
        }

        /// <summary>
        /// The line and text editors' Setup/Laden do not notify every property their XAML binds to
        /// (the line type, pipe option and check boxes, font, colour): binding them anew shows the
        /// selected object's own values instead of the previous one's.
        /// </summary>
        static void Rebind(FrameworkElement editor)
        {
            editor.DataContext = null;
            editor.DataContext = editor;
        }

        #region canvas
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            CompositionTarget.Rendering += OnRendering;
            ResizeCanvas();
            FocusCanvasOrSelf();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            CompositionTarget.Rendering -= OnRendering;
            Mouse.OverrideCursor = null;
            // Closed on purpose, saved or not: nothing is left for crash recovery.
            if (plan != null) PlanCheckpointService.CleanUpCheckpointsForPlan(plan.planId);
        }

        private void OnRendering(object sender, EventArgs e)
        {
            if (plan == null || !plan.isDirty) return;

            var bitmap = plan.GetBitmap() as WriteableBitmap;
            if (bitmap == null) return;

            // In editor mode PlanView.Draw does not lock the bitmap itself.
            bitmap.Lock();
            plan.Draw(canvasHost.IsMouseOver, true);
            bitmap.AddDirtyRect(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
            bitmap.Unlock();
        }

        private void CanvasHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeCanvas();
        }

        /// <summary>
        /// The bitmap is sized in device pixels when canvas DPI scaling is on (Global.GetDPIScale),
        /// and stretched over the canvas; mouse positions are scaled the same way.
        /// </summary>
        void ResizeCanvas()
        {
            if (plan == null || canvasHost.ActualWidth < 1 || canvasHost.ActualHeight < 1) return;

            dpiScale = Global.GetDPIScale();
            // SetSize only creates a Skia surface when there is no canvas, so drop the old one.
            plan.canvas = null;
            plan.SetSize((int)(canvasHost.ActualWidth * dpiScale.x), (int)(canvasHost.ActualHeight * dpiScale.y), 96);
            canvas.Source = plan.GetBitmap();

            if (!zoomedToFit)
            {
                plan.DoZoomFit();
                zoomedToFit = true;
            }
            plan.isDirty = true;
        }

        Vec2f MousePos(MouseEventArgs e)
        {
            Point p = e.GetPosition(canvasHost);
            return new Vec2f((float)p.X, (float)p.Y) * dpiScale;
        }

        private void CanvasHost_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (plan == null) return;
            FocusCanvasOrSelf();
            LayerPopup.IsOpen = false;
            ucObjectOptions.ClosePopup();
            canvasHost.CaptureMouse();

            if (e.ChangedButton == MouseButton.Left)
            {
                plan.MouseDown(MousePos(e), e.StylusDevice != null);
            }
        }

        private void CanvasHost_MouseMove(object sender, MouseEventArgs e)
        {
            if (plan == null) return;
            plan.MouseMove(MousePos(e), e.StylusDevice != null);
        }

        private void CanvasHost_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (plan == null) return;
            if (e.ChangedButton == MouseButton.Left)
            {
                plan.MouseUp(MousePos(e), e.StylusDevice != null);
            }
            canvasHost.ReleaseMouseCapture();
        }

        private void CanvasHost_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (plan == null) return;
            plan.DoZoom(e.Delta > 0 ? 1.1f : 1f / 1.1f, MousePos(e));
        }

        private void CanvasHost_MouseLeave(object sender, MouseEventArgs e)
        {
            if (plan == null) return;
            plan.isDirty = true;
        }

        private async void CanvasHost_KeyDown(object sender, KeyEventArgs e)
        {
            if (plan == null) return;
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            if (e.Key == Key.Escape) plan.EscapePressed();
            else if (e.Key == Key.Delete) plan.DoDelete();
            else if (ctrl && e.Key == Key.C) plan.DoCopy();
            else if (ctrl && e.Key == Key.X) plan.DoCut();
            else if (ctrl && e.Key == Key.V) plan.DoPaste();
            else if (ctrl && e.Key == Key.Z) StepCheckpoint(-1);
            else if (ctrl && e.Key == Key.Y) StepCheckpoint(1);
            else if (ctrl && e.Key == Key.S && BSave.Visibility == Visibility.Visible) await Save();
            else return;

            plan.isDirty = true;
            e.Handled = true;
        }
        #endregion

        #region toolbar
        private async void BSave_Click(object sender, RoutedEventArgs e)
        {
            await Save();
            FocusCanvasOrSelf();
        }

        private void BPrint_Click(object sender, RoutedEventArgs e)
        {
            // The preview resizes and zooms the plan, so the editor's canvas and view are restored
            // afterwards.
            float scale = plan.scale;
            Vec2f pan = new Vec2f(plan.pan.x, plan.pan.y);
            plan.isPrinting = true;
            try
            {
                new WAfdrukVoorbeeld(plan) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            finally
            {
                plan.isPrinting = false;
                ResizeCanvas();
                plan.scale = scale;
                plan.pan = pan;
            }
        }

        /// <summary>
        /// Prints with the choice last printed from the print preview (PlanPrinter.Remember);
        /// without one the preview opens to make it.
        /// </summary>
        private async void BPrinten_Click(object sender, RoutedEventArgs e)
        {
            PlanPrinter.Choice choice = PlanPrinter.Remembered(await TemplateProvider.GetAll());
            if (choice == null)
            {
                BPrint_Click(sender, e);
                return;
            }

            Log.Information("[UCPlan] Printing plan {PlanId}: {Choice}", plan.planId, PlanPrinter.Describe(choice));
            BPrinten.IsEnabled = false;
            try
            {
                await PlanPrinter.PrintAsync(plan, choice);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[UCPlan] Printing on {Printer} failed", choice.Printer);
                MessageBox.Show("Printen op " + choice.Printer + " is mislukt.\n\n" + ex.Message, Global.Config.CompanyName);
            }
            finally
            {
                BPrinten.IsEnabled = true;
            }
        }

        private void ToolButton_Click(object sender, RoutedEventArgs e)
        {
            string name = (string)((ToggleButton)sender).Tag;
            ToolbarSetToggleButton(name, true);

            // The palette shows the options of the chosen tool.
            string set = name switch
            {
                "leiding" or "afvoergeul" => "leiding",
                "dot" => "put",
                "arrow" => "arrow",
                "curve" => "curvePreset",
                _ => null
            };
            if (set != null)
            {
                ShowOptionsSet(set);
            }
            FocusCanvasOrSelf();
        }

        private void OptionsSet_Click(object sender, RoutedEventArgs e)
        {
            ShowOptionsSet((string)((Button)sender).Tag);
        }

        void ShowOptionsSet(string set)
        {
            ucObjectOptions.optionsSet = set;
            RefreshToolbox();
            sidePanel.SelectedItem = tabObjects;
        }

        private void BUndo_Click(object sender, RoutedEventArgs e) { StepCheckpoint(-1); FocusCanvasOrSelf(); }

        private void BRedo_Click(object sender, RoutedEventArgs e) { StepCheckpoint(1); FocusCanvasOrSelf(); }

        private void BCut_Click(object sender, RoutedEventArgs e) { plan.DoCut(); FocusCanvasOrSelf(); }

        private void BCopy_Click(object sender, RoutedEventArgs e) { plan.DoCopy(); FocusCanvasOrSelf(); }

        private void BPaste_Click(object sender, RoutedEventArgs e) { plan.DoPaste(); FocusCanvasOrSelf(); }

        private void BDelete_Click(object sender, RoutedEventArgs e) { plan.DoDelete(); FocusCanvasOrSelf(); }

        private void BRotate_Click(object sender, RoutedEventArgs e) { plan.DoRotate(90f); CheckpointManager.MakeCheckpoint(plan); FocusCanvasOrSelf(); }

        private void BZoomFit_Click(object sender, RoutedEventArgs e)
        {
            plan.DoZoomFit();
            plan.isDirty = true;
        }

        private void BLayers_Click(object sender, RoutedEventArgs e)
        {
            ucLayers.Laden(plan, this);
            LayerPopup.IsOpen = !LayerPopup.IsOpen;
        }

        private void BGRB_Click(object sender, RoutedEventArgs e)
        {
            var w = new WGRBData { Owner = Window.GetWindow(this) };
            w.Setup(plan);
            if (w.ShowDialog() == true)
            {
                plan.InsertGRBItems(w.grbData, true);
                plan.isDirty = true;
            }
        }

        private void BImportDXF_Click(object sender, RoutedEventArgs e)
        {
            var w = new WImportDXF { Owner = Window.GetWindow(this) };
            w.Setup(plan);
            w.ShowDialog();
            ucLayers.Laden(plan, this);
            plan.isDirty = true;
        }

        private void CBFloor_Changed(object sender, RoutedEventArgs e)
        {
            if (plan == null) return;
            string floor = e is SelectionChangedEventArgs ? CBFloor.SelectedItem as string : CBFloor.Text;
            if (floor != null) plan.SetFloor(floor);
        }

        private void ViewOption_Click(object sender, RoutedEventArgs e)
        {
            plan.isGridVisible = CBGrid.IsChecked == true;
            plan.isSnapToGrid = CBSnapGrid.IsChecked == true;
            plan.isSnapToGRB = CBSnapGRB.IsChecked == true;
            plan.showGRB_Tiles = CBTiles.IsChecked == true;
            plan.autoNumbering = CBAutoNumbering.IsChecked == true;
            plan.autoJumping = CBAutoJumping.IsChecked == true;
            plan.isDirty = true;
            FocusCanvasOrSelf();
        }
        #endregion
    }
}
