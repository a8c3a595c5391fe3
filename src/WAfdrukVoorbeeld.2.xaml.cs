/*
 * Preview and PDF export window for a plan printed through a template. The constructor stores the
 * source plan and calls Laden, which loads the templates and selects the first one. Refresh is the
 * usual path after any change: it rebuilds the preview plan from the template, switches the
 * existing or designed layer, then redraws into the Skia canvas. The preview plan keeps a
 * reference to childPlan, and both are re-zoomed on each redraw. PDF export either hands off to
 * PDFExporter or renders each state as a full-page raster image.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RestoreWindowPlace;
using ObriZa.Api;
using ObriZa.Entities;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using System.Drawing.Imaging;
using SkiaSharp;
using ModernWpf.Controls;

namespace ObriZa
{
	public partial class WAfdrukVoorbeeld : Window, System.ComponentModel.INotifyPropertyChanged
	{
		public PlanView childPlan;
		public bool quickPrint = false;
		public PlanView plan;
		public Template templ;
		/// <summary>
		/// quickPrint disables the date picker here and hides the sign button when a template is
		/// selected.
		/// </summary>
		public WAfdrukVoorbeeld(PlanView child, bool _quickPrint = false)
		{
			InitializeComponent();
			((App)Application.Current).WindowPlace.Register(this, "WAfdrukVoorbeeld");
			DataContext = this;
			childPlan = child;
			quickPrint = _quickPrint;
			// A missing date is set to today on the source plan itself, so the picker and the
			// rendered template start with the same value.
			if (!childPlan.datum.HasValue) childPlan.datum = DateTime.Today;
			datePicker.SelectedDate = childPlan.datum;
			datePicker.IsEnabled = !quickPrint;
			Laden();
		}

		#region Properties
		public ObservableCollection<Template> templates
		{
			get => _templates;
			set
			{
				_templates = value;
				RaisePropertyChanged("templates");
			}
		}

		public Template selectedTemplate => _selectedTemplate;
		#endregion

		#region Private fields
		private ObservableCollection<Template> _templates;
		private Template _selectedTemplate;
		#endregion

		#region Loading / rendering
		/// <summary>
		/// Laden is async void and is started from the constructor, so the list fills only after
		/// the template fetch finishes.
		/// </summary>
		public async void Laden()
		{
			templates = new ObservableCollection<Template>(await TemplateProvider.GetAll());
			// Templates without Data are left out. OrderBy on !Contains("A3") puts names
			// containing "A3" first, because false sorts before true, and each group is then
			// sorted by name.
			ListBox1.ItemsSource = templates.Where(t => t.Data != null).OrderBy(t => !t.Name.Contains("A3")).ThenBy(t => t.Name);
			if (ListBox1.HasItems)
			{
				ListBox1.SelectedIndex = 0;
				Refresh();
			}
		}
		private void WAfdrukVoorbeeld_Loaded(object sender, RoutedEventArgs e)
		{

		}

		#endregion


		#region Preview canvas code

		public void HerlaadAfdrukvoorbeeld()
		{
			LaadAfdrukvoorbeeld(templ, SelectedState.SelectedIndex == 0 ? "BT" : "OT");
		}
		/// <summary>
		/// Each state is shown by making exactly one of the two named layers visible. If either
		/// layer is missing, nothing changes, including selectedPrintState.
		/// </summary>
		private void SetLayer(string BTOT = "BT")
		{
			var ontwLayer = childPlan.FindLayer(PlanView.ontworpenToestandStr);
			var bestLayer = childPlan.FindLayer(PlanView.bestaandeToestandStr);
			if (bestLayer == null || ontwLayer == null) return;
			if (BTOT == "BT")
			{
				ontwLayer.visible = false;
				bestLayer.visible = true;
				childPlan.selectedPrintState = PrintState.existing;
			}
			else
			{
				ontwLayer.visible = true;
				bestLayer.visible = false;
				childPlan.selectedPrintState = PrintState.designed;
			}
		}

		/// <summary>
		/// Laad de template in de preview en update de beelden
		/// </summary>
		public void LaadAfdrukvoorbeeld(Template t, string BTOT)
		{
			if (t == null) return;
			templ = t;
			// A new PlanView is parsed from the template data on every call, so any size or DPI
			// set on the previous preview plan is discarded.
			templ.Data = t.Data;
			var pf = new PlanFile();
			plan = pf.ReadPlanFromData(t.Data);
			plan.afdrukTemplateMode = true;
			plan.afdrukTemplate = t;
			plan.SetPageBounds();
			plan.isGridVisible = false;
			plan.childPlan = childPlan;
			plan.DoZoomFit();
			// A valid typed scale zooms childPlan to that scale. Otherwise childPlan is fitted to
			// the print area.
			float? customScale = GetCustomPrintScale();
			if (customScale.HasValue)
				childPlan.DoZoomFitCustomScale(customScale.Value, plan);
			else
				childPlan.DoZoomFitAfdrukbereik(false);
			// The size is in device pixels, meaning the control size multiplied by the system DPI
			// scale.
			plan.SetSize((int)(canvas.ActualWidth * Global.GetDPIScale().x), (int)(canvas.ActualHeight * Global.GetDPIScale().y), 96); // dpi eigenlijk de resolutie van dit tekenoppervlak
			plan.RenderVariables();
		}

		public void ReDraw()
		{
			if (plan == null) return;
			// The zoom is recalculated before every draw, so any size change made by SetSize is
			// taken into account.
			plan.DoZoomFit();
			// Apply custom print scale before drawing so zoom is correct
			if (childPlan != null)
			{
				var iCustomScale = GetCustomPrintScale();
				if (iCustomScale.HasValue)
					childPlan.DoZoomFitCustomScale(iCustomScale.Value, plan);
				else
					childPlan.DoZoomFitAfdrukbereik(false);
			}
			// isDirty forces Draw to rebuild the bitmap that PaintSurface later copies.
			plan.isDirty = true;
			plan.Draw(false, false, true);
			canvas.InvalidateVisual();
		}
		private void AUView_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
		{
			if (plan != null)
			{
				var bmp = plan.GetBitmap();
				if (bmp != null)
				{
					e.Surface.Canvas.DrawBitmap(bmp.ToSKBitmap(), new SKPoint(), null); // Can't draw directly in canvas, so draw bitmap instead!
				}
			}
		}

		public System.Drawing.Image GetPlanImage(PlanPagina pp, double dpi = 300)
		{
			// The factor converts millimetres to inches (1/25.4). For example, a 210 mm wide page
			// at 300 dpi gives 8.27 in × 300 ≈ 2480 px.
			double width = pp.xmm * 0.03937007859349251;
			double height = pp.ymm * 0.03937007859349251;

			double r_width = Math.Round(width * dpi);
			double r_height = Math.Round(height * dpi);

			// Clearing the canvas makes SetSize allocate a new surface at print resolution. The
			// preview plan stays at this size until the next Refresh rebuilds it.
			plan.canvas = null;
			plan.SetSize((int)r_width, (int)r_height, 96); // DPI is zoom level 1
			plan.DPI = dpi;
			plan.isDirty = true;
			ReDraw();
			return plan.GetImage();
		}

		private void canvas_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Let the drawing canvas know it's dirty and has to be redrawn
			if (plan != null)
			{
				// Both cached canvases are dropped so that they are recreated at the new size.
				plan.canvas = null;
				plan.childPlan.canvas = null;
				plan.SetSize((int)(canvas.ActualWidth * Global.GetDPIScale().x), (int)(canvas.ActualHeight * Global.GetDPIScale().y), 96);
				ReDraw();
			}
		}

		#endregion

		#region Preview canvas mouse event handling
		private void canvas_MouseWheel(object sender, MouseWheelEventArgs e) { }

		private void canvas_MouseMove(object sender, MouseEventArgs e) { }

		private void canvas_MouseDown(object sender, MouseButtonEventArgs e) { }

		private void canvas_MouseUp(object sender, MouseButtonEventArgs e) { }
		#endregion

		#region PDF export
		/// <summary>
		/// For project "P1", street "Main", number "5" and state "OT", this gives
		/// "P1_Main_5_plan_OT". "BTOT2" leaves out the state suffix because GeneratePDF adds _BT
		/// and _OT itself.
		/// </summary>
		private string GetDefaultFilename(string BTOT)
		{
			Address a = childPlan.addressData;
			Project p = childPlan.projectData;
			string sProjectName = "";
			if (p != null)
				sProjectName = p.Name + "_";
			if (a != null)
			{
				if (BTOT == "BTOT2") return $"{sProjectName}{a.Street}_{a.Number}_plan";
				else return $"{sProjectName}{a.Street}_{a.Number}_plan_{BTOT}";
			}
			return "adruk";
		}
		private void MenuOpslaan_Click(object sender, RoutedEventArgs e)
		{
			// Determine format from MenuItem Tag: BT, OT, BTOT, BTOT2
			string BTOT = ((MenuItem)sender).Tag as string ?? "BTOT";

			var save = new Microsoft.Win32.SaveFileDialog();
			save.RestoreDirectory = true;
			save.FileName = GetDefaultFilename(BTOT);
			save.Filter = "PDF file (*.PDF)|*.pdf";
			if (save.ShowDialog() == true)
			{
				var filename = save.FileName;
				GeneratePDF(filename, BTOT);
				// Export leaves the preview plan sized for print, so Refresh reloads it at canvas
				// size.
				Refresh();
			}
		}
		/// <summary>
		/// The steps run in order: reload the template, select the state layer, then zoom. Only
		/// after that is the page sized from the template page and the plan rasterised at the
		/// chosen DPI.
		/// </summary>
		private void DrawPDFPage(PdfDocument document, string BTOT = "BT")
		{
			LaadAfdrukvoorbeeld(templ, BTOT);
			SetLayer(BTOT);
			ReDraw();
			PdfPage page = document.AddPage();
			PlanPagina pp = plan.afdrukTemplate.GetPagina();
			var psOrient = pp.getPDFPage();
			page.Size = psOrient.size;
			page.Orientation = psOrient.orientation;
			XGraphics gfx = XGraphics.FromPdfPage(page);
			DrawImage(gfx, GetPlanImage(pp, GetDPI()));
		}

		private float GetCustomOTScale()
		{
			// A comma is accepted as the decimal separator. Empty, unparsable, zero, negative or
			// above-10 input all give 1.0.
			string text = TBOTScale.Text?.Trim() ?? "";
			if (string.IsNullOrEmpty(text)) return 1.0f;
			text = text.Replace(',', '.');
			if (float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float val) && val > 0 && val <= 10f)
				return val;
			return 1.0f;
		}

		private void GeneratePDF(string filename, string BTOT)
		{
			// With a nullable IsChecked, the PDFExporter path is taken only when the legacy box is
			// explicitly unchecked. A null state falls to the legacy rendering.
			bool bDoNetVersion = !UseLegacyPDF.IsChecked == true;

			if (bDoNetVersion)
			{
				float CustomScale = GetCustomOTScale();
				var exporter = new PDFExporter(childPlan, templ);
				exporter.ExportTo(filename, BTOT, CustomScale);
			}
			else if (BTOT == "BTOT2")
			{
				// "C:\x\plan.pdf" becomes "C:\x\plan_BT.pdf" and "C:\x\plan_OT.pdf", each a
				// single-page document.
				string path = Path.GetDirectoryName(filename) + "\\" + Path.GetFileNameWithoutExtension(filename);
				string ext = Path.GetExtension(filename);
				var document = new PdfDocument();
				DrawPDFPage(document, "BT");
				document.Save(path + "_BT" + ext);
				document = new PdfDocument();
				DrawPDFPage(document, "OT");
				document.Save(path + "_OT" + ext);
			}
			else
			{
				var document = new PdfDocument();
				// "BTOT" contains both codes and gives two pages, BT first and then OT. "BT" or
				// "OT" alone gives one page.
				if (BTOT.Contains("BT")) DrawPDFPage(document, "BT");
				if (BTOT.Contains("OT")) DrawPDFPage(document, "OT");
				document.Save(filename);
			}
		}

		private float GetDPI()
		{
			// Combo index 0 to 3 maps to 100, 150, 300 or 600 dpi, and any other index falls back
			// to 300. The value is read only during legacy PDF export.
			int cb = CBDPI.SelectedIndex;
			if (cb == 0) return 100;
			else if (cb == 1) return 150;
			else if (cb == 2) return 300;
			else if (cb == 3) return 600;
			return 300;
		}
		private void DrawImage(XGraphics gfx, System.Drawing.Image image)
		{
			// Convert System.Drawing.Image to XImage
			MemoryStream stream = new MemoryStream();
			// The image is re-encoded as JPEG and stretched to the full page size, so its aspect
			// ratio should match the page size from the template.
			image.Save(stream, ImageFormat.Jpeg);
			stream.Position = 0;
			XImage img = XImage.FromStream(stream);
			gfx.DrawImage(img, 0, 0, gfx.PageSize.Width, gfx.PageSize.Height);
		}
		#endregion

		#region INotifyPropertyChanged
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		private void RaisePropertyChanged(string propertyName)
		{
			// take a copy to prevent thread issues
			System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion

		/// <summary>
		/// Redraw the view that shows the texts after rendering. Called when template or state changed
		/// </summary>
		public void Refresh()
		{
			// The template is reloaded before the layer is switched, because the new preview plan
			// has to exist before childPlan is redrawn into it with the right layer visible.
			HerlaadAfdrukvoorbeeld();
			SetLayer(SelectedState.SelectedIndex == 0 ? "BT" : "OT");
			ReDraw();
		}

		#region Event handlers
		private async void Template_Selected(object sender, SelectionChangedEventArgs e)
		{
			if (ListBox1.SelectedIndex >= 0)
			{
				// The selection comes from the ListBox item, so the template chosen here is the
				// one Refresh reloads.
				templ = (Template)ListBox1.SelectedItem;
				Refresh();
			}
			SavePDFButton.Visibility = Visibility.Visible;
			SignButton.Visibility = quickPrint ? Visibility.Collapsed : Visibility.Visible;
			SelectedState.Visibility = Visibility.Visible;
		}

		private void MenuSign_Click(object sender, RoutedEventArgs e)
		{
			if (childPlan == null) return;
			byte[] Signature;
			// Index 0 of SelectedState means the existing state, and any other index means the
			// designed state, the same mapping used throughout this window.
			if (SelectedState.SelectedIndex == 0)
				Signature = childPlan.planData.ExistingStateSignature;
			else
				Signature = childPlan.planData.DesignedStateSignature;

			var signDialog = new WSign(Signature);
			signDialog.ShowDialog();
			// The stored signature is replaced only when the dialog confirms. After that, Refresh
			// re-renders so the template picks it up.
			if (signDialog.DialogResult == true)
			{
				var newSignature = signDialog.Signature;
				if (SelectedState.SelectedIndex == 0)
					childPlan.planData.ExistingStateSignature = newSignature;
				else
					childPlan.planData.DesignedStateSignature = newSignature;
				Refresh();
			}
		}

		private void SelectedState_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// childPlan is assigned only after InitializeComponent in the constructor, so earlier
			// events find it null and return.
			if (childPlan == null) return;
			if (SelectedState.SelectedIndex == 0)
				childPlan.selectedPrintState = PrintState.existing;
			else
				childPlan.selectedPrintState = PrintState.designed;
			Refresh();
		}
		private void CBDPI_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (childPlan == null) return;
			// The preview is only redrawn, since the DPI value affects only legacy PDF export.
			ReDraw();
		}
		private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			if (childPlan != null)
			{
				childPlan.datum = datePicker.SelectedDate;
				Refresh();
			}
		}

		/// <summary>
		/// Parse custom scale text. Supports "1/50" and "1:50" formats.
		/// Returns null if empty or invalid.
		/// </summary>
		private float? GetCustomPrintScale()
		{
			string text = TBCustomScale.Text?.Trim() ?? "";
			if (string.IsNullOrEmpty(text)) return null;

			// Support "1/50" and "1:50" formats
			if (text.Contains(":"))
			{
				var parts = text.Split(':');
				// Only a numerator of exactly "1" is accepted. For example, "1:50" gives 50, while
				// "2:50" and "1:50:2" give null.
				if (parts.Length == 2 && parts[0].Trim() == "1" &&
				    float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float,
				        System.Globalization.CultureInfo.InvariantCulture, out float denomColon))
				{
					if (denomColon > 0 && denomColon < 10000)
						return denomColon;
				}
			}
			else if (text.Contains("/"))
			{
				var parts = text.Split('/');
				if (parts.Length == 2 && parts[0].Trim() == "1" &&
				    float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float,
				        System.Globalization.CultureInfo.InvariantCulture, out float denomSlash))
				{
					if (denomSlash > 0 && denomSlash < 10000)
						return denomSlash;
				}
			}
			else
			{
				// Just a number like "50"
				if (float.TryParse(text, System.Globalization.NumberStyles.Float,
				    System.Globalization.CultureInfo.InvariantCulture, out float scale))
				{
					// "50" gives 50, the same as "1/50". Values of 10000 and above, or 0 and
					// below, give null, and the caller then falls back to fitting the print area.
					if (scale > 0 && scale < 10000)
						return scale;
				}
			}
			return null;
		}

		private void TBCustomScale_TextChanged(object sender, TextChangedEventArgs e)
		{
			// plan stays null until the first template has loaded, so typing before that does not
			// render anything.
			if (plan != null && childPlan != null)
				Refresh();
		}
		#endregion
	}
}
