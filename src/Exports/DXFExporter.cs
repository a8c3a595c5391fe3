/*
 * Converts a plan's background layer and its existing-state (BT) and designed-state (OT) floor
 * layers into an ACadSharp CadDocument, then writes it as DXF or DWG. When a title block is set,
 * it also adds an A0 paper layout with a title block, a disclaimer and a legend. ExportTo chooses
 * one or two states, and ExportSingleState builds a new document for each state. It creates the
 * standard styles and blocks first, then sends each layer's polygons, dots, lines, curves, texts
 * and images through the Add*Object methods. The drawing helpers turn plan coordinates into model
 * units by multiplying by 0.01 and negating Y. Legend samples are drawn by the same methods, and
 * Capture then removes them from model space. After that, MoveToLambert72 shifts all remaining
 * model entities by the plan view's home position and returns the extents that set the sheet
 * scale, the model viewport and the initial view.
 */
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Entities;
using ACadSharp.Types.Units;
using CSMath;
using ObriZa.Entities;
using System.IO;
using System.Windows;
using SkiaSharp;
using Entity = ACadSharp.Entities.Entity;


using ObriZa.Exports;



namespace ObriZa.Exports
{
    /// <summary>
    /// One instance can run several exports in a row. ExportSingleState resets exportPath,
    /// blockHeights and the legend on each run, but exportedImages keeps its entries for the
    /// lifetime of the instance. TitleBlock must be set before ExportTo is called, or no sheet or
    /// legend is produced.
    /// </summary>
    public class DXFExporter
    {
        /// <summary>
        /// One legend row. IsLine chooses between the wide line cell and the narrow symbol cell in
        /// AddLegend. Sample holds the entities that PlaceSample scales into that cell, and it
        /// stays empty when drawing the sample failed, so only the label is shown.
        /// </summary>
        private sealed class LegendEntry { public string Label = ""; public bool IsLine; public List<Entity> Sample = new(); }

        /// <summary>
        /// Block name to block height. DXFExporterStandards.MakeStandardBlocks refills it on every
        /// ExportSingleState. DrawLineWithBlock reads it with the indexer, so a name that was never
        /// added throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, float> blockHeights = new Dictionary<string, float>();

        /// <summary>
        /// The text values shown in the sheet's title block cells. AddSheet reads them with
        /// null-conditional access, so a missing TitleBlock value gives an empty cell.
        /// </summary>
        public class TitleBlockInfo
        {
            public string Opdrachtgever { get; set; } = "";
            public string Project { get; set; } = "";
            public string Adres { get; set; } = "";
            public string Deskundige { get; set; } = "";

            /// <summary>
            /// Builds the cell values from a project and its addresses. Opdrachtgever is the name
            /// of the agent found through LocalStorage.AgentService when the project has an
            /// AgentId, and an empty string when there is no AgentId or no agent is found.
            /// </summary>
            public static TitleBlockInfo For(Project project, List<Address> addresses)
            {
                string owner = string.IsNullOrEmpty(project?.AgentId)
                    ? "" : LocalStorage.AgentService.GetAgent(project.AgentId)?.Name ?? "";

                // With exactly one address the result is "Street Number, PostCode Municipality",
                // with leading and trailing commas and spaces trimmed, so an address whose parts
                // are all empty becomes "". Any other count gives a count text instead, so three
                // addresses give "3 adressen" and an empty list gives "0 adressen".
                string site = addresses.Count == 1
                    ? $"{addresses[0].Street} {addresses[0].Number}, {addresses[0].PostCode} {addresses[0].Municipality}".Trim(',', ' ')
                    : $"{addresses.Count} adressen";

                // Deskundige is left at its default empty string here; only the overload that
                // takes a plan fills it.
                return new TitleBlockInfo
                {
                    Opdrachtgever = owner,
                    Project = project == null ? "" : $"{project.Number} {project.Name}".Trim(),
                    Adres = site
                };
            }
            /// <summary>
            /// Reuses the list overload with a one-element list, then sets Deskundige to the
            /// Username of the first user whose Id equals plan.UserId. A null plan, an empty UserId
            /// or no matching user leaves it empty.
            /// </summary>
            public static TitleBlockInfo For(Project project, Address address, Plan plan)
            {
                var info = For(project, new List<Address> { address });

                if (!string.IsNullOrEmpty(plan?.UserId))
                    info.Deskundige = LocalStorage.UserService.GetAllUsers().FirstOrDefault(u => u.Id == plan.UserId)?.Username ?? "";

                return info;
            }
        }
        /// <summary>
        /// The plan passed to the constructor; no method in this class reads it.
        /// </summary>
        private Plan plan;
        /// <summary>
        /// The source of the layers (FindLayer), image resources, home position and print area used
        /// throughout an export.
        /// </summary>
        private PlanView planView;
        /// <summary>
        /// The addresses passed to the constructor; the drawing code does not read them, as title
        /// block text comes through TitleBlock.
        /// </summary>
        private List<Address> addresses;
        /// <summary>
        /// Set at the start of every ExportSingleState. AddImageObject uses it to name the PNG
        /// files and write them next to the drawing, and writes no pictures while it is null.
        /// </summary>
        private string exportPath;

        private const double SheetW = 1189, SheetH = 841;   // A0 landscape, drawing units = mm
        private const double ViewW = 982, ViewH = 839;      // model viewport on the sheet, in mm
        /// <summary>
        /// Left and right x of the title block cells; every Cell rectangle spans ColX0 to ColX1.
        /// </summary>
        private const double ColX0 = 992.1, ColX1 = 1176.7;     // title block cells
        /// <summary>
        /// The outer column boxes are drawn from ColLeft to ColRight, just inside the sheet's right
        /// edge at SheetW.
        /// </summary>
        private const double ColLeft = 982.1, ColRight = 1186.7; // title block column
        /// <summary>
        /// Height in sheet mm where the lower column box (title block, company block, disclaimer)
        /// ends and the upper box holding the legend begins.
        /// </summary>
        private const double ColSplit = 291.9;
        /// <summary>
        /// X where labels, values and company lines start inside the cells; the disclaimer lines
        /// start 4 mm further left.
        /// </summary>
        private const double LabelX = 997.6;
        /// <summary>
        /// Text heights in sheet mm for cell labels and cell values; a value placed at the top of
        /// its cell uses 0.9 of ValueH.
        /// </summary>
        private const double LabelH = 4.19;
        private const double ValueH = 4.19;
        /// <summary>
        /// Layer given to every sheet entity that has no layer of its own when added through
        /// AddSheet's Add helper.
        /// </summary>
        private const string SheetLayerName = "BRALATRA_BLAD";
        /// <summary>
        /// Wrap splits this into lines of at most 82 characters and escapes non-ASCII characters
        /// such as à, so AddSheet can draw it line by line inside a box sized to the line count.
        /// </summary>
        private const string Disclaimer = "De schetsen zijn opgesteld a.d.h.v. visuele vaststellingen en/of aanwijzingen van de eigenaar en/of huurder, zodat het louter gaat om principeschetsen en benaderende maten en inmetingen. De afkoppelingsdeskundige kan bijgevolg niet verantwoordelijk worden gesteld voor eventuele afwijkingen met de realiteit. Locatie huisaansluitputjes is slechts indicatief. Kan 1 à 2 m wisselen afhankelijk van werken openbaar domein.";

        /// <summary>
        /// Resource id to the written PNG file name and its pixel width and height. A resource is
        /// written once, and later pictures with the same id reuse the first file. Entries are
        /// never removed.
        /// </summary>
        private readonly Dictionary<string, (string file, int w, int h)> exportedImages = new();
        /// <summary>
        /// Rebuilt by BuildLegend for each state that has a title block. AddLegend draws one row
        /// per entry, and the entry count sets the row pitch.
        /// </summary>
        private readonly List<LegendEntry> legend = new();
        /// <summary>
        /// When null, ExportSingleState builds neither the legend nor the A0 sheet, and the file
        /// contains only model space.
        /// </summary>
        public TitleBlockInfo TitleBlock
        {
            get; set;
        }
        /// <summary>
        /// Only stores the inputs; nothing is drawn until ExportTo runs.
        /// </summary>
        public DXFExporter(Plan p, List<Address> a, PlanView pv)
        {
            plan = p;
            addresses = a;
            planView = pv;
        }

        /// <summary>
        /// Maps a plan line width to one of two DXF lineweights. A width of 2.5 gives W30, and 2 or
        /// less, including 0, gives W0.
        /// </summary>
        LineweightType GetLineWeightType(float d)
        {
            if (d > 2)
            {
                return LineweightType.W30;
            }
            return LineweightType.W0;
        }

        private ACadSharp.Color SKColorToAcadColor(SKColor input)
        {
            // The channels are passed as red, green, blue, the order ACadSharp.Color expects.
            return new ACadSharp.Color(input.Red, input.Green, input.Blue);
        }

        /// <summary>
        /// Adds one Line to model space in model units. The doc and layer are passed by ref but are
        /// not reassigned.
        /// </summary>
        private void DrawLine(
     ref CadDocument doc,
     ref ACadSharp.Tables.Layer cadLayer,
     Vec2f start, Vec2f end,
     ACadSharp.Color lineColor,
     ACadSharp.Tables.LineType lineType = null,
     LineweightType lwt = LineweightType.ByLayer)
        {
            // Each point is scaled by 0.01 and Y is negated, so plan point (250, 100) becomes
            // (2.5, -1.0, 0).
            var line = new Line(
                new XYZ(start.x * 0.01f, -start.y * 0.01f, 0),
                new XYZ(end.x * 0.01f, -end.y * 0.01f, 0)
            );

            line.Layer = cadLayer;
            line.Color = lineColor;
            // A null lineType leaves the entity's own default line type in place.
            if (lineType != null) line.LineType = lineType;
            line.LineWeight = lwt;

            doc.ModelSpace.Entities.Add(line);
        }

        /// <summary>
        /// Draws a square outline of side size around center, rotated by rot degrees, as four
        /// separate Line entities instead of one polyline.
        /// </summary>
        private void DrawSquare(
    ref CadDocument doc,
    ref ACadSharp.Tables.Layer cadLayer,
    Vec2f center, float size,
    ACadSharp.Color lineColor,
    ACadSharp.Tables.LineType lineType = null,
    LineweightType lwt = LineweightType.ByLayer,
    float rot = 0f)
        {
            // CAD coordinate system Y is inverted vs screen/world.

            Vec2f half = new Vec2f(-size, -size) * 0.5f;
            // The four corner offsets are ±size/2 on each axis. For size 40 at center (100, 100)
            // with rot 0, the corners are (80, 80), (120, 80), (120, 120) and (80, 120).
            Vec2f half2 = new Vec2f(size, -size) * 0.5f;
            Vec2f half3 = new Vec2f(size, size) * 0.5f;
            Vec2f half4 = new Vec2f(-size, size) * 0.5f;

            // Each offset is rotated by rot degrees before it is added to the center, so the
            // square turns about its own center.
            Vec2f p0 = center + half.RotateByDegrees(rot);
            Vec2f p1 = center + half2.RotateByDegrees(rot);
            Vec2f p2 = center + half3.RotateByDegrees(rot);
            Vec2f p3 = center + half4.RotateByDegrees(rot);

            // The four calls join p0–p1, p3–p2, p0–p3 and p1–p2, which are the four sides without
            // the diagonals.
            DrawLine(ref doc, ref cadLayer, p0, p1, lineColor, lineType, lwt);
            DrawLine(ref doc, ref cadLayer, p3, p2, lineColor, lineType, lwt);
            DrawLine(ref doc, ref cadLayer, p0, p3, lineColor, lineType, lwt);
            DrawLine(ref doc, ref cadLayer, p1, p2, lineColor, lineType, lwt);
        }

