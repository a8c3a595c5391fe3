/*
 * Represents a placed image on the plan: a rectangle of size W by H centered on pos and rotated by
 * angle degrees, filled with the bitmap that resourceID looks up in the PlanView's image
 * resources. Choosing a resource sizes the rectangle from the bitmap, and the JSON constructor
 * then restores the saved size, position and angle. Draw, IsHover and CalcBoundingRect all derive
 * their geometry from GetBoundsRect, so they agree on where the image sits. ToJObject and
 * AppendJson write the same keys in the same order, and the JSON constructor reads those keys
 * back.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace ObriZa
{
    public class ImageObject : Primitive, IPrimitive
    {
        /// <summary>
        /// An empty ID means there is no image, and Draw then paints a gray placeholder.
        /// </summary>
        public string resourceID = "";
        public int W = 256;
        public int H = 256;

        /// <summary>
        /// Sets the size to a quarter of the bitmap's pixel size, subject to SetBoundsRect's
        /// minimums: an 800x600 bitmap gives W=200 and H=150, while a missing image gives 0x0 and
        /// so W=10 and H=20.
        /// </summary>
        public void SetResourceID(string s, PlanView p)
        {
            resourceID = s;
            Vec2f dimensions = GetImageDimensions(p);
            SetBoundsRect(dimensions.x / 4, dimensions.y / 4, p);
        }

        public ImageObject()
        {
        }

        public ImageObject(string JSON, PlanView p)
        {
            var jObject = JObject.Parse(JSON);

            renderOrder = DataHelpers.GetInt(jObject, "renderOrder", 0);
            resourceID = DataHelpers.GetString(jObject, "resourceID", "");
            // This runs the resource sizing, but the saved W and H below replace its result; a
            // missing "w" or "h" gives 0.
            SetResourceID(resourceID, p);

            W = DataHelpers.GetInt(jObject, "w", 0);
            H = DataHelpers.GetInt(jObject, "h", 0);
            // A missing or null "pos", which the writers emit when pos is null, gives the origin.
            JToken posToken = jObject["pos"];
            pos = (posToken == null || posToken.Type == JTokenType.Null) ? new Vec2f(0, 0) : new Vec2f(posToken.ToString());
            angle = DataHelpers.GetFloat(jObject, "angle", 0);
        }

        public JObject ToJObject()
        {
            return new JObject
            {
                {"renderOrder", renderOrder},
                {"resourceID", resourceID},
                {"w", W},
                {"h", H},
                {"pos", pos?.ToJObject()},
                {"angle", angle}
            };
        }

        public string ToJSON()
        {
            return ToJObject().ToString(Newtonsoft.Json.Formatting.None);
        }

        public void AppendJson(System.Text.StringBuilder sb)
        {
            sb.Append("{\"renderOrder\":");
            JsonStreamWriter.WriteInt(sb, renderOrder);
            sb.Append(",\"resourceID\":");
            JsonStreamWriter.WriteString(sb, resourceID);
            sb.Append(",\"w\":");
            JsonStreamWriter.WriteInt(sb, W);
            sb.Append(",\"h\":");
            JsonStreamWriter.WriteInt(sb, H);
            sb.Append(",\"pos\":");
            // A null pos is written as the literal null, which the JSON constructor turns back
            // into the origin.
            if (pos != null) pos.AppendJson(sb);
            else sb.Append("null");
            sb.Append(",\"angle\":");
            JsonStreamWriter.WriteFloat(sb, angle);
            sb.Append('}');
        }

        public void CalcBoundingRect()
        {
            boundingRect = new BoundingRect();

            SKRect rect = GetBoundsRect();

            List<Vec2f> bounds = new List<Vec2f>();

            bounds.Add(new Vec2f(rect.Left, rect.Top));
            bounds.Add(new Vec2f(rect.Right, rect.Top));
            bounds.Add(new Vec2f(rect.Right, rect.Bottom));
            bounds.Add(new Vec2f(rect.Left, rect.Bottom));

            // Rotation comes before translation, so the corners turn about the image center,
            // matching the translate-then-rotate that Draw applies to the canvas.
            for (int i = 0; i < bounds.Count; i++)
            {
                bounds[i] = bounds[i].RotateByDegrees(angle);
                bounds[i] = bounds[i] + pos;
            }

            // After reversing, the stored order is left-bottom, right-bottom, right-top, left-top.
            bounds.Reverse();

            boundingRect.Points = bounds;
        }

        public Vec2f GetImageDimensions(PlanView p)
        {
            // Returns (0,0) when there is no resource ID, no matching resource or no bitmap;
            // SetBoundsRect treats a zero size as unknown and skips aspect correction.
            if (resourceID == "")
            {
                return new Vec2f(0, 0);
            }
            
            ImageResource img = p.imageResources.GetResource(resourceID);
            if (img != null)
            {
                SKBitmap bmp = img.getSKBitmap();
                if (bmp != null)
                {
                    return new Vec2f(bmp.Width, bmp.Height);
                }
            }
            
            return new Vec2f(0, 0);
        }

        public void Draw(PlanView p, bool highQuality)
        {
            // Disposing the restore object at the end of the block undoes the translate and
            // rotate, so later drawing on the canvas is not affected by this image's transform.
            using (new SKAutoCanvasRestore(p.canvas))
            {
                p.canvas.Translate(pos.ToSKPoint());
                p.canvas.RotateDegrees(angle);

                SKRect rect = GetBoundsRect();

                ImageResource img = p.imageResources.GetResource(resourceID);

                // A gray rectangle with the same bounds stands in when the image cannot be drawn.
                if (resourceID == "" || img == null)
                {
                    SKPaint paintRect = new SKPaint();
                    paintRect.Style = SKPaintStyle.Fill;
                    paintRect.Color = new SKColor(128, 128, 128);
                    p.canvas.DrawRect(rect, paintRect);
                }
                else
                {
                    SKBitmap bmp = img.getSKBitmap();
                    if (bmp != null)
                    {
                        SKPaint paint = new SKPaint();
                        if (highQuality)
                        {
                            paint.FilterQuality = SKFilterQuality.High;
                        }
                        p.canvas.DrawBitmap(bmp, rect, paint);
                    }
                    else
                    {
                        SKPaint paintRect = new SKPaint();
                        paintRect.Style = SKPaintStyle.Fill;
                        paintRect.Color = new SKColor(128, 128, 128);
                        p.canvas.DrawRect(rect, paintRect);
                    }
                }

                if (selected || highlighted)
                {
                    SKPaint pen = new SKPaint();

                    if (selected)
                    {
                        // Dividing by p.scale makes the outline thinner in canvas units as p.scale
                        // grows.
                        pen.StrokeWidth = 1.0f / p.scale;
                        pen.Color = GlobalStyle.selectColor;
                    }
                    else
                    {
                        pen.StrokeWidth = 1.0f / p.scale;
                        pen.Color = GlobalStyle.blackColor;
                    }

                    pen.IsAntialias = true;
                    pen.Style = SKPaintStyle.Stroke;
                    p.canvas.DrawRect(rect, pen);
                }
            }
        }

        public SKRect GetBoundsRect()
        {
            // Despite their names these hold the full size; halving gives a rectangle centered on
            // the origin, so W=256 and H=256 give -128 to 128 on both axes.
            float halfW = W;
            float halfH = H;
            return new SKRect(-halfW / 2f, -halfH / 2f, halfW / 2f, halfH / 2f);
        }

        public void SetBoundsRect(float w, float h, PlanView p, bool keepAspect = false)
        {
            // Enforces a minimum of 10 wide and 20 high, truncating fractional sizes to whole
            // units.
            W = (int)Math.Max(w, 10);
            H = (int)Math.Max(h, 20);

            if (keepAspect)
            {
                Vec2f dimensions = GetImageDimensions(p);
                if (dimensions.x > 0 && dimensions.y > 0)
                {
                    float aspectRatio = dimensions.x / dimensions.y;
                    float currentRatio = (float)W / H;
                    
                    // Shrinks whichever side is too long for the image's aspect ratio, so the
                    // result fits inside the requested box: for a 300x100 request and a square
                    // image, currentRatio 3 exceeds 1, so W becomes 100 and H becomes 100.
                    if (currentRatio > aspectRatio)
                    {
                        W = (int)(W * aspectRatio / currentRatio);
                        H = (int)(W / aspectRatio);
                    }
                    else
                    {
                        H = (int)(H * currentRatio / aspectRatio);
                        W = (int)(H * aspectRatio);
                    }
                }
            }
        }

        public bool IsHover(PlanView p, Vec2f worldpos)
        {
            SKRect rect = GetBoundsRect();
            // Undoes Draw's transform by subtracting pos and then rotating by -angle, so the point
            // can be tested against the axis-aligned local rectangle; the strict comparisons leave
            // points exactly on an edge outside.
            Vec2f relPos = worldpos - pos;
            relPos = relPos.RotateByDegrees(-angle);

            if (relPos.x > rect.Left && relPos.x < rect.Right &&
                relPos.y > rect.Top && relPos.y < rect.Bottom)
            {
                return true;
            }

            return false;
        }
    }
}
