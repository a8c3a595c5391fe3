/*
 * Represents a text item in a plan. It keeps the text and its font settings in fields, lays the
 * text out in a RichTextKit TextBlock, draws it on a Skia canvas or a PDF page, and saves it to
 * and loads it from JSON. The TextBlock's MaxWidth and MaxHeight also serve as the object's box
 * size, which is saved as "w" and "h". Each setter changes one field and then calls LoadTextblock,
 * which rebuilds the block from GetStyle. Writing the public fields directly does not rebuild the
 * block. Both constructors call SetBoundsRect before SetText, so the first layout already has its
 * width.
 */
using Newtonsoft.Json.Linq;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Topten.RichTextKit;
using XPoint = PdfSharp.Drawing.XPoint;
using Color = System.Windows.Media.Color;


namespace ObriZa
{
    public class TekstObject : Primitive, IPrimitive
    {
        public float fontSize;
        public String text = "";
        public String fontName = "Arial";
        /// <summary>
        /// Holds the laid-out text. Its MaxWidth and MaxHeight are the box size read by
        /// GetBoundsRect, DrawPDF and the JSON writers.
        /// </summary>
        TextBlock textblock = new TextBlock();
        public TextAlignment alignment = TextAlignment.Left;

        public bool bold = false;
        public bool italic = false;
        public bool underline = false;
        /// <summary>
        /// Converted from a WPF Color in the first constructor and in SetTextColor.
        /// </summary>
        public SKColor TextColor = GlobalStyle.blackColor;

        /// <summary>
        /// Builds the world-space outline in the same order Draw uses: each local corner is rotated
        /// about the local origin by angle, then moved by pos. For example, a 700x100 box with
        /// angle 0 and pos (10,20) gives the corners (10,20), (710,20), (710,120) and (10,120).
        /// </summary>
        public void CalcBoundingRect()
        {
            boundingRect = new BoundingRect();

            var box = this.GetBoundsRect();
            var worldBox = new List<Vec2f>();

            worldBox.Add(new Vec2f(box.Left, box.Top));
            worldBox.Add(new Vec2f(box.Right, box.Top));
            worldBox.Add(new Vec2f(box.Right, box.Bottom));
            worldBox.Add(new Vec2f(box.Left, box.Bottom));

            for (var i = 0; i < worldBox.Count; i++)
            {
                worldBox[i] = worldBox[i].RotateByDegrees(this.angle);
                worldBox[i] = worldBox[i] + this.pos;
            }

            // After the reverse, the points run left-bottom, right-bottom, right-top, left-top,
            // which is the opposite winding to the order they were added in.
            worldBox.Reverse();
            this.boundingRect.Points = worldBox;
        }

        /// <summary>
        /// Turns a stored integer into an alignment: 0 gives Left, 1 gives Right and 2 gives
        /// Center. Any other value falls back to Left.
        /// </summary>
        public TextAlignment TextAlignmentFromInt(int i)
        {
            if (i == 0) return TextAlignment.Left;
            else if (i == 1) return TextAlignment.Right;
            else if (i == 2) return TextAlignment.Center;
            else return TextAlignment.Left;
        }
        /// <summary>
        /// The inverse of TextAlignmentFromInt. Any alignment other than the three listed is stored
        /// as 0, so it reloads as Left.
        /// </summary>
        public int TextAlignmentToInt(TextAlignment a)
        {
            if (a == TextAlignment.Left) return 0;
            else if (a == TextAlignment.Right) return 1;
            else if (a == TextAlignment.Center) return 2;
            else return 0;
        }
        

        /// <summary>
        /// Takes font, size, color, style flags and alignment from GlobalSettings. A null text is
        /// replaced by "A" before layout.
        /// </summary>
        public TekstObject(String text) : base()
        {
            textblock = new TextBlock();

            //Set default text
            if (text == null) text = "A";

            fontSize = GlobalSettings.TextFontsize;
            fontName = GlobalSettings.TextFontName;
            Color c = GlobalSettings.TextColor;
            bold = GlobalSettings.TextBold;
            italic = GlobalSettings.TextItalic;
            underline = GlobalSettings.TextUnderline;
            alignment = TextAlignmentFromInt(GlobalSettings.Textalignment);

            // Copies the WPF color into a Skia color channel by channel, keeping the alpha value.
            TextColor = new SKColor(c.R, c.G, c.B, c.A);

            // Sets a default 700x100 box before SetText, so the first layout wraps at that width.
            SetBoundsRect(700, 100);
            SetText(text);
            
        }

