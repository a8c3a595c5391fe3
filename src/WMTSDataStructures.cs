/*
 * Data types for map coordinates and for the parsed WMTS capabilities. MapVec holds a decimal x/y
 * pair with arithmetic operators that return new instances, plus conversions to and from text,
 * JSON and Vec2f, and MapVecBounds pairs two of them. The WMTS* classes mirror the capabilities
 * document: WMTSCapabilities holds WMTSContents, whose layers link by name to tile matrix sets,
 * and each link's limits give the valid row and column range per level.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ObriZa
{
    public class MapVec {
        public MapVecType vecType;
        public decimal x;
        public decimal y;

        public MapVec() {
            x = 0;
            y = 0;
        }

        /// <summary>
        /// True when the Euclidean distance is strictly below epsilon. For A (0, 0) and B (3, 4)
        /// the distance is 5, so epsilon 5 gives false and 5.01 gives true.
        /// </summary>
        public static bool Matches(MapVec A, MapVec B, double epsilon)
        {
            MapVec diff = B - A;
            return (Math.Sqrt((double)(diff.x * diff.x + diff.y * diff.y)) < epsilon);
        }

        public float DistanceTo(MapVec B)
        {
            MapVec diff = B - this;
            return (float)Math.Sqrt((double)(diff.x * diff.x + diff.y * diff.y));
        }

        /// <summary>
        /// Expects exactly one space between x and y. Any other split, such as a leading space or a
        /// double space, leaves the vector at (0, 0).
        /// </summary>
        public static MapVec FromString(string input) {
            MapVec vec = new MapVec();
            string[] parts = input.Split(" ");

            if (parts.Length == 2) {
                vec.x = DataHelpers.DecimalFromString(parts[0]);
                vec.y = DataHelpers.DecimalFromString(parts[1]);
            }

            return vec;
        }

        public static MapVec FromJSON( string input) {
            MapVec vec = JsonConvert.DeserializeObject<MapVec>(input);
            return vec;
        }

        /// <summary>
        /// Writes x and y only; vecType is not serialized.
        /// </summary>
        public string toJSON() {
            string r = JsonConvert.SerializeObject(new { x = x, y = y });
            return r;
        }

        /// <summary>
        /// Casting a NaN or infinite float to decimal throws OverflowException.
        /// </summary>
        public static MapVec FromVec2f(Vec2f p) {
            return new MapVec((decimal)p.x, (decimal)p.y);
        }

        public Vec2f ToVec2f() {
            return new Vec2f((float)x, (float)y);
        }

        /// <summary>
        /// Eight decimals in invariant culture with a single space, the shape FromString splits;
        /// (1.5, 2) gives "1.50000000 2.00000000".
        /// </summary>
        public string ToText() {
            return x.ToString("0.00000000", System.Globalization.CultureInfo.InvariantCulture) + " " + y.ToString("0.00000000", System.Globalization.CultureInfo.InvariantCulture);
        }

        public MapVec(decimal _x, decimal _y)
        {
            x = _x;
            y = _y;
        }
        public static MapVec operator +(MapVec c1, MapVec c2)
        {
            return new MapVec(c1.x + c2.x, c1.y + c2.y);
        }

        public static MapVec operator -(MapVec c1, MapVec c2)
        {
            return new MapVec(c1.x - c2.x, c1.y - c2.y);
        }

        public static MapVec operator *(MapVec c1, decimal f)
        {
            return new MapVec(c1.x * f, c1.y * f);
        }
        /// <summary>
        /// A zero divisor throws DivideByZeroException.
        /// </summary>
        public static MapVec operator /(MapVec c1, decimal f)
        {
            return new MapVec(c1.x / f, c1.y / f);
        }
    }

    /// <summary>
    /// Both corners stay null until assigned.
    /// </summary>
    public class MapVecBounds
    {
        public MapVec min;
        public MapVec max;

        public MapVecBounds()
        {

        }
    }

    /////////////////////////////////////////////////////////////
    public class WMTSTileMatrix {
        public int identifier { get; set; }
        public decimal scaledenominator { get; set; }
        public MapVec topLeftCorner { get; set; }
        public long tileWidth { get; set; }
        public long tileHeight { get; set; }
        public long matrixWidth { get; set; }
        public long matrixHeight { get; set; }

        public WMTSTileMatrix() {

        }
    }

    public class WMTSTileMatrixSet
    {
        public string identifier { get; set; }
        public MapVecBounds boundingbox { get; set; }
        public List<WMTSTileMatrix> tileMatrices { get; set; }

        public WMTSTileMatrixSet() {
            tileMatrices = new List<WMTSTileMatrix>();
            boundingbox = new MapVecBounds();
        }
    }

    /// <summary>
    /// Row and column range for the matrix numbered tileMatrix; CalcDefinition copies these into
    /// TileMatrix by list position.
    /// </summary>
    public class WMTSTileMatrixLimit {
        public int tileMatrix { get; set; }
        public long minTileRow { get; set; }
        public long maxTileRow { get; set; }
        public long minTileCol { get; set; }
        public long maxTileCol { get; set; }

        public WMTSTileMatrixLimit() {

        }
    }

    public class WMTSTileMatrixSetLink
    {
        public string tileMatrixSet { get; set; }
        public List<WMTSTileMatrixLimit> tileMatrixSetLimits { get; set; }

        public WMTSTileMatrixSetLink() {
            tileMatrixSet = "";
            tileMatrixSetLimits = new List<WMTSTileMatrixLimit>();
        }
    }



    public class WMTSLayer {
        public string identifier { get; set; }
        public List<WMTSTileMatrixSetLink> tileMatrixSetLinks { get; set; }

        public WMTSLayer() {
            identifier = "";
            tileMatrixSetLinks = new List<WMTSTileMatrixSetLink>();
        }
    }

    public class WMTSContents
    {
        public List<WMTSLayer> layers { get; set; }
        public List<WMTSTileMatrixSet> tileMatrixSets { get; set; }

        public WMTSContents() {

        }
    }

    public class WMTSCapabilities
    {
        public WMTSContents contents { get; set; }
        public WMTSCapabilities() {
        }
    }
}
