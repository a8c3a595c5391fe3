/*
 * Sets up the shared resources of an ACadSharp CadDocument for export. MakeStandards turns on two
 * header display flags, adds four text styles and three linetypes, and sets paper-space units to
 * millimetres. MakeStandardBlocks fills the block table with a drainage-gutter block built from a
 * rectangle with cross lines, an arrow triangle, and one block per entry of
 * BlockDefinitions.blocks. MakeStandards must run before anything resolves the "Standard2" text
 * style, because every linetype built here looks it up from the document. The gutter height goes
 * back to the caller through the blockHeights dictionary.
 */
namespace ObriZa.Exports
{
    public static class DXFExporterStandards
    {
        public static void MakeStandards(ref ACadSharp.CadDocument doc)
        {
            // The header flags make lineweights visible in the drawing and show filled entities as
            // filled.
            doc.Header.DisplayLineWeight = true;
            doc.Header.FillMode = true;

            // Each linetype text segment below fetches "Standard2" through doc.TextStyles, so this
            // style has to be added to the table before those lookups run.
            ACadSharp.Tables.TextStyle textStyle1 = new ACadSharp.Tables.TextStyle("Standard2");
            textStyle1.Filename = "txt";
            doc.TextStyles.Add(textStyle1);

            ACadSharp.Tables.TextStyle textStyle2 = new ACadSharp.Tables.TextStyle("Standard1");
            textStyle2.Filename = "arial.ttf";
            doc.TextStyles.Add(textStyle2);

            ACadSharp.Tables.TextStyle textStyle3 = new ACadSharp.Tables.TextStyle("Standard1Bold");
            textStyle3.Filename = "arialbd.ttf";
            // The Bold font flag is set in addition to the bold font file, so readers that go by
            // the flag also show bold text.
            textStyle3.TrueType = ACadSharp.Tables.FontFlags.Bold;
            doc.TextStyles.Add(textStyle3);

            ACadSharp.Tables.TextStyle textStyle4 = new ACadSharp.Tables.TextStyle("BralatraCalibriBold");
            textStyle4.Filename = "calibrib.ttf";
            textStyle4.TrueType = ACadSharp.Tables.FontFlags.Bold;
            doc.TextStyles.Add(textStyle4);

            #region lineTypes
            // Segments repeat in the order they are added: a positive length draws a dash, a
            // negative length leaves a gap, and the text segment sets no length. The DWA pattern
            // is dash 0.5, ">" glyph, gap 0.15, dash 0.15, gap 0.15, which repeats every 0.95
            // units.
            ACadSharp.Tables.LineType lineTypeDWA = new ACadSharp.Tables.LineType("DWA LEIDING");

            ACadSharp.Tables.LineType.Segment lineTypeDWA_segment0 = new ACadSharp.Tables.LineType.Segment();
            lineTypeDWA_segment0.Length = 0.5;
            lineTypeDWA_segment0.Scale = 1.0;
            lineTypeDWA.AddSegment(lineTypeDWA_segment0);

            ACadSharp.Tables.LineType.Segment lineTypeDWA_segment1 = new ACadSharp.Tables.LineType.Segment();
            lineTypeDWA_segment1.Text = ">";
            lineTypeDWA_segment1.Style = doc.TextStyles["Standard2"];
            // The Text flag makes the segment draw its Text string in the attached style rather
            // than a shape, which is why ShapeNumber stays 0.
            lineTypeDWA_segment1.Shapeflag = ACadSharp.Tables.LinetypeShapeFlags.Text;
            lineTypeDWA_segment1.ShapeNumber = 0;
            lineTypeDWA_segment1.Scale = 0.1;
            // With Scale 0.1 as the glyph size, the x offset of -0.3 draws the glyph back over the
            // preceding 0.5 dash, and the y offset of -0.05 (half of 0.1) centres it on the line.
            lineTypeDWA_segment1.Offset = new CSMath.XY(-0.3, -0.05);
            lineTypeDWA.AddSegment(lineTypeDWA_segment1);

            ACadSharp.Tables.LineType.Segment lineTypeDWA_segment2 = new ACadSharp.Tables.LineType.Segment();
            lineTypeDWA_segment2.Length = -0.15;
            lineTypeDWA_segment2.Scale = 1.0;
            lineTypeDWA.AddSegment(lineTypeDWA_segment2);

            ACadSharp.Tables.LineType.Segment lineTypeDWA_segment3 = new ACadSharp.Tables.LineType.Segment();
            lineTypeDWA_segment3.Length = 0.15;
            lineTypeDWA_segment3.Scale = 1.0;
            lineTypeDWA.AddSegment(lineTypeDWA_segment3);

            ACadSharp.Tables.LineType.Segment lineTypeDWA_segment4 = new ACadSharp.Tables.LineType.Segment();
            lineTypeDWA_segment4.Length = -0.15;
            lineTypeDWA_segment4.Scale = 1.0;
            lineTypeDWA.AddSegment(lineTypeDWA_segment4);
            doc.LineTypes.Add(lineTypeDWA);

            // RWA keeps the same dash and glyph but ends with one 0.15 gap, so the pattern repeats
            // every 0.65 units and differs from DWA only in its dash rhythm.
            ACadSharp.Tables.LineType lineTypeRWA = new ACadSharp.Tables.LineType("RWA LEIDING");

            ACadSharp.Tables.LineType.Segment lineTypeRWA_segment0 = new ACadSharp.Tables.LineType.Segment();
            lineTypeRWA_segment0.Length = 0.5;
            lineTypeRWA_segment0.Scale = 1.0;
            lineTypeRWA.AddSegment(lineTypeRWA_segment0);

            ACadSharp.Tables.LineType.Segment lineTypeRWA_segment1 = new ACadSharp.Tables.LineType.Segment();
            lineTypeRWA_segment1.Text = ">";
            lineTypeRWA_segment1.Style = doc.TextStyles["Standard2"];
            lineTypeRWA_segment1.Shapeflag = ACadSharp.Tables.LinetypeShapeFlags.Text;
            lineTypeRWA_segment1.ShapeNumber = 0;
            lineTypeRWA_segment1.Scale = 0.1;
            lineTypeRWA_segment1.Offset = new CSMath.XY(-0.3, -0.05);
            lineTypeRWA.AddSegment(lineTypeRWA_segment1);

            ACadSharp.Tables.LineType.Segment lineTypeRWA_segment2 = new ACadSharp.Tables.LineType.Segment();
            lineTypeRWA_segment2.Length = -0.15;
            lineTypeRWA_segment2.Scale = 1.0;
            lineTypeRWA.AddSegment(lineTypeRWA_segment2);
            doc.LineTypes.Add(lineTypeRWA);

            // GEM ends with a positive 0.15 dash and has no gap, so the line looks solid with
            // repeated ">" marks, again with a 0.65 repeat.
            ACadSharp.Tables.LineType lineTypeGEM = new ACadSharp.Tables.LineType("GEMENGDE LEIDING");

            ACadSharp.Tables.LineType.Segment lineTypeGEM_segment0 = new ACadSharp.Tables.LineType.Segment();
            lineTypeGEM_segment0.Length = 0.5;
            lineTypeGEM_segment0.Scale = 1.0;
            lineTypeGEM.AddSegment(lineTypeGEM_segment0);

            ACadSharp.Tables.LineType.Segment lineTypeGEM_segment1 = new ACadSharp.Tables.LineType.Segment();
            lineTypeGEM_segment1.Text = ">";
            lineTypeGEM_segment1.Style = doc.TextStyles["Standard2"];
            lineTypeGEM_segment1.Shapeflag = ACadSharp.Tables.LinetypeShapeFlags.Text;
            lineTypeGEM_segment1.ShapeNumber = 0;
            lineTypeGEM_segment1.Scale = 0.1;
            lineTypeGEM_segment1.Offset = new CSMath.XY(-0.3, -0.05);
            lineTypeGEM.AddSegment(lineTypeGEM_segment1);

            ACadSharp.Tables.LineType.Segment lineTypeGEM_segment2 = new ACadSharp.Tables.LineType.Segment();
            lineTypeGEM_segment2.Length = 0.15;
            lineTypeGEM_segment2.Scale = 1.0;
            lineTypeGEM.AddSegment(lineTypeGEM_segment2);
            #endregion

            doc.LineTypes.Add(lineTypeGEM);

            // Paper-space units are millimetres, so paper-space coordinates are read as
            // millimetres.
            doc.PaperSpace.Units = ACadSharp.Types.Units.UnitsType.Millimeters;
        }