        /// <summary>
        /// Adds one Circle whose center and radius go through the same 0.01 scaling as DrawLine.
        /// Radius 50 in plan units becomes 0.5.
        /// </summary>
        private void DrawCircle(
            ref CadDocument doc,
            ref ACadSharp.Tables.Layer cadLayer,
            Vec2f center, float radius,
            ACadSharp.Color lineColor,
            ACadSharp.Tables.LineType lineType = null,
            LineweightType lwt = LineweightType.ByLayer)
        {
            // A zero or negative radius adds nothing.
            if (radius <= 0) return;

            var circle = new Circle();
            circle.Center = new XYZ(center.x * 0.01f, -center.y * 0.01f, 0);
            circle.Radius = radius * 0.01f;

            if (lineType != null) circle.LineType = lineType;

            circle.Layer = cadLayer;
            circle.LineWeight = lwt;
            circle.Color = lineColor;

            doc.ModelSpace.Entities.Add(circle);
        }

        /// <summary>
        /// Fills a segment with repeated instances of a block placed end to end along it, and
        /// shortens the last instance so it fits the remaining length.
        /// </summary>
        private void DrawLineWithBlock(
    ref CadDocument doc,
    ref ACadSharp.Tables.Layer cadLayer,
    Vec2f start, Vec2f end,
    string blockName,
    ACadSharp.Color col)
        {
            // Equal endpoints return here, before a zero vector would be normalised.
            if (end == start) return;

            // The height comes from blockHeights, so MakeStandardBlocks must have registered
            // blockName first. The spacing equals one block height.
            float blockHeight = blockHeights[blockName];
            float spacing = blockHeight * 1.0f;

            Vec2f dir = (end - start).Normalized();
            double length = (end - start).GetLengthD();

            double floats = 0.0;
            // The direction's Y is flipped to match the negated DXF Y axis, and a quarter turn is
            // added. The result is passed to DrawBlockInstance as radians.
            float dirAngle = dir.FlippedY().GetAngle() + MathF.PI / 2;

            Vec2f pos = start;

            // Example with a length of 250 and a block height of 100. The first two passes draw
            // full-height blocks at offsets 0 and 100, because 250 and 150 are not less than 150.
            // The third pass has 50 left, so it draws a block scaled to 0.5 at offset 200, and the
            // loop ends at -50.
            while (length > 0)
            {
                float scaleY = 1.0f;
                // Only the last piece is squashed, when less than 1.5 block heights remain. This
                // avoids a sliver block and also stretches a remainder between 1.0 and 1.5 heights
                // to fill it.
                if (length < blockHeight * 1.5f)
                {
                    scaleY = (float)(length / blockHeight);
                }

                // Positions are computed from the instance index instead of being accumulated, so
                // float drift does not build up along long segments.
                pos = start + dir * (float)(blockHeight * floats);

                // pass the angle as radians directly; ACadSharp uses it as-is
                DrawBlockInstance(
                    ref doc,
                    blockName,
                    ref cadLayer,
                    pos,
                    col,
                    new Vec2f(1.0f, scaleY),
                    dirAngle
                );

                floats += 1.0;
                length -= spacing;
            }
        }
        /// <summary>
        /// Draws a BlockDefinition's line list as loose Line entities offset by pos, with default
        /// line type and weight, instead of inserting a block record.
        /// </summary>
        private void DrawBlockDefinition(
    ref CadDocument doc,
    ref ACadSharp.Tables.Layer cadLayer,
    BlockDefinition def,
    Vec2f pos,
    ACadSharp.Color col)
        {
            foreach (var l in def.lines)
            {
                // Definition coordinates are in plan units, so the offset is added before DrawLine
                // applies the 0.01 scaling.
                var a = new Vec2f(l.sx + pos.x, l.sy + pos.y);
                var b = new Vec2f(l.ex + pos.x, l.ey + pos.y);

                DrawLine(
                    ref doc, ref cadLayer,
                    a, b,
                    col
                );
            }
        }

        //all the drawings that get 'done' to the dxf
        #region what gets drawn
        private void AddLineObject(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, LineObject obj)
        {
            // Only the first two endpoints are used. Length is taken before vec is normalised,
            // because the jump and stub maths needs both.
            var p1 = obj.endpoints[0].pos;
            var p2 = obj.endpoints[1].pos;
            Vec2f vec = p2 - p1;
            float length = vec.GetLengthF();
            vec = vec.Normalized();

            // Lines without an option fall back to LeidingDefaultSettings.empty, whose name,
            // colour and width are used by the later branches.
            LeidingDefaultSettings opt = LeidingDefaultSettings.empty;
            if (obj.option != null && obj.option != "")
            {
                opt = LeidingDefaultSettings.GetOptionByName(obj.option);
            }

            var col = SKColorToAcadColor(obj.LineColor);
            ACadSharp.Tables.LineType dxfLineType = null;

            LineweightType lineWeight = LineweightType.Default;



            // Walls, pipes and plain lines without a right arrow are drawn in this block. Arrowed
            // lines are drawn by the arrow branch below.
            bool isVisible = obj.lineType == LineType.wall
                || obj.lineType == LineType.leiding
                || (obj.lineType == LineType.line && !obj.arrowR);

            if (isVisible)
            {
                // For pipes, the settings colour and width are replaced by fixed indexed colours
                // (152, 10, 30) and named line types from doc.LineTypes, which MakeStandards fills
                // before any layer is drawn. The checks run in order, so an option containing both
                // "RWA" and "DWA" ends with colour 10 and the DWA line type.
                if (obj.lineType == LineType.leiding)
                {
                    col = SKColorToAcadColor(opt.lineColor);
                    lineWeight = GetLineWeightType(opt.LineWidth);
                    if (obj.option.Contains("RWA"))
                    {
                        col = new ACadSharp.Color(152);
                        dxfLineType = doc.LineTypes["RWA LEIDING"];
                    }
                    if (obj.option.Contains("DWA"))
                    {
                        col = new ACadSharp.Color(10);
                        dxfLineType = doc.LineTypes["DWA LEIDING"];
                    }
                    if (obj.option.Contains("gemengd"))
                    {
                        col = new ACadSharp.Color(30);
                        dxfLineType = doc.LineTypes["GEMENGDE LEIDING"];
                    }
                }

                // Jumps are drawn only on unbroken lines. A broken (onderbroken) line with jumps
                // takes the stub branch below instead.
                if (obj.jumps.Count > 0 && !obj.onderbroken)
                {
                    // each jump is drawn as a small arc made of straight segments
                    var clipped = obj.GetJumpIntersectionPcts(false);

                    // Guards the r / length division below. A zero-length line is treated as one
                    // unit long.
                    if (length == 0) length = 1;

                    Vec2f prev = p1;

                    foreach (var (pct, r) in clipped)
                    {
                        // Example: a 400-unit line with r = 20 gives pct01 = 0.05. A jump at pct
                        // 0.02 is clamped to a centre of 0.05, so its arc runs from 0 to 0.1,
                        // which is 0 to 40 units from p1.
                        float pct01 = r / length;

                        float centerPct = pct;
                        // A jump outside 0..1 stops the loop, so any jumps after it are not drawn
                        // either.
                        if (pct < 0f) break;          // no more valid pieces
                        if (centerPct > 1f) break;

                        // clamp so the arc stays inside [0,1]
                        if (centerPct < pct01) centerPct = pct01;
                        else if (centerPct > 1f - pct01) centerPct = 1f - pct01;

                        // The arc's ends lie on the line, r on either side of the centre, which
                        // makes r the arc's radius.
                        float fromPct = centerPct - pct01;
                        float toPct = centerPct + pct01;

                        Vec2f startPoint = p1 + vec * fromPct * length;
                        Vec2f center = p1 + vec * centerPct * length;
                        Vec2f endPoint = p1 + vec * toPct * length;


                        // The start angle points from the centre back toward p1 and the end angle
                        // points toward p2. On a line along +x these are π and 0.
                        float startAngle = (float)Math.Atan2(
                            startPoint.y - center.y,
                            startPoint.x - center.x);

                        float endAngle = (float)Math.Atan2(
                            endPoint.y - center.y,
                            endPoint.x - center.x);

                        // Ensure CCW sweep
                        if (endAngle <= startAngle)
                            endAngle += MathF.PI * 2f;

                        // In the +x example, the end angle 0 is raised to 2π, so the sweep is π: a
                        // half circle on one side of the line.
                        float sweep = endAngle - startAngle;

                        // 6 segments is a good compromise for DXF usage
                        float segments = 6f;
                        // The loop runs from s = 0 to 6 inclusive, which gives 7 arc points and 6
                        // arc segments. The s = 0 point equals startPoint, so the first DrawLine
                        // in the loop joins the previous position to the arc.
                        float segSweep = sweep / segments;

                        for (int s = 0; s <= segments; s++)
                        {
                            float a = startAngle + s * segSweep;

                            float aPointX = center.x + r * (float)Math.Cos(a);
                            float aPointY = center.y + r * (float)Math.Sin(a);

                            DrawLine(
                                ref doc,
                                ref cadLayer,
                                prev,
                                new Vec2f(aPointX, aPointY),
                                col, dxfLineType, lineWeight);
                            if (s == 5)
                            {
                                DrawLine(
                                    ref doc,
                                    ref cadLayer,
                                    prev,
                                    new Vec2f(aPointX, aPointY),
                                    col, dxfLineType, lineWeight);
                            }

                            // prev carries the last arc point forward, so the next jump, or the
                            // closing segment, continues from it without a gap.
                            prev = new Vec2f(aPointX, aPointY);

                        }
                    }

                    // Closes the run from the last arc end, or from p1 when no jump passed the
                    // checks, to p2.
                    Vec2f end = p2;
                    DrawLine(ref doc, ref cadLayer, prev, end, col, dxfLineType, lineWeight);

                }


                //drawlines but onderbroken

                else if (obj.onderbroken)
                {
                    // Draws a broken line as two 70-unit stubs from each end, each ending in a
                    // tick across the line, and leaves the middle empty.
                    Vec2f p1C = p1 + vec * 70;
                    Vec2f p2C = p2 - vec * 70;
                    // The tick is 60 units long, 30 units on each side along the perpendicular.
                    // These calls pass no line type, so the entities keep their default.
                    Vec2f blub = vec.Perpendicular() * 30;

                    DrawLine(ref doc, ref cadLayer, p1, p1C, col, lwt: lineWeight);
                    DrawLine(ref doc, ref cadLayer, p2, p2C, col, lwt: lineWeight);
                    DrawLine(ref doc, ref cadLayer, p1C - blub, p1C + blub, col, lwt: lineWeight);
                    DrawLine(ref doc, ref cadLayer, p2C - blub, p2C + blub, col, lwt: lineWeight);

                }

                else
                {
                    // A visible line with no jumps and no break is drawn as one Line.
                    DrawLine(ref doc, ref cadLayer, p1, p2, col, dxfLineType, lineWeight);
                }
            }



            // An arrowed line is drawn again here with the same option colour overrides. Because
            // of the isVisible test, a right-arrowed line is drawn only here.
            if (obj.arrowL || obj.arrowR) //non-pipes
            {
                if (obj.option.Contains("RWA"))
                {
                    col = new ACadSharp.Color(152);
                }
                if (obj.option.Contains("DWA"))
                {
                    col = new ACadSharp.Color(10);
                }
                if (obj.option.Contains("gemengd"))
                {
                    col = new ACadSharp.Color(30);
                }

                DrawLine(ref doc, ref cadLayer, p1, p2, col, dxfLineType, lineWeight);

                // Arrow blocks are drawn at 0.8 scale, and at 1.0 when the option settings name
                // contains "OT_".
                float scale = 0.8f;
                if (opt.name.Contains("OT_")) scale = 1.0f;

                if (obj.arrowR)
                {
                    // The arrow sits at the second endpoint. Its angle is π minus the angle of the
                    // vector from the second to the first endpoint, which turns the sign to match
                    // the flipped DXF Y.
                    var offset = obj.endpoints[0].pos - obj.endpoints[1].pos;
                    float angle = offset.GetAngle();
                    angle = -angle + (MathF.PI);
                    DrawBlockInstance(ref doc, "arrow", ref cadLayer, obj.endpoints[1].pos, col, new Vec2f(scale, scale), angle);
                }
            }


            // Only afvoergeul lines reach the block drawing. They are never pipes, so the outer
            // test is always true for them.
            if (obj.lineType != LineType.leiding || obj.onderbroken || !(length > 130))
            {
                if (obj.lineType == LineType.afvoergeul)
                {
                    DrawLineWithBlock(
                        ref doc, ref cadLayer,
                        p1, p2,
                        "AFVOERGEUL",
                        new ACadSharp.Color(152)
                    );
                }
            }

        }

