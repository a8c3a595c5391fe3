/*
 * Seeds an ACadSharp CadDocument with the shared styling and reusable symbols a DXF export draws
 * with. MakeStandards turns on lineweight display and fill mode, registers three text styles,
 * three pipe line types that repeat a ">" glyph in the Standard2 style, and a paper-space layer.
 * MakeStandardBlocks adds a drainage-channel block and an arrow block and stores the channel's
 * height in the caller's dictionary. It then turns each entry of BlockDefinitions.blocks into a
 * block of lines, arcs, circles and at most one polyline. All block geometry uses ByBlock color,
 * so each insert supplies its own color.
 */
using ACadSharp;

using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

using CSMath;

using System.Collections.Generic;

namespace ObriZa.Exports
{
    public static class DXFExporterStandards
    {
        public static void MakeStandards(ref CadDocument doc)
        {
            doc.Header.DisplayLineWeight = true;
            doc.Header.FillMode = true;

            // Standard2 must be in the table before the line types are built, because their text
            // segments look it up by name.
            TextStyle textStyle2 = new TextStyle("Standard2");
            textStyle2.Filename = "txt";
            doc.TextStyles.Add(textStyle2);

            TextStyle textStyle = new TextStyle("Standard1");
            textStyle.Filename = "Arial";
            doc.TextStyles.Add(textStyle);

            TextStyle textStyle3 = new TextStyle("Standard1Bold");
            textStyle3.Filename = "Arial";
            textStyle3.TrueType = ACadSharp.Tables.FontFlags.Bold;
            doc.TextStyles.Add(textStyle3);

            // DWA LEIDING repeats a 0.5 dash, the ">" glyph, a 0.15 gap, a 0.15 dash and another
            // 0.15 gap; negative lengths are gaps, so one period spans 0.95.
            LineType lineType = new LineType("DWA LEIDING");
            LineType.Segment segment = new LineType.Segment();
            segment.Length = 0.5;
            segment.Scale = 1;
            lineType.AddSegment(segment);

            // With the Text flag and shape number 0, the segment draws its Text string instead of
            // a shape. Scale 0.1 sizes the glyph, and offset (-0.3, -0.05) moves it back into the
            // preceding 0.5 dash and slightly below the line.
            LineType.Segment segmentText = new LineType.Segment();
            segmentText.Text = ">";
            segmentText.Style = (TextStyle)doc.TextStyles["Standard2"];
            segmentText.Shapeflag = LinetypeShapeFlags.Text;
            segmentText.ShapeNumber = 0;
            segmentText.Scale = 0.1;
            segmentText.Offset = new XY(-0.3, -0.05);

            lineType.AddSegment(segmentText);

            LineType.Segment segment2 = new LineType.Segment();
            segment2.Length = -0.15;
            segment2.Scale = 1;
            lineType.AddSegment(segment2);

            LineType.Segment segment3 = new LineType.Segment();
            segment3.Length = 0.15;
            segment3.Scale = 1;
            lineType.AddSegment(segment3);

            LineType.Segment segment4 = new LineType.Segment();
            segment4.Length = -0.15;
            segment4.Scale = 1;
            lineType.AddSegment(segment4);

            doc.LineTypes.Add(lineType);

            // RWA LEIDING uses the same dash and glyph but only one 0.15 gap, so its period is
            // 0.65.
            LineType lineTypeRWA = new LineType("RWA LEIDING");
            LineType.Segment segmentRwa = new LineType.Segment();
            segmentRwa.Length = 0.5;
            segmentRwa.Scale = 1;
            lineTypeRWA.AddSegment(segmentRwa);

            LineType.Segment segmentTextRWA = new LineType.Segment();
            segmentTextRWA.Text = ">";
            segmentTextRWA.Style = (TextStyle)doc.TextStyles["Standard2"];
            segmentTextRWA.Shapeflag = LinetypeShapeFlags.Text;
            segmentTextRWA.ShapeNumber = 0;
            segmentTextRWA.Scale = 0.1;
            segmentTextRWA.Offset = new XY(-0.3, -0.05);

            lineTypeRWA.AddSegment(segmentTextRWA);

            LineType.Segment segmentRWA2 = new LineType.Segment();
            segmentRWA2.Length = -0.15;
            segmentRWA2.Scale = 1;
            lineTypeRWA.AddSegment(segmentRWA2);

            doc.LineTypes.Add(lineTypeRWA);

            // GEMENGDE LEIDING has no gap at all: the 0.5 and 0.15 dashes join, so the line looks
            // solid with a ">" every 0.65.
            LineType lineTypeGemengd = new LineType("GEMENGDE LEIDING");
            LineType.Segment segmentGem = new LineType.Segment();
            segmentGem.Length = 0.5;
            segmentGem.Scale = 1;
            lineTypeGemengd.AddSegment(segmentGem);

            LineType.Segment segmentTextGem = new LineType.Segment();
            segmentTextGem.Text = ">";
            segmentTextGem.Style = (TextStyle)doc.TextStyles["Standard2"];
            segmentTextGem.Shapeflag = LinetypeShapeFlags.Text;
            segmentTextGem.ShapeNumber = 0;
            segmentTextGem.Scale = 0.1;
            segmentTextGem.Offset = new XY(-0.3, -0.05);
            lineTypeGemengd.AddSegment(segmentTextGem);

            LineType.Segment segmentGem2 = new LineType.Segment();
            segmentGem2.Length = 0.15;
            segmentGem2.Scale = 1;
            lineTypeGemengd.AddSegment(segmentGem2);

            doc.LineTypes.Add(lineTypeGemengd);

            // The paper-space layer name matches the header's PaperSpaceName. Color index 6 is
            // magenta in the standard palette.
            doc.PaperSpace.Units = ACadSharp.Types.Units.UnitsType.Millimeters;
            Layer paperSpacelayer = new Layer("*Paperspace");
            doc.Header.PaperSpaceName = "*Paperspace";
            paperSpacelayer.Color = new Color(6);
            doc.Layers.Add(paperSpacelayer);
        }

