/*
 * Lets the user pick a DXF file, shows its layers with per-type entity counts, and copies the
 * entities of the checked layers into one layer of a plan. Choosing a file runs LoadPreview, which
 * fills PreviewItems, the collection bound to the preview grid through DataContext. Editing the
 * grid re-evaluates whether Import is enabled. Import reads the file again, finds or creates a
 * plan layer named after the file, walks the model-space entities, and turns each supported type
 * into dots, lines, texts or polygons, with coordinates shifted by the plan's address point. Small
 * reflection helpers read entity properties by name, and Setup must supply the plan before
 * importing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Entities;
using Serilog;


namespace ObriZa
{
    public partial class WImportDXF : Window
    {
        /// <summary>
        /// Target plan supplied by Setup; it stays null until then, and BImport_Click refuses to
        /// run without it.
        /// </summary>
        private PlanView _plan;
        /// <summary>
        /// Path of the chosen file, set only when the file dialog is confirmed; both the preview
        /// and the import read from it.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// One row per DXF layer, filled by LoadPreview; the Selected flags decide which layers the
        /// import reads and whether the Import button is enabled. Because the collection is
        /// observable, additions and Clear show in the bound grid without a manual refresh.
        /// </summary>
        public ObservableCollection<LayerPreviewItem> PreviewItems { get; } = new ObservableCollection<LayerPreviewItem>();

        public WImportDXF()
        {
            InitializeComponent();
            // Binding to the window itself is what lets the grid find PreviewItems.
            DataContext = this;
        }

        public void Setup(PlanView plan)
        {
            _plan = plan;
        }

        private void BChoose_Click(object sender, RoutedEventArgs e)
        {
            // The first filter entry limits the list to .dxf files; the second lets any file be
            // picked, which the DXF reader then has to parse.
            var dlg = new OpenFileDialog
            {
                Filter = "DXF bestanden (*.dxf)|*.dxf|Alle bestanden (*.*)|*.*",
                Title = ".DXF bestand kiezen"
            };

            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no choice; the previous path and preview then stay untouched.
            if (dlg.ShowDialog(this) == true)
            {
                _filePath = dlg.FileName;
                // The null check guards against the named text box not existing yet.
                if (TFile != null) TFile.Text = _filePath;
                // A new file rebuilds the whole preview, so earlier layer selections are
                // discarded.
                LoadPreview();
            }
        }

        private void BCancel_Click(object sender, RoutedEventArgs e)
        {
            // The caller sees false as the dialog result, so no import is assumed.
            DialogResult = false;
            Close();
        }

        private void BImport_Click(object sender, RoutedEventArgs args)
        {
            // Checks run in the order plan, file, selection; the first failure shows a message and
            // leaves the window open.
            if (_plan == null)
            {
                MessageBox.Show($"Plan niet beschikbaar.", Global.Config.CompanyName);
                return;
            }

            // The file is checked again here because it may have been moved or deleted after the
            // preview was loaded.
            if (string.IsNullOrWhiteSpace(_filePath) || !File.Exists(_filePath))
            {
                MessageBox.Show($"Kies een geldig .DXF bestand.", Global.Config.CompanyName);
                return;
            }

            // Ensure at least one layer selected
            if (!PreviewItems.Any(i => i.Selected))
            {
                MessageBox.Show($"Selecteer minstens één laag om te importeren.", Global.Config.CompanyName);
                return;
            }

            try
            {
                CadDocument doc;
                // The file is parsed afresh instead of reusing the preview document; the reader is
                // disposed once the document is in memory.
                using (var reader = new DxfReader(_filePath))
                {
                    doc = reader.Read();
                }

                // Only layer names are kept; an entity is imported when its layer name matches one
                // of them exactly, with the default case-sensitive string comparison.
                var selectedLayers = new HashSet<string>(PreviewItems.Where(i => i.Selected).Select(i => i.Name));

                // All imported objects go into a single plan layer named after the file, so
                // site.dxf gives site. Importing the same file again finds that layer and appends
                // to it rather than replacing its contents.
                var layerName = Path.GetFileNameWithoutExtension(_filePath);
                var existing = _plan.FindLayer(layerName, LayerType.other);
                Layer newLayer;
                if (existing == null)
                {
                    newLayer = new Layer(layerName, LayerType.other);
                    // A new layer is placed just before the root layer's last child, so that child
                    // stays last.
                    _plan.rootLayer.children.Insert(_plan.rootLayer.children.Count - 1, newLayer);
                }
                else
                {
                    newLayer = existing;
                }

                // Every object created below is appended to this layer's items.
                var items = newLayer.items;
                // Each call creates a new dot, so consecutive segments never share an endpoint
                // dot: an open polyline of 5 vertices yields 4 lines and 8 dots.
                Func<Vec2f, DotObject> makeDot = pos => new DotObject() { pos = pos, dotType = DotType.line };

                // These counters are captured and raised by BackupAddLine and the per-type
                // branches, then summed for the final report.
                int cntDots = 0;
                int cntLines = 0;
                int countTexts = 0;
                int countPolygons = 0;
                int countInserts = 0;

                // determine address coordinates for normalization
                decimal addrX = 0, addrY = 0;
                // Without address data both offsets stay 0, and coordinates are only scaled and
                // flipped.
                if (_plan.addressData != null)
                {
                    addrX = _plan.addressData.L72X;
                    addrY = _plan.addressData.L72Y;
                }

                // Shifts a file coordinate by the address point, scales it by 100 and negates Y.
                // Example: address (150000, 170000) and point (150012.5, 169990) give dx 12.5 and
                // dy -10, so the display point is (1250, 1000). The subtraction is done in decimal
                // before the result is narrowed to float.
                Vec2f ConvertLambert72ToDisplayCoordsLocal(Vec2f lambert)
                {
                    decimal dx = (decimal)lambert.x - addrX;
                    decimal dy = (decimal)lambert.y - addrY;

                    float displayX = (float)(dx * 100.0m);
                    float displayY = (float)(-dy * 100.0m);

                    return new Vec2f(displayX, displayY);
                }

                // Adds one segment given in file coordinates: both ends are converted, each gets
                // its own dot, and the line joining them is added after its dots. Every call adds
                // 2 to the dot count and 1 to the line count, so 3 imported lines report 3 lines
                // and 6 points.
                Action<Vec2f, Vec2f> BackupAddLine = (a2, b2) =>
                {
                    var da = makeDot(ConvertLambert72ToDisplayCoordsLocal(a2));
                    var db = makeDot(ConvertLambert72ToDisplayCoordsLocal(b2));

                    items.AddObject(da, -1);
                    items.AddObject(db, -1);

                    var line = new LineObject(da, db);
                    items.AddObject(line, -1);

                    cntDots += 2;
                    cntLines++;
                };

                // Prefer Model_Space, fallback to other Model layouts
                ACadSharp.Tables.BlockRecord modelRecord = null;
                // A failed lookup is caught and leaves modelRecord null, which sends the code to
                // the name search below.
                try { modelRecord = doc.BlockRecords["*Model_Space"]; }
                catch { }
                if (modelRecord == null)
                {
                    // The first record named Model in any letter case, or whose name contains
                    // Model_Space, is taken.
                    foreach (var rec in doc.BlockRecords)
                    {
                        if (string.Equals(rec.Name, "Model", StringComparison.OrdinalIgnoreCase)
                            || rec.Name.IndexOf("Model_Space", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            modelRecord = rec;
                            break;
                        }
                    }
                }

                // When no model record is found, the document's own entity list is used instead.
                var entitiesToProcess = modelRecord != null ? modelRecord.Entities : doc.Entities;

                foreach (var e in entitiesToProcess)
                {
                    // An entity without a layer gets an empty name, so it is imported only when a
                    // preview row carries that empty name.
                    string entLayer = e.Layer?.Name ?? string.Empty;
                    if (!selectedLayers.Contains(entLayer)) continue;

                    // Errors inside one entity are swallowed by the catch below, so a malformed
                    // entity is skipped while the rest still import.
                    try
                    {
                        if (e is Line line)
                        {
                            // Both ends must resolve to a point; a line missing either one is
                            // skipped and not counted.
                            var sv = GetPoint2(line, "StartPoint");
                            var ev = GetPoint2(line, "EndPoint");
                            if (sv != null && ev != null)
                            {
                                BackupAddLine(sv, ev);
                            }
                        }
                        else if (e is ACadSharp.Entities.Point point)
                        {
                            // Position is tried first, then Location; imported points get a fixed
                            // size of 5.
                            var p = GetPoint2(point, "Position") ?? GetPoint2(point, "Location");
                            if (p != null)
                            {
                                var converted = ConvertLambert72ToDisplayCoordsLocal(p);
                                var dot = new DotObject() { pos = converted, dotType = DotType.line, size = 5f };
                                items.AddObject(dot, -1);
                                cntDots++;
                            }
                        }
                        else if (e is MText || e is TextEntity)
                        {
                            // The first of these properties that exists and is non-null supplies
                            // the text; a text entity with none of them becomes an empty text.
                            string text = GetString(e, new[] { "Value", "Text", "Contents" }) ?? "";
                            var p = GetPoint2(e, new[] { "Position", "InsertionPoint", "Location" });
                            double? heightNullable = GetDouble(e, new[] { "Height", "TextHeight" });
                            // A missing or non-positive height falls back to the global font size.
                            // An absent rotation counts as 0. ACadSharp gives angles in radians, the
                            // plan in degrees.
                            float height = (float)(heightNullable ?? GlobalSettings.TextFontsize);
                            var rotNullable = GetDouble(e, new[] { "Rotation" });
                            float rot = GlobalMath.Rad2Deg((float)(rotNullable ?? 0.0));

                            var tekst = new TekstObject(text);
                            // Without a position the text is placed at file point (0, 0), which is
                            // then shifted and scaled like any other point.
                            Vec2f posv = p ?? new Vec2f(0f, 0f);
                            var converted = ConvertLambert72ToDisplayCoordsLocal(posv);
                            tekst.pos = converted;

                            if (height <= 0) height = GlobalSettings.TextFontsize;

                            // The size is set only after the non-positive check, so a zero or
                            // negative height never reaches SetTextSize.
                            tekst.SetTextSize(height);
                            tekst.angle = rot;

                            items.AddObject(tekst, -1);
                            countTexts++;
                        }
                        else if (e is LwPolyline || e is ACadSharp.Entities.Polyline)
                        {
                            // Vertices come from whichever vertex collection the entity exposes;
                            // fewer than 2 usable vertices add nothing.
                            var verts = GetVertices2D(e);
                            if (verts.Count >= 2)
                            {
                                bool isClosed = GetBool(e, new[] { "IsClosed", "Closed" }) ?? false;
                                // A closed outline of at least 3 vertices becomes one polygon, and
                                // the modulo joins the last vertex back to the first, so 4
                                // vertices give 4 edges. These edges are not added as separate
                                // lines or dots and count only as one polygon.
                                if (isClosed && verts.Count >= 3)
                                {
                                    var polyLines = new List<LineObject>();
                                    for (int i = 0; i < verts.Count; i++)
                                    {
                                        var v1 = makeDot(ConvertLambert72ToDisplayCoordsLocal(verts[i]));
                                        var v2 = makeDot(ConvertLambert72ToDisplayCoordsLocal(verts[(i + 1) % verts.Count]));
                                        polyLines.Add(new LineObject(v1, v2));
                                    }
                                    // Create polygon (default fill none)
                                    var polygon = new PolygonObject(polyLines, PolygonType.none);

                                    items.AddObject(polygon, -1);
                                    countPolygons++;
                                }
                                else
                                {
                                    // An open polyline, or a closed one with only 2 vertices,
                                    // becomes separate segments: n vertices give n-1 lines.
                                    for (int i = 0; i < verts.Count - 1; i++)
                                    {
                                        BackupAddLine(verts[i], verts[i + 1]);
                                    }
                                }
                            }
                        }
                        else if (e is Circle circle)
                        {
                            // A circle is kept as one dot at its converted centre, sized by the
                            // radius value read from the entity; a zero, negative or missing
                            // radius skips it.
                            var center = GetPoint2(circle, "Center") ?? new Vec2f(0f, 0f);
                            double? rad = GetDouble(circle, "Radius");
                            if (rad.HasValue && rad.Value > 0)
                            {
                                var converted = ConvertLambert72ToDisplayCoordsLocal(center);
                                var dot = new DotObject() { pos = converted, dotType = DotType.line, size = (float)rad.Value };
                                items.AddObject(dot, -1);
                                cntDots++;
                            }
                        }
                        else if (e is Arc arc)
                        {
                            var center = GetPoint2(arc, "Center") ?? new Vec2f(0f, 0f);
                            double? radNullable = GetDouble(arc, "Radius");
                            // Start and end angles are read in radians and turned into degrees for
                            // ApproximateArc; a missing angle counts as 0.
                            double startAngleDbl = GlobalMath.Rad2Deg((float)(GetDouble(arc, "StartAngle") ?? 0.0));
                            double endAngleDbl = GlobalMath.Rad2Deg((float)(GetDouble(arc, "EndAngle") ?? 0.0));
                            if (radNullable.HasValue && radNullable.Value > 0)
                            {
                                // 24 segments give 25 points, and therefore 24 lines and 48 dots
                                // per arc, all counted as lines and points rather than as one arc.
                                var verts = ApproximateArc(center, (float)radNullable.Value, (float)startAngleDbl, (float)endAngleDbl, 24);
                                for (int i = 0; i < verts.Count - 1; i++)
                                {
                                    BackupAddLine(verts[i], verts[i + 1]);
                                }
                            }
                        }
                        else if (e is Insert insert)
                        {
                            // DEBUG LOGGING member properties of Insert to find correct Block
                            foreach (var prop in insert.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                            {
                                // Reading a property can throw; that failure is logged for the
                                // property alone and does not stop the scan.
                                try
                                {
                                    var val = prop.GetValue(insert);
                                    if (prop.Name.Contains("Insert") || prop.Name.Contains("Position") || prop.Name.Contains("Point") || prop.Name.Contains("Location") || prop.Name.Contains("Scale") || prop.Name.Contains("Rotation") || prop.Name.Contains("Transform"))
                                    {
                                        Serilog.Log.Information("DXF Import Block property {PropName}: {Value} (Type: {PropType})", prop.Name, val, prop.PropertyType.Name);
                                    }
                                }
                                catch (Exception exProp)
                                {
                                    Serilog.Log.Warning("DXF Import Block property {PropName} read error: {Error}", prop.Name, exProp.Message);
                                }
                            }

                            // Insertion point, rotation (radians to degrees) and scale are
                            // resolved by trying several property names; a missing scale component
                            // falls back to a single Scale value, then to 1.
                            var insPos = GetPoint2(insert, new[] { "InsertPoint", "InsertionPoint", "Position", "Location" }) ?? new Vec2f(0f, 0f);
                            double rotDeg = GlobalMath.Rad2Deg((float)(GetDouble(insert, new[] { "Rotation" }) ?? 0.0));

                            double sx = GetDouble(insert, new[] { "ScaleX", "XScale" }) ?? (GetDouble(insert, "Scale") ?? 1.0);
                            double sy = GetDouble(insert, new[] { "ScaleY", "YScale" }) ?? (GetDouble(insert, "Scale") ?? 1.0);
                            var scale = new Vec2f((float)sx, (float)sy);

                            // Scales first, then rotates about the origin, then translates. Local
                            // (2, 0) with scale (1, 1), rotation 90 and insertion (10, 5) becomes
                            // (0, 2) after rotation and (10, 7) in the end, up to float rounding.
                            Vec2f ApplyTransform(Vec2f local, Vec2f insPos, Vec2f scale, double rotDeg)
                            {
                                var sv = new Vec2f(local.x * scale.x, local.y * scale.y);
                                double rad = rotDeg * Math.PI / 180.0;
                                float rx = (float)(Math.Cos(rad) * sv.x - Math.Sin(rad) * sv.y);
                                float ry = (float)(Math.Sin(rad) * sv.x + Math.Cos(rad) * sv.y);
                                return new Vec2f(rx + insPos.x, ry + insPos.y);
                            }

                            // Block geometry is taken relative to the block's base point, so that
                            // point is subtracted before scaling; a point equal to the base lands
                            // exactly on the insertion point.
                            Vec2f ApplyBlockTransform(Vec2f local, Vec2f insPos, Vec2f scale, double rotDeg, Vec2f basePt)
                            {
                                return ApplyTransform(new Vec2f(local.x - basePt.x, local.y - basePt.y), insPos, scale, rotDeg);
                            }

                            // The block is fetched by reflection; an insert without a readable
                            // Block, or whose block exposes no enumerable Entities, adds nothing
                            // and is not counted.
                            var blockObj = insert.GetType().GetProperty("Block", BindingFlags.Instance | BindingFlags.Public)?.GetValue(insert);
                            if (blockObj != null)
                            {
                                // BasePoint is tried before Origin; with neither, the base is (0,
                                // 0).
                                var blockBase = GetPoint2(blockObj, new[] { "BasePoint", "Origin" }) ?? new Vec2f(0f, 0f);

                                var entsProp = blockObj.GetType().GetProperty("Entities", BindingFlags.Instance | BindingFlags.Public);
                                if (entsProp != null)
                                {
                                    var ents = entsProp.GetValue(blockObj) as System.Collections.IEnumerable;
                                    if (ents != null)
                                    {
                                        foreach (var be in ents)
                                        {
                                            // Each block entity has its own catch, which logs and
                                            // moves on, so one bad child does not drop the rest of
                                            // the block.
                                            try
                                            {
                                                if (be is Line bline)
                                                {
                                                    var s = GetPoint2(bline, "StartPoint");
                                                    var eN = GetPoint2(bline, "EndPoint");
                                                    if (s != null && eN != null)
                                                    {
                                                        // Both ends are transformed into file coordinates
                                                        // and then handed to BackupAddLine, which applies
                                                        // the address shift.
                                                        var sT = ApplyBlockTransform(s, insPos, scale, rotDeg, blockBase);
                                                        var eT = ApplyBlockTransform(eN, insPos, scale, rotDeg, blockBase);
                                                        Serilog.Log.Information("DXF Import Block Line: Raw({Rx1},{Ry1})-({Rx2},{Ry2}) => Transformed({Tx1},{Ty1})-({Tx2},{Ty2}) Scale({Sx},{Sy})", s.x, s.y, eN.x, eN.y, sT.x, sT.y, eT.x, eT.y, scale.x, scale.y);
                                                        BackupAddLine(sT, eT);
                                                    }
                                                }
                                                else if (be is ACadSharp.Entities.Point bpoint)
                                                {
                                                    var p = GetPoint2(bpoint, "Position") ?? GetPoint2(bpoint, "Location");
                                                    if (p != null)
                                                    {
                                                        // Block points keep the default dot size, unlike
                                                        // top-level points, which are sized 5.
                                                        var pT = ApplyBlockTransform(p, insPos, scale, rotDeg, blockBase);
                                                        var dot = new DotObject() { pos = pT, dotType = DotType.line };
                                                        items.AddObject(dot, -1);
                                                        cntDots++;
                                                    }
                                                }
                                                else if (be is MText || be is TextEntity)
                                                {
                                                    string atext = GetString(be, new[] { "Value", "Text", "Contents" }) ?? "";
                                                    var ap = ApplyBlockTransform(GetPoint2(be, new[] { "Position", "InsertionPoint", "Location" }) ?? new Vec2f(0f, 0f), insPos, scale, rotDeg, blockBase);
                                                    double? heightN = GetDouble(be, new[] { "Height", "TextHeight" });
                                                    // Unlike top-level text, a non-positive height here
                                                    // is passed on unchanged; only a missing height
                                                    // falls back to the global font size.
                                                    float aheight = (float)(heightN ?? GlobalSettings.TextFontsize);
                                                    var arotN = GetDouble(be, new[] { "Rotation" });
                                                    // The text angle adds the insert rotation to the
                                                    // text's own rotation (read in radians), in degrees.
                                                    float arot = (float)(GlobalMath.Rad2Deg((float)(arotN ?? 0.0)) + rotDeg);

                                                    var t2 = new TekstObject(atext) { pos = ap, angle = arot };

                                                    t2.SetTextSize(aheight);
                                                    items.AddObject(t2, -1);
                                                    countTexts++;
                                                }
                                                else if (be is LwPolyline || be is ACadSharp.Entities.Polyline)
                                                {
                                                    var verts = GetVertices2D(be);
                                                    if (verts.Count >= 2)
                                                    {
                                                        bool isClosed = GetBool(be, new[] { "IsClosed", "Closed" }) ?? false;
                                                        // Closed block outlines become polygons the same way
                                                        // as top-level ones, with each vertex transformed by
                                                        // the insert before conversion.
                                                        if (isClosed && verts.Count >= 3)
                                                        {
                                                            var polyLines = new List<LineObject>();
                                                            for (int i = 0; i < verts.Count; i++)
                                                            {
                                                                var v1 = makeDot(ConvertLambert72ToDisplayCoordsLocal(ApplyBlockTransform(verts[i], insPos, scale, rotDeg, blockBase)));
                                                                var v2 = makeDot(ConvertLambert72ToDisplayCoordsLocal(ApplyBlockTransform(verts[(i + 1) % verts.Count], insPos, scale, rotDeg, blockBase)));
                                                                polyLines.Add(new LineObject(v1, v2));
                                                            }
                                                            var polygon = new PolygonObject(polyLines, PolygonType.none);

                                                            items.AddObject(polygon, -1);
                                                            countPolygons++;
                                                        }
                                                        else
                                                        {
                                                            // Open block polylines are transformed per vertex
                                                            // and added as separate segments.
                                                            for (int i = 0; i < verts.Count - 1; i++)
                                                            {
                                                                var localA = verts[i];
                                                                var localB = verts[i + 1];
                                                                var a = ApplyBlockTransform(localA, insPos, scale, rotDeg, blockBase);
                                                                var b = ApplyBlockTransform(localB, insPos, scale, rotDeg, blockBase);
                                                                BackupAddLine(a, b);
                                                            }
                                                            if (isClosed && verts.Count > 2)
                                                            {
                                                                var last = ApplyBlockTransform(verts[verts.Count - 1], insPos, scale, rotDeg, blockBase);
                                                                var first = ApplyBlockTransform(verts[0], insPos, scale, rotDeg, blockBase);
                                                                BackupAddLine(last, first);
                                                            }
                                                        }
                                                    }
                                                }
                                                else if (be is Circle bcircle)
                                                {
                                                    var bcenter = GetPoint2(bcircle, "Center") ?? new Vec2f(0f, 0f);
                                                    double? brad = GetDouble(bcircle, "Radius");
                                                    if (brad.HasValue && brad.Value > 0)
                                                    {
                                                        var bcT = ApplyBlockTransform(bcenter, insPos, scale, rotDeg, blockBase);
                                                        // The radius is scaled by the X factor only.
                                                        float brFile = (float)brad.Value * scale.x;

                                                        var dot = new DotObject() { pos = ConvertLambert72ToDisplayCoordsLocal(bcT), dotType = DotType.line, size = brFile };
                                                        items.AddObject(dot, -1);
                                                        cntDots++;
                                                    }
                                                }
                                                else if (be is Arc barc)
                                                {
                                                    var bcenter = GetPoint2(barc, "Center") ?? new Vec2f(0f, 0f);
                                                    double? brad = GetDouble(barc, "Radius");
                                                    double bstart = GlobalMath.Rad2Deg((float)(GetDouble(barc, "StartAngle") ?? 0.0));
                                                    double bend = GlobalMath.Rad2Deg((float)(GetDouble(barc, "EndAngle") ?? 0.0));
                                                    if (brad.HasValue && brad.Value > 0)
                                                    {
                                                        var bcT = ApplyBlockTransform(bcenter, insPos, scale, rotDeg, blockBase);
                                                        // The insert rotation is added to both arc angles
                                                        // and the radius is scaled by X before the arc is
                                                        // approximated around the transformed centre; the
                                                        // resulting points go through BackupAddLine.
                                                        var verts = ApproximateArc(bcT, (float)brad.Value * scale.x, (float)(bstart + rotDeg), (float)(bend + rotDeg), 24);
                                                        for (int i = 0; i < verts.Count - 1; i++)
                                                        {
                                                            BackupAddLine(verts[i], verts[i + 1]);
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception blockEx)
                                            {
                                                Serilog.Log.Warning(blockEx, "DXF Import: error processing block entity");
                                            }
                                        }
                                        // Counted once for each insert whose block entities could
                                        // be enumerated, however many of them were imported.
                                        countInserts++;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // skip individual entity errors
                    }

                }

                // Done importing
                var entityCount = cntLines + cntDots + countTexts + countPolygons + countInserts;
                // The total adds every counter, so line endpoints count as points as well: one
                // line contributes 1 line and 2 points, a total of 3.
                MessageBox.Show($"Import voltooid.\n\nLaag: {layerName}\nTotaal: {entityCount}\n- Lijnen: {cntLines}\n- Punten: {cntDots}\n- Tekst: {countTexts}\n- Polygonen: {countPolygons}\n- Blokken: {countInserts}",
                                Global.Config.CompanyName);
                // Setting true reports a completed import to the caller.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Failures outside the per-entity handlers, such as an unreadable file, keep the
                // window open; objects already added to the layer remain.
                MessageBox.Show($"Fout bij importeren van DXF: " + ex.Message, Global.Config.CompanyName);
                Log.Error(ex, "DXF Import failed");
            }
        }

        // Helper conversion for local lines
        internal static Vec2f ConvertLocalToDisplayCoords(Vec2f local)
        {
            // Scales by 1000 and negates Y without any address offset, so (0.5, 0.2) becomes (500,
            // -200).
            float displayX = (float)((decimal)local.x * 1000.0m);
            float displayY = (float)(-(decimal)local.y * 1000.0m);

            return new Vec2f(displayX, displayY);
        }

        // Helpers

        private Vec2f ExtractVec2(object pointLike)
        {
            if (pointLike == null) return null;
            // Reads public X and Y properties of any type and parses them from their string form,
            // so double, float or other numeric types all work. When X or Y is missing or cannot
            // be parsed, a Position property is followed recursively; otherwise the result is
            // null.
            var t = pointLike.GetType();
            var xObj = t.GetProperty("X")?.GetValue(pointLike);
            var yObj = t.GetProperty("Y")?.GetValue(pointLike);

            if (xObj != null && yObj != null && double.TryParse(xObj.ToString(), out var x) && double.TryParse(yObj.ToString(), out var y))
                return new Vec2f((float)x, (float)y);

            // try Position
            var posObj = t.GetProperty("Position")?.GetValue(pointLike);
            if (posObj != null) return ExtractVec2(posObj);

            return null;
        }

        private Vec2f GetPoint2(object obj, string propName)
        {
            if (obj == null) return null;
            // Only public instance properties are found; a missing property, or a value without
            // readable coordinates, yields null.
            var prop = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null) return null;
            var val = prop.GetValue(obj);
            return ExtractVec2(val);
        }

        private Vec2f GetPoint2(object obj, IEnumerable<string> propNames)
        {
            // Names are tried in order, and the first one that yields a point wins.
            foreach (var name in propNames)
            {
                var p = GetPoint2(obj, name);
                if (p != null) return p;
            }
            return null;
        }

        private double? GetDouble(object obj, string propName)
        {
            if (obj == null) return null;
            var prop = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null) return null;
            var val = prop.GetValue(obj);
            if (val == null) return null;
            // double and float values are returned directly; anything else is parsed from its
            // string form, and values that cannot be parsed give null.
            if (val is double d) return d;
            if (val is float f) return f;
            if (double.TryParse(val.ToString(), out var v)) return v;
            return null;
        }

        private double? GetDouble(object obj, IEnumerable<string> propNames)
        {
            foreach (var name in propNames)
            {
                var v = GetDouble(obj, name);
                if (v.HasValue) return v;
            }
            return null;
        }

        private bool? GetBool(object obj, IEnumerable<string> propNames)
        {
            foreach (var name in propNames)
            {
                // A false value counts as found, so only missing or unreadable names move on to
                // the next one.
                var v = GetBool(obj, name);
                if (v.HasValue) return v;
            }
            return null;
        }

        private bool? GetBool(object obj, string propName)
        {
            if (obj == null) return null;
            var prop = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null) return null;
            var val = prop.GetValue(obj);
            if (val == null) return null;
            // Non-bool values are accepted only if their text parses as a boolean.
            if (val is bool b) return b;
            if (bool.TryParse(val.ToString(), out var bb)) return bb;
            return null;
        }

        private string GetString(object obj, IEnumerable<string> propNames)
        {
            foreach (var name in propNames)
            {
                var v = GetString(obj, name);
                if (v != null) return v;
            }
            return null;
        }

        private string GetString(object obj, string propName)
        {
            if (obj == null) return null;
            var prop = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null) return null;
            var val = prop.GetValue(obj);
            // Any non-null value is turned into text, and the list overload stops at the first
            // such value.
            return val?.ToString();
        }

        private List<Vec2f> GetVertices2D(object poly)
        {
            var list = new List<Vec2f>();
            if (poly == null) return list;
            var t = poly.GetType();
            // Vertexes is tried before Vertices; vertices without readable coordinates are
            // dropped, and a poly with neither collection gives an empty list.
            var vertsObj = t.GetProperty("Vertexes")?.GetValue(poly) ?? t.GetProperty("Vertices")?.GetValue(poly);
            var verts = vertsObj as System.Collections.IEnumerable;
            if (verts != null)
            {
                foreach (var vert in verts)
                {
                    var v = ExtractVec2(vert);
                    if (v != null) list.Add(v);
                }
            }
            return list;
        }

        private List<Vec2f> ApproximateCircle(Vec2f center, float radius, int segments)
        {
            // Spaces the given number of points evenly over a full turn, starting at angle 0 and
            // not repeating the first point: 4 segments give points at 0, 90, 180 and 270 degrees.
            var list = new List<Vec2f>(segments);
            for (int i = 0; i < segments; i++)
            {
                float angle = (float)(i * (2.0 * Math.PI / segments));
                float x = center.x + (float)Math.Cos(angle) * radius;
                float y = center.y + (float)Math.Sin(angle) * radius;
                list.Add(new Vec2f(x, y));
            }
            return list;
        }

        private List<Vec2f> ApproximateArc(Vec2f center, float radius, float startDeg, float endDeg, int segments)
        {
            float start = startDeg;
            float end = endDeg;
            // An end below the start wraps by one full turn so that angles increase from start to
            // end: start 350 and end 10 become 350 to 370, a sweep of 20 degrees. Equal angles
            // give a sweep of 0, so every point falls in the same place.
            if (end < start) end += 360.0f;
            float total = end - start;
            // At least 2 segments are used, and seg + 1 points include both ends; 24 segments over
            // 20 degrees step about 0.83 degrees each.
            int seg = Math.Max(2, segments);
            var list = new List<Vec2f>(seg + 1);
            for (int i = 0; i <= seg; i++)
            {
                float a = start + total * ((float)i / (float)seg);
                float rad = (float)(a * Math.PI / 180.0);
                float x = center.x + (float)Math.Cos(rad) * radius;
                float y = center.y + (float)Math.Sin(rad) * radius;
                list.Add(new Vec2f(x, y));
            }
            return list;
        }

        private void LoadPreview()
        {
            // Read the DXF and populate preview items with entity counts per layer
            PreviewItems.Clear();
            try
            {
                // Without a valid file the grid stays empty and Import is disabled.
                if (string.IsNullOrWhiteSpace(_filePath) || !File.Exists(_filePath))
                {
                    UpdateImportEnabled();
                    return;
                }

                CadDocument doc;
                using (var reader = new DxfReader(_filePath))
                {
                    doc = reader.Read();
                }

                var countsPerLayer = new Dictionary<string, LayerPreviewItem>();   // Temporary dictionary to aggregate counts per layer name before creating LayerPreviewItem objects
                
                // Every layer defined in the file gets a row, even one with no entities; such rows
                // end with a total of 0 and start unchecked.
                foreach (var layer in doc.Layers)                  // Initialize dictionary with existing layers
                {
                    countsPerLayer[layer.Name] = new LayerPreviewItem() { Name = layer.Name };
                }

                // Only the document's entity list is counted, and an entity without a layer is
                // grouped under a placeholder name.
                foreach (var ent in doc.Entities)                  // First pass: count entities per layer
                {
                    var layerName = ent.Layer?.Name ?? "(Geen laag)";

                    if (!countsPerLayer.TryGetValue(layerName, out var item))
                    {
                        item = new LayerPreviewItem() { Name = layerName };
                        countsPerLayer[layerName] = item;
                    }

                    // Other entity types still create their layer's row but add to no counter.
                    if (ent is Line)
                    {
                        item.Lines++;
                    }
                    else if (ent is ACadSharp.Entities.Polyline || ent is LwPolyline)
                    {
                        item.Polylines++;
                    }
                    else if (ent is Circle)
                    {
                        item.Circles++;
                    }
                    else if (ent is Arc)
                    {
                        item.Arcs++;
                    }
                    else if (ent is ACadSharp.Entities.Point)
                    {
                        item.Points++;
                    }
                    else if (ent is MText || ent is TextEntity)
                    {
                        item.Texts++;
                    }
                    else if (ent is Insert)
                    {
                        item.Inserts++;
                    }
                }

                // Rows are sorted by layer name with the default string ordering.
                foreach (var kv in countsPerLayer.OrderBy(k => k.Key))  // Second pass: populate PreviewItems collection
                {
                    kv.Value.Total = kv.Value.Lines + kv.Value.Polylines + kv.Value.Circles + kv.Value.Arcs + kv.Value.Points + kv.Value.Texts + kv.Value.Inserts;
                    kv.Value.Selected = kv.Value.Total > 0;  // Default selected if there are entities
                    PreviewItems.Add(kv.Value);
                }
            }
            catch (Exception ex)
            {
                // A read error shows a message; the finally block still refreshes the Import
                // button, which ends disabled because the list was cleared.
                MessageBox.Show($"Fout bij lezen van DXF: " + ex.Message, Global.Config.CompanyName);
            }
            finally
            {
                UpdateImportEnabled();
            }
        }

        private void UpdateImportEnabled()
        {
            // Enabled exactly when at least one row is checked; the null check covers calls made
            // before the button exists.
            if (BImport != null)
                BImport.IsEnabled = PreviewItems.Any(i => i.Selected);
        }

        private void DGPreview_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value is written to the row, so the check is
            // queued at background priority to run after the commit.
            Dispatcher.BeginInvoke(new Action(UpdateImportEnabled), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
