using Newtonsoft.Json.Linq;
using ObriZa.Entities;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;

namespace ObriZa.Tests;

// Saving a PDF. PDFRenderer (PDF pages as images) hands System.Drawing images on, which need GDI+ (Windows only): no test here. The preview window itself cannot be built on Linux; these
// tests make its call: new PDFExporter(childPlan, template).ExportTo(file, BTOT, otScale).
// The template has no afdrukbereik frame: drawing the plan inside it goes through PlanView.SetSize,
// which makes a WPF WriteableBitmap (PresentationCore), and that cannot run on Linux.
public class PrintTests
{
    private readonly string folder = Directory.CreateTempSubdirectory("print").FullName;

    public PrintTests()
    {
        // The program's own font set-up takes the Windows fonts; off Windows the DejaVu fonts stand in.
        if (OperatingSystem.IsWindows())
            Global.SetPdfFonts();
        else if (GlobalFontSettings.FontResolver == null)
            GlobalFontSettings.FontResolver = new DejaVuFonts();
    }

    [Fact]
    public void ExportTo_WritesOnePagePerStateOnTheTemplatePaperWithTheAddress()
    {
        string pdf = ExportA3Landscape();

        using PdfDocument doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        Assert.Equal(2, doc.PageCount);
        foreach (PdfPage page in doc.Pages)
        {
            Assert.Equal(PdfSharp.PageOrientation.Landscape, page.Orientation);
            Assert.Equal(420, page.Width.Millimeter, 0);
            Assert.Equal(297, page.Height.Millimeter, 0);
            Assert.Contains("Kerkstraat 12", Strings(ContentReader.ReadContent(page)));
        }
    }

    private string ExportA3Landscape()
    {
        var address = new Address { Id = "a1", Street = "Kerkstraat", Number = "12", PostCode = "9000", Municipality = "Gent", L72X = 150000m, L72Y = 200000m };
        var plan = new PlanView();
        plan.Setup();
        plan.AttachToAddress(address);

        var template = new Template { Id = "t1", Name = "A3 liggend", Format = "A3", Orientation = 0 };
        var layout = new PlanView { afdrukTemplateMode = true, afdrukTemplate = template };
        layout.Setup();
        Layer frame = layout.rootLayer.children[0];
        frame.items.afdrukobjs.RemoveAll(o => o.objtype == "afdrukbereik");
        frame.items.AddObject(new LineObject(new DotObject { pos = new Vec2f(50f, 50f) }, new DotObject { pos = new Vec2f(2050f, 50f) }));
        frame.items.AddObject(new TekstObject(JToken.Parse(
            "{text:'{klantAdres}',Color:[0,0,0,255],fontSize:30,fontName:'Arial',w:700,h:100,pos:{x:100,y:900},angle:0}")));
        var file = new PlanFile();
        file.FromPlan(layout);
        template.Data = file.GetByteArray();

        string pdf = Path.Combine(folder, "plan.pdf");
        new PDFExporter(plan, template).ExportTo(pdf, "BTOT");
        return pdf;
    }

    private static IEnumerable<string> Strings(CObject o) => o switch
    {
        CString s => new[] { s.Value },
        COperator op => Strings(op.Operands),
        CSequence seq => seq.SelectMany(Strings),
        _ => Array.Empty<string>(),
    };

    private sealed class DejaVuFonts : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            => new FontResolverInfo(bold ? "DejaVuSans-Bold" : "DejaVuSans");

        public byte[] GetFont(string faceName)
            => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/" + faceName + ".ttf");
    }
}
