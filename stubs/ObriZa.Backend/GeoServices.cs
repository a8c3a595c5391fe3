// Stand-in for the public Flemish geo services the client calls, on the path parts of the real URLs:
// GRB WMTS (GetCapabilities of matrix set BPL72VL with layers grb_bsk/grb_bsk_grijs, GetTile), geolocation v4 (q=, xy=)
// and v2 (capakey=), the capakey v2 parcel lookup and the GRB WFS GetFeature. Addresses and parcels come from
// data/geo-addresses.json, GRB features from data/grb.geojson. Tiles are plain generated PNGs (a grid with level/row/col),
// not a rendered map.
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

public static class GeoServices
{
    const string MatrixSet = "BPL72VL";
    static readonly string[] Layers = ["grb_bsk", "grb_bsk_grijs"];
    static readonly string[] GrbLayers = ["GRB:ADP", "GRB:GBG", "GRB:GBA", "GRB:AdresLabel", "GRB:WBN", "GRB:WGO", "GRB:WGR"];
    // BPL72VL: a 262144 m square below-right of the top-left corner, 256-pixel tiles, level z has 2^z x 2^z tiles.
    const int Levels = 16, TileSize = 256, Left = 9928, Top = 329072, Extent = 262144;
    // 3x5 dot font for the tile label: digits 0-9 and '/'.
    static readonly string[] Glyphs = ["111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
        "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111", "001001010100100"];

    record GeoAddress(int ID, string Thoroughfarename, string Housenumber, string Zipcode, string Municipality, double X_Lambert72, double Y_Lambert72)
    {
        public string FormattedAddress => $"{Thoroughfarename} {Housenumber}, {Zipcode} {Municipality}";
    }
    record Parcel(string capakey, string grondnummer, string bisnummer, string exponent, string macht, double[][] coordinates);
    record GeoData(List<GeoAddress> addresses, List<Parcel> parcels);

    static readonly Lazy<GeoData> Data = new(() => JsonSerializer.Deserialize<GeoData>(File.ReadAllText(DataFile("geo-addresses.json")))!);
    static readonly Lazy<JsonArray> Features = new(() => JsonNode.Parse(File.ReadAllText(DataFile("grb.geojson")))!["features"]!.AsArray());