        /// <summary>
        /// Reads text, fontSize, fontName, w, h, pos and angle by direct cast. Alignment, style
        /// flags, renderOrder and GRBID go through DataHelpers with defaults. The token is turned
        /// into a string and parsed again as a JObject.
        /// </summary>
        public TekstObject(JToken JSON) : base()
        {
            JObject o = JObject.Parse(JSON.ToString());
            this.renderOrder = DataHelpers.GetInt(o, "renderOrder", 0);
            textblock = new TextBlock();
            text = (string)o["text"];

            TextColor = DataHelpers.GetSKColor(o, "Color");
            fontSize = (float)(float)o["fontSize"];
            fontName = (string)o["fontName"];
            float w = (float)(float)o["w"];
            float h = (float)(float)o["h"];

            pos = new Vec2f(o["pos"].ToString());
            angle = (float)(float)o["angle"];
             alignment = TextAlignmentFromInt(DataHelpers.GetInt(o, "alignment", 0));
            bold = DataHelpers.GetBool(o, "bold", false);
            italic = DataHelpers.GetBool(o, "italic", false);
            underline = DataHelpers.GetBool(o, "underline", false);
            GRBID = DataHelpers.GetStringNullable(o, "GRBID", null);
            // SetBoundsRect clamps the stored size, so a saved w below 10 or h below 20 loads
            // larger.
            SetBoundsRect(w, h);
            SetText(text);
        }

        /// <summary>
        /// Writes the keys that the JSON constructor reads. "w" and "h" come from the TextBlock,
        /// not from separate fields.
        /// </summary>
        public JObject ToJObject()
        {
            JObject o = new JObject();
            o["renderOrder"] = renderOrder;
            o["text"] = text;
            // The color is written as an array in the order red, green, blue, alpha.
            o["Color"] = new JArray((int)TextColor.Red, (int)TextColor.Green, (int)TextColor.Blue, (int)TextColor.Alpha);
            o["fontSize"] = fontSize;
            o["fontName"] = fontName;
            o["w"] = textblock.MaxWidth;
            o["h"] = textblock.MaxHeight;
            o["pos"] = pos.ToJObject();
            o["angle"] = angle;
            o["alignment"] = TextAlignmentToInt(alignment);
            o["bold"] = bold;
            o["italic"] = italic;
            o["underline"] = underline;
            o["GRBID"] = GRBID;
            return o;
        }

        public string ToJSON()
        {
            string s = ToJObject().ToString(Newtonsoft.Json.Formatting.None);
            return s;
        }

        /// <summary>
        /// Writes the same keys in the same order as ToJObject, straight into the builder without
        /// building a JObject first. A width or height that is not set is written as null.
        /// </summary>
        public void AppendJson(StringBuilder sb)
        {
            sb.Append("{\"renderOrder\":"); JsonStreamWriter.WriteInt(sb, renderOrder);
            sb.Append(",\"text\":"); JsonStreamWriter.WriteString(sb, text);
            sb.Append(",\"Color\":"); JsonStreamWriter.WriteColorArray(sb, TextColor);
            sb.Append(",\"fontSize\":"); JsonStreamWriter.WriteFloat(sb, fontSize);
            sb.Append(",\"fontName\":"); JsonStreamWriter.WriteString(sb, fontName);
            sb.Append(",\"w\":");
            if (textblock.MaxWidth.HasValue) JsonStreamWriter.WriteFloat(sb, textblock.MaxWidth.Value);
            else sb.Append("null");
            sb.Append(",\"h\":");
            if (textblock.MaxHeight.HasValue) JsonStreamWriter.WriteFloat(sb, textblock.MaxHeight.Value);
            else sb.Append("null");
            sb.Append(",\"pos\":"); pos.AppendJson(sb);
            sb.Append(",\"angle\":"); JsonStreamWriter.WriteFloat(sb, angle);
            sb.Append(",\"alignment\":"); JsonStreamWriter.WriteInt(sb, TextAlignmentToInt(alignment));
            sb.Append(",\"bold\":"); JsonStreamWriter.WriteBool(sb, bold);
            sb.Append(",\"italic\":"); JsonStreamWriter.WriteBool(sb, italic);
            sb.Append(",\"underline\":"); JsonStreamWriter.WriteBool(sb, underline);
            sb.Append(",\"GRBID\":"); JsonStreamWriter.WriteString(sb, GRBID);
            sb.Append('}');
        }


