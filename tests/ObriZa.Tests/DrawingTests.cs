using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using ObriZa.DB;
using ObriZa.Entities;
using ObriZa.LocalStorage;
using SkiaSharp;
using Xunit;

namespace ObriZa.Tests;

// Drawing and editing, save/load (PlanFile), checkpoints and their recovery, the smart print
// area. Walls, pipes and new texts cannot be drawn with their tools on Linux: SetAsWand/SetAsLeiding
// and the TekstObject(string) constructor read WPF colours (PresentationCore); these tests draw with
// the plain line tool and build pipes and texts directly instead.
public class DrawingTests
{
    private static PlanView NewPlan(string planId = "plan-1")
    {
        var pv = new PlanView(new Plan { Id = planId, AddressId = "addr-" + planId, Name = "Schets" }) { planId = planId };
        pv.Setup();
        return pv;
    }

    // What MouseUp does for a line tool; MouseUp itself reads the WPF Keyboard, which Linux lacks.
    private static void Click(PlanView pv, float x, float y)
    {
        pv.SetCursorPos(new Vec2f(x, y));
        pv.CreateEndpointForPreviewLine();
    }

    private static LayerItems Bt(PlanView pv) => pv.FindLayer(PlanView.bestaandeToestandStr, LayerType.floor).items;

    [Fact]
    public void PlanFile_ReadsBackEveryKindOfObject()
    {
        PlanView pv = NewPlan("plan-file");
        LayerItems items = Bt(pv);

        var dot = new DotObject { pos = new Vec2f(120.5f, -40f), size = 25, color = new SKColor(10, 20, 30, 200), shape = DotShape.square, angle = 30 };
        dot.SetOption("BT_sPutDWA", "7", "1");
        var a = new DotObject { pos = new Vec2f(0, 0) };
        var b = new DotObject { pos = new Vec2f(300, 0) };
        var c = new DotObject { pos = new Vec2f(0, 400) };
        var ab = new LineObject(a, b) { width = 30, LineColor = new SKColor(200, 0, 0), lineType = LineType.wall };
        var bc = new LineObject(b, c);
        var ca = new LineObject(c, a);
        var polygon = new PolygonObject(new List<LineObject> { ab, bc, ca }, PolygonType.DWA) { FillColor = new SKColor(1, 2, 3) };
        var curve = new CurveObject(new List<Vec2f> { new(0, 0), new(50, 80), new(100, -20) }) { isClosed = true, width = 4 };
        var text = new TekstObject(JToken.Parse("{text:'Tuin',Color:[0,0,0,255],fontSize:50,fontName:'Arial',w:700,h:100,pos:{x:200,y:-300},angle:0,alignment:2}"));
        var image = new ImageObject { pos = new Vec2f(-50, 60), resourceID = "0123abcd", W = 200, H = 100, angle = 15 };
        foreach (object o in new object[] { dot, a, b, c, ab, bc, ca, polygon, curve, text, image }) items.AddObject(o);

        var file = new PlanFile();
        file.FromPlan(pv);
        PlanView back = new PlanFile().ReadPlanFromData(file.GetByteArray());
        LayerItems got = Bt(back);

        DotObject dot2 = Assert.Single(got.dotobjs, d => d.option == "BT_sPutDWA");
        Assert.Equal((120.5f, -40f, 25f, 30f), (dot2.pos.x, dot2.pos.y, dot2.size, dot2.angle));
        Assert.Equal((new SKColor(10, 20, 30, 200), DotShape.square, "7", "1"), (dot2.color, dot2.shape, dot2.innerTextOverride, dot2.floor));

        Assert.Equal(3, got.lineobjs.Count);
        LineObject ab2 = got.lineobjs.Single(l => l.lineType == LineType.wall);
        Assert.Equal((0f, 300f, 30f), (ab2.endpoints[0].pos.x, ab2.endpoints[1].pos.x, ab2.width));
        Assert.Equal(new SKColor(200, 0, 0), ab2.LineColor);
        // lines share their dots again, so the triangle is closed
        Assert.Same(ab2.endpoints[1], got.lineobjs.Single(l => l.endpoints[0].pos.x == 300).endpoints[0]);

        PolygonObject polygon2 = Assert.Single(got.polygonobjs);
        Assert.Equal(PolygonType.DWA, polygon2.polygonType);
        Assert.Equal(got.lineobjs.OrderBy(l => l.tempID), polygon2.segments.OrderBy(l => l.tempID));

        CurveObject curve2 = Assert.Single(got.curveobjs);
        Assert.Equal(new[] { (0f, 0f), (50f, 80f), (100f, -20f) }, curve2.controlPoints.Select(p => (p.x, p.y)));
        Assert.True(curve2.isClosed);
        Assert.Equal(4f, curve2.width);

        TekstObject text2 = Assert.Single(got.tekstobjs);
        Assert.Equal(("Tuin", 50f, 200f, -300f), (text2.text, text2.fontSize, text2.pos.x, text2.pos.y));
        Assert.Equal(Topten.RichTextKit.TextAlignment.Center, text2.alignment);

        ImageObject image2 = Assert.Single(got.imageobjs);
        Assert.Equal(("0123abcd", 200, 100, -50f, 60f, 15f), (image2.resourceID, image2.W, image2.H, image2.pos.x, image2.pos.y, image2.angle));
    }