        /// <summary>
        /// Dictionary.Add throws on a key that is already present, so a second call with the same
        /// blockHeights throws at the AFVOERGEUL entry.
        /// </summary>
        public static void MakeStandardBlocks(ref CadDocument doc, ref Dictionary<string, float> blockHeights)
        {
            BlockRecord blockRecordAfvoergeul = new BlockRecord("AFVOERGEUL");

            // The channel outline is a rectangle centred on x = 0 that runs from y = 0 to y =
            // height, built before scaling.
            float width = GlobalStyle.afvoerGeulWidth * 0.1f;
            float height = 5;

            List<(Vec2f, Vec2f)> lijnen = new();
            lijnen.Add((new Vec2f(-width / 2, 0), new Vec2f(width / 2, 0)));
            lijnen.Add((new Vec2f(width / 2, 0), new Vec2f(width / 2, height)));
            lijnen.Add((new Vec2f(-width / 2, height), new Vec2f(width / 2, height)));
            lijnen.Add((new Vec2f(-width / 2, height), new Vec2f(-width / 2, 0)));

            // Five cross ridges at y = height / 5 * (i + 1), that is 1, 2, 3, 4 and 5. The last
            // one lies on the top edge.
            int weerstandsrichels = 5;
            for (int i = 0; i < weerstandsrichels; i++)
            {
                float y = height / weerstandsrichels * (i + 1);
                lijnen.Add((new Vec2f(-width / 2, y), new Vec2f(width / 2, y)));
            }

            foreach ((Vec2f start, Vec2f end) line in lijnen)
            {
                Vec2f lineStart = line.start;
                Vec2f lineEnd = line.end;

                // Each endpoint goes through FlippedY and is then scaled by 0.1, so the
                // 5-unit-tall outline ends up 0.5 units tall in the block.
                Vec2f start = lineStart.FlippedY() * 0.1f;
                Vec2f end = lineEnd.FlippedY() * 0.1f;

                Line lineConversion = new Line(
                    new CSMath.XYZ(start.x, start.y, 0),
                    new CSMath.XYZ(end.x, end.y, 0)
                );

                // ByBlock color lets the insert decide the color. W0 gives the thinnest
                // lineweight.
                lineConversion.Color = Color.ByBlock;
                lineConversion.LineWeight = LineweightType.W0;

                blockRecordAfvoergeul.Entities.Add(lineConversion);
            }
            doc.BlockRecords.Add(blockRecordAfvoergeul);
            // The stored value is height * 10 = 50, taken from the unscaled height, not the 0.5
            // drawn extent.
            blockHeights.Add("AFVOERGEUL", height * 10);
            BlockRecord arrowRecord = new BlockRecord("arrow");

            // The arrow is a closed triangle with its tip at the origin and its base 0.4 back
            // along -x, running from y = -0.1 to y = 0.1.
            float hh = 0.1f;
            float hw = 0.4f;

            LwPolyline pfeil = new();
            pfeil.IsClosed = true;
            pfeil.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(0, 0)));
            pfeil.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(-hw, hh)));
            pfeil.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(-hw, -hh)));
            pfeil.Color = Color.ByBlock;
            arrowRecord.Entities.Add(pfeil);

            doc.BlockRecords.Add(arrowRecord);

            // Setup has to fill BlockDefinitions.blocks before the loop. Each key becomes a block
            // name.
            BlockDefinitions.Setup();
            foreach (var kvp in BlockDefinitions.blocks)
            {

                BlockRecord blockRecord = new BlockRecord(kvp.Key);

                foreach (var line in kvp.Value.lines)
                {
                    // These coordinates are used exactly as stored, with no FlippedY and no 0.1
                    // scaling, unlike AFVOERGEUL.
                    Vec2f lineStart = new Vec2f(line.sx, line.sy);
                    Vec2f lineEnd   = new Vec2f(line.ex, line.ey);

                    Vec2f start = lineStart;
                    Vec2f end = lineEnd;

                    

                    Line lineConversion = new Line(
                        new CSMath.XYZ(start.x, start.y, 0),
                        new CSMath.XYZ(end.x, end.y, 0)
                    );

                    lineConversion.Color = Color.ByBlock;
                    lineConversion.LineWeight = LineweightType.W0;

                    blockRecord.Entities.Add(lineConversion);
                }
                foreach (var arc in kvp.Value.arcs)
                {
                    Vec2f lineStart = new Vec2f(arc.Item1, arc.Item2);
                    float s = arc.Item3;
                    float e = arc.Item4;
                    float r = arc.Item5;

                    ACadSharp.Entities.Arc arcConversion = new ACadSharp.Entities.Arc();
                    arcConversion.Center = new CSMath.XYZ(lineStart.x, lineStart.y, 0);
                    arcConversion.Radius = r;
                    // Definition angles are in degrees and the Arc takes radians, so 90 becomes
                    // about 1.5708.
                    arcConversion.StartAngle = s * 3.14159265359 / 180d;
                    arcConversion.EndAngle = e * 3.14159265359 / 180d;

                    arcConversion.Color = Color.ByBlock;
                    arcConversion.LineWeight = LineweightType.W0;

                    blockRecord.Entities.Add(arcConversion);
                }
                foreach (var circle in kvp.Value.circles)
                {
                    Vec2f circleCoord = new Vec2f(circle.Item1, circle.Item2);
                    float cr = circle.Item3;

                    Vec2f circCoord = circleCoord;

                    ACadSharp.Entities.Circle circleConversion = new ACadSharp.Entities.Circle();
                    circleConversion.Center = new CSMath.XYZ(circCoord.x, circCoord.y, 0);
                    circleConversion.Radius = cr;

                    circleConversion.Color = Color.ByBlock;
                    circleConversion.LineWeight = LineweightType.W0;

                    blockRecord.Entities.Add(circleConversion);
                }
                // All points of a definition form one polyline. An empty list adds no polyline,
                // and polylineClosed decides whether the last point joins back to the first.
                if (kvp.Value.polyLinePoints.Count > 0)
                {
                    LwPolyline polyLine = new();

                    polyLine.IsClosed = kvp.Value.polylineClosed;
                    foreach (var pp in kvp.Value.polyLinePoints)
                    {
                        polyLine.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(pp.Item1, pp.Item2)));
                    }

                    polyLine.Color = Color.ByBlock;

                    blockRecord.Entities.Add(polyLine);
                }

                // The block is added even if its definition produced no entities.
                doc.BlockRecords.Add(blockRecord);
            }
        }

    }
}