        /// <summary>
        /// Replaces the block's contents with the whole text as a single run in one style, so every
        /// character shares font, color and flags. Alignment is set after the text is added.
        /// </summary>
        public void LoadTextblock()
        {
           
            //Textblock
            Style s = GetStyle();
            textblock.Clear();
            textblock.AddText(text, s);
            textblock.Alignment = this.alignment;
        }

        public void SetAlignment(TextAlignment a)
        {
            alignment = a;
            LoadTextblock();
        }
        /// <summary>
        /// Set text for this textobject
        /// </summary>
        public void SetText(string s)
        {
            text = s;
            LoadTextblock();           
        }
        /// <summary>
        /// set font size for this textobject
        /// </summary>
        public void SetTextSize(float size)
        {
            fontSize = size;
            LoadTextblock();
        }
        /// <summary>
        /// Set textobject to bold or not bold
        /// </summary>
        public void SetBold(bool b)
        {
            bold = b;
            LoadTextblock();
        }

        /// <summary>
        /// Set textobject to underlined or not underlined
        /// </summary>
        public void SetUnderline(bool b)
        {
            underline = b;
            LoadTextblock();
        }

        /// <summary>
        /// Set textobject to italic or not italic
        /// </summary>
        public void setItalic(bool b)
        {
            italic = b;
            LoadTextblock();
        }

        /// <summary>
        /// Set text color of this textobject
        /// </summary>
        public void SetTextColor(Color col)
        {
            TextColor = new SKColor(col.R, col.G, col.B, col.A);
            LoadTextblock();
        }
        /// <summary>
        /// Set font of this textboj
        /// </summary>
        public void SetFontname(string s)
        {
            fontName = s;
            LoadTextblock();
        }

        /// <summary>
        /// Create Skia Textblock style for this textobject
        /// </summary>
        public Style GetStyle()
        {
            // Bold maps only to the Bold or Normal weight. The 0.8 line height gives tighter
            // lines, and DrawPDF passes a close 0.81 factor to its formatter.
            Style contentStyle = new Style()
            {
                FontFamily = this.fontName,
                FontSize = this.fontSize,
                FontWeight = this.bold ? (int)SKFontStyleWeight.Bold : (int)SKFontStyleWeight.Normal,

                TextColor = TextColor,
                LineHeight = .8f,
                Underline = this.underline ? UnderlineStyle.Solid : UnderlineStyle.None,
                 FontItalic = this.italic,
            };
            return contentStyle;
        }


        public void Draw(PlanView p, bool highQuality)
        {
            // Disposing the restore object undoes the translate and rotate, so later primitives
            // draw without this object's transform.
            using (new SKAutoCanvasRestore(p.canvas))
            {
                // Translating before rotating makes the text and its box turn about pos, which is
                // the box's top-left corner.
                p.canvas.Translate(this.pos.ToSKPoint());
                p.canvas.RotateDegrees(this.angle);
                this.textblock.Paint(p.canvas);

                if (this.selected || this.highlighted)
                {
                    // The box is drawn in local coordinates, so it rotates together with the text.
                    SKRect myRect = this.GetBoundsRect();
                    SKPaint myPaint = new SKPaint
                    {
                    };
                    if (this.selected)
                    {
                        // Dividing by p.scale makes the stroke thinner in world units as the scale
                        // grows.
                        myPaint.StrokeWidth = 1 / p.scale;
                        myPaint.Color = GlobalStyle.selectColor;
                    }
                    else
                    {
                        myPaint.StrokeWidth = 1 / p.scale;
                        myPaint.Color = GlobalStyle.blackColor;
                        SKPaint myPaint2 = new SKPaint
                        {
                        };
                        myPaint2.Style = SKPaintStyle.Stroke;
                        myPaint2.StrokeWidth = 2 / p.scale;
                        myPaint2.Color = GlobalStyle.selectColor;
                        // When the object is highlighted but not selected, a circle is drawn at
                        // the local origin, which is pos. Its radius is snapDist divided by scale,
                        // the same value IsHover uses once it is above its floor of 50.
                        p.canvas.DrawCircle(0, 0, Global.snapDist / p.scale, myPaint2);
                    }
                    
                    if (highQuality)
                    {
                        myPaint.IsAntialias = true;
                    }
                    myPaint.Style = SKPaintStyle.Stroke;
                    p.canvas.DrawRect(myRect, myPaint);
                }
            }
        }

