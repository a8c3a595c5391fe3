// Stand-in for the ACadSharp package (ACadSharp.IO.DxfReader), which the registry does not serve.
// Reads an ASCII DXF: the layers, the blocks with their entities and the model/paper space entities
// LINE, CIRCLE, ARC, LWPOLYLINE, MTEXT, TEXT, POINT, INSERT and SOLID (layer and colour included).
// Other entities (VIEWPORT, POLYLINE, HATCH, ...) are skipped. \U+XXXX escapes are decoded.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO
{
    public class DxfReader : IDisposable
    {
        private readonly string path;
        private CadDocument doc;

        public DxfReader(string path) => this.path = path;

        public void Dispose() { }

        public CadDocument Read()
        {
            var bytes = File.ReadAllBytes(path);
            string text;
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(bytes); }
            var lines = text.Split('\n');
            var tags = new List<(int code, string value)>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
                tags.Add((int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture), Unescape(lines[i + 1].TrimEnd('\r'))));

            doc = new CadDocument();
            string section = null;
            BlockRecord block = null;
            for (int i = 0; i < tags.Count; i++)
            {
                if (tags[i].code != 0) continue;
                int end = tags.FindIndex(i + 1, t => t.code == 0);
                if (end < 0) end = tags.Count;
                var g = tags.GetRange(i + 1, end - i - 1);
                string type = tags[i].value;

                if (type == "SECTION") section = S(g, 2);
                else if (type == "ENDSEC") section = null;
                else if (section == "TABLES" && type == "LAYER" && S(g, 2) is string name)
                {
                    var layer = GetLayer(name);
                    layer.Color = ReadColor(g) ?? layer.Color;
                }
                else if (section == "BLOCKS" && type == "BLOCK") block = GetBlock(S(g, 2));
                else if (type == "ENDBLK") block = null;
                else if ((section == "BLOCKS" && block != null || section == "ENTITIES") && ReadEntity(type, g) is Entity e)
                    (block ?? (S(g, 67) == "1" ? doc.PaperSpace : doc.ModelSpace)).Entities.Add(e);
                i = end - 1;
            }
            return doc;
        }

        private Entity ReadEntity(string type, List<(int code, string value)> g)
        {
            XYZ P(int code) => new(D(g, code), D(g, code + 10), D(g, code + 20));
            double Rad(int code) => D(g, code) * Math.PI / 180;

            Entity e = type switch
            {
                "LINE" => new Line(P(10), P(11)),
                "CIRCLE" => new Circle { Center = P(10), Radius = D(g, 40) },
                "ARC" => new Arc { Center = P(10), Radius = D(g, 40), StartAngle = Rad(50), EndAngle = Rad(51) },
                "LWPOLYLINE" => ReadPolyline(g),
                "MTEXT" => new MText
                {
                    InsertPoint = P(10), Height = D(g, 40), RectangleWidth = D(g, 41),
                    AttachmentPoint = (AttachmentPointType)(int)D(g, 71, 1),
                    Value = string.Concat(g.Where(t => t.code == 3).Select(t => t.value)) + S(g, 1),
                    Rotation = S(g, 11) != null ? Math.Atan2(D(g, 21), D(g, 11)) : Rad(50),
                },
                "TEXT" => new TextEntity { InsertPoint = P(10), AlignmentPoint = P(11), Height = D(g, 40), Value = S(g, 1) ?? "", Rotation = Rad(50) },
                "POINT" => new Point { Location = P(10) },
                "INSERT" => new Insert(GetBlock(S(g, 2)))
                {
                    InsertPoint = P(10), XScale = D(g, 41, 1), YScale = D(g, 42, 1), ZScale = D(g, 43, 1), Rotation = Rad(50)
                },
                "SOLID" => new Solid { FirstCorner = P(10), SecondCorner = P(11), ThirdCorner = P(12), FourthCorner = P(13) },
                _ => null
            };
            if (e == null) return null;
            e.Layer = GetLayer(S(g, 8) ?? "0");
            e.Color = ReadColor(g) ?? e.Color;
            return e;
        }

        private static LwPolyline ReadPolyline(List<(int code, string value)> g)
        {
            var p = new LwPolyline { IsClosed = ((int)D(g, 70) & 1) != 0, ConstantWidth = D(g, 43) };
            for (int i = 0; i < g.Count; i++)
                if (g[i].code == 10 && i + 1 < g.Count && g[i + 1].code == 20)
                    p.Vertices.Add(new LwPolyline.Vertex(new XY(Num(g[i].value), Num(g[i + 1].value))));
            return p;
        }

        private static Color? ReadColor(List<(int code, string value)> g)
        {
            if (S(g, 420) is string rgb) return Color.FromRgb(int.Parse(rgb, CultureInfo.InvariantCulture));
            if (S(g, 62) is string index) return new Color(Math.Abs(short.Parse(index, CultureInfo.InvariantCulture)));
            return null;
        }

        private Layer GetLayer(string name)
        {
            if (!doc.Layers.Contains(name)) doc.Layers.Add(new Layer(name));
            return doc.Layers[name];
        }

        private BlockRecord GetBlock(string name)
        {
            if (!doc.BlockRecords.Contains(name)) doc.BlockRecords.Add(new BlockRecord(name));
            return doc.BlockRecords[name];
        }

        private static string S(List<(int code, string value)> g, int code) => g.FirstOrDefault(t => t.code == code).value;
        private static double D(List<(int code, string value)> g, int code, double fallback = 0) => S(g, code) is string s ? Num(s) : fallback;
        private static double Num(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        private static string Unescape(string s) => Regex.Replace(s, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
    }
}