        /// <summary>
        /// Draws one point symbol. The option name selects the shape, block, colour and text
        /// layout. Named options are checked by substring, so the order of the else-if chain
        /// decides which shape wins.
        /// </summary>
        private void AddDotObject(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, DotObject obj)
        {
            // An empty option keeps ObjectSettings.empty. Its colour is then used for the text and
            // for the decommissioned cross.
            ObjectSettings opt = ObjectSettings.empty;
            if (obj.option != "")
            {
                opt = ObjectSettings.GetPutOptionByName(obj.option);
            }

            string innerText = obj.GetInnerText();
            SKColor c = opt.lineColor;
            var col = SKColorToAcadColor(c);

            // The same indexed colour overrides as for pipes, applied in the same order, so the
            // last matching word wins.
            if (obj.option.Contains("RWA"))
            {
                col = new ACadSharp.Color(152);
            }
            if (obj.option.Contains("DWA"))
            {
                col = new ACadSharp.Color(10);
            }
            if (obj.option.Contains("gemengd"))
            {
                col = new ACadSharp.Color(30);
            }

            // Any named option other than the bare "BT" or "OT" takes this branch. Unnamed dots
            // and the bare state options are drawn from the dot's own colour and size further
            // down.
            if (obj.option != "" && obj.option != "BT" && obj.option != "OT")
            {
                // size is twice the settings size, in plan units.
                double size = opt.size * 2;
                float lineWidth = opt.LineWidth;

                // The drain circle uses size as its radius. With a settings size of 10, size is 20
                // and the radius is 0.2 model units. The round-pit branch below uses size / 2.
                if (obj.option.Contains("_afvoer"))
                {
                    var cir = new Circle();
                    cir.Center = new XYZ(obj.pos.x * .01f, -obj.pos.y * .01f, 0);
                    cir.Radius = size * 0.01f;
                    cir.LineWeight = GetLineWeightType(lineWidth);
                    cir.Layer = cadLayer;
                    cir.Color = col;
                    doc.ModelSpace.Entities.Add(cir);
                }
                else if (obj.option.Contains("sPutOtherOverstort")
                    || obj.option.Contains("sPutOtherSifon")
                    || obj.option.Contains("sPutOtherTerugslagklep"))
                {
                    // These names also contain "_sPut", so they must be tested before the generic
                    // square. The block overlay is drawn at scale 2 with the dot's angle turned to
                    // radians and negated.
                    DrawSquare(ref doc, ref cadLayer, obj.pos, (float)size, col, lineType: ACadSharp.Tables.LineType.Continuous, lwt: GetLineWeightType(lineWidth), rot: obj.angle);

                    // Example: "BT_sPutOtherSifonDWA" becomes the block name "sPutOtherSifonDWA".
                    // The overlay is drawn only when BlockDefinitions.blocks has that name.
                    string block = obj.option.Replace("BT_", "").Replace("OT_", "");
                    if (BlockDefinitions.blocks.ContainsKey(block))
                    {
                        DrawBlockInstance(ref doc, block, ref cadLayer, obj.pos, col,
                            new Vec2f(2.0f, 2.0f), -obj.angle * MathF.PI / 180);
                    }
                }
                else if (obj.option.Contains("sPutOtherPompput"))
                {
                    // The pump pit is a circle of diameter size.
                    DrawCircle(ref doc, ref cadLayer, obj.pos, (float)size / 2, col, lineType: ACadSharp.Tables.LineType.Continuous, lwt: GetLineWeightType(lineWidth));


                    // Its block name also loses the water-type words. "BT_sPutOtherPompputDWA"
                    // becomes "sPutOtherPompput". There is no ContainsKey check here, so
                    // DrawBlockInstance throws when no block record has that name.
                    string block = obj.option.Replace("BT_", "").Replace("OT_", "");
                    block = block.Replace("RWA", "").Replace("DWA", "").Replace("Gemengd", "");
                    DrawBlockInstance(ref doc, block, ref cadLayer, obj.pos, col,
                        new Vec2f(2.0f, 2.0f), -obj.angle * MathF.PI / 180);
                }
                else if (obj.option.Contains("_imPut"))
                {
                    // Image-type symbols are only a block, in fixed indexed colour 92 at scale 1,
                    // and are skipped when the stripped name is not in BlockDefinitions.blocks.
                    string block = obj.option.Replace("BT_", "").Replace("OT_", "");
                    if (BlockDefinitions.blocks.ContainsKey(block))
                    {
                        var f0 = new ACadSharp.Color(92);

                        DrawBlockInstance(ref doc, block, ref cadLayer, obj.pos, f0,
                            new Vec2f(1.0f, 1.0f), -obj.angle * MathF.PI / 180);
                    }
                }
                else if (obj.option.Contains("_sPut"))
                {
                    // The generic square pit has side size, turned by the dot's angle in degrees.
                    DrawSquare(ref doc, ref cadLayer, obj.pos, (float)size, col, lineType: ACadSharp.Tables.LineType.Continuous, lwt: GetLineWeightType(lineWidth), rot: obj.angle);
                }
                else if (obj.option.Contains("_rPut"))
                {
                    // The generic round pit is a circle of diameter size, unrotated.
                    DrawCircle(ref doc, ref cadLayer, obj.pos, (float)size / 2, col, lineType: ACadSharp.Tables.LineType.Continuous, lwt: GetLineWeightType(lineWidth));

                }
                else if (obj.option.Contains("_lozingspunt"))
                {
                    // The discharge point is a diagonal cross. With size 20 each arm ends 10 units
                    // from pos along both axes, so the cross spans the diagonals of a 20-wide
                    // square.
                    float scale = 1f;

                    float cross = (float)size * 0.5f * scale;


                    //lijnkruis
                    DrawLine(ref doc, ref cadLayer,
                        obj.pos + new Vec2f(cross, cross),
                        obj.pos + new Vec2f(-cross, -cross),
                        col, lwt: GetLineWeightType(lineWidth), lineType: ACadSharp.Tables.LineType.Continuous);

                    DrawLine(ref doc, ref cadLayer,
                        obj.pos + new Vec2f(cross, -cross),
                        obj.pos + new Vec2f(-cross, cross),
                        col, lwt: GetLineWeightType(lineWidth), lineType: ACadSharp.Tables.LineType.Continuous);
                }

                // The floor label is sized from the dot's own size, not the settings size. It sits
                // to the right of the symbol, 30 plan units high, and is rotated with the symbol.
                if (obj.floor != "")
                {

                    float height = 30f;
                    float offsetX = obj.size;
                    float offsetY = -obj.size - height * 0.5f;

                    if (obj.option.Contains("_afvoer"))
                    {
                        // Drain labels are pushed further right past the inner text. With inner
                        // text "3" and size 20, this adds (1 + 1) × 20 × 1.6 = 64 units.
                        offsetX += (innerText.Length + 1) * (float)size * 1.6f;
                    }

                    // -offsetY is passed, so the label is raised by obj.size + 15. DrawDotObjText
                    // adds offsets after the Y flip, so a positive value moves it up in DXF.
                    DrawDotObjText(ref doc, ref cadLayer, " " + obj.floor,
                        obj.pos.x, obj.pos.y,
                        height, offsetX, -offsetY,
                        col,
                        bold: obj.option.Contains("OT_"),
                        alignment: AttachmentPointType.MiddleLeft, rot: obj.angle);
                }

                // Chooses the text placement for each symbol family. The plain case below centres
                // the text on the symbol.
                if (innerText != "")
                {
                    if (obj.option.Contains("_afvoer"))
                    {
                        // Drain text is three times size high. It starts obj.size to the right and
                        // sits an eighth of size lower.
                        DrawDotObjText(ref doc, ref cadLayer, " " + innerText,
                            obj.pos.x, obj.pos.y,
                            (float)(size * 3), obj.size, (float)(-size * 0.125),
                            SKColorToAcadColor(c),
                            bold: obj.option.Contains("OT_"),
                            alignment: AttachmentPointType.MiddleLeft, rot: obj.angle);
                    }
                    else if (obj.option.Contains("imPutOtherFotoAanduiding"))
                    {
                        // Photo-marker text is placed half a symbol size to the right of pos,
                        // unrotated, and 0.3 of size high.
                        Vec2f pp = new Vec2f(obj.pos.x, obj.pos.y);
                        Vec2f offset = new Vec2f((float)(size * 0.5), 0);
                        offset.RotateByDegrees(-obj.angle);
                        pp += offset;
                        DrawDotObjText(ref doc, ref cadLayer, " " + innerText,
                            pp.x, pp.y,
                            (float)(size * 0.3f), 0, 0,
                            SKColorToAcadColor(c),
                            bold: obj.option.Contains("OT_"),
                            alignment: AttachmentPointType.MiddleLeft, rot: 0);
                    }
                    else if (obj.option.Contains("imPutOtherHergebruik"))
                    {
                        // Reuse-marker text is drawn in indexed colour 92 at 0.08 of size high. It
                        // starts half a size to the left of pos and is shifted 0.08 size in
                        // negative plan Y, which is upward after the flip.
                        var fillc = new ACadSharp.Color(92);
                        Vec2f pp = new Vec2f(obj.pos.x, obj.pos.y);
                        Vec2f offset = new Vec2f((float)(-size * 0.5), (float)(-size * 0.08f));
                        offset.RotateByDegrees(-obj.angle);
                        pp += offset;
                        DrawDotObjText(ref doc, ref cadLayer, " " + innerText,
                            pp.x, pp.y,
                            (float)(size * 0.08f), 0, 0,
                            fillc,
                            bold: obj.option.Contains("OT_"),
                            alignment: AttachmentPointType.MiddleLeft, rot: 0);
                    }

                    else
                    {
                        // Font size shrinks with text length so it fits the symbol. Square pits
                        // use 0.6 for two characters and 0.4 for three; other symbols use 1.2 for
                        // one character and 1.0 for two or three. Every other length keeps 0.75.
                        float fontSize = (float)size * .75f;
                        if (obj.option.Contains("_sPut"))
                        {
                            if (innerText.Length == 2)
                            {
                                fontSize = (float)size * 0.6f;
                            }
                            else if (innerText.Length == 3)
                            {
                                fontSize = (float)size * 0.4f;
                            }
                        }
                        else
                        {
                            if (innerText.Length == 1)
                            {
                                fontSize = (float)size * 1.2f;
                            }
                            else if (innerText.Length == 2)
                            {
                                fontSize = (float)size * 1f;
                            }
                            else if (innerText.Length == 3)
                            {
                                fontSize = (float)size * 1f;
                            }
                        }

                        var bold = obj.option.Contains("OT_");

                        // Example: a square pit with size 40 and text "12" gives 40 × 0.6 × 0.4 =
                        // 9.6. A round symbol with text "A" gives 40 × 1.2 × 0.4 = 19.2.
                        fontSize *= 0.4f;
                        DrawDotObjText(ref doc, ref cadLayer, innerText,
                            obj.pos.x, obj.pos.y,
                            fontSize, 0, -fontSize * 0.18f,
                            col,
                            bold: bold,
                            alignment: AttachmentPointType.MiddleCenter,
                            rot: obj.angle
                            );
                    }

                }

            }
            else
            {
                // Unnamed and bare-state dots use the dot's own colour and size.
                var fillCol = SKColorToAcadColor(obj.color);
                if (obj.shape == DotShape.circle)
                {

                    DrawCircle(
                        ref doc, ref cadLayer,
                        obj.pos,
                        (float)obj.size / 2,
                        fillCol,
                        lineType: ACadSharp.Tables.LineType.Continuous,
                        lwt: GetLineWeightType(0)
                    );
                }
                else
                {
                    // DrawSquare takes the full side, so this square has side obj.size × 0.5,
                    // while the circle's diameter equals obj.size.
                    float size = (float)obj.size * 0.5f;

                    DrawSquare(
                        ref doc, ref cadLayer,
                        obj.pos,
                        size,
                        fillCol,
                        lineType: ACadSharp.Tables.LineType.Continuous,
                        lwt: GetLineWeightType(0),
                        rot: 0
                    );
                }

                // The text sits to the right of the shape at a fixed height of 44 plan units (0.44
                // model units), unrotated.
                if (innerText != "")
                {
                    DrawDotObjText(ref doc, ref cadLayer, " " + innerText,
                        obj.pos.x, obj.pos.y,
                        44, 0, 0,
                        SKColorToAcadColor(c),
                        bold: obj.option.Contains("OT_"),
                        alignment: AttachmentPointType.MiddleLeft, rot: 0);
                }
            }





            // A decommissioned symbol gets a heavy diagonal cross on top of whichever branch drew
            // it. Half its width q is settings size × 1.125 for square pits and × 1.6875
            // otherwise, so a settings size of 20 gives q = 22.5 for a square pit.
            if (obj.isDecommissioned)
            {
                float scale = (float)opt.size;
                float markerScale = obj.option.Contains("_sPut") ? 1.5f : 2.25f;
                float q = (float)scale * 0.5f * markerScale * 1.5f;
                var weight = LineweightType.W30;

                DrawLine(ref doc, ref cadLayer,
                    obj.pos + new Vec2f(q, q),
                    obj.pos + new Vec2f(-q, -q),
                    SKColorToAcadColor(c), lineType: ACadSharp.Tables.LineType.Continuous, lwt: weight);

                DrawLine(ref doc, ref cadLayer,
                    obj.pos + new Vec2f(q, -q),
                    obj.pos + new Vec2f(-q, q),
                    SKColorToAcadColor(c), lineType: ACadSharp.Tables.LineType.Continuous, lwt: weight);
            }
        }