        public void DrawPDF(XGraphics gfx) 
        {
            var previousState = gfx.Save();
            try
            {
                // Rotates about pos, and the layout rectangle below also starts at pos, which
                // gives the same pivot as Draw.
                gfx.RotateAtTransform(angle, new XPoint(pos.x, pos.y));

                // A selected object is printed in red instead of its own text color.
                var selectedcolor = selected ? XColors.Red : XColor.FromArgb(TextColor.Alpha, TextColor.Red, TextColor.Green, TextColor.Blue);
                XSolidBrush brush = new XSolidBrush(selectedcolor);

                // The default value has no flags set; each active flag is OR-ed in.
                XFontStyleEx style = new XFontStyleEx();
                if (bold) style = style | XFontStyleEx.Bold;
                if (italic) style = style | XFontStyleEx.Italic;
                if (underline) style = style | XFontStyleEx.Underline;

                XFont font = new XFont(fontName, fontSize, style);
                XStringFormat stringFormat = new XStringFormat(); // Create a string format

                XParagraphAlignment xalignment = XParagraphAlignment.Left;
                switch (alignment)
                {
                    case TextAlignment.Center: xalignment = XParagraphAlignment.Center; break;
                    case TextAlignment.Right: xalignment = XParagraphAlignment.Right; break;
                    case TextAlignment.Left: xalignment = XParagraphAlignment.Left; break;
                }
                // Reads MaxWidth and MaxHeight through .Value, which needs both to be set. Both
                // constructors set them through SetBoundsRect.
                XRect r = new XRect(pos.x, pos.y, textblock.MaxWidth.Value, textblock.MaxHeight.Value);
                XTextFormatterEx2 tf = new XTextFormatterEx2(gfx);
                tf.Alignment = xalignment;
                tf.DrawString(text, font, brush, r, 0.81f);
            }

            finally
            {
                // Restore the XGraphicsState
                gfx.Restore(previousState);
            }
        }

        public void SetBoundsRect(float w, float h)
        {
            // Clamps the width to at least 10 and the height to at least 20, then truncates to a
            // whole number. For example, a width of 9.7 becomes 10, and 123.9 becomes 123.
            textblock.MaxWidth = (int)Math.Max(w, 10);
            textblock.MaxHeight =  (int)Math.Max(h, 20);

        }
        
        /// <summary>
        /// The rectangle starts at the local origin, not at pos. Callers place it with pos and
        /// angle, as CalcBoundingRect and Draw do.
        /// </summary>
        public SKRect GetBoundsRect()
        {
            float w = (float)textblock.MaxWidth;
            float h = (float)textblock.MaxHeight;

            SKRect r = SKRect.Create(0, 0, w, h);
            return r;
        }


        /// <summary>
        /// Hit-testing measures only the distance to the anchor pos, not to the box. The radius is
        /// the larger of 50 and snapDist divided by scale. For example, with snapDist 10, a scale
        /// of 0.1 gives 100, and a scale of 1 gives 50.
        /// </summary>
        public bool IsHover(PlanView p, Vec2f worldpos)
        {
            var d = (worldpos - this.pos).GetLengthF();
            var dist = Math.Max(50, Global.snapDist / p.scale);
            if (d < dist) return true;
            return false;
        }
    }
}