    static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    public static void Map(WebApplication app)
    {
        app.MapGet("GRB/wmts", (HttpRequest req) =>
        {
            var q = req.Query;
            if (string.Equals(q["REQUEST"], "GetCapabilities", StringComparison.OrdinalIgnoreCase))
                return Results.Content(Capabilities(), "application/xml");
            string layer = q["LAYER"].ToString();
            if (!Layers.Contains(layer) || q["TILEMATRIXSET"] != MatrixSet
                || !int.TryParse((string?)q["TILEMATRIX"], out int z) || z is < 0 or >= Levels
                || !long.TryParse((string?)q["TILEROW"], out long row) || !long.TryParse((string?)q["TILECOL"], out long col)
                || row < 0 || col < 0 || row >= 1L << z || col >= 1L << z)
                return Results.BadRequest();
            return Results.Bytes(Tile(layer == "grb_bsk_grijs" ? (byte)250 : (byte)235, $"{z}/{row}/{col}"), "image/png");
        });

        app.MapGet("geolocation/v4/location", (string? q, string? xy, int? c) =>
        {
            var addresses = Data.Value.addresses;
            IEnumerable<GeoAddress> found = q != null ? addresses.Where(a => Words(a.FormattedAddress) == Words(q))
                : xy?.Split(',') is [var x, var y] ? addresses.OrderBy(a => Math.Pow(a.X_Lambert72 - Num(x), 2) + Math.Pow(a.Y_Lambert72 - Num(y), 2))
                : [];
            return Locations(found.Take(c ?? 1).Select(Location));
        });

        // A parcel key gives the address that lies on the parcel, or else the parcel's centre.
        app.MapGet("geolocation/v2/location", (string? capakey) =>
        {
            var parcel = Data.Value.parcels.FirstOrDefault(p => p.capakey == capakey);
            if (parcel == null) return Locations([]);
            var onParcel = Data.Value.addresses.FirstOrDefault(a => Inside(parcel.coordinates, a.X_Lambert72, a.Y_Lambert72));
            var (x0, y0, x1, y1) = Box(parcel.coordinates);
            return Locations([onParcel != null ? Location(onParcel) : new JsonObject { ["FormattedAddress"] = capakey, ["Location"] = XY((x0 + x1) / 2, (y0 + y1) / 2) }]);
        });

        app.MapGet("capakey/v2/parcel", (string x, string y) =>
        {
            var parcel = Data.Value.parcels.FirstOrDefault(p => Inside(p.coordinates, Num(x), Num(y)));
            if (parcel == null) return Results.NotFound();
            var (x0, y0, x1, y1) = Box(parcel.coordinates);
            var box = new JsonObject { ["type"] = "Polygon", ["coordinates"] = new JsonArray(new JsonArray(Pair(x0, y0), Pair(x1, y0), Pair(x1, y1), Pair(x0, y1), Pair(x0, y0))) };
            return Results.Json(new JsonObject
            {
                ["capakey"] = parcel.capakey, ["grondnummer"] = parcel.grondnummer,
                ["bisnummer"] = parcel.bisnummer, ["exponent"] = parcel.exponent, ["macht"] = parcel.macht,
                ["geometry"] = new JsonObject { ["boundingBox"] = box.ToJsonString() },
            });
        });

        app.MapGet("GRB/wfs", (HttpRequest req) =>
        {
            string layer = req.Query["typeNames"].ToString();
            var ring = Regex.Matches(req.Query["CQL_FILTER"].ToString(), @"(-?\d+(?:\.\d+)?)\s+(-?\d+(?:\.\d+)?)")
                .Select(m => new[] { Num(m.Groups[1].Value), Num(m.Groups[2].Value) }).ToArray();
            if (!GrbLayers.Contains(layer) || ring.Length < 4) return Results.BadRequest();
            string prefix = layer["GRB:".Length..] + ".";
            var hits = Features.Value.Where(f => ((string)f!["id"]!).StartsWith(prefix) && Intersects(f!["geometry"]!, ring)).Select(f => f!.DeepClone()).ToArray();
            return Results.Json(new JsonObject { ["type"] = "FeatureCollection", ["features"] = new JsonArray(hits) });
        });
    }

