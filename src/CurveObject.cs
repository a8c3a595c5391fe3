/*
 * Represents one editable multi-point curve of a plan drawing and turns its control points into
 * SkiaSharp screen drawing, PdfSharp PDF drawing, JSON text and flat export shapes. Every
 * geometric output starts from controlPoints with isClosed and isSmooth: straight mode joins the
 * points with lines, and smooth mode runs one cubic Bézier between each pair of neighbours, with
 * handles taken from the points on either side. GetPathPoints samples that same curve into a dense
 * point list for the code that needs straight pieces, such as offsets and teeth. The option
 * strings "gracht" and "wadi" switch screen, PDF and export output to variants built from those
 * samples: two offset lines, or one line, each with a row of triangular teeth spaced along the
 * path. Selection, highlight and preview flags change the screen color, alpha and overlay. The
 * paint field is reused across Draw calls, so Draw clears its path effect and the setters replace
 * it.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using PdfSharp.Drawing;
using System.Windows.Media;

namespace ObriZa
{
    /// <summary>
    /// Geometry lives in controlPoints plus the isClosed and isSmooth flags. The remaining public
    /// fields are style and metadata that CopySettings copies and ToJObject and AppendJson write.
    /// </summary>
    public class CurveObject : RenderObj, IPrimitive
    {
        /// <summary>
        /// One flat shape for export: its outline points, whether the consumer should join the last
        /// point back to the first, and whether it is filled. GetExportShapes emits line strips
        /// with Filled false and teeth as closed, filled triangles.
        /// </summary>
        public record ExportShape(List<Vec2f> Points, bool Closed, bool Filled);

        /// <summary>
        /// Read through GetSelected. Besides switching to the select color and showing the control
        /// points and length label, it is the only test that IsEligibleForDeleting makes.
        /// </summary>
        private bool selected = false;

        /// <summary>
        /// Has the same visual effect as selection in Draw, DrawGracht and DrawWadi, but it does
        /// not make the curve eligible for deleting.
        /// </summary>
        public bool highlighted = false;


        /// <summary>
        /// Vertices the curve passes through, in drawing order. Most methods return early or
        /// produce nothing when there are fewer than two. RotateAround and MoveControlPoint replace
        /// entries in place.
        /// </summary>
        public List<Vec2f> controlPoints = new List<Vec2f>();

        /// <summary>
        /// forceClosedPreview also closes a preview in CreateSKPath and DrawMeasurements.
        /// GetPathPoints, the teeth, the PDF code and export read isClosed alone.
        /// </summary>
        public bool isClosed = false; // For polyline: false = polyline, true = polygon

        public bool isSmooth = true; // For spline interpolation: false = straight lines, true = smooth spline

        public int tempID = -1;

        /// <summary>
        /// The control point with this index is drawn with radius 6 instead of 4 by
        /// DrawControlPoints. A value of -1 matches no index, so no point is enlarged.
        /// </summary>
        public int hoveredControlPointIndex = -1;

        public int draggedControlPointIndex = -1;

        /// <summary>
        /// CalcBoundingRect clears its Points list and refills it with the control points.
        /// </summary>
        public BoundingRect boundingRect =  new BoundingRect();

        public LineType lineType = LineType.line;

        /// <summary>
        /// Stroke width before scaling. Draw divides it by the view scale over the custom scaling.
        /// DrawPDF multiplies it by the custom and thickness scaling, unless the color is the
        /// verharding color, and then caps it.
        /// </summary>
        public float width = 1.0f;

        public bool onderbroken = false;

        public bool flipped = false;

        public string innerTextOverride;

        /// <summary>
        /// Base stroke color. For leiding curves with an option, Draw overwrites it with the
        /// settings color on every call, so a value set here does not last for those curves.
        /// </summary>
        public SKColor LineColor = GlobalStyle.blackColor;

        /// <summary>
        /// Named variant. "gracht" and "wadi" select the toothed drawing and export. On screen,
        /// dashes, color and width from LeidingDefaultSettings apply only to leiding curves. The
        /// PDF applies the settings' dashes to any other curve with a non-empty option.
        /// </summary>
        public string option = "";

        public string GRBID;

        public string floor = "";

        /// <summary>
        /// Text form of the custom scaling that GetCustomScaling reads. Null is allowed and reads
        /// as 1.
        /// </summary>
        public string scaleStr;

        /// <summary>
        /// Marks an in-progress curve. Draw lowers its alpha to previewAlpha and shows the control
        /// points and length label. CreateSKPath lets forceClosedPreview close it.
        /// </summary>
        public bool isPreview = false;

        // For preview of with potential snapped point added
        public bool forceClosedPreview = false;

        /// <summary>
        /// Spacing of teeth along the path length, in control-point units. A 350-unit path starting
        /// at 15 carries teeth at 15, 115, 215 and 315.
        /// </summary>
        const float TOOTH_INTERVAL = 100f;
        /// <summary>
        /// Base width of each tooth. The screen routines place the base corners 15 to either side
        /// of the tooth position and the tip 30 × 0.8660254 ≈ 25.98 out, which makes an equilateral
        /// triangle of side 30.
        /// </summary>
        const float TOOTH_SIZE = 30f;
        /// <summary>
        /// Distance of each gracht line from the sampled centre path on either side, so the two
        /// lines run 100 units apart.
        /// </summary>
        const float GRACHT_OFFSET = 50f;
        /// <summary>
        /// Distance along the path before the first tooth. GetExportShapes also uses it as the half
        /// base width of exported teeth.
        /// </summary>
        const float TOOTH_START_OFFSET = 15f;
        
        /// <summary>
        /// Shared by every Draw call, which sets color, width, antialias and path effect on it each
        /// time and clears the path effect after stroking. CopySettings and the SetAs methods
        /// replace it with a fresh instance, which drops any state it picked up.
        /// </summary>
        SKPaint paint = new SKPaint();

        public bool GetSelected()
        {
            return selected;
        }

        public void SetSelected(bool state)
        {
            selected = state;
        }

        /// <summary>
        /// Deletion follows selection alone, so a curve that is highlighted but not selected is not
        /// eligible.
        /// </summary>
        public bool IsEligibleForDeleting()
        {
            return selected;
        }

        /// <summary>
        /// Copies style, metadata, closure and smoothing. It leaves the control points, selection,
        /// hover and preview state as they are.
        /// </summary>
        public void CopySettings(CurveObject curve)
        {
            this.lineType = curve.lineType;
            this.width = curve.width;
            this.LineColor = curve.LineColor;
            this.option = curve.option;
            this.onderbroken = curve.onderbroken;
            this.flipped = curve.flipped;
            this.innerTextOverride = curve.innerTextOverride;
            this.GRBID = curve.GRBID;
            this.scaleStr = curve.scaleStr;
            this.floor = curve.floor;
            this.isClosed = curve.isClosed;
            this.isSmooth = curve.isSmooth;

            this.paint = new SKPaint();
        }

        /// <summary>
        /// Same as the curve overload except for isClosed and isSmooth, which are not taken from
        /// the line. This curve therefore keeps its own closure and smoothing.
        /// </summary>
        public void CopySettings(LineObject line)
        {
            this.lineType = line.lineType;
            this.width = line.width;
            this.LineColor = line.LineColor;
            this.option = line.option;
            this.onderbroken = line.onderbroken;
            this.flipped = line.flipped;
            this.innerTextOverride = line.innerTextOverride;
            this.GRBID = line.GRBID;
            this.scaleStr = line.scaleStr;
            this.floor = line.floor;

            this.paint = new SKPaint();
        }

        /// <summary>
        /// Each control point becomes an [x, y] pair and the color an [R, G, B, A] array. The keys
        /// match those that AppendJson writes and the JSON constructor reads. Selection, hover,
        /// preview state and innerTextOverride are not written.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject ToJObject()
        {
            var controlPointsArray = new List<Newtonsoft.Json.Linq.JArray>();
            foreach (var point in controlPoints)
            {
                controlPointsArray.Add(new Newtonsoft.Json.Linq.JArray(point.x, point.y));
            }
            return new Newtonsoft.Json.Linq.JObject
            {
                { "renderOrder", renderOrder },
                { "controlPoints", new Newtonsoft.Json.Linq.JArray(controlPointsArray) },
                { "isClosed", isClosed },
                { "isSmooth", isSmooth },
                { "width", width },
                { "LineColor", new Newtonsoft.Json.Linq.JArray(LineColor.Red, LineColor.Green, LineColor.Blue, LineColor.Alpha) },
                { "lineType", (int)lineType },
                { "option", option },
                { "flipped", flipped },
                { "onderbroken", onderbroken },
                { "GRBID", GRBID },
                { "scaleStr", scaleStr },
                { "floor", floor }
            };
        }

        /// <summary>
        /// Compact single-line text of ToJObject, with no indentation.
        /// </summary>
        public string ToJSON()
        {
            var jobject = ToJObject();
            return jobject.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Writes the same keys in the same order as ToJObject straight into the builder, without
        /// first building a JObject tree.
        /// </summary>
        public void AppendJson(StringBuilder sb)
        {
            sb.Append("{\"renderOrder\":");
            JsonStreamWriter.WriteInt(sb, renderOrder);
            sb.Append(",\"controlPoints\":[");
            for (int i = 0; i < controlPoints.Count; i++)
            {
                // Putting a comma only before the pairs after the first keeps the array well
                // formed, for example [[x0,y0],[x1,y1]], and gives [] for no points.
                if (i > 0) sb.Append(',');
                var cp = controlPoints[i];
                sb.Append('[');
                JsonStreamWriter.WriteFloat(sb, cp.x);
                sb.Append(',');
                JsonStreamWriter.WriteFloat(sb, cp.y);
                sb.Append(']');
            }
            sb.Append("],\"isClosed\":");
            JsonStreamWriter.WriteBool(sb, isClosed);
            sb.Append(",\"isSmooth\":");
            JsonStreamWriter.WriteBool(sb, isSmooth);
            sb.Append(",\"width\":");
            JsonStreamWriter.WriteFloat(sb, width);
            sb.Append(",\"LineColor\":");
            JsonStreamWriter.WriteColorArray(sb, LineColor);
            sb.Append(",\"lineType\":");
            JsonStreamWriter.WriteInt(sb, (int)lineType);
            sb.Append(",\"option\":");
            JsonStreamWriter.WriteString(sb, option);
            sb.Append(",\"flipped\":");
            JsonStreamWriter.WriteBool(sb, flipped);
            sb.Append(",\"onderbroken\":");
            JsonStreamWriter.WriteBool(sb, onderbroken);
            sb.Append(",\"GRBID\":");
            JsonStreamWriter.WriteString(sb, GRBID);
            sb.Append(",\"scaleStr\":");
            JsonStreamWriter.WriteString(sb, scaleStr);
            sb.Append(",\"floor\":");
            JsonStreamWriter.WriteString(sb, floor);
            sb.Append('}');
        }

        /// <summary>
        /// Reads the keys written by ToJObject or AppendJson. The controlPoints key must be
        /// present: a missing key gives a null array, and the foreach then throws. isSmooth alone
        /// is read with a true argument, in line with the field's default.
        /// </summary>
        public CurveObject(string JSON)
        {
            var json = Newtonsoft.Json.Linq.JObject.Parse(JSON);
            renderOrder = DataHelpers.GetInt(json, "renderOrder");

            // Parse control points
            var controlPointsArray = (Newtonsoft.Json.Linq.JArray)json["controlPoints"];
            this.controlPoints = new List<Vec2f>();
            foreach (var point in controlPointsArray)
            {
                // Each entry must be an array whose first two items are numbers, read as x then y.
                controlPoints.Add(new Vec2f((float)point[0], (float)point[1]));
            }
            
            isClosed = DataHelpers.GetBool(json, "isClosed");
            isSmooth = DataHelpers.GetBool(json, "isSmooth", true);
            LineColor = DataHelpers.GetSKColor(json, "LineColor");

            width = DataHelpers.GetFloat(json, "width");
            lineType = (LineType)DataHelpers.GetInt(json, "lineType");
            option = DataHelpers.GetString(json, "option");
            flipped = DataHelpers.GetBool(json, "flipped");
            onderbroken = DataHelpers.GetBool(json, "onderbroken");
            // GRBID and scaleStr may come back null. GetCustomScaling reads a null scaleStr as 1.
            GRBID = DataHelpers.GetStringNullable(json, "GRBID");
            scaleStr = DataHelpers.GetStringNullable(json, "scaleStr");
            floor = DataHelpers.GetString(json, "floor");
        }

        /// <summary>
        /// Repeats the field initializers. The curve starts with no control points.
        /// </summary>
        public CurveObject()
        {
            this.lineType = LineType.line;
            this.width = 1.0f;
            this.LineColor = GlobalStyle.blackColor;
            this.option = "";
        }

        public CurveObject(List<Vec2f> points)
        {
            this.lineType = LineType.line;
            this.width = 1.0f;
            this.LineColor = GlobalStyle.blackColor;
            this.option = "";
            this.controlPoints = new List<Vec2f>(points); // make a copy to not use a referense
        }

        /// <summary>
        /// scaleStr is parsed with the invariant culture, a comma read as a decimal point, so "1.5"
        /// and "1,5" mean 1.5 on any system locale.
        /// An unparsable or null string gives 1.
        /// </summary>
        public float GetCustomScaling()
        {
            float scaling = 1.0f;
            // With "1,500" the replacement gives "1.500", which parses as 1.5. A string of "0"
            // returns 0, which Draw turns into an infinite pScale and a zero stroke width.
            if (float.TryParse(scaleStr?.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scaling))
            {
                return scaling;
            }
            return 1.0f;
        }

        /// <summary>
        /// Turns the curve into a wall with the global wall width and color, copying the color's
        /// four channels into an SKColor. The option and control points are kept.
        /// </summary>
        public void SetAsWand()
        {
            lineType = LineType.wall;
            width = GlobalSettings.WallWidth;
            var wallColor = GlobalSettings.WallColor;
            LineColor = new SKColor(wallColor.R, wallColor.G, wallColor.B, wallColor.A);

            paint = new SKPaint();
        }

        /// <summary>
        /// Sets the leiding type and option. Width and color change only when the option is
        /// non-empty and GetCurveOptionByName finds it; otherwise the current ones stay.
        /// </summary>
        public void SetAsLeiding(string _option)
        {
            this.lineType = LineType.leiding;
            this.option = _option;

            if (!string.IsNullOrEmpty(_option))
            {
                var op = ObjectSettings.GetCurveOptionByName(_option);
                if (op != null)
                {
                    this.width = op.LineWidth;
                    this.LineColor = op.lineColor;
                }
            }

            paint = new SKPaint();
        }

        public void SetAsVerharding()
        {
            // treat verharding the same way when it wasn't during curve creation
            this.lineType = LineType.line;

            // Any other option, including an empty one, leaves width and color unchanged.
            if (this.option == "verharding")
            {
                var op = ObjectSettings.GetCurveOptionByName("verharding");
                if (op != null)
                {
                    this.width = op.LineWidth;
                    this.LineColor = op.lineColor;
                }
            }

            paint = new SKPaint();
        }

        /// <summary>
        /// Strokes the curve on the plan canvas. The order matters: base color, then selection
        /// color, then preview alpha. Gracht and wadi then leave through their own routines.
        /// Leiding curves take their settings and redo the color steps. The selection overlay is
        /// drawn last, so it lies on top of the stroke.
        /// </summary>
        public void Draw(PlanView p, bool highQuality)
        {
            if (controlPoints.Count < 2) return;

            paint.Color = this.LineColor;

            float zoomScale = GetCustomScaling();
            float pScale = p.scale / zoomScale;
            // Example: width 2, p.scale 4 and scaleStr "2" give pScale 4 / 2 = 2 and a stroke
            // width of 2 / 2 = 1. A larger custom scaling therefore widens the stroke.
            paint.StrokeWidth = this.width / pScale;

            // Looked up for any non-empty option, but on screen only the leiding branch below
            // reads it.
            LeidingDefaultSettings sett = LeidingDefaultSettings.empty;

            if (!String.IsNullOrEmpty(option))
            {
                sett = LeidingDefaultSettings.GetOptionByName(this.option);
            }

            if (highQuality)
            {
                // Antialiasing is only ever switched on here. A false highQuality keeps whatever
                // state the reused paint already has.
                paint.IsAntialias = true;
            }

            // Handle selection color
            if (GetSelected() || highlighted)
            {
                paint.Color = GlobalStyle.selectColor;
            }
            
            // Handle preview transparency
            if (isPreview)
            {
                // Alpha is applied after the color choice, so a selected preview keeps the select
                // color at preview transparency.
                paint.Color = paint.Color.WithAlpha(GlobalStyle.previewAlpha);
            }

            // Special drawing for grachten
            if (option == "gracht")
            {
                // The gracht and wadi options take precedence over lineType. They draw with their
                // own local paint built from LineColor, so leiding settings and dashes never reach
                // them.
                DrawGracht(p, pScale);

                if (GetSelected() || highlighted || isPreview)
                {
                    DrawControlPoints(p);
                    DrawMeasurements(p);
                }

                return;
            }

            // Special drawing for wadi
            if (option == "wadi")
            {
                DrawWadi(p, pScale);

                if (GetSelected() || highlighted || isPreview)
                {
                    DrawControlPoints(p);
                    DrawMeasurements(p);
                }

                return;
            }

            // Handle leiding styling
            if (lineType == LineType.leiding)
            {
                bool hasOption = !String.IsNullOrEmpty(option);

                if (hasOption)
                {
                    // Rewrites the stored color and width from the settings on every draw. This is
                    // why the selection and preview steps are repeated below on the new color.
                    this.LineColor = sett.lineColor;
                    this.width = sett.LineWidth;
                }

                paint.Color = this.LineColor;
                
                if (GetSelected() || highlighted)
                {
                    paint.Color = GlobalStyle.selectColor;
                }
                
                // Handle preview transparency
                if (isPreview)
                {
                    paint.Color = paint.Color.WithAlpha(GlobalStyle.previewAlpha);
                }

                paint.StrokeWidth = this.width / pScale;

                // An empty dash array leaves the stroke solid. The phase of 0 starts every dash
                // pattern at the path's first point.
                if (hasOption && sett.dashIntervals.Length > 0)
                {
                    var dashEffect = SKPathEffect.CreateDash(sett.dashIntervals, 0);
                    paint.PathEffect = dashEffect;
                }
            }

            // Create and draw the path
            var path = CreateSKPath();

            paint.IsStroke = true;
            paint.Style = SKPaintStyle.Stroke;
            p.canvas.DrawPath(path, paint);
            // Cleared because paint is a field. Otherwise the dash would stay on later draws of
            // this curve after its type or option changes.
            paint.PathEffect = null; // Reset path effect

            // Draw control points if needed
            if (GetSelected() || highlighted || isPreview)
            {
                DrawControlPoints(p);
                DrawMeasurements(p);
            }
        }

        /// <summary>
        /// Builds the on-screen path. Closure counts isClosed or a forced preview close. Straight
        /// mode joins the points with lines. Smooth mode adds one cubic per pair of neighbours: N −
        /// 1 cubics for an open curve and N for a closed one, where the last runs from the final
        /// point back to the first.
        /// </summary>
        private SKPath CreateSKPath()
        {
            SKPath path = new SKPath();
            bool closed = isClosed || (isPreview && forceClosedPreview);

            if (controlPoints.Count < 2) return path;

            if (!isSmooth)
            {
                // Straight lines without smoothing
                path.MoveTo(controlPoints[0].ToSKPoint());
                for (int i = 1; i < controlPoints.Count; i++)
                {
                    path.LineTo(controlPoints[i].ToSKPoint());
                }
                if (closed)
                {
                    path.Close();
                }
            }
            else
            {
                // Smooth spline curves
                var pts = new List<Vec2f>(controlPoints);
                
                path.MoveTo(pts[0].ToSKPoint());

                int count = closed ? pts.Count : pts.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    Vec2f p0, p1, p2, p3;

                    if (closed)
                    {
                        // Count is added before the modulo so that i − 1 never goes negative. For
                        // i = 0 of 4 points, p0 is index 3. For i = 3, p2 and p3 are indices 0 and
                        // 1.
                        p0 = pts[(i - 1 + pts.Count) % pts.Count];
                        p1 = pts[i];
                        p2 = pts[(i + 1) % pts.Count];
                        p3 = pts[(i + 2) % pts.Count];
                    }
                    else
                    {
                        // At open ends the end point stands in for its missing neighbour. With
                        // only points A and B, p0 = p1 = A and p2 = p3 = B, and the handles fall a
                        // quarter and three quarters along AB, which gives a straight cubic.
                        p0 = i > 0 ? pts[i - 1] : pts[i];
                        p1 = pts[i];
                        p2 = pts[i + 1];
                        p3 = i + 2 < pts.Count ? pts[i + 2] : pts[i + 1];
                    }

                    // Catmull-Rom to Bézier conversion
                    Vec2f ctrl1 = p1 + (p2 - p0) * 0.25f;
                    // Each handle lies a quarter of the neighbour chord away from its end point.
                    // Example: p0 (0,0), p1 (100,0), p2 (200,100) and p3 (300,100) give ctrl1 =
                    // (100,0) + (200,100) × 0.25 = (150,25) and ctrl2 = (200,100) − (200,100) ×
                    // 0.25 = (150,75).
                    Vec2f ctrl2 = p2 - (p3 - p1) * 0.25f;

                    path.CubicTo(ctrl1.ToSKPoint(), ctrl2.ToSKPoint(), p2.ToSKPoint());
                }

                // In smooth mode the last cubic already ends on the first point, so Close adds
                // only a zero-length join and marks the contour as closed. In straight mode it
                // draws the edge back to the start.
                if (closed)
                {
                    path.Close();
                }
            }

            return path;
        }

        /// <summary>
        /// Draws a filled select-colored disc for every control point, then in a second pass a
        /// white ring around each one, so no disc's fill covers a neighbour's ring. Radii and ring
        /// width are divided by p.scale: at scale 2 the discs have radius 2, the hovered one 3, and
        /// the ring width is 0.5.
        /// </summary>
        private void DrawControlPoints(PlanView p)
        {
            SKPaint cpPaint = new SKPaint();
            cpPaint.Color = GlobalStyle.selectColor;
            cpPaint.IsStroke = false;
            cpPaint.Style = SKPaintStyle.Fill;

            float normalSize = 4f / p.scale;
            float hoveredSize = 6f / p.scale;

            for (int i = 0; i < controlPoints.Count; i++)
            {
                var point = controlPoints[i];
                var screenPos = point;
                float size = (i == hoveredControlPointIndex) ? hoveredSize : normalSize;
                p.canvas.DrawCircle(screenPos.ToSKPoint(), size, cpPaint);
            }

            // Draw white outline for control points
            cpPaint.Color = GlobalStyle.whiteColor;
            cpPaint.IsStroke = true;
            cpPaint.Style = SKPaintStyle.Stroke;
            cpPaint.StrokeWidth = 1f / p.scale;

            for (int i = 0; i < controlPoints.Count; i++)
            {
                var point = controlPoints[i];
                var screenPos = point;
                float size = (i == hoveredControlPointIndex) ? hoveredSize : normalSize;
                p.canvas.DrawCircle(screenPos.ToSKPoint(), size, cpPaint);
            }
        }

        /// <summary>
        /// Labels the curve with its length, rounded to a whole number and followed by " cm", on a
        /// translucent white box at the average of the control points. The length is the sum of the
        /// straight chords between control points, also for smooth curves.
        /// </summary>
        private void DrawMeasurements(PlanView p)
        {
            if (controlPoints.Count < 2) return;

            bool closed = isClosed || (isPreview && forceClosedPreview);

            // Calculate total length
            float totalLength = 0f;
            // Example: (0,0), (300,0) and (300,400) give 300 + 400 = 700. A closed curve adds the
            // 500-unit chord back to the start, for 1200. The label sits at their average, (200,
            // 133.3).
            for (int i = 0; i < controlPoints.Count - 1; i++)
            {
                totalLength += (controlPoints[i + 1] - controlPoints[i]).GetLengthF();
            }

            // With only two points the closing chord would repeat the single segment, so it is
            // counted only from three points on.
            if (closed && controlPoints.Count > 2)
            {
                totalLength += (controlPoints[0] - controlPoints[controlPoints.Count - 1]).GetLengthF();
            }

            // Calculate center of all control points
            Vec2f center = new Vec2f(0, 0);
            foreach (var pt in controlPoints)
            {
                center += pt;
            }
            center /= controlPoints.Count;

            SKPaint rectPaint = new SKPaint();
            rectPaint.Color = GlobalStyle.whiteColorTransparant;
            
            SKPaint textPaint = new SKPaint();
            textPaint.Color = GlobalStyle.blackColor;
            
            SKFont font = new SKFont();
            // The font size is a fixed 20 and is not divided by p.scale, unlike the control-point
            // radii.
            font.Size = 20;
            
            // The blob is created at the center, so its Bounds already lie there. Drawing it at
            // offset (0,0) keeps the text and the backdrop box aligned.
            SKTextBlob textblob = SKTextBlob.Create(totalLength.ToString("0") + " cm", font, center.ToSKPoint());
            
            var textBounds = textblob.Bounds;
            p.canvas.DrawRect(textBounds, rectPaint);
            p.canvas.DrawText(textblob, 0, 0, textPaint);
        }

        /// <summary>
        /// Draws the gracht form: two lines offset 50 units to either side of the sampled centre
        /// path, end caps joining them when open, and a row of teeth along each line. The centre
        /// path itself is not stroked. The local paint leaves the shared field's state alone.
        /// </summary>
        private void DrawGracht(PlanView p, float pscale)
        {
            float offset = GRACHT_OFFSET;
            float toothInterval = TOOTH_INTERVAL;
            float toothSize = TOOTH_SIZE;

            SKPaint paint = new SKPaint();
            paint.Color = (GetSelected() || highlighted) ? GlobalStyle.selectColor : this.LineColor;
            
            // Handle preview transparency
            if (isPreview)
            {
                paint.Color = paint.Color.WithAlpha(GlobalStyle.previewAlpha);
            }
            
            paint.StrokeWidth = this.width / pscale;
            paint.IsStroke = true;
            paint.Style = SKPaintStyle.Stroke;
            paint.IsAntialias = true;

            // Get path points for calculations
            var pathPoints = GetPathPoints();
            // Draw returns earlier for fewer than two control points, and GetPathPoints then
            // yields at least two samples, so pathPoints[1] below exists.
            List<Vec2f> offsetPointsCenter = new List<Vec2f>();
            List<Vec2f> offsetPointsInner = new List<Vec2f>();

            // Calculate dual smooth paths
            for (int i = 0; i < pathPoints.Count; i++)
            {
                // Calculate direction vector at this point
                Vec2f direction;
                // The ends of an open path use the one-sided chord. Every other sample, including
                // both ends of a closed path, uses the chord from the previous to the next sample,
                // which spreads a corner's turn across it.
                if (i == 0 && !isClosed)
                {
                    direction = (pathPoints[1] - pathPoints[0]).Normalized();
                }
                else if (i == pathPoints.Count - 1 && !isClosed)
                {
                    direction = (pathPoints[i] - pathPoints[i - 1]).Normalized();
                }
                else
                {
                    // Use neighboring points for smooth direction
                    int prevIndex = (isClosed && i == 0) ? pathPoints.Count - 1 : i - 1;
                    int nextIndex = (isClosed && i == pathPoints.Count - 1) ? 0 : i + 1;
                    direction = (pathPoints[nextIndex] - pathPoints[prevIndex]).Normalized();
                }
                
                // Get perpendicular for offsetting
                Vec2f perp = direction.Perpendicular();
                
                // Both lines use the same perpendicular with opposite signs, so at every sample
                // they lie 100 units apart across the path.
                offsetPointsCenter.Add(pathPoints[i] + perp * offset);
                offsetPointsInner.Add(pathPoints[i] - perp * offset);
            }

            // Create and draw outer stroked path
            SKPath outerPath = new SKPath();
            // The offset lines are straight segments through the dense samples and are not
            // smoothed again.
            outerPath.MoveTo(offsetPointsCenter[0].ToSKPoint());
            for (int i = 1; i < offsetPointsCenter.Count; i++)
            {
                outerPath.LineTo(offsetPointsCenter[i].ToSKPoint());
            }
            if (isClosed)
            {
                outerPath.Close();
            }
            p.canvas.DrawPath(outerPath, paint);

            // Create and draw inner stroked path
            SKPath innerPath = new SKPath();
            innerPath.MoveTo(offsetPointsInner[0].ToSKPoint());
            for (int i = 1; i < offsetPointsInner.Count; i++)
            {
                innerPath.LineTo(offsetPointsInner[i].ToSKPoint());
            }
            if (isClosed)
            {
                innerPath.Close();
            }
            p.canvas.DrawPath(innerPath, paint);

            // Draw end caps if not closed
            if (!isClosed && offsetPointsCenter.Count > 0 && offsetPointsInner.Count > 0)
            {
                // Start cap
                p.canvas.DrawLine(offsetPointsCenter[0].ToSKPoint(), offsetPointsInner[0].ToSKPoint(), paint);
                
                // End cap  
                p.canvas.DrawLine(offsetPointsCenter[offsetPointsCenter.Count-1].ToSKPoint(), offsetPointsInner[offsetPointsInner.Count-1].ToSKPoint(), paint);
            }

            // Draw teeth on both paths with half interval offset on the inner path
            DrawGrachtTeeth(p, pscale, offsetPointsCenter, toothInterval, toothSize, TOOTH_START_OFFSET, 0f, paint, true);
            // The inner row starts half an interval later, at 15 + 50 = 65, so its teeth fall
            // between those of the outer row. The opposite flipDirection values point the two rows
            // to opposite sides.
            DrawGrachtTeeth(p, pscale, offsetPointsInner, toothInterval, toothSize, TOOTH_START_OFFSET, toothInterval * 0.5f, paint, false);
        }

        /// <summary>
        /// Strokes the single curve from CreateSKPath, so a forced preview close shows. It then
        /// adds one row of teeth along the sampled points, on the side that DrawWadiTeeth picks
        /// from closure and winding.
        /// </summary>
        private void DrawWadi(PlanView p, float pscale)
        {
            float toothInterval = TOOTH_INTERVAL;
            float toothSize = TOOTH_SIZE;

            SKPaint paint = new SKPaint();
            paint.Color = (GetSelected() || highlighted) ? GlobalStyle.selectColor : this.LineColor;
            
            // Handle preview transparency
            if (isPreview)
            {
                paint.Color = paint.Color.WithAlpha(GlobalStyle.previewAlpha);
            }
            
            paint.StrokeWidth = this.width / pscale;
            paint.IsStroke = true;
            paint.Style = SKPaintStyle.Stroke;
            paint.IsAntialias = true;

            // Create and draw the main path
            SKPath path = CreateSKPath();
            p.canvas.DrawPath(path, paint);

            // Get path points for teeth calculation
            var pathPoints = GetPathPoints();

            // Draw teeth along the path with phase offset
            DrawWadiTeeth(p, pscale, pathPoints, toothInterval, toothSize, TOOTH_START_OFFSET, 0f, paint);
        }

        /// <summary>
        /// Walks the polyline while keeping the running length at each segment's start, and places
        /// a filled triangle each time the next tooth distance falls inside a segment. Example with
        /// start 15, interval 100 and two 60-unit segments: the first holds a tooth at 15, the
        /// target 115 falls in the second segment at 55 along it, and 215 is left pending.
        /// </summary>
        private void DrawGrachtTeeth(PlanView p, float pscale, List<Vec2f> pathPoints, float toothInterval, float toothSize, float startOffset, float phaseOffset, SKPaint paint, bool flipDirection)
        {
            float nextToothPos = startOffset + phaseOffset;
            float currentLength = 0f;
            bool closed = isClosed;

            // Calculate tooth dimensions
            float halfTooth = toothSize * 0.5f;
            float tipSize = toothSize * 0.8660254f; // sqrt(3) / 2 for 60-degree triangle

            // Draw teeth along the path
            for (int i = 0; i < pathPoints.Count - 1; i++)
            {
                Vec2f segStart = pathPoints[i];
                Vec2f segEnd = pathPoints[i + 1];
                Vec2f segDir = segEnd - segStart;
                float segLength = segDir.GetLengthF();
                segDir = segDir.Normalized();

                float segmentStart = currentLength;
                float segmentEnd = currentLength + segLength;

                // Find teeth positions along this segment
                while (nextToothPos < segmentStart)
                {
                    nextToothPos += toothInterval;
                }

                while (nextToothPos < segmentEnd)
                {
                    // Calculate tooth position
                    float localOffset = nextToothPos - segmentStart;
                    Vec2f toothPos = segStart + segDir * localOffset;

                    // Calculate perpendicular direction for tooth orientation
                    Vec2f perpendicular = segDir.Perpendicular();
                    
                    // For closed paths (teeth on inside), flip the direction
                    if (closed)
                    {
                        perpendicular = perpendicular * -1f;
                    }
                    
                    // Flip direction if requested (for inner path teeth)
                    if (flipDirection)
                    {
                        // The two flips combine. The outer row (flipDirection true) uses the
                        // negative perpendicular when open and the positive one when closed, and
                        // the inner row does the reverse, so the two rows always face opposite
                        // ways.
                        perpendicular = perpendicular * -1f;
                    }

                    // Create triangular tooth
                    Vec2f toothTip = toothPos + perpendicular * tipSize;
                    // The base corners lie halfTooth, 15 units, to either side along the segment
                    // and the tip lies 25.98 units out, which gives an equilateral tooth of side
                    // 30.
                    Vec2f toothLeft = toothPos + segDir * halfTooth;
                    Vec2f toothRight = toothPos - segDir * halfTooth;

                    // Create and draw triangle
                    SKPath teethPath = new SKPath();
                    teethPath.MoveTo(toothLeft.ToSKPoint());
                    teethPath.LineTo(toothTip.ToSKPoint());
                    teethPath.LineTo(toothRight.ToSKPoint());
                    teethPath.Close();

                    // Fill is used only for the triangle and then switched back, so the caller's
                    // paint stays a stroke paint for its later lines.
                    paint.Style = SKPaintStyle.Fill;
                    p.canvas.DrawPath(teethPath, paint);
                    paint.Style = SKPaintStyle.Stroke;

                    // Move to next tooth position
                    nextToothPos += toothInterval;
                }

                currentLength += segLength;
            }
        }

        /// <summary>
        /// Places wadi teeth along the sampled path in the same way as DrawGrachtTeeth and picks
        /// the side from closure and winding. The running length starts equal to the first target,
        /// so the first tooth lands exactly on the first sample: start 15 gives segmentStart 15 and
        /// localOffset 15 − 15 = 0.
        /// </summary>
        private void DrawWadiTeeth(PlanView p, float pscale, List<Vec2f> pathPoints, float toothInterval, float toothSize, float startOffset, float phaseOffset, SKPaint paint)
        {
            float nextToothPos = startOffset + phaseOffset;
            float currentLength = nextToothPos;

            // Calculate tooth dimensions
            float halfTooth = toothSize * 0.5f;
            float tipSize = toothSize * 0.8660254f; // sqrt(3) / 2 for 60-degree triangle

            // Calculate polygon area to determine orientation
            // Positive = clockwise, Negative = counter-clockwise
            float polygonArea = 0f;
            bool polygonClockwise = false;
            if (isClosed && controlPoints.Count >= 3)
            {
                // Sums (x2 − x1)(y2 + y1) over every edge, wrapping the last point back to the
                // first. Example: the square (0,0), (100,0), (100,100), (0,100) gives 0 + 0 +
                // (−100)(200) + 0 = −20000, so polygonClockwise becomes true and flipDirection
                // false.
                for (int i = 0; i < controlPoints.Count; i++)
                {
                    Vec2f p1 = controlPoints[i];
                    Vec2f p2 = controlPoints[(i + 1) % controlPoints.Count];
                    polygonArea += (p2.x - p1.x) * (p2.y + p1.y);
                }
                polygonClockwise = polygonArea < 0f; // Positive area = clockwise, negative = counter-clockwise
            }
            // Open curves, and closed curves with fewer than three control points, keep
            // polygonClockwise false, so flipDirection is true. Only closed curves read it.
            bool flipDirection = !polygonClockwise;

            // Draw teeth along the path
            for (int i = 0; i < pathPoints.Count - 1; i++)
            {
                Vec2f segStart = pathPoints[i];
                Vec2f segEnd = pathPoints[i + 1];
                Vec2f segDir = segEnd - segStart;
                float segLength = segDir.GetLengthF();
                segDir = segDir.Normalized();

                float segmentStart = currentLength;
                float segmentEnd = currentLength + segLength;

                // Find teeth positions along this segment
                while (nextToothPos < segmentStart)
                {
                    nextToothPos += toothInterval;
                }

                while (nextToothPos < segmentEnd)
                {
                    // Calculate tooth position
                    float localOffset = nextToothPos - segmentStart;
                    Vec2f toothPos = segStart + segDir * localOffset;

                    // Calculate perpendicular direction for tooth orientation
                    Vec2f perpendicular = segDir.Perpendicular();
                    
                    // For closed paths (wadi teeth on inside), flip the direction
                    if (isClosed)
                    {
                        perpendicular = perpendicular * -1f;
                        // For closed curves the net result is the negative perpendicular when
                        // polygonClockwise is true and the positive one otherwise. Open curves
                        // always use the positive perpendicular.
                        if (flipDirection)
                        {
                            perpendicular = perpendicular * -1f;
                        }
                    }

                    // Create triangular tooth
                    Vec2f toothTip = toothPos + perpendicular * tipSize;
                    Vec2f toothLeft = toothPos + segDir * halfTooth;
                    Vec2f toothRight = toothPos - segDir * halfTooth;

                    // Create and draw triangle
                    SKPath teethPath = new SKPath();
                    teethPath.MoveTo(toothLeft.ToSKPoint());
                    teethPath.LineTo(toothTip.ToSKPoint());
                    teethPath.LineTo(toothRight.ToSKPoint());
                    teethPath.Close();

                    paint.Style = SKPaintStyle.Fill;
                    p.canvas.DrawPath(teethPath, paint);
                    paint.Style = SKPaintStyle.Stroke;

                    // Move to next tooth position
                    nextToothPos += toothInterval;
                }

                currentLength += segLength;
            }
        }

        /// <summary>
        /// Builds a path parallel to the curve. Each control point is moved offset units along the
        /// perpendicular of its local direction: one-sided at open ends, from previous to next
        /// neighbour elsewhere. The moved points are then joined with lines, or with the same
        /// quarter-chord cubics as CreateSKPath. A negative offset shifts to the other side.
        /// </summary>
        private SKPath CreateOffsetPath(float offset)
        {
            SKPath path = new SKPath();

            if (controlPoints.Count < 2) return path;

            // Shift every control point sideways by the offset
            List<Vec2f> shiftedPoints = new List<Vec2f>();

            for (int i = 0; i < controlPoints.Count; i++)
            {
                Vec2f direction;
                if (i == 0 && !isClosed)
                {
                    direction = (controlPoints[1] - controlPoints[0]).Normalized();
                }
                else if (i == controlPoints.Count - 1 && !isClosed)
                {
                    direction = (controlPoints[i] - controlPoints[i - 1]).Normalized();
                }
                else
                {
                    Vec2f before = isClosed && i == 0 ? controlPoints[controlPoints.Count - 1] : controlPoints[i - 1];
                    Vec2f after = isClosed && i == controlPoints.Count - 1 ? controlPoints[0] : controlPoints[i + 1];
                    direction = (after - before).Normalized();
                }

                shiftedPoints.Add(controlPoints[i] + direction.Perpendicular() * offset);
            }

            path.MoveTo(shiftedPoints[0].ToSKPoint());

            if (!isSmooth)
            {
                // Straight segments through the shifted points
                for (int i = 1; i < shiftedPoints.Count; i++)
                {
                    path.LineTo(shiftedPoints[i].ToSKPoint());
                }
            }
            else
            {
                // Smooth curve through the shifted points
                int n = shiftedPoints.Count;
                int segments = isClosed ? n : n - 1;
                for (int i = 0; i < segments; i++)
                {
                    // At open ends the end point stands in for its missing neighbour. Closed
                    // curves wrap with modulo: for n = 3 and i = 2 the segment runs from point 2
                    // to point 0, with after being point 1.
                    Vec2f prev = isClosed ? shiftedPoints[(i - 1 + n) % n] : (i > 0 ? shiftedPoints[i - 1] : shiftedPoints[i]);
                    Vec2f from = shiftedPoints[i];
                    Vec2f to = isClosed ? shiftedPoints[(i + 1) % n] : shiftedPoints[i + 1];
                    Vec2f after = isClosed ? shiftedPoints[(i + 2) % n] : (i + 2 < n ? shiftedPoints[i + 2] : shiftedPoints[i + 1]);

                    Vec2f handleOut = from + (to - prev) * 0.25f;
                    Vec2f handleIn = to - (after - from) * 0.25f;

                    path.CubicTo(handleOut.ToSKPoint(), handleIn.ToSKPoint(), to.ToSKPoint());
                }
            }

            // In straight mode no segment back to the first point has been added, so Close draws
            // that edge. In smooth mode the last cubic already ends there.
            if (isClosed)
            {
                path.Close();
            }

            return path;
        }

        /// <summary>
        /// Produces the curve as flat shapes for export, built from GetPathPoints with the same
        /// 50-unit offsets and tooth spacing as the screen drawing. Gracht gives two offset strips,
        /// two end lines when open, and a row of teeth for each strip. Every other option gives the
        /// sampled path, plus teeth for wadi. EmitTeeth appends the triangles to the same result
        /// list.
        /// </summary>
        public List<ExportShape> GetExportShapes()
        {

            var result = new List<ExportShape>();

            if (controlPoints.Count < 2) return result;

            var pts = GetPathPoints();
            if (pts.Count < 2) return result;

            if (option == "gracht")
            {
                var offsetPoints= new List<Vec2f>();
                var offsetPointsInner = new List<Vec2f>();
                // Calculate dual smooth paths
                for (int i = 0; i < pts.Count; i++)
                {
                    // Calculate direction vector at this point
                    Vec2f direction;
                    if (i == 0 && !isClosed)
                    {
                        direction = (pts[1] - pts[0]).Normalized();
                    }
                    else if (i == pts.Count - 1 && !isClosed)
                    {
                        direction = (pts[i] - pts[i - 1]).Normalized();
                    }
                    else
                    {
                        // Use neighboring points for smooth direction
                        int prevIndex = (isClosed && i == 0) ? pts.Count - 1 : i - 1;
                        int nextIndex = (isClosed && i == pts.Count - 1) ? 0 : i + 1;
                        direction = (pts[nextIndex] - pts[prevIndex]).Normalized();
                    }
                    
                    // Get perpendicular for offsetting
                    Vec2f perp = direction.Perpendicular();
                    
                    offsetPoints.Add(pts[i] + perp * GRACHT_OFFSET);
                    offsetPointsInner.Add(pts[i] - perp * GRACHT_OFFSET);
                }

                // --- outer & inner polygons as line-strip shapes ---
                result.Add(new ExportShape(offsetPoints, isClosed, false));
                result.Add(new ExportShape(offsetPointsInner, isClosed, false));

                // --- ends, only when open ---
                if (!isClosed)
                {
                    // Open curves get two straight end lines across the channel, each from an
                    // outer end point to the matching inner one.
                    result.Add(new ExportShape(new List<Vec2f> { offsetPoints[0], offsetPointsInner[0] }, false, false));
                    result.Add(new ExportShape(new List<Vec2f> { 
                        offsetPoints[offsetPoints.Count-1], 
                        offsetPointsInner[offsetPointsInner.Count-1] 
                    }, false, false));
                }

                bool inward = isClosed;                                // outer side if closed
                EmitTeeth(offsetPoints, TOOTH_START_OFFSET,
                    p => inward ? p : p * -1); // tips point outwards

                // The inner row starts at 15 + 50 = 65, matching the half-interval phase of the
                // drawn inner row. Its side rule is the reverse of the outer row's, so the two
                // rows face opposite ways for either closure, as in DrawGrachtTeeth.
                EmitTeeth(offsetPointsInner, TOOTH_START_OFFSET+50,
                    p => inward ? p * -1 : p); // tips point inwards

                return result; // early return for gracht
            }

            // --- main boundary  ---
            result.Add(new ExportShape(pts, isClosed, false));

            // --- teeth only for wadi ---
            if (option == "wadi")
            {

                bool clockwise = false;
                if (isClosed && controlPoints.Count >= 3)
                {
                    float area = 0;
                    for (int i = 0; i < controlPoints.Count; i++)
                    {
                        Vec2f p1 = controlPoints[i];
                        Vec2f p2 = controlPoints[(i + 1) % controlPoints.Count];
                        area += (p2.x - p1.x) * (p2.y + p1.y);
                    }
                    clockwise = area < 0;                      // match Draw()
                }
                
                bool flip = clockwise;

                flip = !flip; // flip because we're drawing outwards

                // flip ends up as the negation of clockwise, the same value as DrawWadiTeeth's
                // flipDirection, and open curves keep the plain perpendicular. Teeth start at 0,
                // where DrawWadiTeeth also puts its first tooth.
                EmitTeeth(pts, 0f,
                    p => !isClosed ? p : (flip ? p : p * -1));
            }
        

            return result;

            // Local function that walks pts like the draw routines and adds one closed, filled
            // triangle per tooth to result. The outward delegate only sets the sign of the
            // perpendicular. next is never reset between segments, so the spacing runs
            // continuously across corners.
            void EmitTeeth(List<Vec2f> pts, float startOffset, Func<Vec2f, Vec2f> outward)
            {
                // 25.980762 equals the draw routines' tipSize of 30 × 0.8660254, and the base half
                // width is TOOTH_START_OFFSET, 15, so exported teeth have the same shape as the
                // drawn ones.
                float offsetOutAmount = 25.980762f;

                float acc = 0f, next = startOffset;
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    var segVec = pts[i + 1] - pts[i];
                    float segLen = segVec.GetLengthF();
                    // Zero-length segments, such as repeated control points, are skipped so that
                    // no direction comes from normalizing a zero vector. They would add nothing to
                    // acc anyway.
                    if (segLen <= 0) continue;

                    var dir = segVec.Normalized();

                    // Example: start 0 and segments of 150 and 100. The first segment gets teeth
                    // at 0 and 100 and next becomes 200. The second, covering 150 to 250, gets one
                    // tooth at 50 along it.
                    while (next < acc + segLen)
                    {
                        Vec2f basePos = pts[i] + dir * (next - acc);
                        Vec2f tipPos = basePos + outward(dir.Perpendicular()) * offsetOutAmount;

                        var triPts = new List<Vec2f> { basePos + dir * TOOTH_START_OFFSET, tipPos, basePos - dir * TOOTH_START_OFFSET };
                        result.Add(new ExportShape(triPts, true, true));

                        next += TOOTH_INTERVAL;
                    }
                    acc += segLen;
                }
            }
        }



        /// <summary>
        /// Samples the curve into a polyline. Straight mode returns the control points. Smooth mode
        /// adds, for each cubic built as in CreateSKPath, its start point and nine interior samples
        /// from t = 0.1 to 0.9. Three points give 2 × 10 + 1 = 21 samples when open and 3 × 10 = 30
        /// when closed, with no closing sample. Closure follows isClosed only.
        /// </summary>
        List<Vec2f> GetPathPoints()
        {
            List<Vec2f> pathPoints = new List<Vec2f>();
            
            if (controlPoints.Count < 2) return pathPoints;

            if (!isSmooth)
            {
                // Straight lines - add control points directly
                pathPoints.AddRange(controlPoints);
                if (isClosed)
                {
                    // Repeating the first point closes the polyline for the offset and tooth
                    // walks, which only join consecutive samples.
                    pathPoints.Add(controlPoints[0]);
                }
            }
            else
            {
                // Smooth spline - generate curved points
                int count = isClosed ? controlPoints.Count : controlPoints.Count - 1;
                
                for (int i = 0; i < count; i++)
                {
                    Vec2f p0, p1, p2, p3;

                    if (isClosed)
                    {
                        p0 = controlPoints[(i - 1 + controlPoints.Count) % controlPoints.Count];
                        p1 = controlPoints[i];
                        p2 = controlPoints[(i + 1) % controlPoints.Count];
                        p3 = controlPoints[(i + 2) % controlPoints.Count];
                    }
                    else
                    {
                        p0 = i > 0 ? controlPoints[i - 1] : controlPoints[i];
                        p1 = controlPoints[i];
                        p2 = controlPoints[i + 1];
                        p3 = i + 2 < controlPoints.Count ? controlPoints[i + 2] : controlPoints[i + 1];
                    }

                    // Catmull-Rom to Bézier conversion
                    Vec2f ctrl1 = p1 + (p2 - p0) * 0.25f;
                    Vec2f ctrl2 = p2 - (p3 - p1) * 0.25f;

                    // Add interpolated points along the curve
                    pathPoints.Add(p1);
                    
                    // Generate points along the cubic Bézier curve
                    for (float t = 0.1f; t < 1.0f; t += 0.1f)
                    {
                        float t2 = t * t;
                        float t3 = t2 * t;
                        float mt = 1.0f - t;
                        float mt2 = mt * mt;
                        float mt3 = mt2 * mt;
                        
                        // Bernstein form of the cubic from p1 to p2. At t = 0.5 the weights are
                        // 0.125, 0.375, 0.375 and 0.125.
                        Vec2f pt = p1 * mt3 + ctrl1 * (3 * mt2 * t) + ctrl2 * (3 * mt * t2) + p2 * t3;

                        pathPoints.Add(pt);
                    }
                }

                if (!isClosed && controlPoints.Count > 0)
                {
                    // Open curves end on the last control point itself, which no segment adds as
                    // its start point.
                    pathPoints.Add(controlPoints[controlPoints.Count - 1]);
                }
            }

            return pathPoints;
        }

        /// <summary>
        /// Draws the curve into a PDF graphics context in the control points' own coordinates. The
        /// stored width is multiplied by the custom scaling times lineThicknessScale unless
        /// LineColor equals the verharding color, and the result is capped at
        /// MaxPDFLineStrokeWidth. Example: width 3, scaleStr "2" and lineThicknessScale 1.5 give 3
        /// × 3 = 9 before the cap.
        /// </summary>
        public void DrawPDF(PdfSharp.Drawing.XGraphics gfx, float scale, float lineThicknessScale, bool isTemplate=false)
        {
            if (controlPoints.Count < 2) return;

            float zoomScale = GetCustomScaling() * lineThicknessScale;

            // The colors are compared channel by channel, so a verharding color with a different
            // alpha counts as a different color and gets scaled.
            bool isVerhardingColor = LineColor.Red == GlobalStyle.verhardingColor.Red && 
                                    LineColor.Green == GlobalStyle.verhardingColor.Green && 
                                    LineColor.Blue == GlobalStyle.verhardingColor.Blue && 
                                    LineColor.Alpha == GlobalStyle.verhardingColor.Alpha;

            float lineWidth = this.width;
            if (!isVerhardingColor)
            {
                lineWidth = lineWidth * zoomScale;
            }

            // The cap applies after scaling, so even verharding curves, which skip the scaling,
            // cannot exceed it.
            lineWidth = Math.Min(lineWidth, GlobalStyle.MaxPDFLineStrokeWidth);

            float toothSize = TOOTH_SIZE;
            float toothInterval = TOOTH_INTERVAL;

            // XColor.FromArgb takes alpha first, so the SKColor channels are reordered here.
            // Selection and preview do not affect the PDF color.
            var pen = new PdfSharp.Drawing.XPen(
                PdfSharp.Drawing.XColor.FromArgb((int)this.LineColor.Alpha, (int)this.LineColor.Red, (int)this.LineColor.Green, (int)this.LineColor.Blue),
                (double)lineWidth
            );

            // Special drawing for grachten
            if (option == "gracht")
            {
                // Gracht and wadi use this pen without any dash pattern, whatever the option
                // settings hold.
                DrawGrachtPDF(gfx, pen, toothInterval, toothSize);
                return;
            }

            // Special drawing for wadi
            if (option == "wadi")
            {
                DrawWadiPDF(gfx, pen, toothInterval, toothSize);
                return;
            }


            LeidingDefaultSettings sett = LeidingDefaultSettings.empty;
                

            // Dash pattern for leiding
            if (!String.IsNullOrEmpty(option))
            {
                // Unlike Draw, this applies the option's dash pattern to any curve with a
                // non-empty option, not only to leiding curves. The pen's color and width stay as
                // computed above.
                sett = LeidingDefaultSettings.GetOptionByName(this.option, true);

                // Set dash pattern for leiding
                if (sett.dashIntervals.Length > 0)
                {
                    // PdfSharp takes dash lengths as doubles, so the float intervals are copied
                    // into a new array.
                    var dashPattern = new double[sett.dashIntervals.Length];
                    for (int i = 0; i < sett.dashIntervals.Length; i++)
                    {
                        dashPattern[i] = (double)sett.dashIntervals[i];
                    }
                    pen.DashPattern = dashPattern;
                }
            }

            // Create and draw the path using PDF graphics path
            var path = CreateXGraphicsPath();

            gfx.DrawPath(pen, path);
        }

        /// <summary>
        /// PDF counterpart of CreateSKPath, with the same straight and quarter-chord cubic
        /// construction, but closure follows isClosed only. Each figure opens with a zero-length
        /// line at the first point so that it starts there. Lines or Béziers are then added segment
        /// by segment, and consecutive pieces in one figure are joined.
        /// </summary>
        private PdfSharp.Drawing.XGraphicsPath CreateXGraphicsPath()
        {
            PdfSharp.Drawing.XGraphicsPath path = new PdfSharp.Drawing.XGraphicsPath();

            if (controlPoints.Count < 2) return path;

            if (!isSmooth)
            {
                // Straight lines without smoothing
                path.StartFigure();
                path.AddLine((float)controlPoints[0].x, (float)controlPoints[0].y, (float)controlPoints[0].x, (float)controlPoints[0].y);
                for (int i = 1; i < controlPoints.Count; i++)
                {
                    path.AddLine(
                        (float)controlPoints[i - 1].x, (float)controlPoints[i - 1].y,
                        (float)controlPoints[i].x, (float)controlPoints[i].y
                    );
                }
                if (isClosed)
                {
                    path.CloseFigure();
                }
            }
            else
            {
                // Smooth spline curves
                List<Vec2f> pathpts = new List<Vec2f>(controlPoints);
                
                path.StartFigure();
                path.AddLine((float)pathpts[0].x, (float)pathpts[0].y, (float)pathpts[0].x, (float)pathpts[0].y);

                int count = isClosed ? pathpts.Count : pathpts.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    Vec2f q0, q1, q2, q3;

                    if (isClosed)
                    {
                        int ptsCount = pathpts.Count;
                        q0 = pathpts[(i - 1 + ptsCount) % ptsCount];
                        q1 = pathpts[i];
                        q2 = pathpts[(i + 1) % ptsCount];
                        q3 = pathpts[(i + 2) % ptsCount];
                    }
                    else
                    {
                        q0 = i > 0 ? pathpts[i - 1] : pathpts[i];
                        q1 = pathpts[i];
                        q2 = pathpts[i + 1];
                        q3 = i + 2 < pathpts.Count ? pathpts[i + 2] : pathpts[i + 1];
                    }

                    // Catmull-Rom to Bézier conversion
                    Vec2f ctrl1 = q1 + (q2 - q0) * 0.25f;
                    Vec2f ctrl2 = q2 - (q3 - q1) * 0.25f;

                    path.AddBezier(
                        (float)q1.x, (float)q1.y, 
                        (float)ctrl1.x, (float)ctrl1.y, 
                        (float)ctrl2.x, (float)ctrl2.y, 
                        (float)q2.x, (float)q2.y
                    );
                }

                if (isClosed)
                {
                    path.CloseFigure();
                }
            }

            return path;
        }

        /// <summary>
        /// Draws the same geometry as DrawGracht: lines offset 50 units to each side of the sampled
        /// path, end caps when open, and two tooth rows. It uses the given pen and a solid brush of
        /// the pen's color. There is no selection or preview styling.
        /// </summary>
        private void DrawGrachtPDF(PdfSharp.Drawing.XGraphics gfx, PdfSharp.Drawing.XPen pen, float toothInterval, float toothSize)
        {
            float offset = GRACHT_OFFSET;

            // Get path points for calculations
            var pathPoints = GetPathPoints();
            List<Vec2f> offsetPointsCenter = new List<Vec2f>();
            List<Vec2f> offsetPointsInner = new List<Vec2f>();

            // Calculate dual smooth paths
            for (int i = 0; i < pathPoints.Count; i++)
            {
                // Calculate direction vector at this point
                Vec2f direction;
                if (i == 0 && !isClosed)
                {
                    direction = (pathPoints[1] - pathPoints[0]).Normalized();
                }
                else if (i == pathPoints.Count - 1 && !isClosed)
                {
                    direction = (pathPoints[i] - pathPoints[i - 1]).Normalized();
                }
                else
                {
                    // Use neighboring points for smooth direction
                    int prevIndex = (isClosed && i == 0) ? pathPoints.Count - 1 : i - 1;
                    int nextIndex = (isClosed && i == pathPoints.Count - 1) ? 0 : i + 1;
                    direction = (pathPoints[nextIndex] - pathPoints[prevIndex]).Normalized();
                }
                
                // Get perpendicular for offsetting
                Vec2f perp = direction.Perpendicular();
                
                // Uses the same sign rule as the screen version, so the PDF lines fall on the same
                // sides.
                offsetPointsCenter.Add(pathPoints[i] + perp * offset);
                offsetPointsInner.Add(pathPoints[i] - perp * offset);
            }

            // Create and draw outer stroked path
            PdfSharp.Drawing.XGraphicsPath outerPath = new PdfSharp.Drawing.XGraphicsPath();
            outerPath.StartFigure();
            outerPath.AddLine((float)offsetPointsCenter[0].x, (float)offsetPointsCenter[0].y, (float)offsetPointsCenter[0].x, (float)offsetPointsCenter[0].y);
            for (int i = 1; i < offsetPointsCenter.Count; i++)
            {
                outerPath.AddLine((float)offsetPointsCenter[i - 1].x, (float)offsetPointsCenter[i - 1].y, (float)offsetPointsCenter[i].x, (float)offsetPointsCenter[i].y);
            }
            if (isClosed)
            {
                outerPath.CloseFigure();
            }
            gfx.DrawPath(pen, outerPath);

            // Create and draw inner stroked path
            PdfSharp.Drawing.XGraphicsPath innerPath = new PdfSharp.Drawing.XGraphicsPath();
            innerPath.StartFigure();
            innerPath.AddLine((float)offsetPointsInner[0].x, (float)offsetPointsInner[0].y, (float)offsetPointsInner[0].x, (float)offsetPointsInner[0].y);
            for (int i = 1; i < offsetPointsInner.Count; i++)
            {
                innerPath.AddLine((float)offsetPointsInner[i - 1].x, (float)offsetPointsInner[i - 1].y, (float)offsetPointsInner[i].x, (float)offsetPointsInner[i].y);
            }
            if (isClosed)
            {
                innerPath.CloseFigure();
            }
            gfx.DrawPath(pen, innerPath);

            // Draw end caps if not closed
            if (!isClosed && offsetPointsCenter.Count > 0 && offsetPointsInner.Count > 0)
            {
                // Start cap
                gfx.DrawLine(pen, (float)offsetPointsCenter[0].x, (float)offsetPointsCenter[0].y, (float)offsetPointsInner[0].x, (float)offsetPointsInner[0].y);
                
                // End cap  
                gfx.DrawLine(pen, (float)offsetPointsCenter[offsetPointsCenter.Count-1].x, (float)offsetPointsCenter[offsetPointsCenter.Count-1].y, 
                            (float)offsetPointsInner[offsetPointsInner.Count-1].x, (float)offsetPointsInner[offsetPointsInner.Count-1].y);
            }

            // Draw teeth on both paths with half interval offset on the inner path
            PdfSharp.Drawing.XBrush teethBrush = new PdfSharp.Drawing.XSolidBrush(pen.Color);
            DrawGrachtTeethPDF(gfx, teethBrush, offsetPointsCenter, toothInterval, toothSize, TOOTH_START_OFFSET, 0f, true);
            DrawGrachtTeethPDF(gfx, teethBrush, offsetPointsInner, toothInterval, toothSize, TOOTH_START_OFFSET, toothInterval / 2f, false);
        }

        /// <summary>
        /// Strokes the curve from CreateXGraphicsPath, then fills the teeth with a brush of the
        /// pen's color through DrawWadiTeethPDF.
        /// </summary>
        private void DrawWadiPDF(PdfSharp.Drawing.XGraphics gfx, PdfSharp.Drawing.XPen pen, float toothInterval, float toothSize)
        {
            // Create and draw the main path
            PdfSharp.Drawing.XGraphicsPath path = CreateXGraphicsPath();
            gfx.DrawPath(pen, path);

            // Get path points for teeth calculation
            var pathPoints = GetPathPoints();

            // Create brush for teeth (same color as line)
            PdfSharp.Drawing.XBrush teethBrush = new PdfSharp.Drawing.XSolidBrush(pen.Color);

            // Draw teeth along the path
            DrawWadiTeethPDF(gfx, teethBrush, pathPoints, toothInterval, toothSize, TOOTH_START_OFFSET, 0f);
        }

        /// <summary>
        /// PDF version of DrawGrachtTeeth, with the same spacing, orientation flips and 30-wide
        /// equilateral teeth. Each triangle is filled with the brush and has no outline.
        /// </summary>
        private void DrawGrachtTeethPDF(PdfSharp.Drawing.XGraphics gfx, PdfSharp.Drawing.XBrush brush, List<Vec2f> pathPoints, float toothInterval, float toothSize, float startOffset, float phaseOffset, bool flipDirection)
        {
            float nextToothPos = startOffset + phaseOffset;
            // currentLength starts at 0, as in DrawGrachtTeeth. The phase therefore shifts the
            // inner row to 15 + 50 = 65 along its line, midway between the outer teeth.
            float currentLength = 0f;
            bool closed = isClosed;

            // Calculate tooth dimensions
            float halfTooth = toothSize * 0.5f;
            float tipSize = toothSize * 0.8660254f; // sqrt(3) / 2 for 60-degree triangle

            // Draw teeth along the path
            for (int i = 0; i < pathPoints.Count - 1; i++)
            {
                Vec2f segStart = pathPoints[i];
                Vec2f segEnd = pathPoints[i + 1];
                Vec2f segDir = segEnd - segStart;
                float segLength = segDir.GetLengthF();
                segDir = segDir.Normalized();

                float segmentStart = currentLength;
                float segmentEnd = currentLength + segLength;

                // Find teeth positions along this segment
                while (nextToothPos < segmentStart)
                {
                    nextToothPos += toothInterval;
                }

                while (nextToothPos < segmentEnd)
                {
                    // Calculate tooth position
                    float localOffset = nextToothPos - segmentStart;
                    Vec2f toothPos = segStart + segDir * localOffset;

                    // Calculate perpendicular direction for tooth orientation
                    Vec2f perpendicular = segDir.Perpendicular();
                    
                    // For closed paths (teeth on inside), flip the direction
                    if (closed)
                    {
                        perpendicular = perpendicular * -1f;
                    }
                    
                    // Flip direction if requested (for inner path teeth)
                    if (flipDirection)
                    {
                        perpendicular = perpendicular * -1f;
                    }

                    // Create triangular tooth
                    Vec2f toothTip = toothPos + perpendicular * tipSize;
                    Vec2f toothLeft = toothPos + segDir * halfTooth;
                    Vec2f toothRight = toothPos - segDir * halfTooth;

                    // Create and draw triangle
                    PdfSharp.Drawing.XGraphicsPath teethPath = new PdfSharp.Drawing.XGraphicsPath();
                    teethPath.StartFigure();
                    teethPath.AddLine((float)toothLeft.x, (float)toothLeft.y, (float)toothTip.x, (float)toothTip.y);
                    teethPath.AddLine((float)toothTip.x, (float)toothTip.y, (float)toothRight.x, (float)toothRight.y);
                    teethPath.AddLine((float)toothRight.x, (float)toothRight.y, (float)toothLeft.x, (float)toothLeft.y);
                    teethPath.CloseFigure();
                    
                    gfx.DrawPath(brush, teethPath);

                    // Move to next tooth position
                    nextToothPos += toothInterval;
                }

                currentLength += segLength;
            }
        }

        /// <summary>
        /// PDF version of DrawWadiTeeth, with the same start, winding test and side rule but a
        /// different tooth shape. The tip lies toothSize out and the base corners 0.3 × toothSize
        /// to either side, so with size 30 each tooth is 18 wide and 30 tall.
        /// </summary>
        private void DrawWadiTeethPDF(PdfSharp.Drawing.XGraphics gfx, PdfSharp.Drawing.XBrush brush, List<Vec2f> pathPoints, float toothInterval, float toothSize, float startOffset, float phaseOffset)
        {
            float nextToothPos = startOffset + phaseOffset;
            float currentLength = nextToothPos;

            // Calculate polygon area to determine orientation
            // Positive = clockwise, Negative = counter-clockwise
            float polygonArea = 0f;
            bool polygonClockwise = false;
            if (isClosed && controlPoints.Count >= 3)
            {
                for (int i = 0; i < controlPoints.Count; i++)
                {
                    Vec2f p1 = controlPoints[i];
                    Vec2f p2 = controlPoints[(i + 1) % controlPoints.Count];
                    polygonArea += (p2.x - p1.x) * (p2.y + p1.y);
                }
                polygonClockwise = polygonArea < 0f; // Positive area = clockwise, negative = counter-clockwise
            }
            bool flipDirection = !polygonClockwise;

            // Draw teeth along the path
            for (int i = 0; i < pathPoints.Count - 1; i++)
            {
                Vec2f segStart = pathPoints[i];
                Vec2f segEnd = pathPoints[i + 1];
                Vec2f segDir = segEnd - segStart;
                float segLength = segDir.GetLengthF();
                segDir = segDir.Normalized();

                float segmentStart = currentLength;
                float segmentEnd = currentLength + segLength;

                // Find teeth positions along this segment
                while (nextToothPos < segmentStart)
                {
                    nextToothPos += toothInterval;
                }

                while (nextToothPos < segmentEnd)
                {
                    // Calculate tooth position
                    float localOffset = nextToothPos - segmentStart;
                    Vec2f toothPos = segStart + segDir * localOffset;

                    // Calculate perpendicular direction for tooth orientation
                    Vec2f perpendicular = segDir.Perpendicular();
                    
                    // For closed paths (wadi teeth on inside), flip the direction
                    if (isClosed)
                    {
                        perpendicular = perpendicular * -1f;
                        if (flipDirection)
                        {
                            perpendicular = perpendicular * -1f;
                        }
                    }

                    // Create triangular tooth using toothSize for dimensions
                    Vec2f toothTip = toothPos + perpendicular * toothSize;
                    Vec2f toothLeft = toothPos + segDir * (toothSize * 0.3f);
                    Vec2f toothRight = toothPos - segDir * (toothSize * 0.3f);

                    // Create and draw triangle
                    PdfSharp.Drawing.XGraphicsPath teethPath = new PdfSharp.Drawing.XGraphicsPath();
                    teethPath.StartFigure();
                    teethPath.AddLine((float)toothLeft.x, (float)toothLeft.y, (float)toothTip.x, (float)toothTip.y);
                    teethPath.AddLine((float)toothTip.x, (float)toothTip.y, (float)toothRight.x, (float)toothRight.y);
                    teethPath.AddLine((float)toothRight.x, (float)toothRight.y, (float)toothLeft.x, (float)toothLeft.y);
                    teethPath.CloseFigure();
                    
                    gfx.DrawPath(brush, teethPath);

                    // Move to next tooth position
                    nextToothPos += toothInterval;
                }

                currentLength += segLength;
            }
        }

        /// <summary>
        /// PDF counterpart of CreateOffsetPath. It shifts each control point along its local
        /// perpendicular by offset, then builds one figure of lines or quarter-chord Béziers
        /// through the shifted points, closed when isClosed is set.
        /// </summary>
        private PdfSharp.Drawing.XGraphicsPath CreateOffsetXGraphicsPath(float offset)
        {
            PdfSharp.Drawing.XGraphicsPath path = new PdfSharp.Drawing.XGraphicsPath();

            if (controlPoints.Count < 2) return path;

            // Create offset control points
            List<Vec2f> offsetPoints = new List<Vec2f>();
            
            for (int i = 0; i < controlPoints.Count; i++)
            {
                Vec2f direction;
                if (i == 0 && !isClosed)
                {
                    direction = (controlPoints[1] - controlPoints[0]).Normalized();
                }
                else if (i == controlPoints.Count - 1 && !isClosed)
                {
                    direction = (controlPoints[i] - controlPoints[i - 1]).Normalized();
                }
                else
                {
                    Vec2f prev = isClosed && i == 0 ? controlPoints[controlPoints.Count - 1] : controlPoints[i - 1];
                    Vec2f next = isClosed && i == controlPoints.Count - 1 ? controlPoints[0] : controlPoints[i + 1];
                    direction = (next - prev).Normalized();
                }

                Vec2f perp = direction.Perpendicular();
                var offsetPoint = controlPoints[i] + perp * offset;
                offsetPoints.Add(offsetPoint);
            }

            if (!isSmooth)
            {
                // Straight lines with offset
                path.StartFigure();
                path.AddLine((float)offsetPoints[0].x, (float)offsetPoints[0].y, (float)offsetPoints[0].x, (float)offsetPoints[0].y);
                
                for (int i = 1; i < offsetPoints.Count; i++)
                {
                    path.AddLine(
                        (float)offsetPoints[i - 1].x, (float)offsetPoints[i - 1].y,
                        (float)offsetPoints[i].x, (float)offsetPoints[i].y
                    );
                }
                
                if (isClosed)
                {
                    path.CloseFigure();
                }
            }
            else
            {
                // Smooth spline with offset
                path.StartFigure();
                path.AddLine((float)offsetPoints[0].x, (float)offsetPoints[0].y, (float)offsetPoints[0].x, (float)offsetPoints[0].y);

                int count = isClosed ? offsetPoints.Count : offsetPoints.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    Vec2f p0, p1, p2, p3;

                    if (isClosed)
                    {
                        p0 = offsetPoints[(i - 1 + offsetPoints.Count) % offsetPoints.Count];
                        p1 = offsetPoints[i];
                        p2 = offsetPoints[(i + 1) % offsetPoints.Count];
                        p3 = offsetPoints[(i + 2) % offsetPoints.Count];
                    }
                    else
                    {
                        p0 = i > 0 ? offsetPoints[i - 1] : offsetPoints[i];
                        p1 = offsetPoints[i];
                        p2 = offsetPoints[i + 1];
                        p3 = i + 2 < offsetPoints.Count ? offsetPoints[i + 2] : offsetPoints[i + 1];
                    }

                    // Catmull-Rom to Bézier conversion
                    Vec2f ctrl1 = p1 + (p2 - p0) * 0.25f;
                    Vec2f ctrl2 = p2 - (p3 - p1) * 0.25f;

                    path.AddBezier(
                        (float)p1.x, (float)p1.y, 
                        (float)ctrl1.x, (float)ctrl1.y, 
                        (float)ctrl2.x, (float)ctrl2.y, 
                        (float)p2.x, (float)p2.y
                    );
                }

                if (isClosed)
                {
                    path.CloseFigure();
                }
            }
            return path;
        }

        /// <summary>
        /// Hit test in world coordinates with a tolerance of 10 / p.scale, so at scale 2 the cursor
        /// counts within 5 units. Control points are tested first. Then smooth curves are tested as
        /// a chain of samples every 0.1 of t per segment, and straight ones edge by edge.
        /// </summary>
        public bool IsHover(PlanView p, Vec2f worldpos)
        {
            if (controlPoints.Count < 2) return false;

            float threshold = 10f / p.scale;

            // Check control points first
            for (int i = 0; i < controlPoints.Count; i++)
            {
                if ((controlPoints[i] - worldpos).GetLengthF() < threshold)
                {
                    return true;
                }
            }

            // Check if hovering over curve/line segments
            if (isSmooth)
            {
                // Check smooth curve segments using proper cubic Bézier evaluation
                int count = isClosed ? controlPoints.Count : controlPoints.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    Vec2f p0, p1, p2, p3;

                    if (isClosed)
                    {
                        p0 = controlPoints[(i - 1 + controlPoints.Count) % controlPoints.Count];
                        p1 = controlPoints[i];
                        p2 = controlPoints[(i + 1) % controlPoints.Count];
                        p3 = controlPoints[(i + 2) % controlPoints.Count];
                    }
                    else
                    {
                        p0 = i > 0 ? controlPoints[i - 1] : controlPoints[i];
                        p1 = controlPoints[i];
                        p2 = controlPoints[i + 1];
                        p3 = i + 2 < controlPoints.Count ? controlPoints[i + 2] : controlPoints[i + 1];
                    }

                    // Catmull-Rom to cubic Bézier conversion
                    // Control points are derived from neighboring points
                    Vec2f ctrl1 = p1 + (p2 - p0) / 6f;
                    // Handles here are a sixth of the neighbour chord. For p0 (0,0), p1 (100,0)
                    // and p2 (200,100), ctrl1 is (100,0) + (200,100) / 6 ≈ (133.3, 16.7).
                    Vec2f ctrl2 = p2 - (p3 - p1) / 6f;

                    // Evaluate cubic Bézier along curve segment
                    Vec2f curvePrev = p1; // Start from p1 (the actual point we're curving through)
                    for (float t = 0.1f; t <= 1.0f; t += 0.1f)
                    {
                        float t2 = t * t;
                        float t3 = t2 * t;
                        float mt = 1.0f - t;
                        float mt2 = mt * mt;
                        float mt3 = mt2 * mt;
                        
                        // Cubic Bézier formula: P(t) = (1-t)³P0 + 3(1-t)²tP1 + 3(1-t)t²P2 + t³P3
                        // where P0=p1, P1=ctrl1, P2=ctrl2, P3=p2
                        Vec2f curve = p1 * mt3 + ctrl1 * (3f * mt2 * t) + ctrl2 * (3f * mt * t2) + p2 * t3;
                        
                        // Each sample is joined to the previous one by a straight piece, starting
                        // from p1, so the test follows the curve as a chain of short chords.
                        if (DistanceToSegment(worldpos, curvePrev, curve) < threshold)
                        {
                            return true;
                        }
                        curvePrev = curve;
                    }
                }
            }
            else
            {
                // Check straight line segments
                for (int i = 0; i < controlPoints.Count - 1; i++)
                {
                    if (DistanceToSegment(worldpos, controlPoints[i], controlPoints[i + 1]) < threshold)
                    {
                        return true;
                    }
                }
                
                // Check closing segment for closed polylines
                if (isClosed && controlPoints.Count > 2)
                {
                    // With only two points a closing edge would repeat the single segment, so it
                    // is tested only from three points on.
                    if (DistanceToSegment(worldpos, controlPoints[controlPoints.Count - 1], controlPoints[0]) < threshold)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Projects the point onto the segment's line, clamps the projection parameter to 0..1 so
        /// that it stays on the segment, and returns the distance to that spot. Example: segment
        /// (0,0)–(10,0) and point (15,5) give t = 150 / 100 = 1.5, clamped to 1, projection (10,0),
        /// distance √50 ≈ 7.07.
        /// </summary>
        private float DistanceToSegment(Vec2f point, Vec2f segStart, Vec2f segEnd)
        {
            Vec2f segVec = segEnd - segStart;
            float segLengthSquared = segVec.GetLengthSquared();
            
            // A zero-length segment would divide by zero below, so it is measured as a single
            // point.
            if (segLengthSquared == 0f)
            {
                return (point - segStart).GetLengthF();
            }

            float t = Math.Max(0f, Math.Min(1f, ((point - segStart).x * segVec.x + (point - segStart).y * segVec.y) / segLengthSquared));
            Vec2f projection = segStart + segVec * t;
            return (point - projection).GetLengthF();
        }

        /// <summary>
        /// Refills boundingRect.Points with the control points themselves, not with the sampled
        /// curve.
        /// </summary>
        public void CalcBoundingRect()
        {
            boundingRect.Points.Clear();
            foreach (var point in controlPoints)
            {
                boundingRect.Points.Add(point);
            }
        }

        /// <summary>
        /// Axis-aligned box of the control points, given as left, top, right, bottom. An empty
        /// curve gives a zero rect at the origin. Like CalcBoundingRect, it ignores the sampled
        /// curve and the stroke width.
        /// </summary>
        public SKRect GetBoundsRect()
        {
            if (controlPoints.Count == 0)
                return new SKRect(0f, 0f, 0f, 0f);

            float minX = controlPoints[0].x, maxX = controlPoints[0].x;
            float minY = controlPoints[0].y, maxY = controlPoints[0].y;

            foreach (var point in controlPoints)
            {
                if (point.x < minX) minX = point.x;
                if (point.x > maxX) maxX = point.x;
                if (point.y < minY) minY = point.y;
                if (point.y > maxY) maxY = point.y;
            }

            return new SKRect(minX, minY, maxX, maxY);
        }

        // allow precise rotation
        public void RotateAround(Vec2f center, float angleDegrees, bool snap)
        {
            // Rotates every control point about center, in place, by turning its offset from
            // center. Style fields are unchanged.
            for (int i = 0; i < controlPoints.Count; i++)
            {
                // Apply point rotation around the center
                Vec2f relative = controlPoints[i] - center;
                relative = relative.RotateByDegrees(angleDegrees);
                controlPoints[i] = center + relative;

            }
        }

        /// <summary>
        /// Returns the lowest index within 20 / p.scale of worldpos, twice the tolerance IsHover
        /// uses for points, or −1 when none is close. When points overlap, the first in the list
        /// wins, not the nearest.
        /// </summary>
        public int GetHoveredControlPoint(PlanView p, Vec2f worldpos)
        {
            float threshold = 20f / p.scale;
            
            for (int i = 0; i < controlPoints.Count; i++)
            {
                if ((controlPoints[i] - worldpos).GetLengthF() < threshold)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Indices outside the list, including the −1 from GetHoveredControlPoint, are ignored, so
        /// a caller can pass that result on unchecked.
        /// </summary>
        public void MoveControlPoint(int index, Vec2f newPos)
        {
            if (index >= 0 && index < controlPoints.Count)
            {
                controlPoints[index] = newPos;
            }
        }
    }
}