    [Fact]
    public void PolygonWhoseSidesAreListedOutOfTurn_ReadsBackWithItsWholeOutline()
    {
        PlanView pv = NewPlan("plan-quad");
        var corners = new[] { new Vec2f(0, 0), new Vec2f(100, 0), new Vec2f(100, 100), new Vec2f(0, 100) }.Select(v => new DotObject { pos = v }).ToArray();
        var sides = Enumerable.Range(0, 4).Select(i => new LineObject(corners[i], corners[(i + 1) % 4])).ToList();
        foreach (object o in corners.Concat<object>(new[] { sides[0], sides[2], sides[1], sides[3] })) Bt(pv).AddObject(o);
        Bt(pv).AddObject(new PolygonObject(sides, PolygonType.DWA));

        var file = new PlanFile();
        file.FromPlan(pv);
        PolygonObject back = Assert.Single(Bt(new PlanFile().ReadPlanFromData(file.GetByteArray())).polygonobjs);

        // all four sides chain into one closed ring
        List<DotObject> outline = back.GetOrderedListOfDotObjects()[0];
        Assert.Equal(5, outline.Count);
        Assert.Same(outline[0], outline[4]);
    }

    [Fact]
    public void LineScaleTypedWithADecimalComma_ReadsAsTheSameNumber()
    {
        var line = new LineObject(new DotObject(), new DotObject { pos = new Vec2f(100, 0) }) { scaleStr = "1,5" };
        Assert.Equal(1.5f, line.GetCustomScaling());
    }

    [Fact]
    public void FirstDrawingSaved_ClaimsThePlanOnlyWhenNoOtherDeskundigeHasIt()
    {
        Global.Config = new ObriZa.Config.AppConfig { CurrentUser = new User { Id = "me" } };
        Assert.Equal("me", PlanProvider.DeskundigeAfterSave(null, false, true));
        Assert.Equal("other", PlanProvider.DeskundigeAfterSave("other", false, true));
    }