        /// <summary>
        /// blockHeights.Add throws if "AFVOERGEUL" is already a key, so each dictionary can pass
        /// through this method only once.
        /// </summary>
        public static void MakeStandardBlocks(ref ACadSharp.CadDocument doc, ref Dictionary<string, float> blockHeights)
        {
            ACadSharp.Tables.BlockRecord afvoergeulBlockRecord = new ACadSharp.Tables.BlockRecord("AFVOERGEUL");
            // The gutter is drawn 5 units tall and 0.1 × GlobalStyle.afvoerGeulWidth wide, centred
            // on x = 0. For a gutter width of 100 the corners sit at x = ±5 and y = 0 or 5 before
            // the vertices are scaled.
            float afvoergeulTechnischeTekeningWidth = GlobalStyle.afvoerGeulWidth * 0.1f;
            float afvoergeulTechnischeTekeningHeight = 5f;
            List<(Vec2f, Vec2f)> afvoergeulVertices = new();

            // Bottom
            afvoergeulVertices.Add((new Vec2f(-(afvoergeulTechnischeTekeningWidth / 2), 0),
                new Vec2f(afvoergeulTechnischeTekeningWidth / 2, 0)));

            // Right
            afvoergeulVertices.Add((new Vec2f(afvoergeulTechnischeTekeningWidth / 2, 0),
                new Vec2f(afvoergeulTechnischeTekeningWidth / 2, afvoergeulTechnischeTekeningHeight)));

            // Top
            afvoergeulVertices.Add((new Vec2f(-(afvoergeulTechnischeTekeningWidth / 2), afvoergeulTechnischeTekeningHeight),
                new Vec2f(afvoergeulTechnischeTekeningWidth / 2, afvoergeulTechnischeTekeningHeight)));

            // Left
            afvoergeulVertices.Add((new Vec2f(-(afvoergeulTechnischeTekeningWidth / 2), afvoergeulTechnischeTekeningHeight),
                new Vec2f(-(afvoergeulTechnischeTekeningWidth / 2), 0)));

            // Divisions
            int devisions = 5;
            // The rungs land at heights 5/5 × (i + 1), that is 1, 2, 3, 4 and 5 for i = 0..4.
            for (int i = 0; i < devisions; i++)
            {
                float divisionHeight = afvoergeulTechnischeTekeningHeight / devisions * (i + 1);
                afvoergeulVertices.Add((new Vec2f(-(afvoergeulTechnischeTekeningWidth / 2), divisionHeight),
                    new Vec2f(afvoergeulTechnischeTekeningWidth / 2, divisionHeight)));
            }

            // Every stored pair is mirrored with FlippedY and scaled by 0.1, so the width-100
            // example ends up about 1 unit wide and 0.5 tall. ByBlock colour lets each insert set
            // the line colour, and W0 keeps the lines at zero weight.
            foreach (var cutRect in afvoergeulVertices)
            {
                Vec2f pt1 = cutRect.Item1;
                Vec2f pt2 = cutRect.Item2;

                Vec2f start = pt1.FlippedY() * 0.1f;
                Vec2f end = pt2.FlippedY() * 0.1f;

                ACadSharp.Entities.Line lijn = new ACadSharp.Entities.Line(new CSMath.XYZ(start.x, start.y, 0), new CSMath.XYZ(end.x, end.y, 0));
                lijn.Color = ACadSharp.Color.ByBlock;
                lijn.LineWeight = ACadSharp.LineweightType.W0;
                afvoergeulBlockRecord.Entities.Add(lijn);
            }

            doc.BlockRecords.Add(afvoergeulBlockRecord);
            // The stored height is 5 × 10 = 50, not the 0.5 height of the scaled geometry, so
            // anything reading this value works in that larger scale.
            blockHeights.Add("AFVOERGEUL", afvoergeulTechnischeTekeningHeight * 10);

            #region Arrow block
            // The arrow tip is at the block origin and points along +x. The base sits at x = -0.4
            // and spans y = ±0.1, so an insert puts the tip exactly on its insertion point.
            ACadSharp.Tables.BlockRecord arrowBlockRecord = new ACadSharp.Tables.BlockRecord("arrow");

            float arrowHeight = 0.1f;
            float arrowWidth = 0.4f;

            ACadSharp.Entities.LwPolyline arrowPolyline = new ACadSharp.Entities.LwPolyline();
            // The polyline is closed so that three vertices make a full triangle with no fourth
            // point back to the tip.
            arrowPolyline.IsClosed = true;
            arrowPolyline.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new CSMath.XY(0, 0)));
            arrowPolyline.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new CSMath.XY(-arrowWidth, arrowHeight)));
            arrowPolyline.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new CSMath.XY(-arrowWidth, -arrowHeight)));
            arrowPolyline.Color = ACadSharp.Color.ByBlock;

            arrowBlockRecord.Entities.Add(arrowPolyline);

            doc.BlockRecords.Add(arrowBlockRecord);
            #endregion

            // Setup runs just before BlockDefinitions.blocks is read, so each dictionary entry at
            // that moment becomes exactly one block record.
            BlockDefinitions.Setup();

            // The dictionary key becomes the block name. Unlike the gutter, these coordinates go
            // in as given, with no FlippedY and no 0.1 scale.
            foreach (var block in BlockDefinitions.blocks)
            {
                ACadSharp.Tables.BlockRecord blockRecord = new ACadSharp.Tables.BlockRecord(block.Key);

                // Each line tuple holds start x, start y, end x, end y.
                foreach ((float, float, float, float) line in block.Value.lines)
                {
                    Vec2f p1 = new Vec2f(line.Item1, line.Item2);
                    Vec2f p2 = new Vec2f(line.Item3, line.Item4);

                    Vec2f gjp1 = p1;
                    Vec2f gjp2 = p2;

                    ACadSharp.Entities.Line lijn = new ACadSharp.Entities.Line(new CSMath.XYZ(gjp1.x, gjp1.y, 0), new CSMath.XYZ(gjp2.x, gjp2.y, 0));
                    lijn.Color = ACadSharp.Color.ByBlock;
                    lijn.LineWeight = ACadSharp.LineweightType.W0;
                    blockRecord.Entities.Add(lijn);
                }

                // The first five arc values are centre x, centre y, start angle, end angle and
                // radius. The angles are in degrees.
                foreach ((float, float, float, float, float, bool) boog in block.Value.arcs)
                {
                    Vec2f o = new Vec2f(boog.Item1, boog.Item2);
                    float sa = boog.Item3;
                    float ea = boog.Item4;
                    float r = boog.Item5;

                    ACadSharp.Entities.Arc arc = new ACadSharp.Entities.Arc();
                    arc.Center = new CSMath.XYZ(o.x, o.y, 0);
                    arc.Radius = r;
                    // ACadSharp stores arc angles in radians, so degrees are converted here; for
                    // example 90 becomes π/2 ≈ 1.5708.
                    arc.StartAngle = sa * Math.PI / 180;
                    arc.EndAngle = ea * Math.PI / 180;
                    arc.Color = ACadSharp.Color.ByBlock;
                    arc.LineWeight = ACadSharp.LineweightType.W0;
                    blockRecord.Entities.Add(arc);
                }

                // Each circle tuple holds centre x, centre y and radius.
                foreach ((float, float, float) cir in block.Value.circles)
                {
                    Vec2f o = new Vec2f(cir.Item1, cir.Item2);
                    float r = cir.Item3;

                    ACadSharp.Entities.Circle circle = new ACadSharp.Entities.Circle();
                    circle.Center = new CSMath.XYZ(o.x, o.y, 0);
                    circle.Radius = r;
                    circle.Color = ACadSharp.Color.ByBlock;
                    circle.LineWeight = ACadSharp.LineweightType.W0;
                    blockRecord.Entities.Add(circle);
                }

                // A block gets at most one polyline, and only if it has points, so no empty
                // polyline entity is ever written.
                if (block.Value.polyLinePoints.Count > 0)
                {
                    ACadSharp.Entities.LwPolyline polyline = new ACadSharp.Entities.LwPolyline();
                    // The closed flag comes from the definition, so a definition can give an open
                    // chain or a closed outline from the same list of points.
                    polyline.IsClosed = block.Value.polylineClosed;

                    foreach ((float x, float y) point in block.Value.polyLinePoints)
                    {
                        polyline.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new CSMath.XY(point.x, point.y)));
                    }

                    polyline.Color = ACadSharp.Color.ByBlock;
                    blockRecord.Entities.Add(polyline);
                }

                // The record joins the block table only after all its lines, arcs, circles and the
                // polyline have been added.
                doc.BlockRecords.Add(blockRecord);
            }
        }
    }
}