        /// <summary>
        /// Adds one MText at a plan point. The offsets are in plan units and are added after the
        /// point is scaled and flipped, so positive offsets move right and up in DXF.
        /// </summary>
        private void DrawDotObjText(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, string text,
            float x, float y, float size, float offsetX, float offsetY,
            ACadSharp.Color color, bool bold = false, AttachmentPointType alignment = AttachmentPointType.MiddleLeft, float rot = 0)
        {
            var pt = new MText();
            pt.Layer = cadLayer;
            pt.Color = color;
            pt.Value = text;

            // The size × 0.2 term lifts text by a fifth of its height. Callers that pass -0.18 ×
            // size leave a net lift of 0.02 × size; for size 9.6 that is 0.00192 model units.
            Vec2f offset = new Vec2f(offsetX, size * 0.2f + offsetY) * 0.01f;
            pt.InsertPoint = new XYZ(x * .01f + offset.x, -y * .01f + offset.y, 0);
            pt.Height = size * .01f;

            // The style names are looked up in doc.TextStyles, which MakeStandards fills before
            // any layer is drawn.
            pt.Style = doc.TextStyles[bold ? "Standard1Bold" : "Standard1"];

            pt.AttachmentPoint = alignment;
            // Degrees are converted to radians and negated for the flipped Y axis, so rot 90
            // becomes -π/2.
            pt.Rotation = -rot * Math.PI / 180;

            doc.ModelSpace.Entities.Add(pt);
        }

        /// <summary>
        /// Adds free text with its top-left corner at the object's position.
        /// </summary>
        private void AddTextObject(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, TekstObject obj)
        {
            var MText = new MText();
            MText.Layer = cadLayer;
            MText.Color = SKColorToAcadColor(obj.TextColor);


            MText.Value = obj.text;
            // Newlines become MText paragraph codes, so multi-line text keeps its line breaks.
            MText.Value = MText.Value.Replace("\n", "\\P");

            float size = obj.fontSize;
            MText.InsertPoint = new XYZ(obj.pos.x * .01f, -obj.pos.y * .01f, 0);
            MText.Height = size * .01f;
            MText.Style = doc.TextStyles["Standard1"];

            MText.AttachmentPoint = AttachmentPointType.TopLeft;


            doc.ModelSpace.Entities.Add(MText);
        }

        /// <summary>
        /// Inserts a named block record. Only the position goes through the 0.01 scaling and Y
        /// flip; scale and rotation (in radians) are used as given.
        /// </summary>
        public static void DrawBlockInstance(
    ref CadDocument doc,
    string blockName,
    ref ACadSharp.Tables.Layer layer,
    Vec2f pos,
    ACadSharp.Color col,
    Vec2f scale = null,
    float rot = 0f)
        {
            // Linear search by exact name among the document's block records. An unknown name
            // throws instead of producing an empty insert.
            ACadSharp.Tables.BlockRecord block =
                doc.BlockRecords.FirstOrDefault(br => br.Name == blockName);

            if (block == null)
                throw new Exception("Block " + blockName + " not found.");

            XYZ p = new XYZ(pos.x * 0.01f, -pos.y * 0.01f, 0);

            var ins = new Insert(block);
            ins.InsertPoint = p;
            ins.Layer = layer;
            ins.Color = col;

            // A null scale leaves the Insert's own default scale.
            if (scale != null)
            {
                ins.XScale = scale.x;
                ins.YScale = scale.y;
            }

            ins.Rotation = rot;


            doc.Entities.Add(ins);
        }
        #endregion

        /// <summary>
        /// Creates an indexed-colour-6 layer named after the plan layer, then draws its objects
        /// onto it.
        /// </summary>
        private void AddLayer(ref CadDocument doc, Layer layer)
        {
            var cadLayer = new ACadSharp.Tables.Layer(layer.titel);
            cadLayer.Color = new ACadSharp.Color(6);

            doc.Layers.Add(cadLayer);
            // Polygon fills go on their own layer, indexed colour 8, called the title plus "
            // vulling". That layer is added only when the plan layer has polygons.
            if (layer.items.polygonobjs.Count > 0)
            {
                var fillLayer = new ACadSharp.Tables.Layer(layer.titel + " vulling")
                {
                    Color = new ACadSharp.Color(8)
                };
                doc.Layers.Add(fillLayer);

                // Fills are added first so they come before the outlines and symbols drawn on top
                // of them.
                foreach (var obj in layer.items.polygonobjs)
                {
                    AddPolygonObject(doc, fillLayer, obj);
                }
            }

            foreach (var obj in layer.items.dotobjs)
            {
                AddDotObject(ref doc, ref cadLayer, obj);
            }
            foreach (var obj in layer.items.lineobjs)
            {
                AddLineObject(ref doc, ref cadLayer, obj);
            }

            foreach (var obj in layer.items.curveobjs)
            {
                AddCurveObject(doc, cadLayer, obj);
            }

            foreach (var obj in layer.items.tekstobjs)
            {
                AddTextObject(ref doc, ref cadLayer, obj);
            }
            foreach (var obj in layer.items.imageobjs)
            {
                AddImageObject(doc, cadLayer, obj);
            }
        }

        /// <summary>
        /// Same mapping as the other helpers: plan point (250, -80) becomes (2.5, 0.8).
        /// </summary>
        private static CSMath.XY ToDxf(Vec2f p) => new CSMath.XY(p.x * 0.01, -p.y * 0.01);


        /// <summary>
        /// Draws a polygon's fill. A polygon with a single ring becomes filled triangles; a polygon
        /// with several rings becomes closed outlines only.
        /// </summary>
        private void AddPolygonObject(ACadSharp.CadDocument doc, ACadSharp.Tables.Layer layer, PolygonObject obj)
        {
            List<List<DotObject>> rings;
            try
            {
                // Rings with fewer than three points are dropped. If building the ring list
                // throws, the polygon is logged and skipped instead of stopping the export.
                rings = obj.GetOrderedListOfDotObjects().Where(r => r.Count >= 3).ToList();
            }
            catch (Exception e)
            {
                Serilog.Log.Warning(e, $"[DXF] Polygon skipped");
                return;
            }
            if (rings.Count == 0) return;

            var fill = SKColorToAcadColor(obj.GetFillColor());
            // Only the first ring is converted here; the holes branch converts each ring itself.
            var outline = rings[0].Select(d => ToDxf(d.pos)).ToList();

            if (rings.Count > 1)
            {
                // polygons with holes get their ring outlines only
                foreach (var ring in rings.Where(r => r.Count >= 3))
                    AddPolyline(doc, layer, ring.Select(d => ToDxf(d.pos)).ToList(), true, fill);
                // Returning here means no Solids are made for polygons with holes.
                return;
            }

            // A DXF Solid with its fourth corner equal to its third is drawn as a triangle. This
            // makes a filled area from the ear-clipped triangles.
            foreach (var (a, b, c) in Triangulate(outline))
            {
                doc.ModelSpace.Entities.Add(new Solid
                {
                    Layer = layer,
                    Color = fill,
                    FirstCorner = new XYZ(a.X, a.Y, 0),
                    SecondCorner = new XYZ(b.X, b.Y, 0),
                    ThirdCorner = new XYZ(c.X, c.Y, 0),
                    FourthCorner = new XYZ(c.X, c.Y, 0)
                });
            }
        }

        /// <summary>
        /// Adds a lightweight polyline. Fewer than two points adds nothing. A null lineType keeps
        /// the entity's default line type.
        /// </summary>
        private static void AddPolyline(ACadSharp.CadDocument doc, ACadSharp.Tables.Layer layer,
            List<CSMath.XY> points, bool closed, ACadSharp.Color color,
            ACadSharp.Tables.LineType lineType = null, LineweightType lwt = LineweightType.ByLayer)
        {
            if (points.Count < 2) return;
            var pl = new LwPolyline { Layer = layer, Color = color, IsClosed = closed, LineWeight = lwt };
            if (lineType != null) pl.LineType = lineType;
            foreach (var p in points)
            {
                pl.Vertices.Add(new LwPolyline.Vertex(p));
            }
            doc.ModelSpace.Entities.Add(pl);
        }