    [Fact]
    public async Task CheckpointOfADrawnLine_IsRecoveredAsANewPlan()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("checkpoint").FullName);
        Global.Config = new ObriZa.Config.AppConfig { CompanyName = "Bralatra" };
        LocalDbEncryption.InitializeCipherDefaults();
        using (var db = new LocalDbContext()) db.Database.Migrate();
        LocalDb.Initialize();

        PlanView pv = NewPlan();
        pv.SetTool(PlanTool.line);
        Click(pv, 100, 100);
        Click(pv, 400, 100);
        Assert.Equal(1, pv.checkpointNr);

        try { Assert.Equal(1, await PlanCheckpointService.TryRecoverPlans()); }
        // The closing "plan(nen) hersteld." message box needs user32, which Linux lacks.
        catch (Exception) when (!OperatingSystem.IsWindows()) { }

        Plan recovered = Assert.Single(PlanService.GetAllAddressPlans("addr-plan-1"));
        Assert.NotEqual("plan-1", recovered.Id);
        Assert.Equal("Schets", recovered.Name);
        LineObject line = Assert.Single(Bt(new PlanFile().ReadPlanFromData(recovered.Data)).lineobjs);
        Assert.Equal((10000f, 10000f, 40000f, 10000f), (line.endpoints[0].pos.x, line.endpoints[0].pos.y, line.endpoints[1].pos.x, line.endpoints[1].pos.y));
        // the checkpoints of the address are gone once recovered
        Assert.Equal(0, await PlanCheckpointService.TryRecoverPlans());
    }

    [Fact]
    public void LineEndClickedNearALine_SnapsOntoItAndSplitsIt()
    {
        PlanView pv = NewPlan("plan-snap");
        pv.SetTool(PlanTool.line);
        Click(pv, 100, 100);
        Click(pv, 400, 100);
        pv.EscapePressed();
        pv.SetTool(PlanTool.line);
        Click(pv, 200, 300);
        // 2 screen pixels below the first line, inside the snap distance
        Click(pv, 250, 102);

        LayerItems items = Bt(pv);
        Assert.Equal(3, items.lineobjs.Count);
        LineObject newLine = items.lineobjs.Single(l => l.endpoints[0].pos.y == 30000);
        DotObject joint = newLine.endpoints[1];
        Assert.Equal((25000f, 10000f), (joint.pos.x, joint.pos.y));
        Assert.Equal(2, items.lineobjs.Count(l => l != newLine && l.endpoints.Contains(joint)));
    }

    [Fact]
    public void PipeJumps_OnlyWhereTheSegmentsCross()
    {
        PlanView pv = NewPlan("plan-pipes");
        LayerItems items = Bt(pv);
        LineObject Pipe(float x0, float y0, float x1, float y1)
        {
            var l = new LineObject(new DotObject { pos = new Vec2f(x0, y0) }, new DotObject { pos = new Vec2f(x1, y1) }) { lineType = LineType.leiding };
            items.AddObject(l);
            return l;
        }
        LineObject main = Pipe(0, 0, 1000, 0);
        LineObject crossing = Pipe(400, -300, 400, 300);
        // its extension would cross main, the segment itself stops short
        LineObject shortPipe = Pipe(700, -300, 700, -100);

        pv.RecalcJumpsForLine(main);

        Assert.Equal(new[] { crossing }, main.jumps);
        var (pct, _) = Assert.Single(main.GetJumpIntersectionPcts());
        Assert.Equal(0.4f, pct, 4);
        Assert.Null(main.GetIntersectionWithLine(shortPipe));
    }

    [Fact]
    public void SmartPrintArea_TakesParcelItsBuildingAndTheStreetInFront()
    {
        static List<SmartPrintArea.P> Rect(double x0, double y0, double x1, double y1) =>
            new() { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };

        var input = new SmartPrintArea.Input
        {
            AddressPoint = new SmartPrintArea.P(150010, 200015),
            Parcels = new() { Rect(150000, 200000, 150020, 200030), Rect(150020, 200000, 150040, 200030) },
            // own house sticks 2 m out of the back of the parcel; the neighbour's house is left out
            Buildings = new() { Rect(150005, 200010, 150015, 200032), Rect(150025, 200010, 150035, 200020) },
            Annexes = new(),
            // the street runs along the south side of both parcels
            Roads = new() { Rect(149950, 199985, 150100, 199995) },
        };

        SmartPrintArea.Result result = SmartPrintArea.Compute(input);

        Assert.Equal((1, 1, false), (result.StreetEdges, result.Buildings, result.UsedDrawing));
        SmartPrintArea.Box area = result.Area;
        Assert.Equal(149999.5, area.MinX, 6);
        Assert.Equal(150020.5, area.MaxX, 6);
        Assert.Equal(200000 - SmartPrintArea.StreetMeters - 0.5, area.MinY, 6);
        Assert.Equal(200032.5, area.MaxY, 6);

        input.Drawing = new SmartPrintArea.Box(150010, 200020, 150026, 200025);
        result = SmartPrintArea.Compute(input);
        Assert.True(result.UsedDrawing);
        Assert.Equal(150026.5, result.Area.MaxX, 6);
    }
}
