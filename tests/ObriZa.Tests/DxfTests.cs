using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using ObriZa.DB;
using ObriZa.Entities;
using ObriZa.Exports;
using SkiaSharp;
using Xunit;

namespace ObriZa.Tests;

// DXF export of a plan (DXFExporter.ExportTo). The DXF import (WImportDXF) is not tested: its reading and
// import steps are private members of the window, which cannot be built on Linux.
public class DxfTests
{
    [Fact]
    public void ExportTo_WritesTheExistingStateInLambert72Metres_AndTheA0SheetWithTitleBlock()
    {
        // The title block's company lines come from the local store, with the company name as fallback.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("dxfdb").FullName);
        Global.Config = new ObriZa.Config.AppConfig { CompanyName = "Bralatra" };
        LocalDbEncryption.InitializeCipherDefaults();
        using (var db = new LocalDbContext()) db.Database.Migrate();
        LocalDb.Initialize();

        string path = Path.Combine(Directory.CreateTempSubdirectory("dxf").FullName, "plan.dxf");
        var pv = new PlanView { homePos = new MapVec(150000m, 200000m) };
        var bt = new Layer(PlanView.bestaandeToestandStr, LayerType.floor);
        var ot = new Layer(PlanView.ontworpenToestandStr, LayerType.floor);
        pv.rootLayer.children.Add(bt);
        pv.rootLayer.children.Add(ot);
        bt.items.AddObject(new LineObject(new DotObject { pos = new Vec2f(0f, 0f) }, new DotObject { pos = new Vec2f(1000f, -500f) })
        { lineType = LineType.wall, LineColor = new SKColor(255, 0, 0) });
        bt.items.AddObject(new DotObject { pos = new Vec2f(500f, 500f), size = 40, shape = DotShape.circle });
        bt.items.AddObject(new TekstObject(JToken.Parse(
            "{text:'Tuin',Color:[0,0,0,255],fontSize:50,fontName:'Arial',w:700,h:100,pos:{x:200,y:-300},angle:0}")));
        ot.items.AddObject(new LineObject(new DotObject { pos = new Vec2f(0f, 0f) }, new DotObject { pos = new Vec2f(0f, 900f) })
        { lineType = LineType.wall });

        var exporter = new DXFExporter(new Plan(), new List<Address>(), pv)
        {
            TitleBlock = new DXFExporter.TitleBlockInfo { Adres = "Kerkstraat 5, 9000 Gent", Deskundige = "jan" }
        };
        try { exporter.ExportTo(path, "BT"); }
        // The closing "Export voltooid." message box needs user32, which Linux lacks.
        catch (Exception) when (!OperatingSystem.IsWindows() && File.Exists(path)) { }

        var header = Records(path, "HEADER");
        Assert.Equal("6", header.Single(r => r.GetValueOrDefault(9) == "$INSUNITS")[70]);
        var extMin = header.Single(r => r.GetValueOrDefault(9) == "$EXTMIN");
        Assert.Equal(150000, D(extMin, 10), 3);
        Assert.Equal(199994.8, D(extMin, 20), 3);

        var layers = Records(path, "TABLES").Where(r => r[0] == "LAYER").Select(r => r[2]).ToList();
        Assert.Contains(PlanView.bestaandeToestandStr, layers);
        Assert.DoesNotContain(PlanView.ontworpenToestandStr, layers);

        var sections = Records(path, "ENTITIES").ToLookup(r => r.GetValueOrDefault(67) == "1");
        var entities = sections[false];
        var line = Assert.Single(entities, r => r[0] == "LINE");
        Assert.Equal(PlanView.bestaandeToestandStr, line[8]);
        Assert.Equal("16711680", line[420]);
        Assert.Equal(150000, D(line, 10), 3);
        Assert.Equal(200000, D(line, 20), 3);
        Assert.Equal(150010, D(line, 11), 3);
        Assert.Equal(200005, D(line, 21), 3);

        var circle = Assert.Single(entities, r => r[0] == "CIRCLE");
        Assert.Equal(PlanView.bestaandeToestandStr, circle[8]);
        Assert.Equal(150005, D(circle, 10), 3);
        Assert.Equal(199995, D(circle, 20), 3);
        Assert.Equal(0.2, D(circle, 40), 3);

        var text = Assert.Single(entities, r => r[0] == "MTEXT");
        Assert.Equal(PlanView.bestaandeToestandStr, text[8]);
        Assert.Equal("Tuin", text[1]);
        Assert.Equal(150002, D(text, 10), 3);
        Assert.Equal(200003, D(text, 20), 3);
        Assert.Equal(0.5, D(text, 40), 3);

        // The sheet: an A0 layout whose paper space holds the title block and the legend.
        Assert.Contains(Records(path, "OBJECTS"), r => r[0] == "LAYOUT" && r[1] == "A0 BT");
        var sheetTexts = sections[true].Where(r => r[0] == "MTEXT").Select(r => r[1]).ToList();
        Assert.Contains(sheetTexts, t => t.EndsWith(";Kerkstraat 5, 9000 Gent}"));
        Assert.Contains(sheetTexts, t => t.EndsWith(";Bralatra}"));
        Assert.Contains(sheetTexts, t => t.EndsWith(";LEGENDE}"));
        Assert.Contains(sections[true], r => r[0] == "INSERT" && r[2] == "arrow");
    }

    [Fact]
    public void ExportTo_ADwgPath_WritesTheDrawingThere()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("dwg").FullName, "plan.dwg");
        var pv = new PlanView { homePos = new MapVec(150000m, 200000m) };
        var bt = new Layer(PlanView.bestaandeToestandStr, LayerType.floor);
        pv.rootLayer.children.Add(bt);
        pv.rootLayer.children.Add(new Layer(PlanView.ontworpenToestandStr, LayerType.floor));
        bt.items.AddObject(new LineObject(new DotObject { pos = new Vec2f(0f, 0f) }, new DotObject { pos = new Vec2f(1000f, 0f) }) { lineType = LineType.wall });

        try { new DXFExporter(new Plan(), new List<Address>(), pv).ExportTo(path, "BT"); }
        catch (Exception) when (!OperatingSystem.IsWindows() && File.Exists(path)) { }

        var line = Assert.Single(Records(path, "ENTITIES"), r => r[0] == "LINE");
        Assert.Equal(PlanView.bestaandeToestandStr, line[8]);
        Assert.Equal(150010, D(line, 11), 3);
    }

    // The records (group code -> its last value) of one section of a DXF file.
    private static List<Dictionary<int, string>> Records(string path, string section)
    {
        var lines = File.ReadAllLines(path);
        var records = new List<Dictionary<int, string>>();
        bool inside = false;
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            int code = int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture);
            if (code == 0 && lines[i + 1] == "SECTION") { inside = lines[i + 3] == section; i += 2; }
            // Header variables start with group 9, everything else with group 0.
            else if (inside && (code == 0 || code == 9 && section == "HEADER")) records.Add(new Dictionary<int, string> { [code] = lines[i + 1] });
            else if (inside) records[^1][code] = lines[i + 1];
        }
        return records;
    }

    private static double D(Dictionary<int, string> record, int code) => double.Parse(record[code], CultureInfo.InvariantCulture);
}