        // simple ear-clipping; an outline that cannot be clipped any further is fanned
        private static List<(CSMath.XY a, CSMath.XY b, CSMath.XY c)> Triangulate(List<CSMath.XY> pts)
        {
            // Twice the signed area of triangle a, b, c. It is positive when c lies to the left of
            // a→b; for (0,0), (1,0), (0,1) it is 1.
            double Cross(CSMath.XY a, CSMath.XY b, CSMath.XY c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

            // All three edge tests allow zero, so a point on a triangle's edge counts as inside
            // and blocks that ear.
            bool Inside(CSMath.XY p, CSMath.XY a, CSMath.XY b, CSMath.XY c) =>
                Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;

            var tris = new List<(CSMath.XY, CSMath.XY, CSMath.XY)>();
            var p = new List<CSMath.XY>(pts);
            // A closing vertex that repeats the first vertex is removed, so it is not clipped as a
            // zero-area ear.
            if (p.Count > 3 && p[0].Equals(p[p.Count - 1])) p.RemoveAt(p.Count - 1);

            // normalise to counter-clockwise on the shoelace signed area
            double area = 0;
            // Shoelace sum. The unit square listed (0,0), (1,0), (1,1), (0,1) sums to 2, which is
            // positive and so already counter-clockwise.
            for (int i = 0; i < p.Count; i++)
            {
                var u = p[i]; var v = p[(i + 1) % p.Count];
                area += u.X * v.Y - v.X * u.Y;
            }
            // After reversing, convex corners give a positive Cross, which the ear test relies on.
            if (area < 0) p.Reverse();

            // Caps the passes at n² + 10 so a shape that keeps failing cannot loop forever. Each
            // successful pass removes one vertex.
            int guard = p.Count * p.Count + 10;
            while (p.Count > 3 && guard-- > 0)
            {
                bool clipped = false;
                for (int i = 0; i < p.Count; i++)
                {
                    var prev = p[(i + p.Count - 1) % p.Count];
                    var cur = p[i];
                    var next = p[(i + 1) % p.Count];
                    // Corners that turn clockwise or are nearly straight cannot be ears.
                    if (Cross(prev, cur, next) <= 1e-12) continue; // reflex corner - not an ear

                    bool hit = false;
                    for (int j = 0; j < p.Count; j++)
                    {
                        var t = p[j];
                        // Triangle vertices are skipped by value, so duplicate points elsewhere in
                        // the outline do not count as inside.
                        if (t.Equals(prev) || t.Equals(cur) || t.Equals(next)) continue;
                        if (Inside(t, prev, cur, next)) { hit = true; break; }
                    }
                    if (hit) continue;

                    // For the unit square, the first ear is (0,1), (0,0), (1,0). Removing (0,0)
                    // leaves three points, which the code after the loop adds as the second
                    // triangle.
                    tris.Add((prev, cur, next));
                    p.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped) // degenerate/self-intersecting outline - fan it rather than drop the polygon
                {
                    // The fan joins every remaining edge to p[0], so four points give two
                    // triangles.
                    for (int i = 1; i < p.Count - 1; i++) tris.Add((p[0], p[i], p[i + 1]));
                    return tris;
                }
            }
            // Adds the last triangle left after clipping.
            if (p.Count == 3) tris.Add((p[0], p[1], p[2]));
            return tris;
        }

        /// <summary>
        /// Draws a curve object from the shapes it provides for export. Pipe curves use the same
        /// option colours and line types as pipe lines; other curves keep their own line colour.
        /// </summary>
        private void AddCurveObject(ACadSharp.CadDocument doc, ACadSharp.Tables.Layer layer, CurveObject obj)
        {
            var color = SKColorToAcadColor(obj.LineColor);
            ACadSharp.Tables.LineType lineType = null;
            LineweightType lwt = LineweightType.Default;

            if (obj.lineType == LineType.leiding && !string.IsNullOrEmpty(obj.option))
            {
                var opt = LeidingDefaultSettings.GetOptionByName(obj.option);
                color = SKColorToAcadColor(opt.lineColor);
                lwt = GetLineWeightType(opt.LineWidth);
                if (obj.option.Contains("RWA"))
                {
                    color = new ACadSharp.Color(152);
                    lineType = doc.LineTypes["RWA LEIDING"];
                }
                if (obj.option.Contains("DWA"))
                {
                    color = new ACadSharp.Color(10);
                    lineType = doc.LineTypes["DWA LEIDING"];
                }
                if (obj.option.Contains("gemengd"))
                {
                    color = new ACadSharp.Color(30);
                    lineType = doc.LineTypes["GEMENGDE LEIDING"];
                }
            }

            // every export shape becomes a polyline, a filled triangle becomes a solid
            foreach (var part in obj.GetExportShapes())
            {
                // Export points are in plan units and go through ToDxf.
                var pts = part.Points.Select(ToDxf).ToList();
                // A filled part with exactly three points becomes a triangular Solid without line
                // type or weight. Any other part becomes a polyline, closed as the part says.
                if (part.Filled && pts.Count == 3)
                    doc.ModelSpace.Entities.Add(new Solid
                    {
                        Layer = layer,
                        Color = color,
                        FirstCorner = new XYZ(pts[0].X, pts[0].Y, 0),
                        SecondCorner = new XYZ(pts[1].X, pts[1].Y, 0),
                        ThirdCorner = new XYZ(pts[2].X, pts[2].Y, 0),
                        FourthCorner = new XYZ(pts[2].X, pts[2].Y, 0)
                    });
                else
                    AddPolyline(doc, layer, pts, part.Closed, color, lineType, lwt);
            }
        }

        /// <summary>
        /// Draws a picture as a grey frame. When an export path and resource are available, it also
        /// writes the bitmap as a PNG next to the drawing and puts its file name as a label inside
        /// the frame.
        /// </summary>
        private void AddImageObject(ACadSharp.CadDocument doc, ACadSharp.Tables.Layer layer, ImageObject obj)
        {
            // Corners are rotated by the object's angle in degrees about its centre, moved to its
            // position, then converted to DXF.
            XY Corner(float x, float y) => ToDxf(new Vec2f(x, y).RotateByDegrees(obj.angle) + obj.pos);
            float hw = obj.W / 2, hh = obj.H / 2;
            var c1 = Corner(-hw, hh); var c2 = Corner(hw, hh);
            var c3 = Corner(hw, -hh); var c4 = Corner(-hw, -hh);

            // frame always, picture if we can write it
            AddPolyline(doc, layer, new List<XY> { c1, c2, c3, c4 }, true, new ACadSharp.Color(8));
            // The frame is already added, so a missing path or resource id still leaves the
            // outline.
            if (exportPath == null || string.IsNullOrEmpty(obj.resourceID)) return;

            try
            {
                // Each resource id is encoded and written only once per exporter instance.
                if (!exportedImages.TryGetValue(obj.resourceID, out var file))
                {
                    var bmp = planView.imageResources.GetResource(obj.resourceID)?.getSKBitmap();
                    // A missing or empty bitmap returns without a label, leaving only the frame.
                    if (bmp == null || bmp.Width == 0 || bmp.Height == 0) return;

                    string stem = Path.GetFileNameWithoutExtension(exportPath);
                    // Takes up to eight letters or digits of the resource id, so a resource id
                    // "x1-y2" contributes "x1y2".
                    string id = new string(obj.resourceID.Where(char.IsLetterOrDigit).Take(8).ToArray());
                    // The sequence number is one more than the number of cached files, so
                    // exporting "plan.dxf" gives names such as "plan afbeelding 1 x1y2.png".
                    string name = $"{stem} afbeelding {exportedImages.Count + 1} {id}.png";
                    // Encodes at PNG quality 100 into the export's folder, or the current folder
                    // when the path has no directory part.
                    using (var image = SKImage.FromBitmap(bmp))
                    using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                    using (var fs = File.Create(Path.Combine(Path.GetDirectoryName(exportPath) ?? ".", name)))
                        data.SaveTo(fs);
                    file = (name, bmp.Width, bmp.Height);
                    exportedImages[obj.resourceID] = file;
                }

                // Length of the frame's top edge in model units after conversion.
                double widthMm = Math.Sqrt(Math.Pow(c2.X - c1.X, 2) + Math.Pow(c2.Y - c1.Y, 2));

                var txt = new MText { Layer = layer, Color = new ACadSharp.Color(8), Value = "afbeelding: " + file.file };
                txt.InsertPoint = new XYZ((c1.X + c3.X) / 2, (c1.Y + c3.Y) / 2, 0);
                // The label height is a thirtieth of that width, clamped to 0.05–0.3. A width of 3
                // gives 0.1, and a width of 15 is capped at 0.3.
                txt.Height = Math.Clamp(widthMm / 30, 0.05, 0.3);
                txt.RectangleWidth = widthMm * 0.9;
                txt.AttachmentPoint = AttachmentPointType.MiddleCenter;
                // The label is turned to follow the top edge, so it lines up with a rotated frame.
                txt.Rotation = Math.Atan2(c2.Y - c1.Y, c2.X - c1.X);
                txt.Style = doc.TextStyles["Standard1"];
                doc.ModelSpace.Entities.Add(txt);
            }
            catch (Exception e)
            {
                // Any failure while encoding, writing or labelling is logged, and the frame stays
                // without a label.
                Serilog.Log.Warning(e, "[DXF] Picture {Resource} exported as a frame only", obj.resourceID);
            }
        }
        // Data used to resize drawings based on largest point left, up, right and down when drawing
        private class Extents
        {
            /// <summary>
            /// The min and max start reversed, so IsEmpty stays true until the first Add. Width and
            /// Height have no meaning while it is empty.
            /// </summary>
            public double MinX = double.MaxValue, MinY = double.MaxValue;
            public double MaxX = double.MinValue, MaxY = double.MinValue;
            public bool IsEmpty => MinX > MaxX;
            public double Width => MaxX - MinX;
            public double Height => MaxY - MinY;
            /// <summary>
            /// Grows the box to include the point.
            /// </summary>
            public void Add(double x, double y)
            {
                MinX = Math.Min(MinX, x);
                MaxX = Math.Max(MaxX, x);
                MinY = Math.Min(MinY, y);
                MaxY = Math.Max(MaxY, y);
            }
        }

        // Change the coordinates of a finished drawing. 
        private Extents MoveToLambert72(CadDocument doc, double dx, double dy)
        {
            // Shifts every model-space entity by dx, dy and collects the extents from the moved
            // points. This runs after the legend samples have been taken out, so they are not
            // moved.
            var ext = new Extents();
            // Moves one point and records it in the extents as a side effect.
            XYZ Move(XYZ s) { var p = new XYZ(s.X + dx, s.Y + dy, s.Z); ext.Add(p.X, p.Y); return p; }

            foreach (var e in doc.ModelSpace.Entities)
            {
                switch (e)
                {
                    case Line l: l.StartPoint = Move(l.StartPoint); l.EndPoint = Move(l.EndPoint); break;
                    // Circles add their full bounding square, not only the centre.
                    case Circle c: c.Center = Move(c.Center); ext.Add(c.Center.X - c.Radius, c.Center.Y - c.Radius); ext.Add(c.Center.X + c.Radius, c.Center.Y + c.Radius); break;
                    // Text contributes only its insertion point to the extents, not its width.
                    case MText m: m.InsertPoint = Move(m.InsertPoint); break;
                    // A single-line text's alignment point is moved but not added to the extents.
                    case TextEntity t: t.InsertPoint = Move(t.InsertPoint); t.AlignmentPoint = new XYZ(t.AlignmentPoint.X + dx, t.AlignmentPoint.Y + dy, t.AlignmentPoint.Z); break;
                    case Insert ins:
                        // Inserts add only their insertion point to the extents. Attribute
                        // positions are shifted separately so they stay with the block.
                        ins.InsertPoint = Move(ins.InsertPoint);
                        foreach (var att in ins.Attributes)
                            att.InsertPoint = new XYZ(att.InsertPoint.X + dx, att.InsertPoint.Y + dy, att.InsertPoint.Z);
                        break;
                    case LwPolyline pl:
                        // Polyline vertices are shifted in place and each one is added to the
                        // extents.
                        foreach (var v in pl.Vertices) { v.Location = new XY(v.Location.X + dx, v.Location.Y + dy); ext.Add(v.Location.X, v.Location.Y); }
                        break;
                    case Solid s: s.FirstCorner = Move(s.FirstCorner); s.SecondCorner = Move(s.SecondCorner); s.ThirdCorner = Move(s.ThirdCorner); s.FourthCorner = Move(s.FourthCorner); break;
                    // Any entity the drawing below creates must gain a case here, or this throws instead of silently drifting outside the viewport.
                    default:
                        throw new NotSupportedException($"DXF export: cannot move a {e.GetType().Name} to Lambert 72.");
                }
            }
            // This stays empty when model space has no entities, and ExportSingleState then skips
            // the sheet and the initial view.
            return ext;
        }

        // Candidate drawing scales for the sheet, smallest first.
        private static readonly int[] Scales = { 50, 100, 200, 250, 500, 1000, 2000, 2500, 5000, 10000 };

        /// <summary>
        /// Returns company line i from SettingsProvider, or an empty string when fewer lines are
        /// configured.
        /// </summary>
        private static string CompanyLine(int i) => ObriZa.Api.SettingsProvider.CompanyLines() is var l && i < l.Count ? l[i] : "";

        // The area the sheet's model viewport centres on: the print area, or the whole drawing.
        private Extents SheetFocus(Extents all)
        {
            // In the total-plan mode the drawn bounds are used; otherwise the print area is used.
            // Either is in plan units relative to the home position.
            var focus = new Extents();
            double hx = (double)planView.homePos.x, hy = (double)planView.homePos.y;
            var rect = planView.totaalPlanMode ? planView.DrawnBounds() : planView.GetAfdrukBereik();
            // An invalid or zero-size rectangle leaves the focus empty, so the whole drawing's
            // extents are used instead.
            if (rect.isValid && rect.max.x > rect.min.x && rect.max.y > rect.min.y)
            {
                double margin = planView.totaalPlanMode ? 5 : 0; // The Total Plan already set the scope large enough.
                // Plan units are divided by 100 and Y is negated, the same conversion as after
                // MoveToLambert72. With home (150000, 200000) and a rectangle from (0,0) to
                // (2000,1000), the focus is x 150000–150020 and y 199990–200000.
                focus.Add(hx + rect.min.x / 100 - margin, hy - rect.max.y / 100 - margin);
                focus.Add(hx + rect.max.x / 100 + margin, hy - rect.min.y / 100 + margin);
            }
            return focus.IsEmpty ? all : focus;
        }

        // Sets the model space extents and the active view onto the drawing.
        private static void SetInitialView(CadDocument doc, Extents ext)
        {
            // Writes the header extents that DXF viewers use for the opening view.
            doc.Header.ModelSpaceExtMin = new XYZ(ext.MinX, ext.MinY, 0);
            doc.Header.ModelSpaceExtMax = new XYZ(ext.MaxX, ext.MaxY, 0);

            var view = doc.VPorts.FirstOrDefault(v => v.Name.Equals("*Active", StringComparison.OrdinalIgnoreCase));
            if (view != null)
            {
                view.Center = new XY((ext.MinX + ext.MaxX) / 2, (ext.MinY + ext.MaxY) / 2);
                // The active view gets 10 % margin in height and an aspect ratio of at least 1.
                // Extents 40 wide and 20 high give a view height of 22 and an aspect ratio of 2.
                view.ViewHeight = ext.Height * 1.1;
                view.AspectRatio = Math.Max(1.0, ext.Width / Math.Max(ext.Height, 0.001));
            }
        }

        /// <summary>
        /// The state string picks the floor layers: any value containing "BT" and/or "OT" selects
        /// those layers. "BTOT2" instead writes two files, one per state.
        /// </summary>
        public void ExportTo(string path, string BTOT = "BTOT")
        {
            string Extension = Path.GetExtension(path);

            if (BTOT == "BTOT2")
            {
                // Example: "C:\out\plan.dxf" becomes "C:\out\plan_BT.dxf" and
                // "C:\out\plan_OT.dxf". The parts are joined with a backslash.
                string basePath = Path.GetDirectoryName(path) + "\\" + Path.GetFileNameWithoutExtension(path);
                ExportSingleState(basePath + "_BT" + Extension, "BT", Extension);
                ExportSingleState(basePath + "_OT" + Extension, "OT", Extension);
                MessageBox.Show("Export voltooid. 2 bestanden aangemaakt.");
                return;
            }

            // A message box is shown after writing, so this must run on a thread that can show UI.
            ExportSingleState(path, BTOT, Extension);
            MessageBox.Show("Export voltooid.");

        }

        /// <summary>
        /// Builds a new CadDocument for one state and writes it. Order matters: styles and blocks
        /// come before any drawing, the legend is built before the move so its samples stay out of
        /// the shift, and the sheet comes after the move because it needs the moved extents.
        /// </summary>
        private void ExportSingleState(string path, string state, string extension)
        {
            var doc = new CadDocument();

            // Set before any layer is drawn, because AddImageObject reads it.
            exportPath = path;
            blockHeights.Clear();

            // Line types, text styles and block records must exist before the Add*Object methods
            // look them up by name. The block step also refills blockHeights.
            DXFExporterStandards.MakeStandards(ref doc);
            DXFExporterStandards.MakeStandardBlocks(ref doc, ref blockHeights);

            // Creates layers

            var background = planView.FindLayer(PlanView.backgroundStr, LayerType.background);
            if (background != null)
            {
                AddLayer(ref doc, background);
            }

            List<Layer> floorLayers = new List<Layer>();


            // Substring tests, so "BTOT" selects both layers, with BT drawn before OT.
            if (state.Contains("BT"))
            {
                var BTlayer = planView.FindLayer(PlanView.bestaandeToestandStr, LayerType.floor);
                if (BTlayer != null) floorLayers.Add(BTlayer);
            }

            if (state.Contains("OT"))
            {
                var OTlayer = planView.FindLayer(PlanView.ontworpenToestandStr, LayerType.floor);
                if (OTlayer != null) floorLayers.Add(OTlayer);
            }

            foreach (var layer in floorLayers)
            {
                AddLayer(ref doc, layer);
            }

            // The legend is drawn into model space and at once taken back out through Capture;
            // AddSheet places it later on the sheet.
            if (TitleBlock != null)
            {
                var legendLayer = new ACadSharp.Tables.Layer("BRALATRA_LEGENDE") { Color = new ACadSharp.Color(7) };
                doc.Layers.Add(legendLayer);
                BuildLegend(doc, legendLayer);
            }

            // Move to Lambert 72, then add the A0 sheet
            double dx = (double)planView.homePos.x, dy = (double)planView.homePos.y;
            // The offset is the plan view's home position. The extents returned are in the moved
            // coordinates.
            var extents = MoveToLambert72(doc, dx, dy);
            // The sheet needs both a title block and a non-empty drawing. Its viewport centres on
            // SheetFocus, which falls back to the full extents.
            if (TitleBlock != null && !extents.IsEmpty) AddSheet(doc, state, SheetFocus(extents));
            if (!extents.IsEmpty) SetInitialView(doc, extents);

            // Marks model units as meters, which matches the 0.01 scaling of plan units.
            doc.Header.InsUnits = UnitsType.Meters;

            // The extension test ignores case. Every other extension, including an empty one, is
            // written as DWG.
            if (extension.ToLower() == ".dxf")
            {
                using (var writer = new DxfWriter(path, doc, false))
                {
                    // Autodesk derives the welcome view's placement from the EXTMIN/EXTMAX extents window rather than the viewport
                    foreach (var s in new[] { "$INSUNITS", "$EXTMIN", "$EXTMAX" })
                        writer.Configuration.AddHeaderVariable(s);
                    writer.Write();
                }
            }
            else
            {
                // Writes the same document in the binary DWG format.
                using (DwgWriter writer = new DwgWriter(path, doc))
                {
                    writer.Write();
                }
            }
        }

        // Draws one sample per fixed legend row.
        private void BuildLegend(CadDocument doc, ACadSharp.Tables.Layer layer)
        {
            // Clears the previous state's rows, then makes one row per FixedLegend item in table
            // order.
            legend.Clear();

            foreach (var item in FixedLegend)
            {
                try
                {
                    // Each kind reuses the normal drawing path on a throwaway object, so legend
                    // samples match the plan exactly. "grens" is a plain 4-unit grey line, and an
                    // unknown kind gives an empty sample.
                    List<Entity> sample = item.Kind switch
                    {
                        "dot" => SampleDot(doc, layer, item.Option),
                        "line" or "geul" or "arrow" => SampleLine(doc, layer, item.Kind, item.Option),
                        "curve" => SampleCurve(doc, layer, item.Option),
                        "grens" => new List<Entity> { new Line(new XYZ(-2, 0, 0), new XYZ(2, 0, 0)) { Layer = layer, Color = new ACadSharp.Color(8) } },
                        _ => new List<Entity>()
                    };
                    // Every kind except "dot" gets the wide line cell.
                    legend.Add(new LegendEntry { Label = item.Label, IsLine = item.Kind != "dot", Sample = sample });
                }
                catch (Exception e)
                {
                    Serilog.Log.Warning(e, "[DXF] Legend sample for {Option} failed", item.Option);
                    // A failed sample still adds a row, so the label keeps its place and the row
                    // count stays the same.
                    legend.Add(new LegendEntry { Label = item.Label, IsLine = item.Kind != "dot" });
                }
            }
        }

        //All entities a draw call put into the model space, taken back out so they can be rescaled before they are placed on the sheet.
        private List<Entity> Capture(CadDocument doc, Action draw)
        {
            // Takes back the entities that draw appended to model space. This relies on new
            // entities being added after the existing ones.
            int before = doc.ModelSpace.Entities.Count();
            draw();
            // Removing the captured entities leaves model space as it was, so MoveToLambert72 and
            // the extents do not see them.
            var made = doc.ModelSpace.Entities.Skip(before).ToList();
            foreach (var e in made) doc.ModelSpace.Entities.Remove(e);
            return made;
        }



        private List<Entity> SampleDot(CadDocument doc, ACadSharp.Tables.Layer layer, string option)
        {
            // The symbol is placed at the origin; PlaceSample later fits it into its legend cell.
            var obj = new DotObject { pos = new Vec2f(0f, 0f) };
            obj.SetOption(option);
            return Capture(doc, () => AddDotObject(ref doc, ref layer, obj));
        }

        private List<Entity> SampleLine(CadDocument doc, ACadSharp.Tables.Layer layer, string kind, string option)
        {
            var l = new LineObject(new DotObject { pos = new Vec2f(-200f, 0) }, new DotObject { pos = new Vec2f(200f, 0) });
            if (kind == "geul") l.SetAsAfvoergeul(option);
            else if (kind == "arrow") l.SetAsArrow(option);
            else l.SetAsLeiding(option);
            return Capture(doc, () => AddLineObject(ref doc, ref layer, l));
        }

        private List<Entity> SampleCurve(CadDocument doc, ACadSharp.Tables.Layer layer, string option)
        {
            // The colour and width come from the curve option settings when the option is known;
            // otherwise the object's defaults are kept.
            var c = new CurveObject(new List<Vec2f> { new Vec2f(-200f, 0), new Vec2f(200f, 0) }) { option = option };
            if (ObjectSettings.allCurveOptions.TryGetValue(option, out var s))
            {
                c.LineColor = s.lineColor;
                c.width = s.LineWidth;
            }
            return Capture(doc, () => AddCurveObject(doc, layer, c));
        }
        /// <summary>
        /// The fixed legend rows, each a label, a sample kind and an option name. BuildLegend
        /// dispatches on the kind, and the option name goes through the same option logic as the
        /// plan objects.
        /// </summary>
        private static readonly LegendItem[] FixedLegend = {
                new("Bestaande leiding afvalwater (DWA)", "line", "BT_DWA"),
                new("Bestaande leiding gemengd water", "line", "BT_gemengd"),
                new("Bestaande leiding regenwater (RWA)", "line", "BT_RWA"),
                new("Ontworpen leiding afvalwater (DWA)", "line", "OT_DWA"),
                new("Ontworpen leiding gemengd water", "line", "OT_gemengd"),
                new("Ontworpen leiding regenwater (RWA)", "line", "OT_RWA"),
                new("Afvoer afvalwater (DWA)", "dot", "BT_afvoerDWA"),
                new("Afvoer afvalwater met vrije uitloop", "arrow", "BT_afvoerVrijeUitloopDWA"),
                new("Afvoer gemengd water", "dot", "BT_afvoerGemengd"),
                new("Afvoer gemengd water met vrije uitloop", "arrow", "BT_afvoerVrijeUitloopGemengd"),
                new("Afvoer regenwater (RWA)", "dot", "BT_afvoerRWA"),
                new("Afvoer regenwater met vrije uitloop", "arrow", "BT_afvoerVrijeUitloopRWA"),
                new("Bestaande put afvalwater (DWA)", "dot", "BT_sPutDWA"),
                new("Bestaande put gemengd water", "dot", "BT_sPutGemengd"),
                new("Bestaande put regenwater (RWA)", "dot", "BT_sPutRWA"),
                new("Bestaande huisaansluitput afvalwater (HAP DWA)", "dot", "BT_sPutHuisputDWA"),
                new("Bestaande huisaansluitput gemengd water (HAP)", "dot", "BT_sPutHuisputGemengd"),
                new("Bestaande huisaansluitput regenwater (HAP RWA)", "dot", "BT_sPutHuisputRWA"),
                new("Ontworpen put afvalwater (DWA)", "dot", "OT_sPutDWA"),
                new("Ontworpen put gemengd water", "dot", "OT_sPutGemengd"),
                new("Ontworpen put regenwater (RWA)", "dot", "OT_sPutRWA"),
                new("Ontworpen huisaansluitput afvalwater (HAP DWA)", "dot", "OT_sPutHuisputDWA"),
                new("Ontworpen huisaansluitput gemengd water (HAP)", "dot", "OT_sPutHuisputGemengd"),
                new("Ontworpen huisaansluitput regenwater (HAP RWA)", "dot", "OT_sPutHuisputRWA"),
                new("DWA klokput / slokker", "dot", "BT_sPutOtherKlokputDWA"),
                new("RWA klokput / slokker", "dot", "BT_sPutOtherKlokputRWA"),
                new("DWA rooster", "geul", "BT_afvoergeulDWA"),
                new("RWA rooster", "geul", "BT_afvoergeulRWA"),
                new("perceelsgrens", "grens", ""),
                new("Regenwaterput", "dot", "BT_rPutRegenwaterputRWA"),
                new("Septische put", "dot", "BT_rPutSeptischeputDWA"),
                new("Zinkput / sterfput (niet waterdicht)", "dot", "BT_rPutZinkputRWA"),
                new("Foto's", "dot", "BT_imPutOtherFotoAanduiding"),
                new("Lozingspunt openbaar domein afvalwater (DWA)", "dot", "BT_lozingspuntDWA"),
                new("Lozingspunt openbaar domein gemengd water", "dot", "BT_lozingspuntGemengd"),
                new("Lozingspunt openbaar domein regenwater (RWA)", "dot", "BT_lozingspuntRWA"),
                new("Regenwaterton", "dot", "BT_rPutRegenwatertonRWA"),
                new("Grondwaterput", "dot", "BT_rPutGrondwaterputRWA"),
                new("Ondergrondse bufferput", "dot", "BT_rPutOndergrondseBufferputRWA"),
                new("Gesloten opvangsysteem (waterdicht)", "dot", "BT_rPutGeslotenOpvangsysteemRWA"),
                new("Voorbezinktank", "dot", "BT_rPutVoorbezinktankDWA"),
                new("Vetvangput", "dot", "BT_rPutVetvangputDWA"),
                new("Koolwaterstofafscheider", "dot", "BT_rPutKoolwaterstofafscheiderRWA"),
                new("Individuele behandeling van afvalwater (IBA)", "dot", "BT_rPutIndivBehandDWA"),
                new("Overstort", "dot", "BT_sPutOtherOverstortRWA"),
                new("Filter", "dot", "BT_sPutOtherFilterRWA"),
                new("Sifonput", "dot", "BT_sPutOtherSifonDWA"),
                new("Terugslagklep", "dot", "BT_sPutOtherTerugslagklepDWA"),
                new("Pompput", "dot", "BT_sPutOtherPompputDWA"),
                new("Hergebruik regenwater", "dot", "BT_imPutOtherHergebruik"),
                new("Gracht", "curve", "gracht"),
                new("Wadi", "curve", "wadi"),
                new("Asfalt", "dot", "BT_imPutOtherAsfalt"),
                new("Betonstraatstenen", "dot", "BT_imPutOtherBetonstraatstenen"),
                new("Bodembedekker (perk, gras, houtschilfers, enz.)", "dot", "BT_imPutOtherBodembedekkers"),
                new("Boom", "dot", "BT_imPutOtherBoom"),
                new("Cementbeton", "dot", "BT_imPutOtherCementbeton"),
                new("Grasdallen", "dot", "BT_imPutOtherGrasdallen"),
                new("Haag", "dot", "BT_imPutOtherHaag"),
                new("Afsluiting", "dot", "BT_imPutOtherAfsluiting"),
                new("Kasseien", "dot", "BT_imPutOtherKasseien"),
                new("Natuursteen", "dot", "BT_imPutOtherNatuursteen"),
                new("Steenslag algemeen", "dot", "BT_imPutOtherSteenslag"),
                new("Tegels", "dot", "BT_imPutOtherTegels"),
            };

        /// <summary>
        /// One row definition: display label, sample kind and option name.
        /// </summary>
        private record LegendItem(string Label, string Kind, string Option);
        // The A0 sheet: a layout with a paper viewport, a model viewport on the focus area, the title block cells, the company block, the disclaimer and the legend.
        private void AddSheet(CadDocument doc, string state, Extents focus)
        {
            // Paper space works in sheet millimetres. Entities are added to the layout's block,
            // not to model space, so MoveToLambert72 never sees them.
            var sheetLayer = new ACadSharp.Tables.Layer(SheetLayerName) { Color = new ACadSharp.Color(7) };
            doc.Layers.Add(sheetLayer);

            // Suggest the smallest common scale that still shows the data.
            int scale = Scales.FirstOrDefault(s => focus.Width * 1000 / s <= ViewW - 20 && focus.Height * 1000 / s <= ViewH - 20);
            // FirstOrDefault gives 0 when no scale fits, so the largest scale is used. A focus 60
            // × 40 m needs 1200 mm at 1/50, which is more than 962, but 600 × 400 mm at 1/100
            // fits, so the scale is 100.
            if (scale == 0) scale = Scales[Scales.Length - 1];
            // Any state other than exactly "BT" or "OT" is labelled as both.
            string states = state == "BT" ? "BT" : state == "OT" ? "OT" : "BT+OT";

            var layout = new ACadSharp.Objects.Layout("A0 " + states);
            layout.PaperSize = "ISO_full_bleed_A0_(841.00_x_1189.00_MM)";
            // The A0 paper is given portrait (841 × 1189) and rotated 90°, while the limits
            // describe the landscape sheet.
            layout.PaperWidth = SheetH;
            layout.PaperHeight = SheetW;
            layout.PaperRotation = ACadSharp.Objects.PlotRotation.Degrees90;
            layout.PaperUnits = ACadSharp.Objects.PlotPaperUnits.Millimeters;
            layout.SystemPrinterName = "DWG To PDF.pc3";
            layout.StyleSheet = "monochrome.ctb";
            layout.MinLimits = new XY(0, 0);
            layout.MaxLimits = new XY(SheetW, SheetH);
            doc.Layouts.Add(layout);
            // Everything drawn on the sheet goes into this block.
            var block = layout.AssociatedBlock;

            // Entities that already have a layer, such as legend samples, keep it; all others get
            // the sheet layer.
            void Add(Entity e) { e.Layer ??= sheetLayer; block.Entities.Add(e); }

            // Makes sheet text with the inline font codes. Bold text uses the BralatraCalibriBold
            // style.
            MText Txt(double x, double y, string value, double h, bool bold, AttachmentPointType at)
            {
                var t = new MText { InsertPoint = new XYZ(x, y, 0) };
                // Text that already has unicode escapes, such as wrapped disclaimer lines, is not
                // escaped again.
                t.Value = Font(value.Contains("\\U+") ? value : MTextEscape(value), bold);
                t.Height = h;
                t.Style = doc.TextStyles[bold ? "BralatraCalibriBold" : "Standard1"];
                t.AttachmentPoint = at;
                t.Layer = sheetLayer;
                return t;
            }

            // A cell: its boundary, the title above it and the value inside it.
            void Cell(string label, double y0, double y1, string value, bool top = false)
            {
                Add(Rect(ColX0, y0, ColX1, y1));
                // The label sits 4.3 mm above the cell's upper edge y1.
                Add(Txt(LabelX, y1 + 4.3, label, LabelH, bold: true, at: AttachmentPointType.MiddleLeft));
                // A top value hangs 2 mm below the upper edge at 0.9 of the height; otherwise the
                // value is centred vertically in the cell.
                var valueText = top ? Txt(LabelX, y1 - 2.0, value, ValueH * 0.9, bold: true, at: AttachmentPointType.TopLeft)
                                    : Txt(LabelX, (y0 + y1) / 2, value, ValueH, bold: true, at: AttachmentPointType.MiddleLeft);
                // Wraps values inside the cell, leaving 2 mm before the right edge.
                valueText.RectangleWidth = ColX1 - LabelX - 2;
                Add(valueText);
            }

            // Viewport 1 covers the whole sheet.
            Add(new Viewport
            { // paper space viewport over the whole sheet
                Center = new XYZ(594.5, 420.5, 0),
                Width = 1307.9,
                Height = 925.1,
                ViewCenter = new XY(594.5, 420.5),
                ViewHeight = 925.1,
                ViewDirection = XYZ.AxisZ,
                Id = 1
            });

            // Viewport 2 shows model space. Its height in model units is ViewH / 1000 × scale, so
            // at 1/100 it shows 83.9 m of the drawing over 839 mm of paper, centred on the focus
            // area.
            Add(new Viewport
            { // model viewport centred on the focus area
                Center = new XYZ(491.0, 419.5, 0),
                Width = ViewW,
                Height = ViewH,
                ViewCenter = new XY((focus.MinX + focus.MaxX) / 2, (focus.MinY + focus.MaxY) / 2),
                ViewHeight = ViewH / 1000.0 * scale,
                ViewDirection = XYZ.AxisZ,
                Id = 2
            });

            // Ruling
            Add(Rect(ColLeft, 0, ColRight, ColSplit));
            // The upper column box reaches up to the top of the model viewport at ViewH.
            Add(Rect(ColLeft, ColSplit, ColRight, ViewH));

            // title block cells plus the company block
            string todayStr = DateTime.Today.ToString("yyyy - MM - dd");
            // The state text is added under the project name in the Project cell.
            string statesStr = state == "BT" ? "Bestaande toestand"
                                                : state == "OT" ? "Ontworpen toestand"
                                                : "Bestaande en ontworpen toestand";
            // The cells are stacked from the bottom of the column up. Each pair of values is its
            // lower and upper y in sheet millimetres.
            Cell("Opgesteld door:", 9.3, 39.6, TitleBlock?.Deskundige ?? "", true);
            Cell("Schaal:", 53.6, 63.9, $"1/{scale}");
            Cell("Datum:", 77.9, 88.2, todayStr);
            Cell("Uitvoeringsadres:", 102.2, 124.7, TitleBlock?.Adres ?? "");
            // \P is an MText paragraph break, so project and state appear on separate lines.
            Cell("Project:", 138.7, 173.3, (TitleBlock?.Project ?? "") + "\\P" + statesStr);
            Cell("Opdrachtgever:", 187.3, 211.8, TitleBlock?.Opdrachtgever ?? "");
            Add(Rect(ColX0, 225.8, ColX1, 247.4));
            // The company block shows up to three configured lines: the first in bold at 4.19 mm,
            // the others at 3.23 mm. Missing lines are drawn as empty text.
            Add(Txt(LabelX, 240.0, CompanyLine(0), 4.19, bold: true, at: AttachmentPointType.MiddleLeft));
            Add(Txt(LabelX, 233.4, CompanyLine(1), 3.23, bold: false, at: AttachmentPointType.MiddleLeft));
            Add(Txt(LabelX, 228.6, CompanyLine(2), 3.23, bold: false, at: AttachmentPointType.MiddleLeft));

            // The disclaimer, wrapped by hand into its own box.
            var lines = Wrap(Disclaimer, 82);
            // The box starts at 295.8 and grows by 4.2 mm per wrapped line, so five lines give an
            // upper edge of 319.8.
            double discBottom = 298.8 + lines.Count * 4.2;
            Add(Rect(ColX0, 295.8, ColX1, discBottom));
            // Lines are placed downward from the box's upper edge, 4.2 mm apart, starting 2.5 mm
            // below it.
            for (int i = 0; i < lines.Count; i++) Add(Txt(LabelX - 4, discBottom - 2.5 - i * 4.2, lines[i], 2.9, bold: false, at: AttachmentPointType.MiddleLeft));
            // This note sits 4 mm above the disclaimer box.
            Add(Txt(994.4, discBottom + 4.0, "Principeschets: benaderende maten en inmetingen enkel ter informatie", 2.5, bold: false, at: AttachmentPointType.MiddleLeft));

            // Legend fills the column between the top of the sheet and the disclaimer
            AddLegend(doc, Add, 830, discBottom + 12);
        }



        // MTEXT inline font codes: Calibri for bold, Arial for regular text.
        private static string Font(string text, bool bold)
            => bold
            ? @"{\fCalibri|b1|i0|c0|p34;" + text + "}"
            : @"{\fArial|b0|i0|c0|p34;" + text + "}";

        /// <summary>
        /// Greedy word wrap. A word goes to a new line when adding it with its space would exceed
        /// width. A single word longer than width gets a line of its own and is not split.
        /// </summary>
        private static List<string> Wrap(string text, int width)
        {
            var lines = new List<string>();
            string cur = "";
            foreach (var word in text.Split(' '))
            {
                if (cur.Length > 0 && cur.Length + 1 + word.Length > width) { lines.Add(cur); cur = ""; }
                cur = cur.Length == 0 ? word : cur + " " + word;
            }
            if (cur.Length > 0) lines.Add(cur);
            // Each line is escaped after wrapping, so the width counts characters before escaping.
            return lines.Select(MTextEscape).ToList();
        }

        // Non-ASCII characters as MTEXT unicode escapes.
        private static string MTextEscape(string s)
            => string.Concat(s.Select(ch => ch < 128 ? ch.ToString() : $"\\U+{(int)ch:X4}"));

        /// <summary>
        /// A closed four-vertex polyline with no layer; AddSheet's Add helper gives it the sheet
        /// layer.
        /// </summary>
        private static LwPolyline Rect(double x0, double y0, double x1, double y1)
        {
            var p = new LwPolyline { IsClosed = true };
            foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
                p.Vertices.Add(new LwPolyline.Vertex(new XY(x, y)));
            return p;
        }
        // The legend: a title, the BT/OT explanation and one row per entry with its sample and label.
        private void AddLegend(CadDocument doc, Action<Entity> add, double top, double bottom)
        {
            // Draws the legend title, the BT/OT key line and one row per legend entry between top
            // and bottom, in sheet millimetres.
            var style = doc.TextStyles["Standard1"];

            add(new MText
            {
                InsertPoint = new XYZ(1084.4, top - 8, 0),
                Value = Font("LEGENDE", false),
                Height = 11.85,
                AttachmentPoint = AttachmentPointType.MiddleCenter,
                Style = style
            });

            add(new MText
            {
                InsertPoint = new XYZ(ColX0, top - 21, 0),
                Value = Font("BT = bestaande toestand, OT = ontworpen toestand", false),
                Height = 2.8,
                AttachmentPoint = AttachmentPointType.MiddleLeft,
                Style = style
            });

            // Rows start 31 mm below the top. The pitch is at most 8 mm and shrinks to fit the
            // rows above bottom: with bottom at 330 and 64 rows it is (799 − 330) / 64 ≈ 7.33, and
            // the label height becomes min(3.83, 3.52) = 3.52.
            double first = top - 31, pitch = Math.Min(8.0, (first - bottom) / Math.Max(1, legend.Count));
            double labelH = Math.Min(3.83, pitch * 0.48);
            int i = 0;
            foreach (var it in legend)
            {
                double cy = first - i * pitch;
                // Line samples get a 40 mm wide cell centred at 1017, and symbols a cell 1.6 pitch
                // wide centred at 1007. Labels start at 1043.
                double cellW = it.IsLine ? 40.0 : pitch * 1.6, cellH = it.IsLine ? pitch * 0.6 : pitch * 0.8;
                double cx = it.IsLine ? 1017 : 1007; // box 1007-1027

                // PlaceSample moves the captured entities themselves onto the sheet, so each
                // sample can be placed only once.
                PlaceSample(it.Sample, cx, cy, cellW, cellH, add);
                add(new MText
                {
                    InsertPoint = new XYZ(1043, cy, 0),
                    Value = Font(MTextEscape(it.Label), false),
                    Height = labelH,
                    AttachmentPoint = AttachmentPointType.MiddleLeft,
                    Style = style,
                });
                i++;
            }
        }
        // The points bounding an entity, used to fit legend samples into their cell.
        private static IEnumerable<XY> Extent(Entity e)
        {
            // Returns the points that bound an entity, used by PlaceSample.
            switch (e)
            {
                case Line l: return new[] { new XY(l.StartPoint.X, l.StartPoint.Y), new XY(l.EndPoint.X, l.EndPoint.Y) };
                case Circle c: return new[] { new XY(c.Center.X - c.Radius, c.Center.Y - c.Radius), new XY(c.Center.X + c.Radius, c.Center.Y + c.Radius) };
                case LwPolyline p: return p.Vertices.Select(v => v.Location).ToList();
                case Solid s: return new[] { new XY(s.FirstCorner.X, s.FirstCorner.Y), new XY(s.SecondCorner.X, s.SecondCorner.Y), new XY(s.ThirdCorner.X, s.ThirdCorner.Y) };
                case MText m:
                    {
                        // Text width is estimated as characters × height × 0.6, so inline codes in
                        // the value count toward the width.
                        double w = m.Value.Length * m.Height * 0.6, h = m.Height;
                        double x = m.AttachmentPoint switch
                        {
                            AttachmentPointType.TopCenter or AttachmentPointType.MiddleCenter or AttachmentPointType.BottomCenter => m.InsertPoint.X - w / 2,
                            AttachmentPointType.TopRight or AttachmentPointType.MiddleRight or AttachmentPointType.BottomRight => m.InsertPoint.X - w,
                            _ => m.InsertPoint.X
                        };
                        double y = m.AttachmentPoint switch
                        {
                            AttachmentPointType.TopLeft or AttachmentPointType.TopCenter or AttachmentPointType.TopRight => m.InsertPoint.Y - h,
                            AttachmentPointType.MiddleLeft or AttachmentPointType.MiddleCenter or AttachmentPointType.MiddleRight => m.InsertPoint.Y - h / 2,
                            _ => m.InsertPoint.Y
                        };
                        return new[] { new XY(x, y), new XY(x + w, y + h) };
                    }
                case Insert ins when ins.Block != null:
                    {
                        // Nested block entities are measured recursively, then scaled, rotated and
                        // moved by the insert. A block with nothing measurable counts as its
                        // insertion point.
                        var pts = ins.Block.Entities.SelectMany(Extent).ToList();
                        if (pts.Count == 0) return new[] { new XY(ins.InsertPoint.X, ins.InsertPoint.Y) };
                        double cos = Math.Cos(ins.Rotation), sin = Math.Sin(ins.Rotation);
                        XY T(XY p)
                        {
                            double x = p.X * ins.XScale, y = p.Y * ins.YScale;
                            return new XY(ins.InsertPoint.X + x * cos - y * sin, ins.InsertPoint.Y + x * sin + y * cos);
                        }
                        return pts.Select(T).ToList();
                    }
                // An insert without a resolved block counts only as its insertion point.
                case Insert ins:
                    return new[] { new XY(ins.InsertPoint.X, ins.InsertPoint.Y) };
                default: return Array.Empty<XY>();
            }
        }

        // Each sample is placed by its own bounding box; sizes, text heights, dash lengths and block scales scale with it.
        private static void PlaceSample(List<Entity> sample, double cx, double cy, double cellW, double cellH, Action<Entity> add)
        {
            // Fits a sample into a cell: its bounding box centre goes to (cx, cy), scaled
            // uniformly by k.
            var pts = new List<XY>();
            foreach (var e in sample) pts.AddRange(Extent(e));
            if (pts.Count == 0) return;

            double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X), minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
            // Each size is at least 0.05, so a flat sample such as a horizontal line does not
            // divide by zero.
            double w = Math.Max(maxX - minX, 0.05), h = Math.Max(maxY - minY, 0.05);
            // The 4-unit line sample has w = 4 and h = 0.05. With a 40 × 4.8 cell, k = min(10, 96)
            // = 10, so it spans 997–1037 around x 1017.
            double k = Math.Min(cellW / w, cellH / h);
            double ox = (minX + maxX) / 2, oy = (minY + maxY) / 2;

            // Points are scaled about the sample's own centre and placed at the cell centre.
            XYZ T(XYZ p) => new XYZ(cx + (p.X - ox) * k, cy + (p.Y - oy) * k, 0);
            XY T2(XY p) => new XY(cx + (p.X - ox) * k, cy + (p.Y - oy) * k);

            foreach (var e in sample)
            {
                switch (e)
                {
                    case Line l: l.StartPoint = T(l.StartPoint); l.EndPoint = T(l.EndPoint); break;
                    case Circle c: c.Center = T(c.Center); c.Radius *= k; break;
                    case LwPolyline p:
                        foreach (var v in p.Vertices) v.Location = T2(v.Location);
                        // Polyline width scales with the geometry so line thickness stays in
                        // proportion.
                        p.ConstantWidth *= k;
                        break;
                    case Solid s: s.FirstCorner = T(s.FirstCorner); s.SecondCorner = T(s.SecondCorner); s.ThirdCorner = T(s.ThirdCorner); s.FourthCorner = T(s.FourthCorner); break;
                    case Insert ins: ins.InsertPoint = T(ins.InsertPoint); ins.XScale *= k; ins.YScale *= k; ins.ZScale *= k; break;
                    case MText m: m.InsertPoint = T(m.InsertPoint); m.Height *= k; m.RectangleWidth *= k; break;
                    case TextEntity t: t.InsertPoint = T(t.InsertPoint); t.AlignmentPoint = T(t.AlignmentPoint); t.Height *= k; break;
                    // Entity types not listed are neither moved nor added to the sheet.
                    default: continue;
                }
                // The line type scale follows k, so dashes keep their proportions at legend size.
                e.LinetypeScale *= k;
                add(e);
            }
        }
    }
}
