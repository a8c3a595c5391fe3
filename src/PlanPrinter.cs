/*
 * Prints a plan by exporting a detached copy to a temporary PDF, rasterizing its pages at 300 DPI
 * and sending the images to a System.Drawing printer, sized to fit each sheet. The chosen
 * template, printer, state and scales are stored as string settings through ConfigService, so
 * Remembered can rebuild a Choice that Remember saved, and PreferredPrinter falls back to the
 * system default. PrintAsync drives the flow through CopyForPrint, the exporter and the renderer,
 * then Print, which picks a matching paper size with FindPaper.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using ObriZa.LocalStorage;
using ObriZa.Entities;
using ObriZa.Diagnostics;

namespace ObriZa;

public static class PlanPrinter
{
    /// <summary>
    /// A null Scale means the plan keeps its own scale; OTScale is passed straight to the PDF
    /// export.
    /// </summary>
    public record Choice(Template Template, string Printer, string State,
                         float? Scale = null, float OTScale = 1f);

    private const string TemplateKey = "print.lastTemplateId";
    private const string PrinterKey = "print.lastPrinter";
    private const string StateKey = "print.lastState";
    private const string ScaleKey = "print.lastScale";
    private const string OTScaleKey = "print.lastOTScale";

    /// <summary>
    /// Resolution at which the PDF pages are rasterized before printing.
    /// </summary>
    private const int Dpi = 300;

    public static List<string> InstalledPrinters()
        => PrinterSettings.InstalledPrinters.Cast<string>().ToList();

    /// <summary>
    /// The remembered printer wins only while it is still installed; otherwise the system default
    /// is used, or null when that name is empty.
    /// </summary>
    public static string? PreferredPrinter()
    {
        string? remembered = ConfigService.GetByKey(PrinterKey)?.Value;
        if (!string.IsNullOrEmpty(remembered) && InstalledPrinters().Contains(remembered))
            return remembered;
        string def = new PrinterSettings().PrinterName;
        return string.IsNullOrEmpty(def) ? null : def;
    }

    /// <summary>
    /// Returns null unless the stored template id matches a template that has data and the stored
    /// printer is installed. State defaults to "BT", and OTScale falls back to 1 when it is missing
    /// or invalid.
    /// </summary>
    public static Choice? Remembered(IEnumerable<Template> templates)
    {
        string? templateId = ConfigService.GetByKey(TemplateKey)?.Value;
        string? printer = ConfigService.GetByKey(PrinterKey)?.Value;
        string state = ConfigService.GetByKey(StateKey)?.Value ?? "BT";
        Template? template = templates.FirstOrDefault(t => t.Id == templateId && t.Data != null);
        if (template == null || string.IsNullOrEmpty(printer) || !InstalledPrinters().Contains(printer))
            return null;
        return new Choice(template, printer, state, ReadFloat(ScaleKey),
                          ReadFloat(OTScaleKey) ?? 1f);
    }

    public static void Remember(Choice choice)
    {
        ConfigService.SetByKey(TemplateKey, "string", choice.Template.Id);
        ConfigService.SetByKey(PrinterKey, "string", choice.Printer);
        ConfigService.SetByKey(StateKey, "string", choice.State);
        // A missing scale is stored as an empty string, which ReadFloat turns back into null;
        // invariant culture keeps "1.5" readable in any locale.
        ConfigService.SetByKey(ScaleKey, "string", choice.Scale?.ToString(CultureInfo.InvariantCulture) ?? "");
        ConfigService.SetByKey(OTScaleKey, "string", choice.OTScale.ToString(CultureInfo.InvariantCulture));
    }

    private static float? ReadFloat(string key)
    {
        string? raw = ConfigService.GetByKey(key)?.Value;
        // Unparsable, missing, zero and negative values all yield null.
        if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v > 0)
            return v;
        return null;
    }

    public static string Describe(Choice c)
    {
        string state = c.State == "BTOT" ? "BT + OT" : c.State;
        // A scale of 250 shows as " · 1:250", and 1.234 shows as " · 1:1.23".
        string scale = c.Scale == null ? "" : " · 1:" + c.Scale.Value.ToString("0.##", CultureInfo.InvariantCulture);
        return $"{c.Printer} · {c.Template.Name} · {state}{scale}";
    }

    public static async Task PrintAsync(PlanView plan, Choice choice, short copies = 1, string? toFile = null)
    {
        // Working on a copy keeps the custom scale and page bounds set for printing off the plan
        // being edited.
        PlanView copy = CopyForPrint(plan);
        if (choice.Scale is float scale)
        {
            copy.useCustomScale = true;
            copy.customScaleValue = scale;
        }
        // A new GUID per call keeps concurrent prints from sharing a temp file.
        string pdf = Path.Join(Path.GetTempPath(), "bralatra-print-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            using (PerfMetrics.Measure("print.export"))
                new PDFExporter(copy, choice.Template).ExportTo(pdf, choice.State, choice.OTScale);
            PlanPagina page = choice.Template.GetPagina();
            string title = DocumentTitle(plan);
            // Rasterizing and spooling run on the thread pool, and the images are disposed even if
            // printing throws.
            await Task.Run(() =>
            {
                List<Image> images;
                using (PerfMetrics.Measure("print.rasterize"))
                    images = PDFRenderer.RenderPages(pdf, Dpi);
                try
                {
                    using (PerfMetrics.Measure("print.spool"))
                        Print(images, page.xmm, page.ymm, choice.Printer, title, copies, toFile);
                }
                finally
                {
                    images.ForEach(p => p.Dispose());
                }
            });
        }
        finally
        {
            // The temp PDF is removed whatever happened, and a failed delete is ignored so it
            // can't hide the print result.
            try
            {
                File.Delete(pdf);
            }
            catch
            {
            }
        }
    }

    private static string DocumentTitle(PlanView plan)
        => plan.addressData != null ? plan.addressData.Street + " " + plan.addressData.Number : "Bralatra plan";

    /// <summary>
    /// Round-trips the plan through its file bytes to get an independent copy, then sets the ids,
    /// data, mode and date directly, with today as the default date. The position comes from the
    /// address when there is one. SetPageBounds runs last, after the position is set.
    /// </summary>
    private static PlanView CopyForPrint(PlanView plan)
    {
        PlanFile file = new();
        file.FromPlan(plan);
        PlanView copy = new PlanFile().ReadPlanFromData(file.GetByteArray());
        copy.planId = plan.planId;
        copy.planData = plan.planData;
        copy.projectData = plan.projectData;
        copy.totaalPlanMode = plan.totaalPlanMode;
        copy.datum = plan.datum ?? DateTime.Today;
        if (plan.addressData != null)
            copy.AttachToAddress(plan.addressData);
        else
            copy.homePos = plan.homePos;
        copy.SetPageBounds();
        return copy;
    }

    public static void Print(List<Image> pages, int widthMm, int heightMm, string printer, string title,
                             short copies = 1, string? toFile = null)
    {
        using PrintDocument doc = new();
        doc.DocumentName = title;
        doc.PrinterSettings.PrinterName = printer;
        // A copy count below 1 is raised to 1.
        doc.PrinterSettings.Copies = Math.Max((short)1, copies);
        doc.PrinterSettings.Collate = true;
        if (toFile != null)
        {
            doc.PrinterSettings.PrintToFile = true;
            doc.PrinterSettings.PrintFileName = toFile;
        }
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException("Printer \"" + printer + "\" niet gevonden.");

        // StandardPrintController prints without the progress dialog that the default controller
        // shows.
        doc.PrintController = new StandardPrintController();
        doc.DefaultPageSettings.Landscape = widthMm > heightMm;
        // Paper is matched by short and long side, so orientation comes only from the Landscape
        // setting.
        PaperSize? paper = FindPaper(doc.PrinterSettings, Math.Min(widthMm, heightMm), Math.Max(widthMm, heightMm));
        if (paper != null) doc.DefaultPageSettings.PaperSize = paper;

        int index = 0;
        doc.PrintPage += (_, e) =>
        {
            Image page = pages[index];
            Graphics g = e.Graphics!;
            RectangleF box = g.VisibleClipBounds;
            // Page size in hundredths of an inch, the default unit of printer Graphics; 297 mm
            // gives about 1169.
            float pageW = widthMm / 25.4f * 100f;
            float pageH = heightMm / 25.4f * 100f;
            // Shrinks the image to fit the printable area but never enlarges it, then centres it
            // there.
            float scale = Math.Min(1f, Math.Min(box.Width / pageW, box.Height / pageH));
            float w = pageW * scale, h = pageH * scale;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(page, box.X + (box.Width - w) / 2f, box.Y + (box.Height - h) / 2f, w, h);
            // Each PrintPage call draws the next image, and printing stops after the last one.
            e.HasMorePages = ++index < pages.Count;
        };
        doc.Print();
    }

    /// <summary>
    /// PaperSize reports hundredths of an inch, so multiplying by 0.254 gives mm: A4 at 827 by 1169
    /// gives about 210 by 297 and matches within the 3 mm tolerance. The first match wins, and null
    /// leaves the printer's default paper.
    /// </summary>
    private static PaperSize? FindPaper(PrinterSettings settings, int shortMm, int longMm)
    {
        foreach (PaperSize size in settings.PaperSizes)
        {
            float small = Math.Min(size.Width, size.Height) * 0.254f, large = Math.Max(size.Width, size.Height) * 0.254f;
            if (Math.Abs(small - shortMm) <= 3 && Math.Abs(large - longMm) <= 3)
                return size;
        }
        return null;
    }
}
