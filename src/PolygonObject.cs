
/*
 * Represents a filled area bounded by a ring of line segments, with an optional second ring cut
 * out as a hole. Screen drawing, PDF export and hit testing all rely on
 * GetOrderedListOfDotObjects, which chains each ring's segments into an ordered vertex list: index
 * 0 is the outer ring and index 1 the hole. Serialization stores only the lines' tempIDs, so the
 * JSON constructor needs the loaded LineObject list to relink them. The fill colour follows
 * polygonType, and selection or highlight overrides it on screen only.
 */
using Newtonsoft.Json.Linq;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace ObriZa
{
    public class PolygonObject : RenderObj, IPrimitive
    {
        public int tempID = -1;
        public BoundingRect boundingRect = new BoundingRect();
        public SKColor FillColor = GlobalStyle.DWAColor;
        /// <summary>
        /// Outer boundary. Most members read it without a null check, so it must be set.
        /// </summary>
        public LineObject[] segments;
        /// <summary>
        /// Optional hole ring. The list constructors leave it null when there is no hole, but the
        /// JSON constructor always sets it, possibly to an empty array.
        /// </summary>
        public LineObject[] segments2;
        public PolygonType polygonType = PolygonType.house;
        bool selected = false;
        public bool highlighted = false;
        public string GRBID;
        SKColor houseFillColor = new SKColor(230, 230, 230);
        SKColor houseExtensionFillColor = new SKColor(230, 230, 230);
        SKColor roadFillColor = new SKColor(240, 240, 240);

        public bool GetSelected() { return selected; }

        /// <summary>
        /// Returns true when any line in either ring is eligible or when the polygon itself is
        /// selected.
        /// </summary>
        public bool IsEligibleForDeleting()
        {
            foreach (var line in segments)
            {
                if (line.IsEligibleForDeleting())
                    return true;
            }
            if (segments2 != null)
            {
                foreach (var line in segments2)
                {
                    if (line.IsEligibleForDeleting())
                        return true;
                }
            }
            return GetSelected();
        }
        public void SetSelected(bool state) { selected = state; }

        /// <summary>
        /// Lines are stored by tempID in ring order, so tempIDs must be unique and assigned before
        /// saving; null entries are skipped. The keys match AppendJson and the JSON constructor.
        /// </summary>
        public JObject ToJObject()
        {
            List<int> segmentIDs = new List<int>();
            if (segments != null)
            {
                foreach (LineObject seg in segments)
                {
                    if (seg != null)
                        segmentIDs.Add(seg.tempID);
                }
            }
            List<int> segmentIDs2 = new List<int>();
            if (segments2 != null)
            {
                foreach (LineObject seg in segments2)
                {
                    if (seg != null)
                        segmentIDs2.Add(seg.tempID);
                }
            }
            var output = new JObject
            {
                ["renderOrder"] = renderOrder,
                ["FillColor"] = new JArray(FillColor.Red, FillColor.Green, FillColor.Blue, FillColor.Alpha),
                ["polygonType"] = (int)polygonType,
                ["lineIDs"] = new JArray(segmentIDs),
                ["lineIDs2"] = new JArray(segmentIDs2),
                ["GRBID"] = GRBID,
            };
            return output;
        }

        public string toJSON()
        {
            return ToJObject().ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Appends polygon JSON directly to a StringBuilder, avoiding JObject allocations.
        /// </summary>
        public void AppendJson(StringBuilder sb)
        {
            List<int> segmentIDs = new List<int>();
            if (segments != null)
            {
                foreach (LineObject seg in segments)
                {
                    if (seg != null)
                        segmentIDs.Add(seg.tempID);
                }
            }
            List<int> segmentIDs2 = new List<int>();
            if (segments2 != null)
            {
                foreach (LineObject seg in segments2)
                {
                    if (seg != null)
                        segmentIDs2.Add(seg.tempID);
                }
            }
            // Names and order mirror ToJObject, so the JSON constructor can read either output.
            sb.Append("{\"renderOrder\":");
            JsonStreamWriter.WriteInt(sb, renderOrder);
            sb.Append(",\"FillColor\":");
            JsonStreamWriter.WriteColorArray(sb, FillColor);
            sb.Append(",\"polygonType\":");
            JsonStreamWriter.WriteInt(sb, (int)polygonType);
            sb.Append(",\"lineIDs\":");
            JsonStreamWriter.WriteIntList(sb, segmentIDs);
            sb.Append(",\"lineIDs2\":");
            JsonStreamWriter.WriteIntList(sb, segmentIDs2);
            sb.Append(",\"GRBID\":");
            JsonStreamWriter.WriteString(sb, GRBID);
            sb.Append('}');
        }

        /// <summary>
        /// Creates a PolygonObject from a single segment list.
        /// </summary>
        public PolygonObject(List<LineObject> list, PolygonType tp)
        {
            segments = list.ToArray();
            polygonType = tp;
        }

        /// <summary>
        /// Creates a PolygonObject from two segment lists (e.g. outer and inner boundary).
        /// </summary>
        public PolygonObject(List<List<LineObject>> booleanLists, PolygonType tp)
        {
            // booleanLists needs at least one list. A second list becomes the hole, and any
            // further lists are ignored.
            segments = booleanLists[0].ToArray();
            if (booleanLists.Count > 1)
                segments2 = booleanLists[1].ToArray();
            polygonType = tp;
        }

        /// <summary>
        /// Creates a PolygonObject from JSON with a referenced list of LineObjects.
        /// </summary>
        public PolygonObject(string JSON, List<LineObject> lijst)
        {
            JObject jObject = JObject.Parse(JSON);
            renderOrder = DataHelpers.GetInt(jObject, "renderOrder", 0);
            List<int> segmentIDs = DataHelpers.GetIntList(jObject, "lineIDs");
            List<int> segmentIDs2 = DataHelpers.GetIntList(jObject, "lineIDs2");

            List<LineObject> segmentList1 = new List<LineObject>();
            List<LineObject> segmentList2 = new List<LineObject>();
            // Every line whose tempID is listed is kept. IDs with no matching line are dropped,
            // and two lines sharing a listed tempID are both kept.
            foreach (LineObject lj in lijst)
            {
                foreach (int x in segmentIDs)
                {
                    if (x == lj.tempID)
                    {
                        segmentList1.Add(lj);
                        break;
                    }
                }

                foreach (int x in segmentIDs2)
                {
                    if (x == lj.tempID)
                    {
                        segmentList2.Add(lj);
                        break;
                    }
                }
            }
            // lijst order need not match the saved order, so the lines are sorted back into ID
            // order, which is the order the chaining step walks. For example, lineIDs [7,3] with
            // lijst holding 3 then 7 gives 7, 3.
            segmentList1 = segmentList1.OrderBy(l => segmentIDs.IndexOf(l.tempID)).ToList();
            segmentList2 = segmentList2.OrderBy(l => segmentIDs2.IndexOf(l.tempID)).ToList();
            segments = segmentList1.ToArray();
            // segments2 is always an array here, empty when no second-ring line matched.
            segments2 = segmentList2.ToArray();

            // GRBID stays null when its key is missing, and renderOrder and polygonType fall back
            // to 0.
            FillColor = DataHelpers.GetSKColor(jObject, "FillColor");
            polygonType = (PolygonType)DataHelpers.GetInt(jObject, "polygonType", 0);
            GRBID = DataHelpers.GetStringNullable(jObject, "GRBID", null);
        }

        /// <summary>
        /// Gives the same type-to-colour mapping that Draw and DrawPDF apply inline; any type other
        /// than house, houseExtension and road gets FillColor.
        /// </summary>
        public SKColor GetFillColor()
        {
            switch (polygonType)
            {
                case PolygonType.house: return houseFillColor;
                case PolygonType.houseExtension: return houseExtensionFillColor;
                case PolygonType.road: return roadFillColor;
                default: return FillColor;
            }
        }

        public void Draw(PlanView p, bool highQuality)
        {
            // SKAutoCanvasRestore saves the canvas state and restores it when the using block
            // ends.
            using (new SKAutoCanvasRestore(p.canvas))
            {
                SKPaint skPaint = new SKPaint();
                if (polygonType == PolygonType.DWA)
                {
                    skPaint.Color = FillColor;
                }
                else if (polygonType == PolygonType.house)
                {
                    skPaint.Color = houseFillColor;
                }
                else if (polygonType == PolygonType.houseExtension)
                {
                    skPaint.Color = houseExtensionFillColor;
                }
                else if (polygonType == PolygonType.road)
                {
                    skPaint.Color = roadFillColor;
                }
                // Selection and highlight override the type colour here; DrawPDF does not apply
                // this override.
                if (highlighted || selected) { skPaint.Color = GlobalStyle.selectColor; }
                skPaint.IsStroke = false;
                SKPath path = new SKPath();
                // doList[0] is the outer ring only when segments is non-null, which this method
                // assumes.
                var doList = GetOrderedListOfDotObjects();
                List<DotObject> seg = doList[0];
                int i = 0;
                // The first vertex starts the contour and the rest extend it. A closed chain
                // repeats its start vertex, and filling closes the contour in any case.
                foreach (DotObject dot in seg)
                {
                    Vec2f pos = dot.pos;
                    if (i == 0)
                    {
                        path.MoveTo(pos.x, pos.y);
                    }
                    else
                    {
                        path.LineTo(pos.x, pos.y);
                    }
                    i += 1;
                }
                if (doList.Count > 1)
                {
                    var path2 = new SKPath();
                    var seg2 = doList[1];
                    i = 0;
                    foreach (DotObject dot in seg2)
                    {
                        Vec2f pos = dot.pos;
                        if (i == 0)
                        {
                            path2.MoveTo(pos.x, pos.y);
                        }
                        else
                        {
                            path2.LineTo(pos.x, pos.y);
                        }
                        i += 1;
                    }


                    // Subtracting the second ring cuts the hole. An empty second ring from the
                    // JSON constructor gives an empty path2, which leaves the outer shape as it
                    // was.
                    path = path.Op(path2, SKPathOp.Difference);
                }

                p.canvas.DrawPath(path, skPaint); //Restore p.canvas so manager stays the same
            }
        }

        public void DrawPDF(PdfSharp.Drawing.XGraphics gfx)
        {
            List<List<DotObject>> doList = GetOrderedListOfDotObjects();
            List<DotObject> seg = doList[0];

            // Fewer than three vertices cannot enclose an area, so nothing is drawn.
            if (seg.Count < 3) return;

            // Starts from FillColor so that types outside the four branches still get a colour.
            SKColor thisFillColor = FillColor;

            if (polygonType == PolygonType.DWA)
            {
                thisFillColor = FillColor;
            }
            else if (polygonType == PolygonType.house)
            {
                thisFillColor = houseFillColor;
            }
            else if (polygonType == PolygonType.houseExtension)
            {
                thisFillColor = houseExtensionFillColor;
            }
            else if (polygonType == PolygonType.road)
            {
                thisFillColor = roadFillColor;
            }

            var pts = new PdfSharp.Drawing.XGraphicsPath();
            Vec2f pos0 = seg[0].pos;
            pts.StartFigure();
            // A zero-length line at the first vertex sets the figure's start point before the
            // edges are added.
            pts.AddLine(pos0.x, pos0.y, pos0.x, pos0.y);
            for (int i = 1; i < seg.Count ; i++)
            {
                var pos = seg[i].pos;
                var posPrev = seg[i-1].pos;
                pts.AddLine(posPrev.x, posPrev.y, pos.x, pos.y);
            }
            // Adds an explicit closing edge from the last vertex back to the first.
            pts.AddLine(seg[seg.Count - 1].pos.x, seg[seg.Count - 1].pos.y, pos0.x, pos0.y);
            pts.CloseFigure();
            if (doList.Count > 1)
            {
                List<DotObject> seg2 = doList[1];
                if (seg2.Count > 0)
                {
                    // Alternate fill leaves the inner figure unfilled whichever direction it runs;
                    // the ring order from the segment chain is not forced either
                    // way.
                    pts.FillMode = PdfSharp.Drawing.XFillMode.Alternate;
                    Vec2f pos = seg2[0].pos;
                    pts.StartFigure();
                    pts.AddLine(pos.x, pos.y, pos.x, pos.y);
                    for (int i = 1; i < seg2.Count; i++)
                    {
                        var pos2 = seg2[i].pos;
                        var posPrev2 = seg2[i - 1].pos;
                        pts.AddLine(posPrev2.x, posPrev2.y, pos2.x, pos2.y);
                    }

                    pts.AddLine(seg2[seg2.Count - 1].pos.x, seg2[seg2.Count - 1].pos.y, pos.x, pos.y);
                    pts.CloseFigure();
                }
            }
            // XColor.FromArgb takes alpha first, while the JSON colour array stores it last.
            PdfSharp.Drawing.XSolidBrush bush = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(thisFillColor.Alpha, thisFillColor.Red, thisFillColor.Green, thisFillColor.Blue));
            gfx.DrawPath(bush, pts);
        }

        /// <summary>
        /// Returns zero, one or two vertex lists in ring order; index 0 is the outer ring only when
        /// segments is set.
        /// </summary>
        public List<List<DotObject>> GetOrderedListOfDotObjects()
        {
            List<List<DotObject>> allLists = new List<List<DotObject>>();
            if (this.segments != null)
            {
                allLists.Add(GetOrderedListOfDotObjectsForSegmentList(this.segments));
                
            }
            if (this.segments2 != null)
            {
                allLists.Add(GetOrderedListOfDotObjectsForSegmentList(this.segments2));
            }
            return allLists;
        }

        /// <summary>
        /// This function seems convoluted, but it's necessary because we don't necessarily want to assume the input data is consistent (made by correct sides)
        /// </summary>
        /// <returns></returns>
        public List<DotObject> GetOrderedListOfDotObjectsForSegmentList( LineObject[] segList)

        {
            //Appends all consistent sides; stops at the first side that does not connect to either end.
            List<LineObject> unlinedList = new List<LineObject>();
            // The sides are copied so that the removals below do not touch segList.
            foreach (LineObject obj in segList)
            {
                unlinedList.Add(obj);
            }
            List<DotObject> list = new List<DotObject>();
            if (unlinedList.Count == 0) { return list; }

            list.Add(unlinedList[0].endpoints[0]);
            list.Add(unlinedList[0].endpoints[1]);
            unlinedList.RemoveAt(0);
            while (unlinedList.Count > 0)
            {
                // Takes the next side in array order and matches it against the front of the chain
                // first, then the back, using DotObject.Equals. Sides AB, BC, CD, DA give [A,B],
                // then [A,B,C], then [A,B,C,D]; DA then matches the front through its A end,
                // giving [D,A,B,C,D], so a closed ring repeats its closing vertex at both ends.
                // Sides AB, CD, BC stop at CD and return [A,B].
                LineObject current = unlinedList[0];

                if (current.endpoints[0].Equals(list[0]))
                {
                    list.Insert(0, current.endpoints[1]);
                }
                else if (current.endpoints[1].Equals(list[0]))
                {
                    list.Insert(0, current.endpoints[0]);
                }
                else if (current.endpoints[0].Equals(list[list.Count - 1]))
                {
                    list.Add(current.endpoints[1]);
                }
                else if (current.endpoints[1].Equals(list[list.Count - 1]))
                {
                    list.Add(current.endpoints[0]);
                }
                else
                {
                    return list; //Edges are not consistent, return as much as we can.
                }

                unlinedList.RemoveAt(0);
            }
            return list;

        }
        /// <summary>
        /// Uses even-odd ray casting toward +x on the outer ring, then on the hole, and a point
        /// inside both rings counts as outside. For the square (0,0),(10,0),(10,10),(0,10) and the
        /// point (5,5), only the edge at x=10 crosses y=5 to the right of the point, so hits is 1
        /// and the point is inside.
        /// </summary>
        public bool IsPointInsidePolygon(Vec2f point)
        {
            var doList = GetOrderedListOfDotObjects();
            List<DotObject> seg = doList[0];
            List<Vec2f> points = new List<Vec2f>();
            foreach (DotObject dot in seg)
            {
                points.Add(dot.pos);
            }
            int hits = 0;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                // The straddle test makes the edge's y values differ, so the division never has a
                // zero divisor. The zero-length edge from a repeated closing vertex never
                // straddles and adds nothing.
                if ((points[i].y > point.y) != (points[j].y > point.y) &&
                    (point.x < (points[j].x - points[i].x) * (point.y - points[i].y) / (points[j].y - points[i].y) + points[i].x))
                {
                    hits++;
                }
            }
            bool inside = hits % 2 == 1;


            // An empty hole ring leaves hits at 0, so inside2 is false and the outer result
            // stands.
            if (inside && doList.Count > 1)
            {
                var seg2 = doList[1];
                points = new List<Vec2f>();
                foreach (DotObject dot in seg2)
                {
                    points.Add(dot.pos);
                }
                hits = 0;
                for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
                {
                    if ((points[i].y > point.y) != (points[j].y > point.y) &&
                        (point.x < (points[j].x - points[i].x) * (point.y - points[i].y) / (points[j].y - points[i].y) + points[i].x))
                    {
                        hits++;
                    }
                }
                bool inside2= hits % 2 == 1;
                
                return !inside2;
            }
            return inside;
        }

        /// <summary>
        /// Returns false while any outer-ring line is highlighted, so hovering a boundary line
        /// picks the line rather than the polygon; hole-ring lines are not checked.
        /// </summary>
        public bool IsHover(PlanView p, Vec2f worldpos)
        {
            foreach (var poly in segments)
            {
                if (poly.highlighted) return false; // don't block selecting lines
            }

            return IsPointInsidePolygon(worldpos);
        }

        public void CalcBoundingRect()
        {
        }
    }
}
