/*
 * Holds a parcel from the parcel service: its key fields as strings and its geometry, a bounding
 * polygon of MapVec points, which GetAABB reduces to an axis-aligned box.
 */
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using XAct;


namespace ObriZa
{
    public class PolygonGeometryResult {
        public List<MapVec> coordinates { get; set; }

        public PolygonGeometryResult() {
            coordinates = new List<MapVec>();
        }

        /// <summary>
        /// Shifts each point by offset and widens the box to include it; isValid is set only when
        /// at least one coordinate exists. Example: (10, 20) and (30, 5) with offset (1, 1) give
        /// min (11, 6) and max (31, 21).
        /// </summary>
        public AABB GetAABB( Vec2f offset) {

            AABB r = new AABB();
            r.ResetMinMax();
            foreach (MapVec v in coordinates) {
                Vec2f val = v.ToVec2f() + offset;
                r.min.x = Math.Min(r.min.x, val.x);
                r.min.y = Math.Min(r.min.y, val.y);

                r.max.x = Math.Max(r.max.x, val.x);
                r.max.y = Math.Max(r.max.y, val.y);

                r.isValid = true;
            }
            return r;
        }
    }

    public class PointGeometryResult {
        public MapVec coordinates { get; set; }
        public PointGeometryResult() { }
    }

    public class GeometryResult
    {
        public PolygonGeometryResult boundingBox { get; set; }

        public GeometryResult() {
            boundingBox = new PolygonGeometryResult();
        }
    }

    public class Lot {
        public string capakey { get; set; }
        public string grondnummer { get; set; }
        public string bisnummer { get; set; }
        public string exponent { get; set; }
        public string macht { get; set; }
        public GeometryResult geometry { get; set; }

    }
}
