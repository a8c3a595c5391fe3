/*
 * Represents a point on the plan that is either a plain dot or a placed insert chosen by the
 * option string, with optional number text, floor note, rotation, custom scale and color override.
 * The option string drives almost all behaviour: GetInnerText, Draw (SkiaSharp on screen) and
 * DrawPDF (PdfSharp export) look up its settings through ObjectSettings.GetPutOptionByName and
 * pick a drawing branch by substring tests, so the order of those tests matters. Line connections
 * stored in WandConnecties make both renderers fill the gaps between neighbouring connected lines
 * before the dot itself is drawn. ToJObject, AppendJson and the JSON constructor write and read
 * the same fields. IsLeftover, CanDegrade and Degrade decide whether an unconnected dot is removed
 * or reduced to a plain zero-size circle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Media;
using SkiaSharp;
using Topten.RichTextKit;
using Newtonsoft.Json.Linq;
using SkiaSharp.Views.Desktop;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;


namespace ObriZa
{
    public class DotObject : Primitive, IPrimitive
    {
        /// <summary>
        /// Besides the drawn diameter or side length, this value is the side of the bounding
        /// square, the minimum hover radius and the text offset in both renderers; Degrade sets it
        /// to 0, and DrawPDF then skips the dot shape.
        /// </summary>
        public float size = 15;		// World size of dot
        /// <summary>
        /// Fill color of plain dots. Draw uses it only when the option is empty, "BT" or "OT";
        /// inserts take their color from ObjectSettings.lineColor instead.
        /// </summary>
        public SKColor color = GlobalStyle.blackColor;
        public DotShape shape;	// draw shape, rectangle or circle
        /// <summary>
        /// Within this class the dot type is only stored and serialized as an int, never used for
        /// drawing.
        /// </summary>
        public DotType dotType;

        /// <summary>
        /// An empty string means a plain dot, and the bare values "BT" and "OT" also draw as plain
        /// dots. Any other value is looked up in ObjectSettings and matched by substring in the
        /// draw methods.
        /// </summary>
        public string option = ""; // identifies insert settings
        /// <summary>
        /// A null value falls back to the option's configured inner text. A non-null value, even an
        /// empty string, replaces it completely.
        /// </summary>
        public string innerTextOverride;
        /// <summary>
        /// An empty string means no floor note is drawn; SetOption turns "0" into an empty string.
        /// </summary>
        public string floor = "";

		// EXPERIMENTAL, temporary user settable scaling factor for special inserts. Not yet styled and werking.
        public string scaleStr = null;
        /// <summary>
        /// Hex color text parsed with SKColor.Parse. When it is null, empty or unparsable, the
        /// option or selection colors are used.
        /// </summary>
        public string colorOverrideStr = null;


        /// <summary>
        /// A JSON document without this key loads it as 0, not as the -1 set here.
        /// </summary>
        public int tempID = -1; // Temp id used for encoding leader details.

        /// <summary>
        /// A single paint instance is kept on the object and reused by every Draw call, so only the
        /// properties assigned during a call change between calls.
        /// </summary>
        [NonSerialized] private SKPaint paint = new SKPaint();

        /// <summary>
        /// Picks the text in three steps: a non-null override wins, then the configured text of a
        /// non-empty option, and otherwise an empty string.
        /// </summary>
        public string GetInnerText()
		{
            if(innerTextOverride != null)
            {
                return innerTextOverride;
            }
			// Get inner text to draw number in

			if (option != "")
			{
                return new string(ObjectSettings.GetPutOptionByName(option).innerText);
            }
            return "";
        }

        public List<WandConnectie> WandConnecties = new List<WandConnectie>();

		/// <summary>
		/// Each connection starts at angle 0; ang must be set elsewhere before drawing, because
		/// both renderers build the gap-filling triangles from these angles.
		/// </summary>
		public void AddWandConnectie(LineObject o) {
            WandConnectie w = new();
            w.w = o;
            w.ang = 0;
            WandConnecties.Add(w);
		}

        public DotObject() : base()
        {
        }

        /// <summary>
        /// Not serialized. When true, Draw lowers the paint alpha to GlobalStyle.previewAlpha.
        /// </summary>
        public bool isPreview = false;
        public bool isDecommissioned = false;

        /// <summary>
        /// Read only by IsLeftover, where any positive count keeps the dot.
        /// </summary>
        public int tempLineConnectionCount = 0;
        public int tempSelectedLineConnectionCount = 0;

        /// <summary>
        /// Decides removal in a fixed order: a dot attached to at least one line is never leftover,
        /// a bare "BT" or "OT" dot without lines always is, and any other dot is leftover only when
        /// CanDegrade says it cannot become a plain dot.
        /// </summary>
        public bool IsLeftover() {

            if(tempLineConnectionCount > 0)
			{  // OT_Starters without label should still be removable if they're not part of the main system.
                return false;  
			}


            if (option == "BT" || option == "OT")
            {
                return true; // Leftover BT/OT objects should always be removed.
            }

            return !CanDegrade();
            
        }

        /// <summary>
        /// Returns true when the dot carries anything worth keeping: a non-empty option, a
        /// non-empty override text or a floor. A dot with none of the three returns false.
        /// </summary>
        public bool CanDegrade()
        {
            bool hasimPutOption = option != "";
            bool noInnerText = innerTextOverride == null || innerTextOverride == "";

            if(!hasimPutOption && noInnerText && floor == "")
            {
                return false;   // can only degrage if the dot can be turned into an nopoortobject
            }

            return true;

        }

        /// <summary>
        /// Clears option, override text and floor, so GetInnerText returns "" afterwards and both
        /// renderers take the plain-dot branch. With size 0 nothing of the dot shape appears in the
        /// PDF.
        /// </summary>
        public void Degrade() { // turn into a dumb dot.
            option = "";
            innerTextOverride = null;
            floor = "";
            size = 0;
            shape = DotShape.circle;
            return;
        }


        /// <summary>
        /// The override text is stored only when given; passing null clears any earlier override,
        /// so GetInnerText falls back to the option's configured text.
        /// </summary>
        public void SetOption(string _option, string _innerTextOverride = null, string _floor = "")
        {
            option = _option;

            floor = _floor;
            // A floor of "0" is treated as no floor, so the PDF and screen floor notes are skipped
            // for it.
            if (floor == "0") floor = "";

            if (_innerTextOverride != null)
            {
                innerTextOverride = new string(_innerTextOverride);
            }
            else
            {
                innerTextOverride = null;
            }
        }

        /// <summary>
        /// The first match in the order RWA, DWA, Gemengd wins, so an option containing both "RWA"
        /// and "DWA" reports "RWA". Only the capitalised "Gemengd" is matched here.
        /// </summary>
        public string GetAfvoerType()
        {
            if (option.Contains("RWA")) return "RWA";
            if (option.Contains("DWA")) return "DWA";
            if (option.Contains("Gemengd")) return "Gemengd";
            return "";
        }

        /// <summary>
        /// Replaces every discharge-type substring in the option with the requested type, for
        /// example "X_RWA" with "DWA" becomes "X_DWA". When something was replaced, the override
        /// text is refreshed from the new option's settings.
        /// </summary>
        public void ConvertToAfvoerType(string afvoerType)
        {
            bool didSomething = false;

            if (option.Contains("RWA"))
            {
                option = option.Replace("RWA", afvoerType);
                didSomething = true;
            }

            if (option.Contains("DWA"))
            {
                option = option.Replace("DWA", afvoerType);
                didSomething = true;
            }

            if (option.Contains("Gemengd") || option.Contains("gemengd"))
            {
                option = option.Replace("Gemengd", afvoerType);
                didSomething = true;
            }

            if (didSomething)
            {
                // The lookup uses the already rewritten option, so the override text always
                // belongs to the new type.
                ObjectSettings i = ObjectSettings.GetPutOptionByName(option);
                innerTextOverride = i.innerText;
            }


            // A bare "BT" or "OT" contains no type substring, so the replacements above leave it
            // alone. Its color changes here only when it already has override text.
            if(option == "BT" || option == "OT")
            {
                if(innerTextOverride != null)
                {
                    if (afvoerType == "Gemengd" || afvoerType == "gemengd")
                    {
                        color = GlobalStyle.gemengdColor;
                    }
                    if (afvoerType == "DWA")
                    {
                        color = GlobalStyle.DWAColor;
                    }
                    if (afvoerType == "RWA")
                    {
                        color = GlobalStyle.RWAColor;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the same keys, in the same order, as AppendJson. isPreview, the wall connections
        /// and the temporary counters are not written.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject ToJObject()
        {
            Newtonsoft.Json.Linq.JObject data = new();

            data["renderOrder"] = renderOrder;
            data["size"] = size;
            data["pos"] = pos.ToJObject();
            data["angle"] = angle;
            // Color is stored as an array in R, G, B, A order.
            data["color"] = new JArray(color.Red, color.Green, color.Blue, color.Alpha);
            data["shape"] = (int)shape;
            data["dotType"] = (int)dotType;

            data["option"] = option;
            data["innerTextOverride"] = innerTextOverride;
            data["floor"] = floor;
            data["GRBID"] = GRBID;
            data["tempID"] = tempID;
            data["isDecommissioned"] = isDecommissioned;

            data["scaleStr"] = scaleStr;
            data["colorOverrideStr"] = colorOverrideStr;
            return data;
        }

        /// <summary>
        /// Compact single-line JSON built from ToJObject.
        /// </summary>
        public string ToJSON()
        {
            return ToJObject().ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Builds the same JSON as ToJSON directly into the builder, without an intermediate
        /// JObject. A key added to ToJObject and the JSON constructor must also be added here by
        /// hand, in the same order.
        /// </summary>
        public void AppendJson(StringBuilder sb)
        {
            sb.Append("{\"renderOrder\":");
            JsonStreamWriter.WriteInt(sb, renderOrder);
            sb.Append(",\"size\":");
            JsonStreamWriter.WriteFloat(sb, size);
            sb.Append(",\"pos\":");
            pos.AppendJson(sb);
            sb.Append(",\"angle\":");
            JsonStreamWriter.WriteFloat(sb, angle);
            sb.Append(",\"color\":");
            JsonStreamWriter.WriteColorArray(sb, color);
            sb.Append(",\"shape\":");
            JsonStreamWriter.WriteInt(sb, (int)shape);
            sb.Append(",\"dotType\":");
            JsonStreamWriter.WriteInt(sb, (int)dotType);
            sb.Append(",\"option\":");
            JsonStreamWriter.WriteString(sb, option);
            sb.Append(",\"innerTextOverride\":");
            JsonStreamWriter.WriteString(sb, innerTextOverride);
            sb.Append(",\"floor\":");
            JsonStreamWriter.WriteString(sb, floor);
            sb.Append(",\"GRBID\":");
            JsonStreamWriter.WriteString(sb, GRBID);
            sb.Append(",\"tempID\":");
            JsonStreamWriter.WriteInt(sb, tempID);
            sb.Append(",\"isDecommissioned\":");
            JsonStreamWriter.WriteBool(sb, isDecommissioned);
            sb.Append(",\"scaleStr\":");
            JsonStreamWriter.WriteString(sb, scaleStr);
            sb.Append(",\"colorOverrideStr\":");
            JsonStreamWriter.WriteString(sb, colorOverrideStr);
            sb.Append('}');
        }

		/// <summary>
		/// Reads the keys written by ToJObject and AppendJson, using a default for each missing
		/// key. The exception is "pos", which is read directly and passed to the Vec2f constructor.
		/// </summary>
		public DotObject(string JSON)
		{
			JObject data = JObject.Parse(JSON);
			renderOrder = DataHelpers.GetInt(data, "renderOrder", 0);
			size = DataHelpers.GetFloat(data, "size", 0f);
			pos = new Vec2f(data["pos"].ToString());
			angle = DataHelpers.GetFloat(data, "angle", 0f);
			color = DataHelpers.GetSKColor(data, "color");
			shape = (DotShape)DataHelpers.GetInt(data, "shape", 0);
			dotType = (DotType)DataHelpers.GetInt(data, "dotType", 0);

			option = DataHelpers.GetString(data, "option", "");
			// The nullable getter keeps a stored null as null, so the "override wins" rule in
			// GetInnerText survives a save and load.
			innerTextOverride = DataHelpers.GetStringNullable(data, "innerTextOverride", null);
			GRBID = DataHelpers.GetStringNullable(data, "GRBID", null);
			floor = DataHelpers.GetString(data, "floor", "");
            tempID = DataHelpers.GetInt(data, "tempID", 0);

			isDecommissioned = DataHelpers.GetBool(data, "isDecommissioned", false);

			scaleStr = DataHelpers.GetStringNullable(data, "scaleStr", null);
			colorOverrideStr = DataHelpers.GetStringNullable(data, "colorOverrideStr", null);
		}

		/// <summary>
		/// Builds a square of side size centred on the origin, rotates each corner by angle
		/// degrees, moves it to pos, and stores the four corners in reversed order. For size 15 at
		/// angle 0 and pos (100,50), the corners run from (92.5,42.5) to (107.5,57.5).
		/// </summary>
		public void CalcBoundingRect()
        {
            boundingRect = new BoundingRect();

            float hDotSize = size / 2;

            List<Vec2f> points = new List<Vec2f>();
            points.Add(new Vec2f(-hDotSize, -hDotSize));
            points.Add(new Vec2f(hDotSize, -hDotSize));
            points.Add(new Vec2f(hDotSize, hDotSize));
            points.Add(new Vec2f(-hDotSize, hDotSize));

            for(int i = 0; i < points.Count; ++i)
            {
                points[i] = points[i].RotateByDegrees(angle);
                points[i] = points[i] + pos;
            }

            points.Reverse();

            boundingRect.Points = points;
        }

        /// <summary>
        /// A single Arial typeface shared by every DrawTextFast call.
        /// </summary>
        public static SKTypeface defaultTypeFace = SKTypeface.FromFamilyName("Arial");

        /// <summary>
        /// Draws one line of text starting at the current canvas origin. The baseline is placed
        /// 0.31 times the font size below the origin, so the glyphs sit roughly level with the
        /// origin. A new paint, font and blob are created on each call.
        /// </summary>
        static void DrawTextFast(ref SKCanvas canvas, float size, string text, SKColor color, bool bold)
		{
			SKPaint paint = new SKPaint();
			paint.Color = color;
			SKFont font = new SKFont(defaultTypeFace, size, 1.0f, 0.0f);
			font.Embolden = bold;
			SKTextBlob blob = SKTextBlob.Create(text, font);

			canvas.DrawText(blob, 0, size*0.31f, paint);
		}

		/// <summary>
		/// Lays the text out with RichTextKit inside a box sized from the font size and draws it at
		/// the current canvas origin. The translation is undone afterwards, so the caller's canvas
		/// position is unchanged.
		/// </summary>
		static void DrawText(ref SKCanvas canvas, float size, string text, SKColor color, bool bold, TextAlignment alignment = TextAlignment.Left)
        {
            // For text rendering Topten.RichText is used. Which in turn uses SkiaSharp.

            TextBlock t = new TextBlock();
            // The box is 8 font sizes wide by default. Text longer than 8 characters gets 2 font
            // sizes per character instead; for example 9 characters at size 44 gives 792.
            t.MaxWidth = size*8;
            if(text.Length > 8)
			{
                t.MaxWidth = (size*2)*text.Length;
            }
            t.MaxHeight = size*1.25f;
            t.Clear();
            
            float fontsize = size ;
            var style = new Style()
            {
                FontFamily = "Arial",
                FontSize = fontsize,
                FontWeight = bold ? 700 : 200,
                TextColor = color,
                LineHeight = 0.8f
            };

            
            t.AddText(text, style);
            t.Alignment = alignment;

            float translateXOffset = 0;

            // With centred alignment the box is shifted left by half its width, so the text centre
            // lands on the origin.
            if(alignment == TextAlignment.Center)
			{
                translateXOffset = (float)t.MaxWidth / 2;
            }

            // Raises the box by half the font size so the line is centred vertically on the
            // origin. The second translation below restores the canvas exactly.
            canvas.Translate(-translateXOffset, -fontsize / 2);
            t.Paint(canvas);
            canvas.Translate(translateXOffset, fontsize / 2);
        }

		/// <summary>
		/// Turns scaleStr into a number. A parsed value is returned as is, including 0 or a
		/// negative number; only a failed parse gives 1.
		/// </summary>
		public float GetCustomScaling() {
            float customScale = 1.0f;
            // A comma is read as a decimal point and the invariant culture is used, so "1.5" and
            // "1,5" parse the same on every system locale; a null, empty or unparsable scaleStr
            // gives 1.0, meaning no scaling.
            if (float.TryParse(scaleStr?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out customScale)) {
                return customScale;
            }
            return 1.0f;
        }

        /// <summary>
        /// Renders the dot on the plan canvas in a fixed order: move to pos, apply the custom
        /// scale, fill the gaps between wall connections, rotate by angle, choose the paint color,
        /// draw either the insert branch or the plain-dot branch, and finally draw the decommission
        /// cross.
        /// </summary>
        public void Draw(PlanView p, bool highQuality)
        {
#region BASE DRAW
            // Saves the canvas state and restores it when the method returns, so the translate,
            // scale and rotate calls below never reach later primitives.
            using var _ = new SKAutoCanvasRestore(p.canvas);

            p.canvas.Translate(pos.ToSKPoint());

            float customScale = GetCustomScaling();
            if (customScale != 1.0f) {
                p.canvas.Scale(customScale);
            }

            int WandConnectieCount = WandConnecties.Count;

            // if there are wand connecties, first draw the runoff area covering the WandConnectie end points.
            if (WandConnectieCount > 1)
			{
                // The filler takes the color of the first connected line, or the selection color
                // while selected or highlighted.
                SKPaint wandCovPaint = new SKPaint();
                wandCovPaint.Color = selected || highlighted ? GlobalStyle.selectColor : WandConnecties[0].w.LineColor;
                wandCovPaint.Style = SKPaintStyle.StrokeAndFill;

                if(highQuality)
                {
                    wandCovPaint.IsAntialias = true;
                }

                // Pairs each connection with the next one and wraps the last back to the first;
                // with three connections the pairs are (0,1), (1,2) and (2,0). These triangles are
                // drawn before the rotation, so connection angles are in the unrotated frame.
                for(int fromi = 0, toi = (fromi+1) % WandConnectieCount; fromi < WandConnectieCount; ++fromi, toi = (fromi + 1) % WandConnectieCount)
                {
                    WandConnectie WandConnectieA = WandConnecties[fromi];
                    WandConnectie WandConnectieB = WandConnecties[toi];

                    // calc endpoints

                    Vec2f wc1Dir = new Vec2f((float)Math.Cos(WandConnectieA.ang), (float)Math.Sin(WandConnectieA.ang));
                    Vec2f wc2Dir = new Vec2f((float)Math.Cos(WandConnectieB.ang), (float)Math.Sin(WandConnectieB.ang));

                    // The two normals point to opposite sides, and each is scaled by half its
                    // line's width below, so the two points lie on the facing edges of adjacent
                    // lines.
                    Vec2f wc1Normal = wc1Dir.Perpendicular();
                    Vec2f wc2Normal = wc2Dir.Perpendicular() * -1.0f;

                    float wc1Width = WandConnectieA.w.width * 0.5f;
                    float wc2Width = WandConnectieB.w.width * 0.5f;

                    Vec2f wc1EndPointPlus = wc1Normal * wc1Width;
                    Vec2f wc2EndPointPlus = wc2Normal * wc2Width;

                    // EXPERIMENTAL - find the intersection between the WandConnectie end points so we can draw a nice triangle connection the WandConnectie end points.
                    Vec2f intersect = Vec2f.Intersection(wc1EndPointPlus, wc1EndPointPlus + wc1Dir, wc2EndPointPlus, wc2EndPointPlus + wc2Dir);

                    // But this doesn't work for some very small angles (which can happen). So fall back to simple polygon for them.
                    if(Math.Abs(WandConnectieA.ang - WandConnectieB.ang) < 0.4)
					{
                        intersect = (wc1EndPointPlus + wc2EndPointPlus) * 0.5f;
                    }


                    if(intersect != null)
					{
						SKPath wandCovPath = new SKPath();
						// The path has no move command, so Skia starts it at the dot centre (0,0).
						// The filled shape runs centre, first edge point, intersection, second
						// edge point and back to the centre.
						wandCovPath.LineTo(wc1EndPointPlus.x, wc1EndPointPlus.y);
						wandCovPath.LineTo(intersect.x, intersect.y);
						wandCovPath.LineTo(wc2EndPointPlus.x, wc2EndPointPlus.y);
						wandCovPath.Close();
						p.canvas.DrawPath(wandCovPath, wandCovPaint);
					}

                }

            }


            // Find options for the out type
            p.canvas.RotateDegrees(angle);
            // This local ObjectSettings hides the option string field for the rest of the method,
            // so the string is always read through this.option. An empty option keeps
            // ObjectSettings.empty.
            ObjectSettings option = ObjectSettings.empty;
            if (this.option != "")
            {
                option = ObjectSettings.GetPutOptionByName(this.option);
            }

            // Get inner text to draw number in
            string innerText = GetInnerText();

			// Color priority rises from the option line color, through the selection color and the
			// preview alpha, to a valid color override, which wins even over selection.
			paint.Color = option.lineColor;
            if(highQuality)
            {
                paint.IsAntialias = true;
            }

            if (selected || highlighted) {
                paint.Color = GlobalStyle.selectColor;
            }

            if(isPreview) {
                paint.Color = paint.Color.WithAlpha(GlobalStyle.previewAlpha);
            }

            // HACK in custom color overrides
            SKColor? colorOverride = GetSKColorOverride();
            if (colorOverride != null) {
                paint.Color = colorOverride.Value;
            }
            #endregion


            /** PUTOPTIE START **/
            // DRAW [OT/BT]_[PUTOPTIE]
            if (this.option != "" && this.option != "BT" && this.option != "OT")
			{
				float insertSize = option.size;

				// The stroke width is divided by the view scale p.scale, so a larger p.scale gives
				// a thinner world-space stroke.
				paint.StrokeWidth = option.LineWidth / p.scale;
				paint.Style = SKPaintStyle.Stroke;

                // Order of the tests matters, because names overlap: option names containing
                // "sPutOther…" also contain "_sPut", so the specific checks have to come before
                // the generic "_sPut" test or they would never be reached.
                if (this.option.Contains("_afvoer"))
                {
                    p.canvas.DrawCircle(0, 0, insertSize, paint);
                }
                else if (
                    this.option.Contains("sPutOtherOverstort") ||
                    this.option.Contains("sPutOtherFilter")    ||
                    this.option.Contains("sPutOtherSifon")     ||
                    this.option.Contains("sPutOtherTerugslagklep")
                )
                {
                    // A background-filled square hides anything underneath. The image comes next,
                    // then the outline on top, so the outline stays visible.
                    p.canvas.DrawRect(-insertSize / 2, -insertSize / 2, insertSize, insertSize, GlobalStyle.paintBG);

                    // Draw custom image:
                    SKImage image = ImageCache.FetchByName(this.option.Replace("BT_", "").Replace("OT_", ""));
                    if (image != null) {
                        p.canvas.DrawImage(image, new SKRect(-insertSize / 2, -insertSize / 2, insertSize / 2, insertSize / 2));
                    }
                    // Draw higlight over image.
                    p.canvas.DrawRect(-insertSize / 2, -insertSize / 2, insertSize, insertSize, paint);
                }
                else if (this.option.Contains("sPutOtherPompput"))
                {
                    // Draw custom image:
                    SKImage image = ImageCache.FetchByName(this.option.Replace("BT_", "").Replace("OT_", ""));
                    if (image != null) {
                        // The pump image spans twice insertSize, matching the circle of radius
                        // insertSize drawn over it; the other images span insertSize.
                        p.canvas.DrawImage(image, // image and position: 
                            new SKRect(-insertSize, -insertSize,
                                        insertSize, insertSize));
                    }
                    // Draw higlight over image.
                    p.canvas.DrawCircle(0, 0, insertSize, paint);
                }
                else if(this.option.Contains("_imPut"))
                {
                    // Draw custom image:
                    SKImage image = ImageCache.FetchByName(this.option.Replace("BT_", "").Replace("OT_", ""));
                    if (image != null) {

                        SKPaint imPaint = new SKPaint();

                        // Antialiasing and high filter quality are used only in high-quality
                        // renders; otherwise the new paint keeps its defaults.
                        if(highQuality)
						{
                            imPaint.IsAntialias = true;
                            imPaint.FilterQuality = SKFilterQuality.High;
                        }

                        p.canvas.DrawImage(image, new SKRect(-insertSize / 2, -insertSize / 2, insertSize / 2, insertSize / 2), imPaint);
                    }


                }
                else if (this.option.Contains("_sPut"))
                {
                    p.canvas.DrawRect(-insertSize / 2, -insertSize / 2, insertSize, insertSize, GlobalStyle.paintBG);
                    p.canvas.DrawRect(-insertSize / 2, -insertSize / 2, insertSize, insertSize, paint);
                }
                else if (this.option.Contains("_rPut"))
                {
                    p.canvas.DrawCircle(0, 0, insertSize, GlobalStyle.paintBG);
                    p.canvas.DrawCircle(0, 0, insertSize, paint);
                }
                else if (this.option.Contains("_lozingspunt"))
                {
                    float scale = 1f;
                    // Draws an X whose arms span one insertSize, corner to corner of a square of
                    // side insertSize.
                    p.canvas.DrawLine(-insertSize * scale / 2, -insertSize * scale / 2, insertSize * scale / 2, insertSize * scale / 2, paint);
                    p.canvas.DrawLine(insertSize * scale / 2, -insertSize * scale / 2, -insertSize * scale / 2, insertSize * scale / 2, paint);
                }

                // The next bunch of if-statements checks contents of option key from the insert layers (like 'BT. 'OT', 'rPutBetonrand12') to decide what to draw.
                // While it is possible to draw font glyphs via 'DrawText' this is not ideal for several reasons.
                // For clear and precise renders it is better to construct vector drawings. Using scaled coordinate arrays and draw those as lines or shapes.
                // `:Warning` While adding different conditional settings keys you should always use 'else if' instead of just 'If'.
                // This keeps chaining conditions cleaner to prevent change in behavior of functions if new if-statements are added at some random spot.
                                
                // Draw floor note, if any.
                if(floor != "")
                {
                    float floorFontSize = 30;
                    float floorX;
                    float floorY;
                    // The floor note sits above and to the right of the dot: for size 15 and font
                    // 30 it lands at (15, -30).
                    floorY = -size - floorFontSize*0.5f;
                    floorX=size;

                    // Because afvoer connection dots can have long texts the floor note beside it needs to moved to not overlap the afvoer text.
                    if(this.option.Contains("_afvoer"))
                    {
                        // The note is pushed right past the discharge number. For example, text
                        // "12" with insertSize 5 adds 3 × 5 × 1.6 = 24.
                        floorX += (innerText.Length + 1) * insertSize * 1.6f; // magic.

                    }

                    p.canvas.Translate(floorX, floorY);
                    // The floor text is bold when the option contains "OT_".
                    DrawTextFast(ref p.canvas, floorFontSize, " "+floor, paint.Color, this.option.Contains("OT_")); // startst with a space for nice padding.
                    p.canvas.Translate(-floorX, -floorY);
                }

                if (innerText != "") {
                    if (this.option.Contains("_afvoer")) {                // Afvoer doorverbinder nummertjes
                        // The discharge number sits to the right of the dot at four times
                        // insertSize, and the translation is undone right after.
                        p.canvas.Translate(size, 0);
                        DrawTextFast(ref p.canvas, insertSize*4f, " "+innerText, paint.Color, this.option.Contains("OT_")); // startst with a space for nice padding.
                        p.canvas.Translate(-size, 0);

                    } else if (this.option.Contains("imPutOtherFotoAanduiding")) {     // Bordpicto's een-, twee-, en drie-cijfers
                        // Moves beside the symbol and rotates by -angle, cancelling the dot's
                        // rotation so the text stays upright. The inverse steps afterwards must
                        // mirror these in reverse order to leave the canvas unchanged.
                        p.canvas.Translate(insertSize, 0);
                        p.canvas.RotateDegrees(-angle);
                        p.canvas.Translate(-insertSize / 2, 0);
                        DrawTextFast(ref p.canvas, insertSize * 1.1f, " " + innerText, paint.Color, this.option.Contains("OT_")); // startst with a space for nice padding.
                        p.canvas.Translate(insertSize / 2, 0);
                        p.canvas.RotateDegrees(angle);
                        p.canvas.Translate(-insertSize, 0);
                    } else if (this.option.Contains("imPutOtherHergebruik")) {
                        p.canvas.Translate(-insertSize, 0);
                        p.canvas.RotateDegrees(-angle);
                        p.canvas.Translate(-insertSize / 2, 0);
                        DrawTextFast(ref p.canvas, insertSize * 0.3f, " " + innerText, paint.Color, this.option.Contains("OT_")); // startst with a space for nice padding.
                        p.canvas.Translate(insertSize / 2, 0);
                        p.canvas.RotateDegrees(angle);
                        p.canvas.Translate(insertSize, 0);
                    }
                   else {                                              // putbodemobjecten waar een of meerdere nummertjes overheen staan
                        // The number is centred over the symbol in a box three insertSizes wide.
                        // Shifting left by 1.5 insertSize puts the box centre on the origin.
                        TextBlock t = new TextBlock();
                        t.MaxWidth = insertSize * 3;
                        float translateX = insertSize * 1.5f;

                        t.MaxHeight = insertSize * 1.2f;
                        t.Clear();

                        float fontsize = insertSize * 0.75f;
                        // Font size depends on the text length. Square inserts use 0.75, 0.6 and
                        // 0.4 of insertSize for 1, 2 and 3 characters; the others use 1.2, 1.0 and
                        // 0.8. Longer texts keep 0.75, so with insertSize 20 a two-digit round
                        // insert gets font 20.
                        if(this.option.Contains("_sPut"))
						{
                            if (innerText.Length == 2) {
                                fontsize = insertSize * 0.6f;
                            }
                            else if (innerText.Length == 3) {
                                fontsize = insertSize * 0.4f;
                            }
                        }
                        else {
                            if (innerText.Length == 1) {
                                fontsize = insertSize * 1.2f;
                            }
                            else if (innerText.Length == 2) {
                                fontsize = insertSize * 1f;
                            }
                            else if (innerText.Length == 3) {
                                fontsize = insertSize * 0.8f;
                            }
                        }

                        var style = new Style()
                        {
                            FontFamily = "Arial",
                            FontSize = fontsize,
                            FontWeight = this.option.Contains("OT_") ? 700 : 200,
                            TextColor = paint.Color,
                            LineHeight = 0.8f
                        };

                        t.AddText(innerText, style);
                        t.Alignment = TextAlignment.Center;
                        p.canvas.Translate(-translateX, -fontsize / 2 );
                        t.Paint(p.canvas);
                        p.canvas.Translate(translateX, fontsize / 2 );
                    }
                }

            }

            /** PUTOPTIE Einde **/
            else
            {
                // Draw dot

                // First set dot color
                paint.Color = color;

                if (shape == DotShape.circle)
                {
                    // Circle diameter and square side both equal size, matching the bounding
                    // square.
                    p.canvas.DrawCircle(new Vec2f(0,0).ToSKPoint(), size/2, paint);
                }
                else
                {
                    p.canvas.DrawRect(-size/2, -size/2, size, size, paint);
                }

                // For normal dots, draw inner text (number) to the side
                if (innerText != "") {
                    // The side text uses a fixed font size of 44, drawn at a distance of size to
                    // the right of the dot centre.
                    float customSize = 44f;

                    p.canvas.Translate(size, 0);
                    // Bold is used for any option containing "OT", which in this branch includes
                    // the bare "OT".
                    DrawText(ref p.canvas, customSize, " "+innerText, paint.Color, this.option.Contains("OT_") || this.option.Contains("OT") ); // startst with a space for nice padding.
                    p.canvas.Translate(-size, 0);
                }
            }

            // Draw cross for decommissioned when applicable
            if(isDecommissioned)
            {
                // The cross is sized from the option's size, not the dot's size. Square inserts
                // use arms 1.5 times that size and all others 2.25 times; for size 10 the round
                // cross runs from -11.25 to 11.25.
                float srcSize = option.size;
                float lenScale = this.option.Contains("_sPut") ? 1.5f : 2.25f;
                // The cross reuses paint, so it keeps whatever color was chosen above; only the
                // stroke width is replaced.
                paint.StrokeWidth = GlobalStyle.OTThickness / p.scale;
                p.canvas.DrawLine(-srcSize * lenScale / 2, -srcSize * lenScale / 2, srcSize * lenScale / 2, srcSize * lenScale / 2, paint);
                p.canvas.DrawLine( srcSize * lenScale / 2, -srcSize * lenScale / 2, -srcSize * lenScale / 2, srcSize * lenScale / 2, paint);
            }

        }


        /// <summary>
        /// Hit test against a radius of size, or of the snap distance divided by the view scale if
        /// that is larger. For example, size 15, snapDist 10 and scale 0.5 give a radius of 20. The
        /// drawn dot has radius size/2, so the hover area is twice as wide.
        /// </summary>
        public bool IsHover(PlanView p, Vec2f worldpos) {
            Vec2f diff = (worldpos - pos);
            float dist = diff.GetLengthF();

            float hoverSize = Math.Max(size, Global.snapDist / p.scale);

            if (dist < hoverSize) {
                return true;
            }


            return false;
        }

        /// <summary>
        /// Any exception raised by SKColor.Parse is turned into null, so a bad override string
        /// falls back to the normal colors instead of stopping the render.
        /// </summary>
        public static SKColor? HexStr2SKColor(string hex) {
            try {
                return SKColor.Parse(hex);
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Unlike HexStr2SKColor, this does not catch parse errors, so invalid text throws to the
        /// caller.
        /// </summary>
        public static XColor HexStr2XColor(string hex) {
            SKColor skColor = SKColor.Parse(hex);
            return SKColor2XColor(skColor);
        }

        public static XColor SKColor2XColor(SKColor color) {
            return XColor.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
        }

        /// <summary>
        /// PDF counterpart of GetSKColorOverride. Returns null for null, empty or unparsable
        /// override text.
        /// </summary>
        private XColor? GetXColorOverride() {
            if (!String.IsNullOrEmpty(colorOverrideStr)) {
                SKColor? skColor = HexStr2SKColor(colorOverrideStr);
                if (skColor != null) {
                    return SKColor2XColor(skColor.Value);
                }
            }

            return null;
        }

        private SKColor? GetSKColorOverride() {
            if (!String.IsNullOrEmpty(colorOverrideStr)) {
                return HexStr2SKColor(colorOverrideStr);
            }

            return null;
        }

        /// <summary>
        /// Render PDF file of drawing, uses PdfSharp
        /// https://www.pdfsharp.net/
        /// </summary>
        /// <param name="gfx"></param>
        /// <param name="scale">Scaling factor, because objects are drawn in meters, need to scale to physical paper size</param>
        public void DrawPDF(XGraphics gfx, float scale, float lineThicknessScale, bool isTemplate = false) {
            // White fills are drawn under outlines so the inserts cover lines beneath them on the
            // page.
            XSolidBrush white = new XSolidBrush(XColor.FromArgb(255, 255, 255));

            // Find options for the out type
            ObjectSettings option = (!String.IsNullOrEmpty(this.option)) ? ObjectSettings.GetPutOptionByName(this.option, true) : ObjectSettings.empty;

            XColor xcolor = XColor.FromArgb(option.lineColor.Alpha, option.lineColor.Red, option.lineColor.Green, option.lineColor.Blue);
            XColor? xColorOverride = GetXColorOverride();
            if(xColorOverride != null) {
                xcolor = xColorOverride.Value;
            }

            // Exact RGBA comparison with the soil gray style color. Only an exact match takes the
            // soil line-weight rule below.
            bool isSoil = xcolor.R == GlobalStyle.soilGrayColor.Red && xcolor.G == GlobalStyle.soilGrayColor.Green && xcolor.B == GlobalStyle.soilGrayColor.Blue && xcolor.A == GlobalStyle.soilGrayColor.Alpha;

            //  EXPERIMENTAL - inverse lineThicknessScale if scaling is applied. Dots need the lines to fit exactly, so scaling needs to be inverse applied!
            //                 because 'soilGray' can not be modified via user input this hack should work OK.
            float lineWeight = option.LineWidth * (isSoil ? (1.0f/Math.Max(GetCustomScaling(), 0.0001f)) : lineThicknessScale);
            if (isTemplate) {
                lineWeight *= 2.0f;
            }

            // The cap is divided by the custom scale because ScaleTransform later multiplies it
            // back, so no stroke prints wider than GlobalStyle.MaxPDFDotStrokeWidth.
            float maxPDFDotLineWeight = (GlobalStyle.MaxPDFDotStrokeWidth) / Math.Max(GetCustomScaling(), 0.0001f);
            float newLineWeight = Math.Min(lineWeight, maxPDFDotLineWeight);

            XPen pen = new XPen(xcolor, newLineWeight);

            XSolidBrush brush = new XSolidBrush(xcolor);

            gfx.Save();

            gfx.TranslateTransform(pos.x, pos.y);

            gfx.RotateTransform(angle);

            float customScale = GetCustomScaling();
            if (customScale != 1.0f) {
                gfx.ScaleTransform(customScale);
            }
            // if there are wand connecties, first draw the runoff area covering the WandConnectie end points.
            int WandConnectieCount = WandConnecties.Count;

            // The wall fillers use the first connected line's color and the option's LineWidth,
            // with the same soil rule and cap as the main pen.
            if (WandConnectieCount > 1) {
                XColor wandXcolor = XColor.FromArgb(WandConnecties[0].w.LineColor.Alpha, WandConnecties[0].w.LineColor.Red, WandConnecties[0].w.LineColor.Green, WandConnecties[0].w.LineColor.Blue);

                bool wandIsSoil = wandXcolor.R == GlobalStyle.soilGrayColor.Red && wandXcolor.G == GlobalStyle.soilGrayColor.Green && wandXcolor.B == GlobalStyle.soilGrayColor.Blue && wandXcolor.A == GlobalStyle.soilGrayColor.Alpha;

                //  EXPERIMENTAL - inverse lineThicknessScale if scaling is applied. Dots need the lines to fit exactly, so scaling needs to be inverse applied!
                //                 because 'soilGray' can not be modified via user input this hack should work OK.
                float wandLineWeight = option.LineWidth * (wandIsSoil ? (1.0f/Math.Max(customScale, 0.0001f)) : lineThicknessScale);

                float maxPDFDotWandLineWeight = (GlobalStyle.MaxPDFDotStrokeWidth) / Math.Max(customScale, 0.0001f);
                float newWandLineWeight = Math.Min(wandLineWeight, maxPDFDotWandLineWeight);

                XPen wandPen = new XPen(wandXcolor, newWandLineWeight);

                // Same wrap-around pairing as Draw: each connection with the next and the last
                // with the first.
                for(int fromi = 0, toi = (fromi+1) % WandConnectieCount; fromi < WandConnectieCount; ++fromi, toi = (fromi + 1) % WandConnectieCount)
                {
                    WandConnectie WandConnectieA = WandConnecties[fromi];
                    WandConnectie WandConnectieB = WandConnecties[toi];

                    // calc endpoints

                    double c1 = Math.Cos(WandConnectieA.ang);
                    double s1 = Math.Sin(WandConnectieA.ang);

                    double c2 = Math.Cos(WandConnectieB.ang);
                    double s2 = Math.Sin(WandConnectieB.ang);


                    // Left normal (-sin, cos) for the first connection and right normal (sin,
                    // -cos) for the second, so the edge points lie on the facing sides of the two
                    // lines.
                    double wc1Normalx= -s1;
                    double wc1Normaly= c1;

                    double wc2Normalx= s2;
                    double wc2Normaly= -c2;

                    float wc1Width = WandConnectieA.w.width * 0.5f;
                    float wc2Width = WandConnectieB.w.width * 0.5f;

                    double wc1EndPointPlusx = wc1Normalx * wc1Width;
                    double wc1EndPointPlusy = wc1Normaly * wc1Width;

                    double wc2EndPointPlusx = wc2Normalx * wc2Width;
                    double wc2EndPointPlusy = wc2Normaly * wc2Width;

                    // EXPERIMENTAL - find the intersection between the WandConnectie end points so we can draw a nice triangle connection the WandConnectie end points.

                    XPoint[] triPts = new XPoint[3];

                    triPts[0] = new XPoint(0,0); // center of dot.

                    // But this doesn't work for some very small angles (which can happen). So fall back to simple polygon for them.
                    if(Math.Abs(WandConnectieA.ang - WandConnectieB.ang) < 0.4)
					{
                        triPts[1] = new XPoint(wc1EndPointPlusx,wc1EndPointPlusy);
                        triPts[2] = new XPoint(wc2EndPointPlusx,wc2EndPointPlusy);
                    }
                    else { // bereken intersect als de aansluiting een recht interval is (de meeste gevallen).

                        // line one intersection (using line intersect formula)

                        double wpd1 = (wc2EndPointPlusx - wc1EndPointPlusx) * s2 - (wc2EndPointPlusy - wc1EndPointPlusy) * c2;

                        double b1 = (c1 * s2 - s1 * c2);

                        double lambda1 = wpd1 / b1;

                        double intersectx = wc1EndPointPlusx + c1 * lambda1;
                        double intersecty = wc1EndPointPlusy + s1 * lambda1;

                        triPts[1] = new XPoint(wc1EndPointPlusx,wc1EndPointPlusy);
                        triPts[2] = new XPoint(intersectx, intersecty);
                    }

                    // The "XGraphicsPath" and associated crap doesnt seem to work well so just draw polygons.

                    // To prevent the bounding edges, white bg and stroke, to bleed into the color, first stroke with colored pen.
                    gfx.DrawPolygon(wandPen, triPts);

                    // Then stroke with outline.
                    XPen triPen = new XPen(wandXcolor, 0);
                    gfx.DrawPolygon(triPen, triPts);

                }
            }

            if(this.option.Contains("imPutOtherHergebruik"))
			{
                Console.WriteLine("imPutOtherHergebruik");
            }

            // Insert branch, taken for any non-empty option other than bare "BT" and "OT". Shapes
            // come from the exported block definitions when a block exists for the name without
            // its BT_/OT_ prefix.
            if (!String.IsNullOrEmpty(this.option) && this.option != "BT" && this.option != "OT") {
                float insertSize = option.size;

                string innerText = "";
                string blockName = this.option.Replace("BT_", "").Replace("OT_", "");

                // Don't forget the pompput exception!
                if (blockName.Contains("sPutOtherPompput")) blockName = "sPutOtherPompput";

                // Discharge points are drawn as a circle of radius insertSize, with no white fill
                // underneath.
                if (this.option.Contains("_afvoer")) {
                    gfx.DrawEllipse(pen, -insertSize, -insertSize, insertSize * 2, insertSize * 2);
                }
                else if (Exports.BlockDefinitions.blocks.ContainsKey(blockName)) {
                    Exports.BlockDefinition def = Exports.BlockDefinitions.blocks[blockName];
                    // Block coordinates are multiplied by this scale, which defaults to half of
                    // insertSize. The chain below overrides it per insert type, for example Boom
                    // with insertSize 10 gives 8.6, and most surface types also switch to the soil
                    // pen.
                    float blockScale = insertSize / 2;

                    bool useDifferentPenBrush = false;

                    if (this.option.Contains("imPutOtherHergebruik")) {
                        blockScale = insertSize * 1.5f;
                    } else if (this.option.Contains("imPutOtherBodembedekkers")) {
                        blockScale = insertSize * 0.93f;

                        useDifferentPenBrush = true;
                    } else if (this.option.Contains("imPutOtherSteenslag")) {
                        blockScale = insertSize * 0.93f;

                        useDifferentPenBrush = true;
                    } else if (this.option.Contains("imPutOtherCementbeton")) {
                        blockScale = insertSize * 1.25f;

                        useDifferentPenBrush = true;
                    } else if (this.option.Contains("imPutOtherAsfalt")) {
                        blockScale = insertSize * 0.9f;

                        useDifferentPenBrush = true;
                    } else if (this.option.Contains("imPutOtherNatuursteen")) {
                        blockScale = insertSize * 1.1f;

                        useDifferentPenBrush = true;
                    } else if (this.option.Contains("Betonstraatstenen")) {
                        blockScale = insertSize * 0.9f;

                        useDifferentPenBrush = true;
                    } else if (this.option.Contains("imPutOtherKasseien")) {
                        blockScale = insertSize * 0.9f;

                        useDifferentPenBrush = true;
                    } else if (this.option.Contains("imPutOtherBoom")) {
                        blockScale = insertSize * 0.86f;

                        useDifferentPenBrush = true;
                    } else if (this.option.Contains("imPutOtherTegels")) {
                        blockScale = insertSize * 0.9f;

                        useDifferentPenBrush = true;
                    } else if (this.option.Contains("imPutOtherGrasdallen")) {
                        blockScale = insertSize * 0.9f;

                        useDifferentPenBrush = true;
                    } else if (this.option.Contains("imPutOtherAfsluiting")) {
                        blockScale = insertSize * 1.05f;

                        useDifferentPenBrush = true;
                    } else if (this.option.Contains("imPutOtherHaag")) {
                        blockScale = insertSize * 1.05f;

                        useDifferentPenBrush = true;
                    } else if (this.option.Contains("sPutOtherOverstort") ||
                        this.option.Contains("sPutOtherFilter") ||
                        this.option.Contains("sPutOtherSifon") ||
                        this.option.Contains("sPutOtherTerugslagklep")) {
                        blockScale = insertSize * 1.85f;
                    } else if (this.option.Contains("sPutOtherPompput")) {
                        blockScale = insertSize * 4.36f;
                    } else if (this.option.Contains("rPutOtherRefVerslag")) {
                        blockScale = insertSize * 0.55f;
                    }

                    // The white-filled frame for the block is a square of side insertSize for
                    // square inserts, except the pump. Round inserts and the pump get a circle of
                    // radius insertSize.
                    if (this.option.Contains("_sPut") && !this.option.Contains("sPutOtherPompput")) {
                        gfx.DrawRectangle(white, -insertSize / 2, -insertSize / 2, insertSize, insertSize);
                        gfx.DrawRectangle(pen, -insertSize / 2, -insertSize / 2, insertSize, insertSize);
                    }
                    else if (this.option.Contains("_rPut") || this.option.Contains("sPutOtherPompput")) {
                        gfx.DrawEllipse(white, -insertSize, -insertSize, insertSize * 2, insertSize * 2);
                        gfx.DrawEllipse(pen, -insertSize, -insertSize, insertSize * 2, insertSize * 2);
                    }

                    // Pen and brush for the block start from the option pen. Later assignments
                    // win, so the color override, applied last, takes precedence over blue
                    // Hergebruik, soil gray, black FotoAanduiding and the pump pen.
                    XPen loPen = pen;
                    XBrush loBrush = brush;

                    if (this.option.Contains("imPutOtherHergebruik")) {
                        XColor blueColor = XColor.FromArgb(0, 0, 255);

                        loPen = new XPen(blueColor, pen.Width);
                        loBrush = new XSolidBrush(blueColor);
                    } else if (useDifferentPenBrush) {
                        XColor soilX = XColor.FromArgb(GlobalStyle.soilGrayColor.Alpha, GlobalStyle.soilGrayColor.Red, GlobalStyle.soilGrayColor.Green, GlobalStyle.soilGrayColor.Blue);

                        //  EXPERIMENTAL - inverse lineThicknessScale if scaling is applied. Dots need the lines to fit exactly, so scaling needs to be inverse applied!
                        //                 because 'useDifferentPenBrush' can not be modified via user input this hack should work OK.
                        float minSoilLineWeight = option.LineWidth * (isTemplate ? 2.0f : 1.0f) / Math.Max(customScale, 0.0001f);
                        float maxPDFTemplateLineWeight = (GlobalStyle.MaxPDFDotStrokeWidth) / Math.Max( customScale, 0.0001f);

                        float newSoilLineWeight = Math.Min(minSoilLineWeight, maxPDFTemplateLineWeight);

                        loPen = new XPen(soilX, newSoilLineWeight);
                        loBrush = new XSolidBrush(soilX);
                    }

                    if(this.option.Contains("imPutOtherFotoAanduiding")) {
                        XColor theColor = XColor.FromArgb(0, 0, 0);

                        loPen = new XPen(theColor, option.LineWidth*2);
                        loBrush = new XSolidBrush(theColor);
                    }

                    if (this.option.Contains("sPutOtherPompput")) {
                        loPen = new XPen(xcolor, option.LineWidth);
                    }
                    if (xColorOverride != null) {
                        loPen = new XPen(xColorOverride.Value, pen.Width);
                        loBrush = new XSolidBrush(xColorOverride.Value);
                    }

                    // Draw lines
                    foreach ((float startX, float startY, float endX, float endY) line in def.lines) {
                        gfx.DrawLine(loPen,
                            line.startX * blockScale,
                            -line.startY * blockScale,
                            line.endX * blockScale,
                            -line.endY * blockScale);
                    }

                    // Draw arcs
                    foreach ((float centerX, float centerY, float startAngle, float sweepAngle, float radius, bool fill) arc in def.arcs) {

                        // Negating the angles follows the Y flip. For start 30 and sweep 90,
                        // sweepAngle becomes -90 and startAngle (−30 + 90 + 360) % 360 = 60.
                        double sweepAngle = -arc.sweepAngle;
                        double startAngle = (-arc.startAngle - sweepAngle + 360.0) % 360.0;

                        // Strange exception for arcs not greater than 179.9 degrees.
                        if (startAngle > 180.0) {
                            sweepAngle = 180.0f - arc.startAngle;
                            startAngle = 360.0 - startAngle;
                        }

                        // The values are passed to DrawArc in the order sweepAngle, startAngle, in
                        // the argument positions PdfSharp uses for start and sweep.
                        gfx.DrawArc(loPen,
                            (arc.centerX - arc.radius) * blockScale,
                            -(arc.centerY + arc.radius) * blockScale,
                            arc.radius * 2.0f * blockScale,
                            arc.radius * 2.0f * blockScale,
                            sweepAngle,
                            startAngle);

                        // Using "XGraphicsPath" and PDFSharp doesnt work well, just draw an opaque pie underneath.

                        if (arc.fill) {
                            XGraphicsPath filler = new XGraphicsPath();


                            filler.AddArc((arc.centerX - arc.radius) * blockScale,
                                -(arc.centerY + arc.radius) * blockScale,
                                 arc.radius * 2.0f * blockScale,
                                 arc.radius * 2.0f * blockScale,
                                sweepAngle,
                                 startAngle);
                            // A zero-length line at the arc centre adds the centre to the path, so
                            // the filled figure becomes a pie slice from the arc back to the
                            // centre.
                            filler.AddLine(arc.centerX * blockScale, -arc.centerY * blockScale, arc.centerX * blockScale, -arc.centerY * blockScale);


                            gfx.DrawPath(loPen, loBrush, filler);
                        }
                    }

                    // Draw circles
                    foreach ((float centerX, float centerY, float radius) circle in def.circles) {
                        gfx.DrawEllipse(loPen,
                            (circle.centerX - circle.radius) * blockScale,
                            -(circle.centerY + circle.radius) * blockScale,
                            circle.radius * 2.0f * blockScale,
                            circle.radius * 2.0f * blockScale);
                    }

                    // Draw polylines
                    if (def.polyLinePoints.Count > 0) {
                        XPoint[] polyPoints = def.polyLinePoints.Select(p => new XPoint(p.X * blockScale, -p.Y * blockScale)).ToArray();

                        // Closed shapes of the Boom symbol are only outlined. All other closed
                        // shapes are filled with the pen color and then outlined.
                        bool useBorder = !this.option.Contains("imPutOtherBoom");
                        if (def.polylineClosed && polyPoints.Length > 2) {
                            if (useBorder) {
                                XSolidBrush loTriBrush = new XSolidBrush(loPen.Color);

                                // Workaround to fill polyline.
                                XGraphicsPath fillpath = new XGraphicsPath();

                                fillpath.StartFigure();
                                // The zero-length first segment starts the figure at the first
                                // point. Consecutive segments follow, and a closing segment back
                                // to the first point completes the fill outline.
                                fillpath.AddLine(polyPoints[0], polyPoints[0]);
                                for (int x = 1; x < polyPoints.Length; x++) {
                                    fillpath.AddLine(polyPoints[x-1], polyPoints[x]);
                                }
                                fillpath.AddLine(polyPoints[polyPoints.Length-1], polyPoints[0]);
                                fillpath.CloseFigure();

                                gfx.DrawPath(loTriBrush, fillpath);
                                gfx.DrawPolygon(loPen, polyPoints);

                            } else {
                                gfx.DrawPolygon(loPen, polyPoints);
                            }
                        } else {
                            // Open polylines, or closed ones with two points or fewer, are stroked
                            // as connected segments without fill.
                            gfx.DrawLines(loPen, polyPoints);
                        }
                    }
                }

                else if (this.option.Contains("_imPut")) {
                    string blockName0 = this.option.Replace("BT_", "").Replace("OT_", "");
                    if (Exports.BlockDefinitions.blocks.ContainsKey(blockName0)) {
                        Exports.BlockDefinition def0 = Exports.BlockDefinitions.blocks[blockName0];
                        float imBlockScale = insertSize / 2;

                        if (this.option.Contains("imPutOtherHergebruik")) {
                            imBlockScale = insertSize * 1.5f;
                        } else if (this.option.Contains("imPutOtherSteenslag")) {
                            imBlockScale = insertSize * 1.0f;
                        } else if (this.option.Contains("imPutOtherAsfalt")) {
                            imBlockScale = insertSize * 1.0f;
                        } else if (this.option.Contains("imPutOtherNatuursteen")) {
                            imBlockScale = insertSize * 1.3f;

                        } else if (this.option.Contains("imPutOtherNatuursteen")) {
                            imBlockScale = insertSize * 1.0f;
                        } else {
                            imBlockScale = insertSize * 1.0f;
                        }

                        XPen loPen = pen;
                        XBrush loBrush = brush;

                        if (this.option.Contains("imPutOtherHergebruik")) {
                            XColor blueColor = XColor.FromArgb(0, 0, 255);

                            loPen = new XPen(blueColor, option.LineWidth); // Use configured pen width instead of outline width
                            loBrush = new XSolidBrush(blueColor);
                        }

                        // Draw lines
                        foreach ((float startX, float startY, float endX, float endY) line in def0.lines) {
                            gfx.DrawLine(loPen,
                                line.startX * imBlockScale,
                                -line.startY * imBlockScale,
                                line.endX * imBlockScale,
                                -line.endY * imBlockScale);
                        }

                        // Draw arcs
                        foreach ((float centerX, float centerY, float startAngle, float sweepAngle, float radius, bool fill) arc in def0.arcs) {

                            double sweepAngle = -arc.sweepAngle;
                            double startAngle = (-arc.startAngle - sweepAngle + 360.0) % 360.0;

                            // Strange exception for arcs not greater than 179.9 degrees.
                            if (startAngle > 180.0) {
                                sweepAngle = 180.0f - arc.startAngle;
                                startAngle = 360.0 - startAngle;
                            }

                            gfx.DrawArc(loPen,
                                (arc.centerX - arc.radius) * imBlockScale,
                                -(arc.centerY + arc.radius) * imBlockScale,
                                arc.radius * 2.0f * imBlockScale,
                                arc.radius * 2.0f * imBlockScale,
                                sweepAngle,
                                startAngle);


                            if(arc.fill) {
                                // Using "XGraphicsPath" and PDFSharp doesnt work, just draw an opaque pie underneath.

                                XGraphicsPath filler = new XGraphicsPath();


                                filler.AddArc((arc.centerX - arc.radius) * imBlockScale,
                                    -(arc.centerY + arc.radius) * imBlockScale,
                                     arc.radius * 2.0f * imBlockScale,
                                     arc.radius * 2.0f * imBlockScale,
                                    sweepAngle,
                                     startAngle);
                                filler.AddLine(arc.centerX * imBlockScale, -arc.centerY * imBlockScale, arc.centerX * imBlockScale, -arc.centerY * imBlockScale);


                                gfx.DrawPath(loPen, loBrush, filler);
                            }

                        }

                        // Draw circles
                        foreach ((float centerX, float centerY, float radius) circle in def0.circles) {
                            gfx.DrawEllipse(loPen,
                                (circle.centerX - circle.radius) * imBlockScale,
                                -(circle.centerY + circle.radius) * imBlockScale,
                                circle.radius * 2.0f * imBlockScale,
                                circle.radius * 2.0f * imBlockScale);
                        }

                        // Draw polylines
                        if (def0.polyLinePoints.Count > 0) {
                            XPoint[] polyPoints = def0.polyLinePoints.Select(p => new XPoint(p.X * imBlockScale, -p.Y * imBlockScale)).ToArray();

                            bool useBorder = true;
                            if (def0.polylineClosed && polyPoints.Length > 2) {
                                if (useBorder) {
                                    XSolidBrush loTriBrush = new XSolidBrush(loPen.Color);

                                    // Workaround to fill polyline.
                                    XGraphicsPath fillpath = new XGraphicsPath();

                                    fillpath.StartFigure();
                                    fillpath.AddLine(polyPoints[0], polyPoints[0]);
                                    for (int x = 1; x < polyPoints.Length; x++) {
                                        fillpath.AddLine(polyPoints[x-1], polyPoints[x]);
                                    }
                                    fillpath.AddLine(polyPoints[polyPoints.Length-1], polyPoints[0]);
                                    fillpath.CloseFigure();

                                    gfx.DrawPath(loTriBrush, fillpath);
                                    gfx.DrawPolygon(loPen, polyPoints);

                                } else {
                                    gfx.DrawPolygon(loPen, polyPoints);
                                }
                            } else {
                                gfx.DrawLines(loPen, polyPoints);
                            }
                        }
                    }
                }
                else if (this.option.Contains("_sPut")) {
                    // Without a block definition, square and round inserts fall back to a plain
                    // white-filled square of side insertSize or a circle of radius insertSize.
                    gfx.DrawRectangle(white, -insertSize / 2, -insertSize / 2, insertSize, insertSize);
                    gfx.DrawRectangle(pen, -insertSize / 2, -insertSize / 2, insertSize, insertSize);
                }
                else if (this.option.Contains("_rPut")) {
                    gfx.DrawEllipse(white, -insertSize, -insertSize, insertSize * 2, insertSize * 2);
                    gfx.DrawEllipse(pen, -insertSize, -insertSize, insertSize * 2, insertSize * 2);
                }
                else if (this.option.Contains("_lozingspunt")) {
                    // Same X of span insertSize as the screen drawing.
                    float lozScale = 1f;
                    gfx.DrawLine(pen, -insertSize * lozScale / 2, -insertSize * lozScale / 2, insertSize * lozScale / 2, insertSize * lozScale / 2);
                    gfx.DrawLine(pen, insertSize * lozScale / 2, -insertSize * lozScale / 2, -insertSize * lozScale / 2, insertSize * lozScale / 2);
                }

                // Draw BT/OT/Other Floor note, if any.
                if (!String.IsNullOrEmpty(floor)) {
                    // Uses the same position rule as Draw: above-right of the dot, pushed right
                    // past a discharge number.
                    float floorFontSize = 30;
                    float floorX = size;
                    float floorY = -size - floorFontSize * 0.5f;

                    // Because afvoer connection dots can have long texts the floor note beside it needs to moved to not overlap the afvoer text.
                    if (this.option.Contains("_afvoer")) {
                        floorX += (GetInnerText().Length + 1) * insertSize * 1.6f; // Magic.
                    }

                    XFont floorFont = new XFont("Arial", floorFontSize);
                    gfx.DrawString(" " + floor, floorFont, brush, floorX, floorY);
                }

                // Draw BT/OT/Other Innertext, if any.
                innerText = GetInnerText();
                // FotoAanduiding and Hergebruik have their own text branches below, so they are
                // excluded from the general text drawing here.
                if (!String.IsNullOrEmpty(innerText) && !this.option.Contains("imPutOtherFotoAanduiding")  && !this.option.Contains("imPutOtherHergebruik")) {
                    if (this.option.Contains("_afvoer")) {               // Afvoer doorverbinder nummertjes
                        XFont afvoerInnerTextFont = new XFont("Arial", insertSize * 4);

                        if (this.option.Contains("OT_")) {
                            afvoerInnerTextFont = new XFont("Arial", insertSize * 4, XFontStyleEx.Bold);
                        }

                        // Discharge numbers are printed at four times insertSize to the right of
                        // the dot, bold for OT_ options.
                        gfx.DrawString(" " + innerText, afvoerInnerTextFont, brush, size, insertSize*1);
                    }
                    else {                                              // putbodemobjecten waar een of meerdere nummertjes overheen staan
                        // Uses the same length-dependent font size table as Draw.
                        float fontSize = insertSize * 0.75f;

                        if (this.option.Contains("_sPut")) {
                            if (innerText.Length == 2)
                                fontSize = insertSize * 0.6f;
                            else if (innerText.Length == 3)
                                fontSize = insertSize * 0.4f;
                        }
                        else {
                            if (innerText.Length == 1)
                                fontSize = insertSize * 1.2f;
                            else if (innerText.Length == 2)
                                fontSize = insertSize * 1f;
                            else if (innerText.Length == 3)
                                fontSize = insertSize * 0.8f;
                        }

                        XFont translateFont = new XFont("Arial", fontSize);
                        if (this.option.Contains("OT_")) {
                            translateFont = new XFont("Arial", fontSize, XFontStyleEx.Bold);
                        }

                        // The measured width centres the text horizontally on the symbol; the text
                        // is drawn a third of the font size below the centre.
                        XSize calcSize = gfx.MeasureString(innerText, translateFont);

                        gfx.DrawString(innerText, translateFont, brush, -calcSize.Width / 2, fontSize/3);
                    }
                }
                else if (this.option.Contains("imPutOtherFotoAanduiding") && !String.IsNullOrEmpty(GetInnerText())) {
                    innerText = GetInnerText();

                    // A nested Save/Restore holds the counter-rotation by -angle, so the text
                    // stays upright while the outer transform is untouched afterwards.
                    gfx.Save();
                    gfx.TranslateTransform(insertSize, 0);
                    gfx.RotateTransform(-angle);
                    gfx.TranslateTransform(-insertSize / 2, 0);

                    XFont afvoerInnerTextFont = new XFont("Arial", (int)(insertSize * 1.1f));
                    gfx.DrawString(" " + innerText, afvoerInnerTextFont, brush, 0, insertSize * 0.35f);

                    gfx.Restore();

                }
                else if (this.option.Contains("imPutOtherHergebruik")) {
                    innerText = GetInnerText();
                    if (!String.IsNullOrEmpty(innerText)) {
                        // The reuse number is drawn upright and to the left of the symbol, in
                        // black bold at 0.4 times insertSize.
                        gfx.Save();
                        gfx.TranslateTransform(-insertSize / 2, 0);
                        gfx.RotateTransform(-angle);
                        gfx.TranslateTransform(-insertSize * 1.3f, 0);

                        // Font heft geen invloed op calc maar hele grote afstand tussen text en cirkel, use later.
                        XFont defaultFont = new XFont("Arial", insertSize * 0.3f);

                        XSolidBrush xText = new XSolidBrush(XColor.FromArgb(0, 0, 0));

                        XFont androidSizes = new XFont("Arial", insertSize * 0.4f, XFontStyleEx.Bold);

                        gfx.DrawString(" " + innerText, androidSizes, xText, 0, 0);


                        gfx.Restore();
                    }

                }
            }
            else {
                #region OT BT NONSTANDARD OPTION OUTPUT
                // Draw dot
                XColor dotXcolor = XColor.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);

                bool dotIsSoil = dotXcolor.R == GlobalStyle.soilGrayColor.Red && dotXcolor.G == GlobalStyle.soilGrayColor.Green && dotXcolor.B == GlobalStyle.soilGrayColor.Blue && dotXcolor.A == GlobalStyle.soilGrayColor.Alpha;

                //  EXPERIMENTAL - inverse lineThicknessScale if scaling is applied. Dots need the lines to fit exactly, so scaling needs to be inverse applied!
                //                 because 'soilGray' can not be modified via user input this hack should work OK.
                float dotLineWeight = option.LineWidth * (dotIsSoil ? (1.0f/Math.Max(customScale, 0.0001f)) : lineThicknessScale) * (isTemplate ? 2.0f : 1.0f);

                float maxPDFNormalDotLineWeight = (GlobalStyle.MaxPDFDotStrokeWidth) / Math.Max(customScale, 0.0001f);
                float newDotLineWeight = Math.Min(dotLineWeight, maxPDFNormalDotLineWeight);
                
                XPen pen2 = new XPen(dotXcolor, newDotLineWeight);

                XSolidBrush brush2 = new XSolidBrush(XColor.FromArgb(color.Alpha, color.Red, color.Green, color.Blue));

                if (shape == DotShape.circle) {
                    // The size check means a degraded dot with size 0 draws no shape at all, only
                    // its text if any.
                    if(size > 0) {
                        gfx.DrawEllipse(white, -size/2, -size/2, size, size);
                        gfx.DrawEllipse(pen2, -size/2, -size/2, size, size);
                    }
                } else {
                    if(size > 0) {
                        gfx.DrawRectangle(white, -size/2, -size/2, size, size);
                        gfx.DrawRectangle(pen2, -size/2, -size/2, size, size);
                    }
                }

                // For normal dots, draw inner text (number) to the side
                string innerText = GetInnerText();
                if (!string.IsNullOrEmpty(innerText)) {
                    // The side text has a fixed size of 44 and starts at distance size to the
                    // right, matching Draw.
                    XFont innerTextFontNormalDot = new XFont("Arial", 44);

                    gfx.DrawString(" " + innerText, innerTextFontNormalDot, brush2, size, 0);
                }
                #endregion
            }

            // Draw cross for decommissioned when applicable

            if (isDecommissioned) {
                // The cross uses the same arm rule as Draw (option size times 1.5 for square
                // inserts, 2.25 otherwise). Its pen has the option or override color and
                // GlobalStyle.OTThickness, capped like the other strokes.
                float srcSize = option.size;
                float lenScale = this.option.Contains("_sPut") ? 1.5f : 2.25f;

                float maxPDFCrossLineWeight = (GlobalStyle.MaxPDFDotStrokeWidth) / Math.Max(customScale, 0.0001f);
                float newCrossLineWeight = Math.Min(GlobalStyle.OTThickness, maxPDFCrossLineWeight);
                XPen pen2 = new XPen(xcolor, newCrossLineWeight);

                gfx.DrawLine(pen2, -srcSize * lenScale / 2, -srcSize * lenScale / 2, srcSize * lenScale / 2, srcSize * lenScale / 2);
                gfx.DrawLine(pen2, srcSize * lenScale / 2, -srcSize * lenScale / 2, -srcSize * lenScale / 2, srcSize * lenScale / 2);
            }

            // Undoes the translate, rotate and scale so the next primitive starts from the
            // caller's transform.
            gfx.Restore();
        }
    }
}
