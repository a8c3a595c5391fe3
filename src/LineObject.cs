/*
 * Models one segment between two dot objects and renders it to a SkiaSharp canvas or a PDFsharp
 * page, with the result chosen by lineType, the option text, the onderbroken flag and the lines it
 * hops over. Setter methods such as SetAsLeiding or SetAsArrow fix type, width and colour and
 * replace the shared SKPaint. Draw then reads these fields, and for leiding and afvoergeul lines
 * it writes the option's colour and width back into the object. Draw also stores its jump
 * intersections in intersectionPcts, which DrawPDF reuses to place the pipe direction arrow.
 * ToJObject and AppendJson write the same keys, and the JSON constructor reads them back by
 * matching endpoint ids against a list of dots.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Drawing;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using XAct;

namespace ObriZa
{
    public class LineObject : RenderObj, IPrimitive
    {
        /// <summary>
        /// Start and end dots at index 0 and 1. GetSelected, Draw, IsHover and SetAsArrow index
        /// both without a null check, while the JSON constructor leaves an entry null when no dot
        /// matches its id.
        /// </summary>
        public DotObject[] endpoints;
        public LineType lineType = LineType.line;
        public float width = 1;
        /// <summary>
        /// Identifier that other lines write into their jumpIds when this line is one of their
        /// jumps; it stays -1 until set, and then -1 is what gets written.
        /// </summary>
        public int tempID = -1;
        
        /// <summary>
        /// Own selection flag; GetSelected also reports true when both endpoint dots are selected,
        /// even if this flag is false.
        /// </summary>
        bool selected;
        public bool highlighted;
        /// <summary>
        /// When set, Draw strokes only 70-unit stubs at each end with 60-unit cross ticks and skips
        /// jump arcs and the pipe direction arrow; DrawPDF draws the same shape and then returns.
        /// </summary>
        public bool onderbroken;
        /// <summary>
        /// Passed through to DrawDirectionArrow on the canvas, and in DrawPDFDirectionArrow it
        /// swaps start and end.
        /// </summary>
        public bool flipped;
        /// <summary>
        /// SetAsArrow copies this onto the end dot; it is not written to or read from JSON.
        /// </summary>
        public string innerTextOverride;
        /// <summary>
        /// Read only in DrawPDF: on plain lines an id starting with ADP., GBG. or GBA., in any
        /// letter case, switches the stroke to the OTThickness width.
        /// </summary>
        public string GRBID;
        /// <summary>
        /// Scale text parsed by GetCustomScaling. On the canvas it multiplies stroke width,
        /// arrowheads, afvoergeul width and dash gaps; in PDF it feeds localScaling.
        /// </summary>
        public string scaleStr;
        /// <summary>
        /// Draw lowers the alpha of the main paint and of the floor label to previewAlpha, and
        /// always shows the length label for preview lines.
        /// </summary>
        public bool isPreview;

        /// <summary>
        /// Offsets along the line for the afvoergeul ends: [0] and [1] move the start and end of
        /// the positive-perpendicular edge, and [2] and [3] do the same for the negative edge.
        /// Start offsets are added to 0 and end offsets to the length.
        /// </summary>
        public float[] extraLengthPerSide = new float[4];

        public BoundingRect boundingRect = new BoundingRect();

        /// <summary>
        /// For leiding and afvoergeul lines Draw overwrites this with the option's colour on every
        /// call; DrawPDF compares it exactly against verhardingColor and opaque black.
        /// </summary>
        public SKColor LineColor = GlobalStyle.blackColor;

        /// <summary>
        /// Setting name that is looked up in LeidingDefaultSettings for colour, width and dashes,
        /// and is also searched for substrings such as "OT_", "RWA", "DWA" or "gemengd".
        /// </summary>
        public string option = "";
        /// <summary>
        /// Draw passes endpoint 1 as the start and endpoint 0 as the end when drawing this head.
        /// </summary>
        public bool arrowL; //present or not
        /// <summary>
        /// Passes endpoint 0 as the start and endpoint 1 as the end; on lineType line it also makes
        /// Draw skip the plain stroke.
        /// </summary>
        public bool arrowR; //present or not

        /// <summary>
        /// Non-empty text is drawn as a label 40 units beside the midpoint in both renderers.
        /// </summary>
        public string floor = "";

        /// <summary>
        /// Rebuilt from jumps on each save and filled from jumpIds on load; the loading constructor
        /// leaves jumps itself empty.
        /// </summary>
        public List<int> jumpTempIds = new List<int>();
        /// <summary>
        /// Lines this one hops over; each crossing gets an arc in both renderers, and null entries
        /// are skipped.
        /// </summary>
        public List<LineObject> jumps = new List<LineObject>();

        /// <summary>
        /// Draw changes its colour, width, PathEffect and antialias; the Set* methods and
        /// CopySettings replace it with a fresh paint, which drops these settings.
        /// </summary>
        private SKPaint paint = new SKPaint();
        /// <summary>
        /// Pairs of (fraction along the line, arc radius) from the last Draw call. Draw clears it
        /// each time, and DrawPDF reads it to place the pipe direction arrow.
        /// </summary>
        private List<(float pct, float radius)> intersectionPcts = new List<(float pct, float radius)>();
 
        public bool GetSelected()
        {
            // && binds tighter than ||, so the result is the own flag or both endpoints selected
            // together; a single selected endpoint is not enough.
            return selected || endpoints[0].selected && endpoints[1].selected;
        }

        public float GetLengthSquared()
        {
            // Returns 0 when either endpoint is missing, so a half-loaded line counts as zero
            // length.
            if (endpoints[0] != null && endpoints[1] != null)
            {
                return (endpoints[1].pos - endpoints[0].pos).GetLengthSquared();
            }
            return 0;
        }

        public void CopySettings(LineObject line)
        {
            // Copies style, option text and metadata, but not endpoints, arrow flags, renderOrder,
            // extraLengthPerSide or tempID.
            lineType = line.lineType;
            width = line.width;
            LineColor = line.LineColor;
            option = line.option;
            onderbroken = line.onderbroken;
            flipped = line.flipped;
            innerTextOverride = line.innerTextOverride;
            GRBID = line.GRBID;
            // Takes the other line's list instance, so later edits to either jumps list show up in
            // both lines.
            jumps = line.jumps;
            scaleStr = line.scaleStr;
            floor = line.floor;

            paint = new SKPaint();
        }

        public bool IsEligibleForDeleting()
        {
            // Unlike GetSelected, any single selected endpoint is enough here, so a selected dot
            // marks every line attached to it.
            bool selp1 = endpoints[0].selected;
            bool selp2 = endpoints[1].selected;
            bool isSel = selected || selp1 || selp2;

            return isSel;
        }

        public void SetSelected(bool state)
        {
            selected = state;
        }

        /// <summary>
        /// Fraction along this line where it crosses B, as returned by Vec2f.IntersectPercent for
        /// both endpoint pairs; a null result is returned as is and GetJumpIntersectionPcts drops
        /// it.
        /// </summary>
        public float? GetIntersectionWithLine(LineObject B)
        {
            var P1 = endpoints[0].pos;
            var P2 = endpoints[1].pos;
            var P3 = B.endpoints[0].pos;
            var P4 = B.endpoints[1].pos;
            return Vec2f.IntersectPercent(P1, P2, P3, P4);
        }

        public JObject ToJObject()
        {
            // Rebuilt from the live jumps list on every save, so jump lines need their tempID set
            // first or -1 is written for them.
            this.jumpTempIds = new List<int>();
            foreach (LineObject jump in this.jumps)
            {
                if (jump != null)
                    this.jumpTempIds.Add(jump.tempID);
            }

            // Keys match AppendJson one for one; a missing endpoint is written as -1 and the
            // colour as an [R, G, B, A] byte array.
            return new JObject
            {
                ["renderOrder"] = this.renderOrder,
                ["endpoint0ID"] = this.endpoints[0]?.tempID ?? -1,
                ["endpoint1ID"] = this.endpoints[1]?.tempID ?? -1,
                ["width"] = this.width,
                ["LineColor"] = new JArray(LineColor.Red, LineColor.Green, LineColor.Blue, LineColor.Alpha),
                ["arrowL"] = this.arrowL,
                ["arrowR"] = this.arrowR,
                ["lineType"] = (int)lineType,
                ["option"] = this.option,
                ["flipped"] = this.flipped,
                ["onderbroken"] = this.onderbroken,
                ["GRBID"] = this.GRBID,
                ["jumpIds"] = new JArray(this.jumpTempIds),
                ["scaleStr"] = this.scaleStr,
                ["floor"] = this.floor
            };
        }

        public string ToJSON()
        {
            return ToJObject().ToString(Formatting.None);
        }

        /// <summary>
        /// The first match wins: "RWA" and "DWA" are matched case-sensitively and "gemengd" in any
        /// case, and an option with none of them gives "". For example "DWA_RWA" gives "RWA".
        /// </summary>
        public string GetAfvoerType()
        {
            if (option.Contains("RWA"))
                return "RWA";
            else if (option.Contains("DWA"))
                return "DWA";
            else if (option.ToLower().Contains("gemengd"))
                return "Gemengd";
            return "";
        }

        /// <summary>
        /// Recolours plain lines and rewrites the drainage token in option; only the first token
        /// kind found, in the order RWA, DWA, gemengd, is replaced, and every occurrence of it
        /// changes.
        /// </summary>
        public void ConvertToAfvoerType(string afvoerType)
        {
            string afvoerNaam = afvoerType;
            // Only lineType line changes colour; an unrecognised afvoerType leaves the colour as
            // it is but is still written into option.
            if (lineType == LineType.line)
            {
                if (afvoerType == "Gemengd" || afvoerType == "gemengd")
                    LineColor = GlobalStyle.gemengdColor;
                else if (afvoerType == "RWA")
                    LineColor = GlobalStyle.RWAColor;
                else if (afvoerType == "DWA")
                    LineColor = GlobalStyle.DWAColor;
            }
            else
            {
                // Other types write the token in lowercase: converting "P_RWA" to "Gemengd" on a
                // non-line gives "P_gemengd".
                if (afvoerType == "Gemengd")
                    afvoerNaam = "gemengd";
            }

            if (option.Contains("RWA"))
                option = option.Replace("RWA", afvoerNaam);
            else if (option.Contains("DWA"))
                option = option.Replace("DWA", afvoerNaam);
            else if (option.Contains("gemengd") || option.Contains("Gemengd"))
            {
                // Lowercase "gemengd" is replaced for every type, capitalised "Gemengd" only on
                // plain lines, so other types keep a capitalised token untouched.
                option = option.Replace("gemengd", afvoerNaam);
                if (lineType == LineType.line)
                    option = option.Replace("Gemengd", afvoerNaam);
            }
        }


        /// <summary>
        /// Writes the same object as ToJObject straight into sb, field by field, without building a
        /// JObject.
        /// </summary>
        public void AppendJson(StringBuilder sb)
        {
            this.jumpTempIds = new List<int>();
            foreach (LineObject jump in this.jumps)
            {
                if (jump != null)
                    this.jumpTempIds.Add(jump.tempID);
            }

            // Each key after the first carries its own leading comma, so reordering keys means
            // moving the commas with them.
            sb.Append("{\"renderOrder\":");
            JsonStreamWriter.WriteInt(sb, this.renderOrder);

            sb.Append(",\"endpoint0ID\":");
            JsonStreamWriter.WriteInt(sb, this.endpoints[0]?.tempID ?? -1);

            sb.Append(",\"endpoint1ID\":");
            JsonStreamWriter.WriteInt(sb, this.endpoints[1]?.tempID ?? -1);

            sb.Append(",\"width\":");
            JsonStreamWriter.WriteFloat(sb, this.width);

            sb.Append(",\"LineColor\":");
            JsonStreamWriter.WriteColorArray(sb, this.LineColor);

            sb.Append(",\"arrowL\":");
            JsonStreamWriter.WriteBool(sb, this.arrowL);

            sb.Append(",\"arrowR\":");
            JsonStreamWriter.WriteBool(sb, this.arrowR);

            sb.Append(",\"lineType\":");
            JsonStreamWriter.WriteInt(sb, (int)this.lineType);

            sb.Append(",\"option\":");
            JsonStreamWriter.WriteString(sb, this.option);

            sb.Append(",\"flipped\":");
            JsonStreamWriter.WriteBool(sb, this.flipped);

            sb.Append(",\"onderbroken\":");
            JsonStreamWriter.WriteBool(sb, this.onderbroken);

            sb.Append(",\"GRBID\":");
            JsonStreamWriter.WriteString(sb, this.GRBID);

            sb.Append(",\"jumpIds\":");
            JsonStreamWriter.WriteIntList(sb, this.jumpTempIds);

            sb.Append(",\"scaleStr\":");
            JsonStreamWriter.WriteString(sb, this.scaleStr);

            sb.Append(",\"floor\":");
            JsonStreamWriter.WriteString(sb, this.floor);

            sb.Append("}");
        }
        /// <summary>
        /// Builds a line from one serialized object and resolves endpoint ids against lijst; only
        /// jumpTempIds is filled, so jumps stays the empty list.
        /// </summary>
        public LineObject(string JSON, List<DotObject> lijst)
        {
            var data = JObject.Parse(JSON);
            this.renderOrder = DataHelpers.GetInt(data, "renderOrder", 0);
            // Missing endpoint ids default to 0 and so match a dot whose tempID is 0 if one
            // exists.
            int p0Id = DataHelpers.GetInt(data, "endpoint0ID", 0);
            int p1Id = DataHelpers.GetInt(data, "endpoint1ID", 0);
            DotObject p0 = null;
            DotObject p1 = null;


            // Linear scan: with duplicate tempIDs the last matching dot wins, and with no match
            // the endpoint stays null.
            foreach (DotObject dot in lijst)
            {
                if (dot.tempID == p0Id)
                    p0 = dot;
                if(dot.tempID == p1Id)
                    p1 = dot;
            }
            endpoints = new DotObject[] { p0, p1 };
            LineColor = DataHelpers.GetSKColor(data, "LineColor");
            // A missing width loads as 0, not the default of 1 used for new lines.
            this.width = DataHelpers.GetFloat(data, "width", 0);
            this.arrowL = DataHelpers.GetBool(data, "arrowL", false);
            this.arrowR = DataHelpers.GetBool(data, "arrowR", false);
            this.lineType = (LineType)DataHelpers.GetInt(data, "lineType", 0);
            this.option = DataHelpers.GetString(data, "option", "");
            this.flipped = DataHelpers.GetBool(data, "flipped", false);
            this.onderbroken = DataHelpers.GetBool(data, "onderbroken", false);
            this.jumpTempIds = DataHelpers.GetIntList(data, "jumpIds");
            // GRBID and scaleStr stay null when absent, and GetCustomScaling then yields 1.
            this.GRBID = DataHelpers.GetStringNullable(data, "GRBID", null);
            this.scaleStr = DataHelpers.GetStringNullable(data, "scaleStr", null);
            this.floor = DataHelpers.GetString(data, "floor", "");
        }

        /// <summary>
        /// New lines keep the field defaults: lineType line, width 1 and blackColor.
        /// </summary>
        public LineObject(DotObject A, DotObject B)
        {
            endpoints = new DotObject[] { A, B };
        }

        /// <summary>
        /// Parses scaleStr with invariant culture, a comma read as a decimal point, so "1,5" and "1.5"
        /// both give 1.5. Null, empty or unparsable text gives 1.
        /// </summary>
        public float GetCustomScaling()
        {
            float f = 1;

            if (float.TryParse(scaleStr?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out f))
            {
                return f;
            }
            else
                return 1;

        }

        /// <summary>
        /// Sets the wall type, takes width and colour from GlobalSettings and converts the WPF
        /// colour channel by channel into an SKColor; option is left unchanged.
        /// </summary>
        public void SetAsWand()
        {
            this.lineType = LineType.wall;

            this.width = GlobalSettings.WallWidth;
            Color c = GlobalSettings.WallColor;
            this.LineColor = new SKColor(c.R, c.G, c.B, c.A);
            paint = new SKPaint();
        }

        /// <summary>
        /// Width and colour from GlobalSettings last only until the next Draw, which replaces them
        /// with the option's own values.
        /// </summary>
        public void SetAsLeiding(string _option)
        {
            this.lineType = LineType.leiding;
            option = _option;

            this.width = GlobalSettings.LeidingWidth;
            Color c = GlobalSettings.LeidingColor;
            this.LineColor = new SKColor(c.R, c.G, c.B, c.A);
            paint = new SKPaint();
        }

        /// <summary>
        /// Same steps as SetAsLeiding with the afvoergeul type, reusing the leiding width and
        /// colour, which Draw likewise overwrites from the option.
        /// </summary>
        public void SetAsAfvoergeul(string _option)
        {
            this.lineType = LineType.afvoergeul;
            option = _option;

            this.width = GlobalSettings.LeidingWidth;

            Color c = GlobalSettings.LeidingColor;
            this.LineColor = new SKColor(c.R, c.G, c.B, c.A);
            paint = new SKPaint();
        }

        /// <summary>
        /// Changes only type and colour, so width, option and arrows stay; DrawPDF recognises the
        /// result by an exact match on verhardingColor.
        /// </summary>
        public void SetAsVerharding()
        {
            lineType = LineType.line;
            this.LineColor = GlobalStyle.verhardingColor;
            paint = new SKPaint();
        }



        /// <summary>
        /// Turns the line into an arrow line, optionally tagging the end dot; endpoints[1] must be
        /// set when the option qualifies.
        /// </summary>
        public void SetAsArrow(string _option, string _innerTextOverride = null)
        {
            lineType = LineType.line;

            option = _option;
            innerTextOverride = _innerTextOverride;

            // isAangemeld holds for any non-empty option except "OT_refverslag"; it adds a right
            // arrowhead and tags the end dot "OT" when the option contains "OT_", otherwise "BT".
            bool isAangemeld = option != "" && option != "OT_refverslag";

            if (isAangemeld)
            {
                this.arrowR = true;
                endpoints[1].option = _option.Contains("OT_") ? "OT" : "BT";
                endpoints[1].innerTextOverride = innerTextOverride;
            }
            else
            {
                this.arrowR = false;
            }

            // A null lookup leaves width and colour untouched; otherwise the end dot takes the
            // arrow colour too, but only when isAangemeld holds.
            ObjectSettings aer = ObjectSettings.GetArrowOptionByName(_option);
            if (aer != null)
            {
                this.width = aer.LineWidth;
                LineColor = aer.lineColor;
                if (isAangemeld)
                    endpoints[1].color = aer.lineColor;
            }

            paint = new SKPaint();
        }

        /// <summary>
        /// Draws in layers: the main stroke, optional arrowheads, then either the pipe direction
        /// arrow or the afvoergeul outline, then the floor label and, for selected, highlighted or
        /// preview lines, a length label.
        /// </summary>
        public void Draw(PlanView p, bool highQuality)
        {
            Vec2f A = endpoints[0].pos;
            Vec2f B = endpoints[1].pos;
            Vec2f AB = B - A;
            // l keeps the length before AB is normalised; later steps rebuild positions as A + AB
            // × fraction × l.
            float l = AB.GetLengthF();
            AB = AB.Normalized();

            paint.Color = LineColor;
            float scale = GetCustomScaling();
            // Widths are divided by realScale, that is multiplied by scale / p.scale: width 2,
            // scaleStr "2" and p.scale 0.5 give realScale 0.25 and a stroke of 8.
            float realScale = p.scale / scale;
            paint.StrokeWidth = width / realScale;

            // Without option text the empty settings are used, and the dash, jump and arrow code
            // below still reads them.
            LeidingDefaultSettings option = LeidingDefaultSettings.empty;

            if (!this.option.IsNullOrEmpty())
                option = LeidingDefaultSettings.GetOptionByName(this.option);

            if (highQuality)
                paint.IsAntialias = true;
            // Selection and highlight replace the colour first, then preview lowers only the
            // alpha, so a selected preview shows a faded select colour.
            if (GetSelected() || highlighted) paint.Color = GlobalStyle.selectColor;

            if (isPreview)
                paint.Color = paint.Color.WithAlpha(GlobalStyle.previewAlpha);

            intersectionPcts.Clear();

            // afvoergeul lines and plain lines with a right arrowhead skip this stroke and are
            // handled further down.
            if (lineType == LineType.wall || lineType == LineType.leiding || (lineType == LineType.line && !arrowR))
            {
                SKPoint a = endpoints[0].pos.ToSKPoint();
                SKPoint b = endpoints[1].pos.ToSKPoint();
                if (lineType == LineType.leiding)
                {
                    //lineWidth and dash.
                    LineColor = option.lineColor;
                    // The option's colour and width are written back into the fields, so after one
                    // Draw they persist into saves and into DrawPDF.
                    width = option.LineWidth;
                    paint.Color = LineColor;
                    if (GetSelected() || highlighted) paint.Color = GlobalStyle.selectColor;
                    if (isPreview)
                        paint.Color = paint.Color.WithAlpha(GlobalStyle.previewAlpha);

                    paint.StrokeWidth = width / realScale;

                    // Dash intervals are used unscaled here, while the stroke width follows
                    // realScale.
                    var path = SKPathEffect.CreateDash(option.dashIntervals, 0);

                    paint.PathEffect = path;
                }

                // Jump groundlines.
                if (jumps.Count > 0 && !onderbroken)
                {   
                    // The list comes back sorted by fraction, so the path below is built from A
                    // towards B.
                    intersectionPcts = GetJumpIntersectionPcts();

                    // A zero length is raised to 1 so the radius-to-fraction division below stays
                    // finite.
                    if (l == 0)
                        l = 1;

                    // Dashed line with arcs for the jumps
                    SKPath path = new SKPath();
                    var whitePath = SKPathEffect.CreateDash(option.dashIntervals, 0);
                    paint.PathEffect = whitePath;
                    paint.IsStroke = true;
                    path.MoveTo(A.ToSKPoint());
                    foreach(var t in intersectionPcts)
                    {
                        // pct1 is the arc radius as a fraction of the length: radius 15 on a
                        // 300-unit line gives 0.05, so the gap spans 0.1 of the line.
                        float pct1 = t.radius / l;

                        var itersection = t.pct;
                        // Because the list is sorted, a negative fraction ends the loop at once
                        // and no later crossing gets an arc; the rest of the path runs straight to
                        // B.
                        if (t.pct < 0)
                            break;
                        else if (t.pct > 1)
                            break;

                        // Clamp to relative pct to the ends of the line.
                        if (itersection < pct1)
                            itersection = pct1;
                        else if (itersection > 1 - pct1)
                            itersection = 1 - pct1;
                            
                        // Example: a crossing at 0.02 with pct1 0.05 is moved to 0.05, giving a
                        // gap from 0 to 0.1 so the arc starts exactly at A.
                        float pctStart = itersection - pct1;
                        float pctEnd = itersection + pct1;

                        Vec2f s = A + AB * pctStart * l;
                        Vec2f interp = A + AB * itersection * l;
                        Vec2f e = A + AB * pctEnd * l;

                        // s and e lie opposite each other on the circle, so the angles differ by
                        // π; adding 2π when needed keeps the sweep positive, giving a half circle
                        // in six 30° steps.
                        var angleStart = (float)Math.Atan2(s.y - interp.y, s.x - interp.x);
                        var angleEnd = (float)Math.Atan2(e.y - interp.y, e.x - interp.x);
                        if (angleEnd <= angleStart)
                            angleEnd += (float)Math.PI * 2;

                        var arcLength = (angleEnd - angleStart) / 6; // Amount of lines used to draw arc

                        for (int i = 0; i <= 6; i++)
                        {
                            var angle = angleStart + i * arcLength;

                            var x = interp.x + t.radius * (float)Math.Cos(angle);
                            var y = interp.y + t.radius * (float)Math.Sin(angle);
                            path.LineTo(new SKPoint(x, y));

                            if (i == 0) // Start line patch anew to prevent pattern shift
                            {
                                p.canvas.DrawPath(path, paint);
                                path = new SKPath();
                                path.MoveTo(new SKPoint(x, y));
                            }

                            if (i == 5) // End line patch and start new one to prevent pattern shift for continuing arc
                            {
                                // The first five arc segments are drawn solid; the sixth joins the
                                // next path and is drawn with the dash.
                                paint.PathEffect = null;
                                p.canvas.DrawPath(path, paint);
                                path = new SKPath();
                                path.MoveTo(new SKPoint(x, y));
                                paint.PathEffect = whitePath; 
                            }
                        }
                    }

                    // The remaining path, from the last arc end to B, is drawn with the same dash
                    // array.
                    paint.PathEffect = whitePath;
                    path.LineTo(B.ToSKPoint());
                    p.canvas.DrawPath(path, paint);
                }
                else if (onderbroken)
                {
                    // Half der striping, offset from ends of the line, len of dash part:
                    float offsetA = 70f;

                    // cm thickness of both lines, doubled line pixel width
                    float offsetF = 30f;

                    // Stubs end 70 units in from each end; on a line shorter than 140 units they
                    // overlap.
                    Vec2f line_start_end = A + AB * offsetA;
                    Vec2f line_end_start = B - AB * offsetA;

                    // Offset per side of the two outer lines.
                    Vec2f outwardOfs = AB.Perpendicular() * offsetF;

                    // Clears any leiding dash so the stubs and ticks are solid.
                    paint.PathEffect = null;

                    // Outer lines
                    // Line from node to X cm from there.
                    p.canvas.DrawLine(A.ToSKPoint(), line_start_end.ToSKPoint(), paint);
                    // Line from X cm before end of line to end of line.
                    p.canvas.DrawLine(B.ToSKPoint(), line_end_start.ToSKPoint(), paint);

                    // Lines on the ends of the dashed part, straight, perpendicular to the original line.
                    // This start part.
                    p.canvas.DrawLine(line_start_end.x - outwardOfs.x, line_start_end.y - outwardOfs.y, 
                        line_start_end.x + outwardOfs.x, line_start_end.y + outwardOfs.y, paint);
                    // This end part.
                    p.canvas.DrawLine(line_end_start.x - outwardOfs.x, line_end_start.y - outwardOfs.y,
                        line_end_start.x + outwardOfs.x, line_end_start.y + outwardOfs.y, paint);
                }
                else
                {
                    // Without jumps or onderbroken this is a single stroke, dashed for leiding and
                    // solid otherwise.
                    p.canvas.DrawLine(a, b, paint);
                }
            }

            if (arrowL || arrowR)
            {
                // Here option is the looked-up settings, not the text. OT_ names get full-size
                // heads and others 0.8: at scale 1 a non-OT head is 25.6 wide and 12.8 high.
                float arrowHeadQ = option.name.Contains("OT_") ? 1.0f : 0.8f;
                float headHeight = 16f * arrowHeadQ * scale;
                float headWidth = 32f * arrowHeadQ * scale;

                if (arrowL)
                {
                    p.DrawArrow(endpoints[1].pos, endpoints[0].pos, paint.Color, width / realScale, headWidth, headHeight, lineType == LineType.leiding);
                }
                if (arrowR)
                {
                    p.DrawArrow(endpoints[0].pos, endpoints[1].pos, paint.Color, width / realScale, headWidth, headHeight, lineType == LineType.leiding);
                }
            }

            // Draw the direction arrow for pipes
            float minLength = scale != 1 ? 20f : 130f;
            // The direction arrow needs a line longer than 20 units with a custom scale or 130
            // without. With no stored crossings GetPipeArrowPositionFactor centres it at 0.5.
            if (lineType == LineType.leiding && !onderbroken && l > minLength)
            {
                // 24 × scale units each; non-OT pipes use 0.8 of these sizes and of the stroke
                // width and pass false as the OT flag.
                float arrowLength = 60f / 2.5f * scale;
                float arrowWidth = 60f / 2.5f * scale;

                // Calculate optimal arrow position
                float optimalPosition = GetPipeArrowPositionFactor(intersectionPcts, l);

                if (option.name.Contains("OT_"))
                {
                    p.DrawDirectionArrow(endpoints[0].pos, endpoints[1].pos, option.lineColor,
                        width / realScale, arrowWidth, arrowLength, true, flipped, optimalPosition);
                }
                else
                {
                    p.DrawDirectionArrow(endpoints[0].pos, endpoints[1].pos, option.lineColor,
                        width * 0.8f / realScale, arrowWidth * 0.8f, arrowLength * 0.8f, false, flipped, optimalPosition);
                }
            }

            else if (lineType == LineType.afvoergeul)
            {
                // As with leiding, the option's colour and width are written back into the fields;
                // the central dashed stroke uses afvoerGeulWidth × scale instead.
                LineColor = option.lineColor;
                width = option.LineWidth;
                paint.Color = LineColor;
                if (GetSelected() || highlighted) paint.Color = GlobalStyle.selectColor;
                if (isPreview)
                    paint.Color = paint.Color.WithAlpha(GlobalStyle.previewAlpha);

                paint.StrokeWidth = GlobalStyle.afvoerGeulWidth * scale;

                if (l == 0)
                    l = 1;

                // The canvas moves to A and rotates so the line lies on the positive x axis from 0
                // to l; the matching rotate and translate at the end undo this in reverse order
                // and must stay paired.
                p.canvas.Translate(A.x, A.y);
                // Dividing by π/180 converts an angle in radians to the degrees RotateDegrees
                // expects.
                var ANG = AB.GetAngle() / (Math.PI/180);
                p.canvas.RotateDegrees((float)ANG);

                SKPath path = new SKPath();

                // Create a line from the start length to the end length, i.e. apply the width
                path.MoveTo(new Vec2f(Math.Max(extraLengthPerSide[0], extraLengthPerSide[2]), 0.0f).ToSKPoint());
                // The centre line starts at the later of the two start offsets and ends at the
                // earlier of the two end offsets, so it stays inside the outline.
                path.LineTo(new Vec2f(l + Math.Min(extraLengthPerSide[1], extraLengthPerSide[3]), 0.0f).ToSKPoint());

                paint.IsStroke = true;

                // The first interval shrinks with zoom like a stroke width, while the others grow
                // with scale only: intervals {10, 5} with scale 1 and p.scale 0.5 give {20, 5}.
                float[] actualIntervals = new float[option.dashIntervals.Length];
                for (int i = 0; i < actualIntervals.Length; i++)
                {
                    if (i == 0)
                        actualIntervals[i] = option.dashIntervals[i] / realScale;
                    else
                        actualIntervals[i] = option.dashIntervals[i] * scale;
                }

                var path2 = SKPathEffect.CreateDash(actualIntervals, 0);
                paint.PathEffect = path2;


                //Draw central dashed line
                p.canvas.DrawPath(path, paint);

                // The outline is solid and uses the normal width-based stroke.
                paint.PathEffect = null;

                paint.StrokeWidth = width / realScale;

                // Half the channel width; the outline is a rectangle from -wOfsx to +wOfsx across
                // the line, with each corner shifted by its own extraLengthPerSide entry.
                float wOfsx = GlobalStyle.afvoerGeulWidth * 0.5f * scale;

                //Draw boundary lines
                var TLF = new Vec2f(extraLengthPerSide[0], wOfsx).ToSKPoint();
                var TRF = new Vec2f(l + extraLengthPerSide[1], wOfsx).ToSKPoint();
                var DLF = new Vec2f(extraLengthPerSide[2], -wOfsx).ToSKPoint();
                var DRF = new Vec2f(l + extraLengthPerSide[3], -wOfsx).ToSKPoint();

                p.canvas.DrawLine(TLF, TRF, paint );
                p.canvas.DrawLine(DLF, DRF, paint);

                p.canvas.DrawLine(TLF, DLF, paint);
                p.canvas.DrawLine(TRF, DRF, paint);


                p.canvas.RotateDegrees((float)-ANG);
                p.canvas.Translate(-A.x, -A.y);
            }
            
            if (floor != "")
            {
                // The label is placed 40 units along Perpendicular from the midpoint, and the
                // canvas translation is undone right after drawing.
                float fsize = 30;

                Vec2f midPoint = (endpoints[0].pos + endpoints[1].pos) * 0.5f;

                Vec2f ABAngle = (endpoints[1].pos - endpoints[0].pos).Normalized().Perpendicular();
                float distance = 40f;

                Vec2f polyMidPos = midPoint + ABAngle * distance;

                p.canvas.Translate(polyMidPos.x, polyMidPos.y);

                SKPaint transparentpaint = new SKPaint();
                // Starts from the current paint colour, which for leiding and afvoergeul is the
                // option colour by now.
                transparentpaint.Color = paint.Color;
                if (GetSelected() || highlighted) transparentpaint.Color = GlobalStyle.selectColor;
                if (isPreview)
                    transparentpaint.Color = transparentpaint.Color.WithAlpha(GlobalStyle.previewAlpha);

                var font = new SKFont();
                font.Size = fsize;

                bool isOtl = this.option.Contains("OT_");
                // Bold only when the option text contains "OT_".
                font.Embolden = isOtl;

                var poly = SKTextBlob.Create(" " + floor, font, new SKPoint());

                // Moves the baseline down by 0.31 × font size, which is 9.3 units at size 30.
                p.canvas.DrawText(poly, 0, fsize * 0.31f, transparentpaint);

                p.canvas.Translate(-polyMidPos.x, -polyMidPos.y);

            }

            // Shows the endpoint distance as a whole number plus " cm" (123.6 gives "124 cm"),
            // starting at the midpoint, over a rectangle of the text bounds filled with
            // whiteColorTransparant.
            if (GetSelected() || highlighted || isPreview)
            {
                SKPaint fillP = new SKPaint();
                fillP.Color = GlobalStyle.whiteColorTransparant;
                SKPaint strokeP = new SKPaint();
                strokeP.Color = GlobalStyle.blackColor;
                SKFont font = new SKFont();
                font.Size = 20f;

                Vec2f midPoint = (endpoints[0].pos + endpoints[1].pos) * 0.5f;
                float BAd = (endpoints[1].pos - endpoints[0].pos).GetLengthF();

                SKTextBlob poly = SKTextBlob.Create((BAd.ToString("0") + " cm"), font, midPoint.ToSKPoint());
                SKRect tb = poly.Bounds;
                p.canvas.DrawRect(tb, fillP);
                p.canvas.DrawText(poly, 0, 0, strokeP);
            }
        }

        /// <summary>
        /// Draws onto a PDFsharp page in stages: an onderbroken shortcut, pen choice, the stroke
        /// with jump arcs, end arrowheads, the pipe direction arrow or afvoergeul outline, then the
        /// floor label.
        /// </summary>
        public void DrawPDF(XGraphics gfx, float scale, float lineThicknessScale, bool isTemplate = false)
        {
            // Returns without drawing when an endpoint is missing, unlike Draw.
            if (endpoints.Length != 2 || endpoints[0] == null || endpoints[1] == null) return;

            Vec2f A = endpoints[0].pos;
            Vec2f B = endpoints[1].pos;
            Vec2f AB = B - A;
            float l = AB.GetLengthF();
            AB = AB.Normalized();

            // We normalize the size with global style, because GRB does not apply any scaling to facilities.
            float localScaling = GetCustomScaling() * lineThicknessScale;

            // Exact RGBA equality, so a verharding colour with any channel changed no longer
            // counts.
            bool isVerharding = LineColor.Red == GlobalStyle.verhardingColor.Red && LineColor.Green == GlobalStyle.verhardingColor.Green &&
                                    LineColor.Blue == GlobalStyle.verhardingColor.Blue && LineColor.Alpha == GlobalStyle.verhardingColor.Alpha;

            // Verharding and opaque black lines ignore custom scaling and use width directly,
            // capped at MaxPDFLineStrokeWidth.
            bool isBlackLine = isVerharding || (LineColor.Red == 0 && LineColor.Green == 0 && LineColor.Blue == 0 && LineColor.Alpha == 255);

            bool isOverstortToilet = false;
            if (!string.IsNullOrEmpty(GRBID) && lineType == LineType.line)
            {
                var normalized = GRBID;
                isOverstortToilet = normalized.StartsWith("ADP.", StringComparison.OrdinalIgnoreCase) ||
                                    normalized.StartsWith("GBG.", StringComparison.OrdinalIgnoreCase) ||
                                    normalized.StartsWith("GBA.", StringComparison.OrdinalIgnoreCase);
            }

            // finalWidthScaling is 1 for black lines and localScaling otherwise; globalLineScale
            // starts from it and is replaced once option text is present.
            float finalWidthScaling = isBlackLine ? 1f : localScaling;
            float globalLineScale = 1f * finalWidthScaling;

            // Uses the same 70-unit stubs and 60-unit ticks as Draw. The width priority is
            // overstort, then black, then scaled width, each capped, and the early return means no
            // arrows, jumps or floor label follow.
            if (onderbroken)
            {
                // onderbroken line: two outer lines and two perpendicular end strokes
                float offsetA = 70f;    // afstand van knoop tot begin ontbrekende deel
                float offsetF = 30f;    // half de dikte van beide lijnen bijeen

                Vec2f line_start_end = A + AB * offsetA;
                Vec2f line_end_start = B - AB * offsetA;

                Vec2f offset = AB.Perpendicular() * offsetF;

                XColor lineColor = XColor.FromArgb(LineColor.Alpha, LineColor.Red, LineColor.Green, LineColor.Blue);
                float dynamicWidth = width * finalWidthScaling;
                float remappedDynamicWidth = Math.Min(dynamicWidth, GlobalStyle.MaxPDFLineStrokeWidth);
                
                // The overstort width is OTThickness divided by lineThicknessScale, with the
                // divisor held at 0.0001 or more so a zero scale cannot divide by zero.
                float finalLineWidth = isOverstortToilet ? Math.Min(GlobalStyle.OTThickness / Math.Max(lineThicknessScale, 0.0001f), GlobalStyle.MaxPDFLineStrokeWidth) : 
                    isBlackLine ? Math.Min(width, GlobalStyle.MaxPDFLineStrokeWidth) : remappedDynamicWidth;

                XPen onderbrokenPen = new XPen(lineColor, finalLineWidth);

                gfx.DrawLine(onderbrokenPen, A.x, A.y, line_start_end.x, line_start_end.y);
                gfx.DrawLine(onderbrokenPen, B.x, B.y, line_end_start.x, line_end_start.y);

                gfx.DrawLine(onderbrokenPen, line_start_end.x - offset.x, line_start_end.y - offset.y,
                    line_start_end.x + offset.x, line_start_end.y + offset.y);
                gfx.DrawLine(onderbrokenPen, line_end_start.x - offset.x, line_end_start.y - offset.y,
                    line_end_start.x + offset.x, line_end_start.y + offset.y);

                return;
            }

            LeidingDefaultSettings option = LeidingDefaultSettings.empty;
            if (!this.option.IsNullOrEmpty())
            {
                option = LeidingDefaultSettings.GetOptionByName(this.option, true);
                // The option's width times the scaling, tripled for leiding in templates:
                // LineWidth 2, scaling 1 and a template give 6.
                globalLineScale = option.LineWidth * finalWidthScaling;
                if (isTemplate && lineType == LineType.leiding)
                {
                    globalLineScale = 3f * globalLineScale;
                }
            }

            // Identify lines that should use the OT uniform thickness
            bool isOTOrWarning = lineType == LineType.line && 
                        !string.IsNullOrEmpty(this.option) && 
                        (this.option.Contains("afvoerVrijeUitloop", StringComparison.OrdinalIgnoreCase) || 
                        arrowL || arrowR);

            // Identify OT (Overstortleiding) lines
            bool isOT = isOTOrWarning && this.option.Contains("OT_");

            // Only leiding and line types get arrowheads; their size is computed again the same
            // way in the arrowhead block below.
            bool hasArrows = (lineType == LineType.leiding || lineType == LineType.line) && (arrowL || arrowR);
            if (hasArrows)
            {
                // Calculate arrow dimensions like SkiaSharp
                float arrowHeadQ = !string.IsNullOrEmpty(this.option) && this.option.Contains("OT_") ? 1.0f : 0.8f;
                float arrowWidth = 36f * arrowHeadQ * localScaling / lineThicknessScale;  // Half-width B (headWidth / 2)

                if (this.option.Contains("OT_")) 
                {
                    arrowWidth *= 0.6f; // Match reduction in width during SkiaSharp rendering
                }

                // Shorten the line so it ends at the arrow head.
                float pipeDrawWidth = lineType == LineType.leiding ? Math.Min(globalLineScale, GlobalStyle.MaxPDFPipeStrokeWidth) : isOTOrWarning ? (isOT ? GlobalStyle.OTThickness : 1f) * finalWidthScaling : width * finalWidthScaling;
                float halfLineWidth = pipeDrawWidth * 0.5f; 
                
                // The drawn end moves back by the head length plus half the stroke; with an empty
                // option, localScaling and lineThicknessScale 1 and width 2 this is 28.8 + 1 =
                // 29.8. Only the local A and B move, and arrowheads stay at the dots.
                float distToHeadEnd = arrowWidth + halfLineWidth;

                if (arrowL) A += AB * distToHeadEnd;       // Start arrow adds distance to tail
                if (arrowR) B -= AB * distToHeadEnd;       // End arrow subtracts distance from target
            }

            XColor xcolor = XColor.FromArgb(LineColor.Alpha, LineColor.Red, LineColor.Green, LineColor.Blue);

            // The default stroke is the scaled width; for isOTOrWarning lines it becomes
            // OTThickness × scaling when isOT holds and a fixed 1 otherwise.
            float drawWidth = width * finalWidthScaling;
            float remappedDrawWidth = GlobalStyle.MaxPDFLineStrokeWidth;
            
            if (isOTOrWarning)
            {
                drawWidth = (isOT ? GlobalStyle.OTThickness : 1f) * finalWidthScaling;
                if (!isOT)
                {
                    drawWidth = 1f; // thin lines
                }
            }
            // Priority: overstort width, then the capped raw width for black lines, then drawWidth
            // capped at MaxPDFLineStrokeWidth.
            float finalWidth = isOverstortToilet ? Math.Min((GlobalStyle.OTThickness) / Math.Max(lineThicknessScale, 0.0001f), GlobalStyle.MaxPDFLineStrokeWidth) : 
                isBlackLine ? Math.Min(width, GlobalStyle.MaxPDFLineStrokeWidth) : Math.Min(drawWidth, remappedDrawWidth);
                
            XPen pen = new XPen(xcolor, finalWidth);
            pen.LineCap = XLineCap.Round;

            // Handle pipes separately using their native option settings
            if (lineType == LineType.leiding)
            {
                // Leiding takes colour, width and dashes from the option instead of LineColor;
                // xcolor is reused later for arrowheads, the direction arrow and the floor label.
                xcolor = XColor.FromArgb(option.lineColor.Alpha, option.lineColor.Red, option.lineColor.Green, option.lineColor.Blue);
                float pipeMaxW = GlobalStyle.MaxPDFPipeStrokeWidth;
                float finalPipeWidth = Math.Min(globalLineScale, pipeMaxW);
                
                pen = new XPen(xcolor, finalPipeWidth);
                pen.LineCap = XLineCap.Round;

                // XGraphics applies dash intervals relative to the stroke width,
                // so we divide dash intervals by the stroke width.
                if (option.dashIntervals != null && option.dashIntervals.Length > 0)
                {
                    // Example: intervals {20, 10} at a pen width of 4 become {5, 2.5}.
                    pen.DashPattern = option.dashIntervals
                        .Select(x => (double)x / Math.Max(finalPipeWidth, 0.0001f))
                        .ToArray();
                }
            }

            // PDF crossings are recomputed here with 1.5× radii instead of being read from
            // intersectionPcts.
            if (jumps.Count > 0 && !onderbroken)
            {
                var intersections = GetJumpIntersectionPcts(true);
                if (intersections.Count > 0)
                {
                    // curPos is the fraction drawn so far; each crossing adds a straight piece up
                    // to its gap, skipped when gaps overlap, and a half-circle arc across it.
                    float curPos = 0f;
                    foreach (var (pct, radius) in intersections)
                    {
                        float pctGap = radius / l;
                        float pctCenter = pct;
                        // Fractions near or beyond the ends are clamped so the gap fits inside 0
                        // to 1, rather than being skipped as in Draw.
                        if (pctCenter < pctGap) pctCenter = pctGap;
                        else if (pctCenter > 1f - pctGap) pctCenter = 1f - pctGap;
                        float pctStart = pctCenter - pctGap;
                        float pctEnd = pctCenter + pctGap;
                        if (pctStart > curPos)
                        {
                            // Positions use l as measured before any arrow shortening, starting
                            // from the possibly shortened A.
                            Vec2f s = A + AB * curPos * l;
                            Vec2f e = A + AB * pctStart * l;
                            gfx.DrawLine(pen, s.x, s.y, e.x, e.y);
                        }
                        Vec2f interp = A + AB * pctCenter * l;
                        // The arc starts on the A side of the centre and turns six times by π/6,
                        // 180° in all, drawn with the same pen as the line.
                        float baseAngle = (float)Math.Atan2(AB.y, AB.x) + (float)Math.PI;
                        float stepAngle = (float)Math.PI / 6f;
                        Vec2f prev = new Vec2f(interp.x + radius * (float)Math.Cos(baseAngle), interp.y + radius * (float)Math.Sin(baseAngle));
                        for (int i = 1; i <= 6; i++)
                        {
                            float ang = baseAngle + stepAngle * i;
                            Vec2f poi = new Vec2f(interp.x + radius * (float)Math.Cos(ang), interp.y + radius * (float)Math.Sin(ang));
                            gfx.DrawLine(pen, prev.x, prev.y, poi.x, poi.y);
                            prev = poi;
                        }
                        curPos = pctEnd;
                    }
                    // The tail runs from the last gap to the possibly shortened B.
                    if (curPos < 1f)
                    {
                        Vec2f s = A + AB * curPos * l;
                        Vec2f e = B;
                        gfx.DrawLine(pen, s.x, s.y, e.x, e.y);
                    }
                }
                else
                {
                    gfx.DrawLine(pen, A.x, A.y, B.x, B.y);
                }
            }
            else if (lineType != LineType.afvoergeul)
            {
                // afvoergeul gets no plain stroke here; its outline is drawn further down.
                gfx.DrawLine(pen, A.x, A.y, B.x, B.y);
            }

            // Draw Direction Arrowheads on permitted line objects
            if (hasArrows)
            {
                // Head size is 18 long and 36 wide, times arrowHeadQ and localScaling /
                // lineThicknessScale, with the OT width reduced to 0.6.
                float arrowHeadQ = !string.IsNullOrEmpty(this.option) && this.option.Contains("OT_") ? 1.0f : 0.8f;
                float arrowLength = 18f * arrowHeadQ * localScaling / lineThicknessScale;
                float arrowWidth = 36f * arrowHeadQ * localScaling / lineThicknessScale;

                if (this.option.Contains("OT_")) 
                {
                    arrowWidth *= 0.6f;
                }

                // Use the line width to compute the tip offset
                float pipeDrawWidth = lineType == LineType.leiding ? Math.Min(globalLineScale, GlobalStyle.MaxPDFPipeStrokeWidth) : finalWidth;
                // Half the pen width becomes the tip offset, so the outline drawn around the
                // triangle ends at the dot and not past it.
                XPen arrowPen = new XPen(xcolor, pipeDrawWidth);
                arrowPen.LineCap = XLineCap.Round;
                float halfPipeWidth = (float)(arrowPen.Width * 0.5);

                // The values go into DrawPDFArrow's (arrowLength, arrowWidth) slots in this order,
                // so the 36-based value sets the head length along the line, matching the
                // shortening above.
                if (arrowL) DrawPDFArrow(gfx, endpoints[1].pos, endpoints[0].pos, arrowPen, arrowWidth, arrowLength, halfPipeWidth);
                if (arrowR) DrawPDFArrow(gfx, endpoints[0].pos, endpoints[1].pos, arrowPen, arrowWidth, arrowLength, halfPipeWidth);
            }

            // Needs more than 70 units with custom scaling or 130 without; placement reads
            // intersectionPcts from the last Draw call, which this method does not update.
            float minLength = localScaling != 1 ? 70f : 130f;
            if (lineType == LineType.leiding && !onderbroken && l > minLength)
            {
                // With localScaling = customScale × lineThicknessScale, both sizes reduce to 39 ×
                // customScale.
                float pdfArrowLength = 39f * localScaling / lineThicknessScale;
                float pdfArrowWidth = 39f * localScaling / lineThicknessScale;

                // Calculate optimal arrow position to avoid intersections
                float pdfOptimalPosition = GetPipeArrowPositionFactor(intersectionPcts, l);

                if (!string.IsNullOrEmpty(this.option) && this.option.Contains("OT_"))
                {
                    XPen arrowPen = new XPen(xcolor, Math.Min(globalLineScale, GlobalStyle.MaxPDFPipeStrokeWidth));
                    arrowPen.LineCap = XLineCap.Round;
                    DrawPDFDirectionArrow(gfx, A, B, arrowPen, pdfArrowWidth, pdfArrowLength, true, flipped, pdfOptimalPosition);
                }
                else
                {
                    XPen arrowPen = new XPen(xcolor, Math.Min(globalLineScale * 0.8f, GlobalStyle.MaxPDFPipeStrokeWidth));
                    arrowPen.LineCap = XLineCap.Round;
                    DrawPDFDirectionArrow(gfx, A, B, arrowPen, pdfArrowWidth * 0.8f, pdfArrowLength * 0.8f, false, flipped, pdfOptimalPosition);
                }
            }

            else if (lineType == LineType.afvoergeul)
            {
                // The option colour is applied, and the channel width scales like the line widths
                // and is capped at MaxPDFLineStrokeWidth.
                xcolor = XColor.FromArgb(option.lineColor.Alpha, option.lineColor.Red, option.lineColor.Green, option.lineColor.Blue);
                float grateBaseWidth = (GlobalStyle.afvoerGeulWidth * localScaling) / lineThicknessScale;
                float afvoergeulMaxW = GlobalStyle.MaxPDFLineStrokeWidth;
                float remappedAfvoergeulWidth = Math.Min(grateBaseWidth, afvoergeulMaxW);
                
                XPen grateLinePen = new XPen(xcolor, remappedAfvoergeulWidth);
                grateLinePen.LineCap = XLineCap.Flat;

                // Scale the central grate dash intervals with the width
                if (option.dashIntervals != null && option.dashIntervals.Length > 0)
                {
                    grateLinePen.DashStyle = XDashStyle.Dash;
                    // Dashes are divided by the uncapped base width, while the pen uses the capped
                    // width.
                    grateLinePen.DashPattern = option.dashIntervals
                        .Select(x => (double)x / Math.Max(grateBaseWidth, 0.0001f))
                        .ToArray();
                }

                // Start and end points along central line
                Vec2f start = A + AB * extraLengthPerSide[0];
                // Unlike Draw, the centre line uses only the positive-side offsets [0] and [1].
                Vec2f end = A + AB * (l + extraLengthPerSide[1]);

                // Draw dashed central grate line
                gfx.DrawLine(grateLinePen, start.x, start.y, end.x, end.y);

                // Draw outer side boundary lines
                float sideHalfW = Math.Min((width - 0.5f) * 2f * localScaling / lineThicknessScale, GlobalStyle.MaxPDFLineStrokeWidth);
                // Outline stroke is (width - 0.5) × 2 × localScaling / lineThicknessScale, capped;
                // width 1.5 at neutral scaling gives 2.
                XPen outerPen = new XPen(xcolor, sideHalfW);
                outerPen.LineCap = XLineCap.Flat;

                // Corners sit at half the capped channel width on each side, each shifted along
                // the line by its own offset.
                float offsetW = remappedAfvoergeulWidth / 2f;
                Vec2f topS = A + AB * extraLengthPerSide[0] + AB.Perpendicular() * offsetW;
                Vec2f topE = A + AB * (l + extraLengthPerSide[1]) + AB.Perpendicular() * offsetW;
                Vec2f botS = A + AB * extraLengthPerSide[2] - AB.Perpendicular() * offsetW;
                Vec2f botE = A + AB * (l + extraLengthPerSide[3]) - AB.Perpendicular() * offsetW;

                // Outer top boundary
                gfx.DrawLine(outerPen, topS.x, topS.y, topE.x, topE.y);
                // Outer bottom boundary
                gfx.DrawLine(outerPen, botS.x, botS.y, botE.x, botE.y);
                // Start perpendicular sides
                gfx.DrawLine(outerPen, topS.x, topS.y, botS.x, botS.y);
                // End perpendicular sides
                gfx.DrawLine(outerPen, topE.x, topE.y, botE.x, botE.y);
            }

            if (!string.IsNullOrEmpty(floor))
            {
                // Same placement as in Draw, but not bold and with no baseline shift; the colour
                // is xcolor, so the option colour for leiding and afvoergeul.
                float fsize = 30f;
                Vec2f midPoint = (endpoints[0].pos + endpoints[1].pos) * 0.5f;
                Vec2f ABAngle = (endpoints[1].pos - endpoints[0].pos).Normalized().Perpendicular();
                float distance = 40f;
                Vec2f polyMidPos = midPoint + ABAngle * distance;

                XFont xfont = new XFont("Arial", fsize);
                XSolidBrush brush = new XSolidBrush(xcolor);
                gfx.DrawString(" " + floor, xfont, brush, polyMidPos.x, polyMidPos.y);
            }
        }

        /// <summary>
        /// Returns a fraction for the direction arrow: 0.1 past the furthest arc end below 0.65,
        /// and never less than 0.5. A crossing at 0.5 with radius 15 on 300 units ends at 0.55 and
        /// gives 0.65; an empty list gives 0.5.
        /// </summary>
        private float GetPipeArrowPositionFactor(List<(float pct, float radius)> intersections, float lineLength)
        {
            if (intersections.Count == 0)
                return 0.5f; // Default to center if no intersections

            float maxPosition = 0f;
            foreach (var intersection in intersections)
            {
                float pctGap = intersection.radius / lineLength;
                float intersectionEnd = intersection.pct + pctGap;
                if (intersectionEnd > maxPosition && intersectionEnd < 0.65f)
                {
                    maxPosition = intersectionEnd;
                }
            }

            return Math.Max(maxPosition + 0.1f, 0.5f);
        }

        private void DrawPDFDirectionArrow(XGraphics gfx, Vec2f start, Vec2f end, XPen pen, float arrowLength, float arrowWidth, bool isOT, bool flipped, float positionFactor)
        {
            // Swapping the points reverses both the arrow direction and the point at which the
            // position fraction is measured.
            if (flipped)
            {
                // Swap start and end points to flip the arrow direction
                Vec2f temp = start;
                start = end;
                end = temp;
            }

            Vec2f direction = (end - start).Normalized();

            // Use the provided position factor
            float positionPercent = positionFactor;

            // positionFactor 0.5 puts the shaft start at the midpoint, and the tip lies
            // arrowLength further along.
            Vec2f arrowPos = start + (end - start) * positionPercent;
            Vec2f arrowTip = arrowPos + direction * arrowLength;

            // Each barb is the direction rotated by ±30°, scaled to arrowWidth and subtracted from
            // the tip, so it points back from the tip.
            float headOffsetAngle = (float)(Math.PI / 6f); // 30 degrees
            float headOffset = arrowWidth;

            Vec2f headLeft = arrowTip - new Vec2f(
                (float)(headOffset * (Math.Cos(headOffsetAngle) * direction.x - Math.Sin(headOffsetAngle) * direction.y)),
                (float)(headOffset * (Math.Sin(headOffsetAngle) * direction.x + Math.Cos(headOffsetAngle) * direction.y)));

            Vec2f headRight = arrowTip - new Vec2f(
                (float)(headOffset * (Math.Cos(-headOffsetAngle) * direction.x - Math.Sin(-headOffsetAngle) * direction.y)),
                (float)(headOffset * (Math.Sin(-headOffsetAngle) * direction.x + Math.Cos(-headOffsetAngle) * direction.y)));

            // OT/Pompdruk specific translation
            if (isOT)
            {
                // Only the shaft start moves 15 units back, after the barbs are fixed, so OT
                // shafts are 15 units longer with the same head.
                float OTEdge = 15;
                arrowPos -= direction * OTEdge;
            }

            // Draw the arrow
            gfx.DrawLine(pen, arrowPos.x, arrowPos.y, arrowTip.x, arrowTip.y);
            gfx.DrawLine(pen, arrowTip.x, arrowTip.y, headLeft.x, headLeft.y);
            gfx.DrawLine(pen, arrowTip.x, arrowTip.y, headRight.x, headRight.y);
        }
        /// <summary>
        /// Fills a triangle whose apex sits tipOffset before end, with its base arrowLength behind
        /// the apex and arrowWidth across, half on each side.
        /// </summary>
        private void DrawPDFArrow(XGraphics gfx, Vec2f start, Vec2f end, XPen pen, float arrowLength, float arrowWidth, float tipOffset)
        {
            // Unit direction from start to end
            Vec2f dir = (end - start).Normalized();
            Vec2f perp = dir.Perpendicular();

            // Apex of the triangle arrowhead
            Vec2f apex = end - dir * tipOffset;

            // Base center and left/right base points of the arrowhead
            Vec2f basePos = apex - dir * arrowLength;
            Vec2f leftPt = basePos + perp * (arrowWidth * 0.5f);
            Vec2f rightPt = basePos - perp * (arrowWidth * 0.5f);

            XPoint[] points = new XPoint[] {
                new XPoint(apex.x, apex.y),
                new XPoint(leftPt.x, leftPt.y),
                new XPoint(rightPt.x, rightPt.y)
            };

            XBrush brush = new XSolidBrush(pen.Color);
            gfx.DrawPolygon(pen, brush, points, XFillMode.Winding);
        }
        
        /// <summary>
        /// Crossing fractions of every non-null jump with this line, each paired with an arc
        /// radius, sorted ascending; isPDF multiplies both radii by 1.5.
        /// </summary>
        public List<(float pct, float radius)> GetJumpIntersectionPcts(bool isPDF = false)
        {
            var jumpRadius = 6f * (isPDF ? 1.5f : 1);
            var leidingRadius = 15f * (isPDF ? 1.5f : 1);

            List<(float, float)> ret = new List<(float, float)>();
            foreach (LineObject jump in this.jumps)
            {
                if (jump != null)
                {
                    float? tim = this.GetIntersectionWithLine(jump);
                    if (tim != null)
                    {
                        bool isLeiding = jump.lineType == LineType.leiding;
                        // A jump of lineType leiding gets jumpRadius (6, or 9 in PDF) and any
                        // other gets leidingRadius (15, or 22.5).
                        ret.Add(((float)tim, isLeiding ? jumpRadius : leidingRadius));
                    }
                }
            }

            // OrderBy is stable, so crossings at equal fractions keep the order of the jumps list.
            ret = ret.OrderBy(x => x.Item1).ToList();
            return ret;
        }

        /// <summary>
        /// Distance from p to segment AB, with the projection parameter clamped to EdgeCutoff and 1
        /// - EdgeCutoff; when EdgeCutoff exceeds 0.5 the parameter is always EdgeCutoff.
        /// </summary>
        public float GetMinDist(Vec2f A, Vec2f B, Vec2f p, float EdgeCutoff)
        {
            float l2 = (B - A).GetLengthF() * (B - A).GetLengthF();
            float t = Math.Max(0 + EdgeCutoff, Math.Min(1 - EdgeCutoff, (float)Vec2f.DotProduct(p - A, B - A) / l2));
            return ((A + (B - A) * t) - p).GetLengthF();
        }


        /// <summary>
        /// A highlighted endpoint makes this return false, so hovering a dot takes precedence over
        /// the line.
        /// </summary>
        public bool IsHover(PlanView p, Vec2f worldpos)
        {
            if (endpoints[0].highlighted || endpoints[1].highlighted)
                return false;

            Vec2f A = endpoints[0].pos;
            Vec2f B = endpoints[1].pos;


            float wholeLength = (B - A).GetLengthF();
            // The cutoff keeps the nearest point away from the ends: width 10 on a 200-unit line
            // gives 0.1, so distances are measured from between 20 and 180 units along the line.
            float EdgeCutoff = width * 2 / wholeLength;
            float dist = GetMinDist(A, B, worldpos, EdgeCutoff);

            float lineSize = 0;

            // Plain lines add half their width divided by p.scale, while wall, leiding and
            // afvoergeul add half their width in world units.
            if (lineType == LineType.line)
                lineSize = width * 0.5f / p.scale; //hard to click
            if (lineType == LineType.wall || lineType == LineType.leiding || lineType == LineType.afvoergeul)
                lineSize = width * 0.5f;

            // snapDist is divided by p.scale, so the pick radius in world units changes with
            // p.scale.
            float maxLengths = Global.snapDist / p.scale + lineSize;

            if (dist < maxLengths)
                return true;


            return false;
        }

        public void CalcBoundingRect()
        {
        }

    }
}
