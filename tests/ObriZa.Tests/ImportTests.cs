using System.IO.Compression;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Newtonsoft.Json.Linq;
using ObriZa.Entities;
using Xunit;

namespace ObriZa.Tests;

// Excel import and the overview plan. WImportAdressen is a window: on Linux even its static members
// cannot be called (loading the type starts PresentationCore), and its row rules (ProcessXLSX) and
// storing (ImportAsync) read its text boxes and check box. So only the step outside the window is
// tested: opening the workbook with the window's OpenSettings and UriRelationshipErrorHandler.
// WOverzichtsplanOptions.LoadPlan hands every address's plan to PlanAssembler.TryAbsorb.
public class ImportTests
{
    [Fact]
    public void Workbook_WithABrokenLink_OpensThroughTheImportHandler()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("import").FullName, "adressen.xlsx");
        WriteWorkbook(path, ("Kerkstraat", "12", "9000", "Gent"), ("Molenstraat", "3", "9000", "Gent"), ("Onvolledig", "", "", ""));
        Assert.Throws<OpenXmlPackageException>(() => SpreadsheetDocument.Open(path, false).Dispose());

        var settings = new OpenSettings { RelationshipErrorHandlerFactory = package => new UriRelationshipErrorHandler() };
        using var doc = SpreadsheetDocument.Open(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite), true, settings);

        WorkbookPart workbook = doc.WorkbookPart!;
        Sheet sheet = Assert.Single(workbook.Workbook.Sheets!.Elements<Sheet>());
        Assert.Equal("Adressen", sheet.Name!.Value);
        var worksheet = (WorksheetPart)workbook.GetPartById(sheet.Id!);
        Assert.Equal(new Uri("http://link-ongeldig"), Assert.Single(worksheet.HyperlinkRelationships).Uri);
        Assert.Equal(3, worksheet.Worksheet.Descendants<Row>().Count());
    }

    [Fact]
    public void PlanAssembler_PlacesNeighbouringPlansAroundTheFirstAddress()
    {
        var a = new Address { Id = "a", Street = "Kerkstraat", Number = "12", L72X = 150000m, L72Y = 200000m };
        var b = new Address { Id = "b", Street = "Kerkstraat", Number = "14", L72X = 150010m, L72Y = 200005m };

        var assembler = new PlanAssembler();
        assembler.TryAbsorb(PlanWithText(a, "A"), a, false);
        // an address whose plan was never saved (GetLatestPlanForAddress gives new Plan(address))
        assembler.TryAbsorb(new Plan(b), b, false);
        assembler.TryAbsorb(PlanWithText(b, "B"), b, false);

        PlanView total = assembler.totalPlanView!;
        Assert.Same(a, assembler.totalPlanAddress);
        var texts = total.GetBTLayer().items.tekstobjs;
        Assert.Equal(2, texts.Count);
        // 10 m east and 5 m north of the first address: +1000 x, -500 y (world y points down)
        Assert.Equal((100f, 200f), Pos(texts.Single(t => t.text == "A").pos));
        Assert.Equal((1100f, -300f), Pos(texts.Single(t => t.text == "B").pos));

        // one print area, grown over both plans' default areas of 1920 x 1080 at their origin
        AfdrukObject frame = Assert.Single(total.rootLayer.children.SelectMany(l => l.items.afdrukobjs));
        Assert.Equal((0f, -500f), Pos(frame.pos));
        Assert.Equal((2920, 1580), (frame.W, frame.H));
    }

    private static (float, float) Pos(Vec2f v) => (v.x, v.y);

    private static Plan PlanWithText(Address address, string text)
    {
        var pv = new PlanView();
        pv.Setup();
        pv.AttachToAddress(address);
        pv.GetBTLayer().items.AddObject(new TekstObject(JToken.Parse(
            "{text:'" + text + "',Color:[0,0,0,255],fontSize:50,fontName:'Arial',w:700,h:100,pos:{x:100,y:200},angle:0}")));
        var file = new PlanFile();
        file.FromPlan(pv);
        return new Plan(address) { Data = file.GetByteArray() };
    }

    /// <summary>
    /// Rows from 22 in the columns the import proposes (B street, C number, F post code,
    /// G municipality), texts as shared strings, plus a hyperlink whose target cannot be parsed.
    /// </summary>
    private static void WriteWorkbook(string path, params (string street, string number, string postCode, string municipality)[] rows)
    {
        var strings = new List<string>();
        Cell SharedText(string column, int row, string value)
        {
            strings.Add(value);
            return new Cell { CellReference = column + row, DataType = CellValues.SharedString, CellValue = new CellValue((strings.Count - 1).ToString()) };
        }
        Cell NumberCell(string column, int row, string value) => new Cell { CellReference = column + row, CellValue = new CellValue(value) };

        using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
        {
            WorkbookPart workbook = doc.AddWorkbookPart();
            workbook.Workbook = new Workbook();
            WorksheetPart worksheet = workbook.AddNewPart<WorksheetPart>();
            var data = new SheetData();
            int r = 22;
            foreach (var (street, number, postCode, municipality) in rows)
            {
                var row = new Row { RowIndex = (uint)r };
                row.Append(SharedText("B", r, street));
                if (number != "") row.Append(NumberCell("C", r, number));
                if (postCode != "") row.Append(NumberCell("F", r, postCode));
                if (municipality != "") row.Append(SharedText("G", r, municipality));
                data.Append(row);
                r++;
            }
            worksheet.Worksheet = new Worksheet(data);
            worksheet.AddHyperlinkRelationship(new Uri("http://vervang.me/"), true);
            workbook.AddNewPart<SharedStringTablePart>().SharedStringTable =
                new SharedStringTable(strings.Select(s => new SharedStringItem(new Text(s))));
            workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(worksheet), SheetId = 1, Name = "Adressen" }));
        }

        using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
        ZipArchiveEntry rels = zip.Entries.Single(e => e.FullName.StartsWith("xl/worksheets/_rels/"));
        string name = rels.FullName, xml;
        using (var reader = new StreamReader(rels.Open()))
            xml = reader.ReadToEnd();
        rels.Delete();
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(xml.Replace("http://vervang.me/", "http:// link kapot"));
    }
}
