// Stand-in for the ACadSharp package (ACadSharp.IO.DxfWriter), which the registry does not serve.
// Writes an ASCII DXF of version AC1018 (AutoCAD 2004): HEADER, CLASSES, TABLES (VPORT, LTYPE, LAYER,
// STYLE, VIEW, UCS, APPID, DIMSTYLE, BLOCK_RECORD), BLOCKS, ENTITIES and OBJECTS (root dictionary,
// groups, layouts, plot style names). Text is in the ANSI_1252 code page the header names: characters
// it shares with Latin-1 as they are, all others as \U+XXXX, as DXF of this version does. Binary DXF
// is not written. A style's TrueType flags are not written: its font file already names the face.
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace ACadSharp.IO
{
    public class DxfWriterConfiguration
    {
        internal List<string> HeaderVariables { get; } = new();
        public void AddHeaderVariable(string name) => HeaderVariables.Add(name);
    }

    public class DxfWriter : IDisposable
    {
        private readonly string path;
        private readonly CadDocument doc;
        private readonly Dictionary<object, string> handles = new(ReferenceEqualityComparer.Instance);
        private readonly object root = new(), groups = new(), layoutDict = new(), plotStyles = new(), normalStyle = new(), dimStyle = new();
        private StringBuilder sb = new();
        private int nextHandle = 1;

        public DxfWriter(string path, CadDocument doc, bool binary)
        {
            if (binary) throw new NotSupportedException("Binary DXF is not written.");
            this.path = path;
            this.doc = doc;
        }

        public DxfWriterConfiguration Configuration { get; } = new();

        public void Write()
        {
            var layouts = doc.Layouts.ToList();
            if (!layouts.Any(l => l.AssociatedBlock == doc.PaperSpace))
                layouts.Add(new Layout("Layout1") { AssociatedBlock = doc.PaperSpace });
            var paperBlocks = layouts.Select(l => l.AssociatedBlock).Where(b => b != doc.ModelSpace).ToList();

            WriteClasses();
            WriteTables(layouts);

            Section("BLOCKS");
            foreach (var br in doc.BlockRecords)
            {
                bool paper = paperBlocks.Contains(br);
                Tag(0, "BLOCK"); Tag(5, H(new object())); Tag(330, H(br)); Tag(100, "AcDbEntity");
                if (paper) Tag(67, 1);
                Tag(8, "0"); Tag(100, "AcDbBlockBegin"); Tag(2, br.Name); Tag(70, 0); Point(10, 0, 0, 0); Tag(3, br.Name); Tag(1, "");
                // Model space and the active paper space keep their entities in the ENTITIES section.
                if (br != doc.ModelSpace && br != doc.PaperSpace)
                    foreach (var e in br.Entities) WriteEntity(e, br, paper);
                Tag(0, "ENDBLK"); Tag(5, H(new object())); Tag(330, H(br)); Tag(100, "AcDbEntity");
                if (paper) Tag(67, 1);
                Tag(8, "0"); Tag(100, "AcDbBlockEnd");
            }
            Tag(0, "ENDSEC");

            Section("ENTITIES");
            foreach (var e in doc.ModelSpace.Entities) WriteEntity(e, doc.ModelSpace, false);
            foreach (var e in doc.PaperSpace.Entities) WriteEntity(e, doc.PaperSpace, true);
            Tag(0, "ENDSEC");

            WriteObjects(layouts);
            Tag(0, "EOF");

            // The header needs the handle seed, known only once everything else is written.
            var body = sb;
            sb = new StringBuilder();
            WriteHeader();
            File.WriteAllText(path, sb.Append(body).ToString(), Encoding.Latin1);
        }

        public void Dispose() { }

        private void WriteHeader()
        {
            var h = doc.Header;
            Section("HEADER");
            Tag(9, "$ACADVER"); Tag(1, "AC1018");
            Tag(9, "$DWGCODEPAGE"); Tag(3, "ANSI_1252");
            Tag(9, "$HANDSEED"); Tag(5, nextHandle.ToString("X"));
            Tag(9, "$LWDISPLAY"); Tag(290, h.DisplayLineWeight);
            Tag(9, "$FILLMODE"); Tag(70, h.FillMode ? 1 : 0);
            foreach (var name in Configuration.HeaderVariables)
            {
                Tag(9, name);
                switch (name)
                {
                    case "$INSUNITS": Tag(70, (int)h.InsUnits); break;
                    case "$EXTMIN": Point(10, h.ModelSpaceExtMin.X, h.ModelSpaceExtMin.Y, h.ModelSpaceExtMin.Z); break;
                    case "$EXTMAX": Point(10, h.ModelSpaceExtMax.X, h.ModelSpaceExtMax.Y, h.ModelSpaceExtMax.Z); break;
                    default: throw new NotSupportedException($"Header variable {name} is not written.");
                }
            }
            Tag(0, "ENDSEC");
        }

        private void WriteClasses()
        {
            Section("CLASSES");
            foreach (var (dxfName, cppName) in new[] { ("LAYOUT", "AcDbLayout"), ("ACDBDICTIONARYWDFLT", "AcDbDictionaryWithDefault"), ("ACDBPLACEHOLDER", "AcDbPlaceHolder") })
            {
                Tag(0, "CLASS"); Tag(1, dxfName); Tag(2, cppName); Tag(3, "ObjectDBX Classes");
                Tag(90, 0); Tag(91, 0); Tag(280, 0); Tag(281, 0);
            }
            Tag(0, "ENDSEC");
        }

        private void WriteTables(List<Layout> layouts)
        {
            Section("TABLES");

            Table("VPORT", doc.VPorts, doc.VPorts.Count());
            foreach (var v in doc.VPorts)
            {
                Entry("VPORT", v, doc.VPorts, "AcDbViewportTableRecord", v.Name, 0);
                Point(10, 0, 0); Point(11, 1, 1); Point(12, v.Center.X, v.Center.Y); Point(13, 0, 0); Point(14, 1, 1); Point(15, 1, 1);
                Point(16, 0, 0, 1); Point(17, 0, 0, 0);
                Tag(40, v.ViewHeight); Tag(41, v.AspectRatio); Tag(42, 50.0); Tag(43, 0.0); Tag(44, 0.0); Tag(50, 0.0); Tag(51, 0.0);
                Tag(71, 0); Tag(72, 1000); Tag(73, 1); Tag(74, 3); Tag(75, 0); Tag(76, 0); Tag(77, 0); Tag(78, 0);
            }
            Tag(0, "ENDTAB");

            Table("LTYPE", doc.LineTypes, doc.LineTypes.Count());
            foreach (var lt in doc.LineTypes)
            {
                Entry("LTYPE", lt, doc.LineTypes, "AcDbLinetypeTableRecord", lt.Name, 0);
                Tag(3, ""); Tag(72, 65); Tag(73, lt.Segments.Count); Tag(40, lt.Segments.Sum(s => Math.Abs(s.Length)));
                foreach (var s in lt.Segments)
                {
                    Tag(49, s.Length); Tag(74, (int)s.Shapeflag);
                    if (s.Shapeflag == 0) continue;
                    Tag(75, s.ShapeNumber); Tag(340, s.Style == null ? "0" : H(s.Style)); Tag(46, s.Scale); Tag(50, 0.0);
                    Tag(44, s.Offset.X); Tag(45, s.Offset.Y);
                    if (s.Shapeflag.HasFlag(LinetypeShapeFlags.Text)) Tag(9, s.Text ?? "");
                }
            }
            Tag(0, "ENDTAB");

            Table("LAYER", doc.Layers, doc.Layers.Count());
            foreach (var l in doc.Layers)
            {
                Entry("LAYER", l, doc.Layers, "AcDbLayerTableRecord", l.Name, 0);
                Tag(62, l.Color.Index);
                if (l.Color.IsTrueColor) Tag(420, l.Color.Rgb);
                Tag(6, "Continuous"); Tag(370, (int)LineweightType.Default); Tag(390, H(normalStyle));
            }
            Tag(0, "ENDTAB");

            Table("STYLE", doc.TextStyles, doc.TextStyles.Count());
            foreach (var s in doc.TextStyles)
            {
                Entry("STYLE", s, doc.TextStyles, "AcDbTextStyleTableRecord", s.Name, 0);
                Tag(40, 0.0); Tag(41, 1.0); Tag(50, 0.0); Tag(71, 0); Tag(42, 2.5); Tag(3, s.Filename ?? ""); Tag(4, "");
            }
            Tag(0, "ENDTAB");

            Table("VIEW", new object(), 0);
            Tag(0, "ENDTAB");
            Table("UCS", new object(), 0);
            Tag(0, "ENDTAB");

            var appIds = new object();
            Table("APPID", appIds, 1);
            Entry("APPID", new object(), appIds, "AcDbRegAppTableRecord", "ACAD", 0);
            Tag(0, "ENDTAB");

            var dimStyles = new object();
            Table("DIMSTYLE", dimStyles, 1);
            Tag(100, "AcDbDimStyleTable"); Tag(71, 1); Tag(340, H(dimStyle));
            Entry("DIMSTYLE", dimStyle, dimStyles, "AcDbDimStyleTableRecord", "Standard", 0);
            Tag(0, "ENDTAB");

            Table("BLOCK_RECORD", doc.BlockRecords, doc.BlockRecords.Count());
            foreach (var br in doc.BlockRecords)
            {
                Entry("BLOCK_RECORD", br, doc.BlockRecords, "AcDbBlockTableRecord", br.Name, (int)br.Units);
                var layout = layouts.FirstOrDefault(l => l.AssociatedBlock == br);
                Tag(340, layout == null ? "0" : H(layout));
                Tag(280, 1); Tag(281, 0);
            }
            Tag(0, "ENDTAB");

            Tag(0, "ENDSEC");
        }

        private void WriteEntity(Entity e, BlockRecord owner, bool paper)
        {
            string type = e switch
            {
                Line => "LINE", Circle => "CIRCLE", Arc => "ARC", LwPolyline => "LWPOLYLINE", MText => "MTEXT",
                Insert => "INSERT", Solid => "SOLID", Viewport => "VIEWPORT",
                _ => throw new NotSupportedException($"DXF: {e.GetType().Name} is not written.")
            };
            Tag(0, type); Tag(5, H(e)); Tag(330, H(owner)); Tag(100, "AcDbEntity");
            if (paper) Tag(67, 1);
            Tag(8, e.Layer?.Name ?? "0");
            if (e.LineType != null) Tag(6, e.LineType.Name);
            if (e.Color.IsTrueColor) Tag(420, e.Color.Rgb);
            else if (e.Color.Index != 256) Tag(62, e.Color.Index);
            if (e.LineWeight != LineweightType.ByLayer) Tag(370, (int)e.LineWeight);
            if (e.LinetypeScale != 1) Tag(48, e.LinetypeScale);

            switch (e)
            {
                case Line l:
                    Tag(100, "AcDbLine"); Point(10, l.StartPoint.X, l.StartPoint.Y, l.StartPoint.Z); Point(11, l.EndPoint.X, l.EndPoint.Y, l.EndPoint.Z);
                    break;
                case Circle c:
                    Tag(100, "AcDbCircle"); Point(10, c.Center.X, c.Center.Y, c.Center.Z); Tag(40, c.Radius);
                    break;
                case Arc a:
                    Tag(100, "AcDbCircle"); Point(10, a.Center.X, a.Center.Y, a.Center.Z); Tag(40, a.Radius);
                    Tag(100, "AcDbArc"); Tag(50, Degrees(a.StartAngle)); Tag(51, Degrees(a.EndAngle));
                    break;
                case LwPolyline p:
                    Tag(100, "AcDbPolyline"); Tag(90, p.Vertices.Count); Tag(70, p.IsClosed ? 1 : 0); Tag(43, p.ConstantWidth);
                    foreach (var v in p.Vertices) Point(10, v.Location.X, v.Location.Y);
                    break;
                case MText m:
                    Tag(100, "AcDbMText"); Point(10, m.InsertPoint.X, m.InsertPoint.Y, m.InsertPoint.Z);
                    Tag(40, m.Height); Tag(41, m.RectangleWidth); Tag(71, (int)m.AttachmentPoint); Tag(72, 1);
                    // The text goes in chunks of 250 characters: all but the last under group 3.
                    var value = Escape(m.Value ?? "");
                    for (; value.Length > 250; value = value[250..]) Tag(3, value[..250]);
                    Tag(1, value);
                    if (m.Style != null) Tag(7, m.Style.Name);
                    Point(11, Math.Cos(m.Rotation), Math.Sin(m.Rotation), 0);
                    break;
                case Insert i:
                    Tag(100, "AcDbBlockReference"); Tag(2, i.Block.Name); Point(10, i.InsertPoint.X, i.InsertPoint.Y, i.InsertPoint.Z);
                    Tag(41, i.XScale); Tag(42, i.YScale); Tag(43, i.ZScale); Tag(50, Degrees(i.Rotation));
                    break;
                case Solid s:
                    Tag(100, "AcDbTrace");
                    Point(10, s.FirstCorner.X, s.FirstCorner.Y, s.FirstCorner.Z); Point(11, s.SecondCorner.X, s.SecondCorner.Y, s.SecondCorner.Z);
                    Point(12, s.ThirdCorner.X, s.ThirdCorner.Y, s.ThirdCorner.Z); Point(13, s.FourthCorner.X, s.FourthCorner.Y, s.FourthCorner.Z);
                    break;
                case Viewport v:
                    Tag(100, "AcDbViewport"); Point(10, v.Center.X, v.Center.Y, v.Center.Z); Tag(40, v.Width); Tag(41, v.Height);
                    Tag(68, v.Id); Tag(69, v.Id); Point(12, v.ViewCenter.X, v.ViewCenter.Y); Point(13, 0, 0); Point(14, 1, 1); Point(15, 1, 1);
                    Point(16, v.ViewDirection.X, v.ViewDirection.Y, v.ViewDirection.Z); Point(17, 0, 0, 0);
                    Tag(42, 50.0); Tag(43, 0.0); Tag(44, 0.0); Tag(45, v.ViewHeight); Tag(50, 0.0); Tag(51, 0.0); Tag(72, 1000);
                    Tag(90, 819232); Tag(1, ""); Tag(281, 0); Tag(71, 1); Tag(74, 0);
                    Point(110, 0, 0, 0); Point(111, 1, 0, 0); Point(112, 0, 1, 0); Tag(79, 0); Tag(146, 0.0); Tag(170, 0); Tag(61, 5);
                    break;
            }
        }

        private void WriteObjects(List<Layout> layouts)
        {
            Section("OBJECTS");
            Dictionary(root, "0", ("ACAD_GROUP", groups), ("ACAD_LAYOUT", layoutDict), ("ACAD_PLOTSTYLENAME", plotStyles));
            Dictionary(groups, H(root));
            Dictionary(layoutDict, H(root), layouts.Select(l => (l.Name, (object)l)).ToArray());

            Tag(0, "ACDBDICTIONARYWDFLT"); Tag(5, H(plotStyles)); Tag(330, H(root)); Tag(100, "AcDbDictionary"); Tag(281, 1);
            Tag(3, "Normal"); Tag(350, H(normalStyle)); Tag(100, "AcDbDictionaryWithDefault"); Tag(340, H(normalStyle));
            Tag(0, "ACDBPLACEHOLDER"); Tag(5, H(normalStyle)); Tag(330, H(plotStyles));

            int tab = 0;
            foreach (var l in layouts)
            {
                Tag(0, "LAYOUT"); Tag(5, H(l)); Tag(330, H(layoutDict));
                Tag(100, "AcDbPlotSettings"); Tag(1, ""); Tag(2, l.SystemPrinterName); Tag(4, l.PaperSize); Tag(6, "");
                Tag(40, 0.0); Tag(41, 0.0); Tag(42, 0.0); Tag(43, 0.0); Tag(44, l.PaperWidth); Tag(45, l.PaperHeight);
                Tag(46, 0.0); Tag(47, 0.0); Tag(48, 0.0); Tag(49, 0.0); Tag(140, 0.0); Tag(141, 0.0); Tag(142, 1.0); Tag(143, 1.0);
                Tag(70, 688); Tag(72, (int)l.PaperUnits); Tag(73, (int)l.PaperRotation); Tag(74, 5); Tag(7, l.StyleSheet);
                Tag(75, 16); Tag(147, 1.0); Tag(148, 0.0); Tag(149, 0.0);
                Tag(100, "AcDbLayout"); Tag(1, l.Name); Tag(70, 1); Tag(71, tab++);
                Point(10, l.MinLimits.X, l.MinLimits.Y); Point(11, l.MaxLimits.X, l.MaxLimits.Y); Point(12, 0, 0, 0);
                Point(14, 1e20, 1e20, 1e20); Point(15, -1e20, -1e20, -1e20); Tag(146, 0.0);
                Point(13, 0, 0, 0); Point(16, 1, 0, 0); Point(17, 0, 1, 0); Tag(76, 0); Tag(330, H(l.AssociatedBlock));
            }
            Tag(0, "ENDSEC");
        }

        private void Dictionary(object dict, string owner, params (string name, object item)[] entries)
        {
            Tag(0, "DICTIONARY"); Tag(5, H(dict)); Tag(330, owner); Tag(100, "AcDbDictionary"); Tag(281, 1);
            foreach (var (name, item) in entries) { Tag(3, name); Tag(350, H(item)); }
        }

        private void Section(string name) { Tag(0, "SECTION"); Tag(2, name); }

        private void Table(string name, object table, int count)
        {
            Tag(0, "TABLE"); Tag(2, name); Tag(5, H(table)); Tag(330, "0"); Tag(100, "AcDbSymbolTable"); Tag(70, count);
        }

        private void Entry(string type, object entry, object table, string subclass, string name, int flags)
        {
            Tag(0, type); Tag(type == "DIMSTYLE" ? 105 : 5, H(entry)); Tag(330, H(table));
            Tag(100, "AcDbSymbolTableRecord"); Tag(100, subclass); Tag(2, name); Tag(70, flags);
        }

        private string H(object o)
        {
            if (!handles.TryGetValue(o, out var h)) handles[o] = h = (nextHandle++).ToString("X");
            return h;
        }

        private static double Degrees(double radians) => radians * 180 / Math.PI;

        private void Point(int code, double x, double y) { Tag(code, x); Tag(code + 10, y); }
        private void Point(int code, double x, double y, double z) { Point(code, x, y); Tag(code + 20, z); }

        private void Tag(int code, object value)
        {
            string text = value switch
            {
                double d => d.ToString("R", CultureInfo.InvariantCulture),
                bool b => b ? "1" : "0",
                string s => Escape(s),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture)
            };
            sb.Append(code.ToString().PadLeft(3)).Append("\r\n").Append(text).Append("\r\n");
        }

        private static string Escape(string s) => string.Concat(s.Select(ch => ch < 0x80 || ch >= 0xA0 && ch <= 0xFF ? ch.ToString() : $"\\U+{(int)ch:X4}"));
    }
}