    static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    static string Words(string s) => string.Join(' ', s.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
    static JsonArray Pair(double x, double y) => [x, y];
    static JsonObject XY(double x, double y) => new() { ["X_Lambert72"] = x, ["Y_Lambert72"] = y };
    static (double, double, double, double) Box(double[][] p) => (p.Min(v => v[0]), p.Min(v => v[1]), p.Max(v => v[0]), p.Max(v => v[1]));

    static JsonObject Location(GeoAddress a) => new()
    {
        ["Municipality"] = a.Municipality, ["Zipcode"] = a.Zipcode, ["Thoroughfarename"] = a.Thoroughfarename, ["Housenumber"] = a.Housenumber,
        ["ID"] = a.ID, ["FormattedAddress"] = a.FormattedAddress, ["Location"] = XY(a.X_Lambert72, a.Y_Lambert72),
    };

    static IResult Locations(IEnumerable<JsonObject> found) => Results.Json(new JsonObject { ["LocationResult"] = new JsonArray(found.ToArray<JsonNode>()) });

    // A feature meets the filter polygon when a vertex of one lies inside the other or two edges cross.
    static bool Intersects(JsonNode geometry, double[][] ring)
    {
        string type = (string)geometry["type"]!;
        var c = geometry["coordinates"]!;
        double[][] pts = type == "Point" ? [Pt(c)] : (type == "Polygon" ? c[0]! : c).AsArray().Select(Pt).ToArray();
        return pts.Any(p => Inside(ring, p[0], p[1])) || (type == "Polygon" && ring.Any(p => Inside(pts, p[0], p[1])))
            || pts.Zip(pts.Skip(1)).Any(e => ring.Zip(ring.Skip(1)).Any(f => Side(e.First, e.Second, f.First) * Side(e.First, e.Second, f.Second) < 0
                && Side(f.First, f.Second, e.First) * Side(f.First, f.Second, e.Second) < 0));
    }

    static double[] Pt(JsonNode? n) => [(double)n![0]!, (double)n[1]!];
    static int Side(double[] a, double[] b, double[] p) => Math.Sign((b[0] - a[0]) * (p[1] - a[1]) - (b[1] - a[1]) * (p[0] - a[0]));

    static bool Inside(double[][] ring, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            if ((ring[i][1] > y) != (ring[j][1] > y) && x < (ring[j][0] - ring[i][0]) * (y - ring[i][1]) / (ring[j][1] - ring[i][1]) + ring[i][0])
                inside = !inside;
        return inside;
    }

    static string Capabilities()
    {
        XNamespace w = "http://www.opengis.net/wmts/1.0", ows = "http://www.opengis.net/ows/1.1";
        XElement Layer(string id) => new(w + "Layer", new XElement(ows + "Identifier", id), new XElement(w + "Format", "image/png"),
            new XElement(w + "TileMatrixSetLink", new XElement(w + "TileMatrixSet", MatrixSet), new XElement(w + "TileMatrixSetLimits",
                Enumerable.Range(0, Levels).Select(z => new XElement(w + "TileMatrixLimits", new XElement(w + "TileMatrix", z),
                    new XElement(w + "MinTileRow", 0), new XElement(w + "MaxTileRow", (1 << z) - 1),
                    new XElement(w + "MinTileCol", 0), new XElement(w + "MaxTileCol", (1 << z) - 1))))));
        var set = new XElement(w + "TileMatrixSet", new XElement(ows + "Identifier", MatrixSet),
            new XElement(ows + "BoundingBox", new XElement(ows + "LowerCorner", $"{Left} {Top - Extent}"), new XElement(ows + "UpperCorner", $"{Left + Extent} {Top}")),
            new XElement(ows + "SupportedCRS", "urn:ogc:def:crs:EPSG::31370"),
            Enumerable.Range(0, Levels).Select(z => new XElement(w + "TileMatrix", new XElement(ows + "Identifier", z),
                new XElement(w + "ScaleDenominator", (double)Extent / (TileSize << z) / 0.00028), new XElement(w + "TopLeftCorner", $"{Left} {Top}"),
                new XElement(w + "TileWidth", TileSize), new XElement(w + "TileHeight", TileSize),
                new XElement(w + "MatrixWidth", 1 << z), new XElement(w + "MatrixHeight", 1 << z))));
        return new XElement(w + "Capabilities", new XAttribute("version", "1.0.0"), new XAttribute(XNamespace.Xmlns + "ows", ows),
            new XElement(w + "Contents", Layers.Select(Layer), set)).ToString();
    }

    // 8-bit grayscale PNG: background, a grid line every 32 pixels and the label in the top-left corner.
    static byte[] Tile(byte background, string label)
    {
        int stride = TileSize + 1; // each scanline starts with filter byte 0
        var raw = new byte[stride * TileSize];
        for (int y = 0; y < TileSize; y++)
            for (int x = 0; x < TileSize; x++)
                raw[y * stride + 1 + x] = x % 32 == 0 || y % 32 == 0 ? (byte)190 : background;
        for (int i = 0; i < label.Length; i++)
            for (int b = 0; b < 15; b++)
                if (Glyphs[label[i] == '/' ? 10 : label[i] - '0'][b] == '1')
                    for (int d = 0; d < 9; d++)
                        raw[(8 + b / 3 * 3 + d / 3) * stride + 1 + 8 + i * 12 + b % 3 * 3 + d % 3] = 0;

        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Fastest, leaveOpen: true))
            z.Write(raw);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, TileSize);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), TileSize);
        header[8] = 8; // bit depth; colour type 0 = grayscale
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        var n = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(n, data.Length);
        s.Write(n);
        s.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (byte v in body)
        {
            crc ^= v;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(n, ~crc);
        s.Write(n);
    }
}
