/*
 * Renders a plan into PDF files by placing it inside a template page. ExportTo splits the request
 * into one or two files, and ExportSingleState builds each PdfDocument with one page per requested
 * state. For each page, AddStateToDocument first calls SetupPrintPlan, which rebuilds the
 * printPlan field from the template data for that state, and then draws every visible layer inside
 * tagged structure elements. The printPlan field links those two steps and is overwritten on every
 * page.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Serilog;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ObriZa.Entities;

namespace ObriZa;

public class PDFExporter
{
    private readonly PlanView plan;
    private readonly Template? template;
    /// <summary>
    /// Rebuilt by SetupPrintPlan for each page; it stays null until the first page is added.
    /// </summary>
    private PlanView? printPlan;

    public PDFExporter(PlanView p, Template? t)
    {
        plan = p;
        template = t;
    }

    /// <summary>
    /// For path "C:\out\plan.pdf" and BTOT "BTOT2", writes "C:\out\plan_BT.pdf" titled "plan_BT"
    /// and "C:\out\plan_OT.pdf" titled "plan_OT". Any other BTOT value becomes the state of a
    /// single file at path.
    /// </summary>
    public void ExportTo(string path, string BTOT, float customOTScale = 1.0f)
    {
        try
        {
            string dir = Path.GetDirectoryName(path) + "\\" + Path.GetFileNameWithoutExtension(path);
            string title = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);

            if (BTOT == "BTOT2")
            {
                ExportSingleState(dir + "_BT" + ext, "BT", title + "_BT", customOTScale);
                ExportSingleState(dir + "_OT" + ext, "OT", title + "_OT", customOTScale);
            }
            else
            {
                ExportSingleState(path, BTOT, title, customOTScale);
            }
        }
        catch (System.Exception ex)
        {
            // Any failure is logged with its inputs and rethrown, wrapped in an Exception whose
            // message starts with "Error exporting PDF: ".
            Serilog.Log.Error(ex,
                "PDFExporter.ExportTo failed. Path={Path}, BTOT={BTOT}, TemplateName={TemplateName}",
                path, BTOT, template?.Name);
            throw new Exception("Error exporting PDF: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The state is matched by substring. "BT" or "OT" gives one page, while "BTOT" gives a BT page
    /// followed by an OT page in the same document.
    /// </summary>
    private void ExportSingleState(string path, string state, string title = "Bralatra BV Export",
        float customOTScale = 1.0f)
    {
        using var document = new PdfDocument();
        var sb = PdfSharp.UniversalAccessibility.UAManager.ForDocument(document).StructureBuilder;
        // Set document information
        document.Info.Title = title;
        document.Info.Creator = "ObriZa App";
        document.Info.Keywords = "plan,export";
        document.Info.Subject = "Plan Export";
        document.Version = 14; // PDF 1.4

        document.Language = "nl";

        document.Options.FlateEncodeMode =
            PdfSharp.Pdf.PdfFlateEncodeMode.BestCompression; // Explicitly set compression
        document.Options.ColorMode = PdfSharp.Pdf.PdfColorMode.Rgb; // Ensure RGB color mode
        document.Options.NoCompression = false; // Ensure compression is enabled

        // Optimize for performance
        document.Options.CompressContentStreams = true;

        if (state.Contains("BT"))
        {
            AddStateToDocument(document, sb, "BT", customOTScale);
        }

        if (state.Contains("OT"))
        {
            AddStateToDocument(document, sb, "OT", customOTScale);
        }

        document.Save(path);
    }

    private void SetupPrintPlan(string state)
    {
        var PlanFile = new PlanFile();
        // The print plan is read anew from the template data on every call, once per page.
        if (template == null || template.Data == null)
        {
            throw new ArgumentNullException(nameof(template), "Template or template data is null.");
        }

        printPlan = PlanFile.ReadPlanFromData(template.Data);

        if (printPlan == null)
        {
            throw new InvalidOperationException("Failed to create print plan from template data.");
        }

        printPlan.afdrukTemplateMode = true;
        printPlan.afdrukTemplate = template;

        printPlan.SetPageBounds();

        printPlan.isGridVisible = false;

        printPlan.childPlan = plan;

        if (printPlan.childPlan == null)
        {
            throw new InvalidOperationException("Child plan is null in SetupPrintPlan.");
        }

        printPlan.canvas = null;
        printPlan.DoZoomFit();


        // Fix Layer visibility (some layers missing)
        var OT = printPlan.childPlan.FindLayer(PlanView.ontworpenToestandStr);
        var BT = printPlan.childPlan.FindLayer(PlanView.bestaandeToestandStr);

        // Visibility and print state are set on the exported plan itself and stay as the last
        // state left them. If either layer is missing, or the state is neither "BT" nor "OT",
        // nothing here changes.
        if (BT != null && OT != null)
        {
            if (state == "BT")
            {
                OT.visible = false;
                BT.visible = true;
                printPlan.childPlan.selectedPrintState = PrintState.existing;
            }
            else if (state == "OT")
            {
                OT.visible = true;
                BT.visible = false;
                printPlan.childPlan.selectedPrintState = PrintState.designed;
            }
        }

        printPlan.RenderVariables();
    }

    private void AddStateToDocument(PdfDocument document, PdfSharp.UniversalAccessibility.StructureBuilder sb,
        string state, float customOTScale = 1.0f)
    {
        SetupPrintPlan(state);

        // Create a page
        PdfPage page = document.AddPage();

        // Page size and orientation come from the template's page description, so a template
        // without one stops the export.
        PlanPagina? pgdata = printPlan!.afdrukTemplate?.GetPagina();
        if (pgdata == null)
        {
            throw new InvalidOperationException("Template has no page (GetPagina returned null).");
        }

        var (pagesize, pageorientation) = pgdata.getPDFPage();
        page.Size = pagesize;
        page.Orientation = pageorientation;

        // Get XGraphics object for drawing
        var gfx = XGraphics.FromPdfPage(page);

        // Reset block registry for this page so block references don't leak across pages
        ObriZa.Exports.BlockDefinitions.Setup();

        printPlan.isDirty = true;

        sb.BeginElement(PdfSharp.UniversalAccessibility.PdfGroupingElementTag.Document);
        // Everything drawn on this page is scaled by the same fixed factor on both axes.
        gfx.ScaleTransform(0.56558, 0.56558);

        // Only visible layers get a Section element, in the order GetOrderedLayerRenderList
        // returns. Within a layer, polygons are drawn first and text last, so later kinds paint
        // over earlier ones.
        foreach (var layer in printPlan.GetOrderedLayerRenderList())
        {
            if (layer.visible)
            {
                sb.BeginElement(PdfSharp.UniversalAccessibility.PdfGroupingElementTag.Section);

                if (layer.items == null)
                {
                    sb.End();
                    continue;
                }

                // Line and dot thickness follow the zoom as in AfdrukObject.DrawPlanInTemplatePDF.
                float n = Math.Clamp((1.0f / printPlan.scale - 0.2f) / (1.0f - 0.2f), 0f, 1f);
                // Only the layer titled with ontworpenToestandStr applies customOTScale to its
                // lines, dots and curves; print objects receive customOTScale on every layer.
                float otScale = layer.titel == PlanView.ontworpenToestandStr ? customOTScale : 1.0f;
                // n maps 1/scale from the range 0.2 to 1 onto 0 to 1. At scale 1 or less, n is 1,
                // giving a line width of 20 and a dot width of 17. At scale 5 or more, n is 0,
                // giving 3.8 and 3.06. At scale 2, n is 0.375 and n^1.6 is about 0.208, so the
                // line width is about 7.17.
                float pdfLineWidth = 20f * (0.19f + (1.0f - 0.19f) * (float)Math.Pow(n, 1.6f)) * otScale;
                float pdfDotWidth = 17f * (0.18f + (1.0f - 0.18f) * (float)Math.Pow(n, 1.6f)) * otScale;

                foreach (PolygonObject obj in layer.items.polygonobjs)
                {
                    sb.BeginElement(PdfSharp.UniversalAccessibility.PdfGroupingElementTag.Article);
                    obj.DrawPDF(gfx);
                    sb.End();
                }

                foreach (LineObject obj in layer.items.lineobjs)
                {
                    sb.BeginElement(PdfSharp.UniversalAccessibility.PdfGroupingElementTag.Article);
                    obj.DrawPDF(gfx, printPlan.scale, pdfLineWidth, true);
                    sb.End();
                }

                foreach (DotObject obj in layer.items.dotobjs)
                {
                    sb.BeginElement(PdfSharp.UniversalAccessibility.PdfGroupingElementTag.Article);
                    obj.DrawPDF(gfx, printPlan.scale, pdfDotWidth, true);
                    sb.End();
                }

                foreach (CurveObject obj in layer.items.curveobjs)
                {
                    sb.BeginElement(PdfSharp.UniversalAccessibility.PdfGroupingElementTag.Article);
                    obj.DrawPDF(gfx, printPlan.scale, pdfLineWidth, true);
                    sb.End();
                }

                foreach (AfdrukObject obj in layer.items.afdrukobjs)
                {
                    sb.BeginElement(PdfSharp.UniversalAccessibility.PdfGroupingElementTag.Article);
                    obj.DrawPDF(gfx, printPlan, customOTScale); // Pass through the scale override
                    sb.End();
                }

                foreach (TekstObject obj in layer.items.tekstobjs)
                {
                    sb.BeginElement(PdfSharp.UniversalAccessibility.PdfBlockLevelElementTag.P);
                    obj.DrawPDF(gfx);
                    sb.End();
                }

                sb.End();
            }
        }

        // Closes the Document element opened before the layer loop; each BeginElement above is
        // matched by exactly one End.
        sb.End();
    }
}
