/*
 * Places a rectangular template element on a plan, whose behaviour is chosen by the objtype
 * string. It reads and writes its size, type, position and angle as JSON, draws itself on the Skia
 * canvas of a PlanView or into a PDF through PdfSharp's XGraphics, and answers hover tests. When
 * the view has a childPlan, both draw paths render real content for the type: the child plan for
 * "afdrukbereik", an agent logo, one of two signature images, or a circle checkbox ticked
 * according to childPlan.selectedPrintState; other types become a white box. Without a childPlan
 * it draws a half-transparent coloured placeholder with a centred label. Bounds are always the
 * local rectangle (0,0,W,H), and a translate by pos plus a rotate by angle puts it in place.
 */
using ObriZa.Entities;
using ObriZa.LocalStorage;
using Newtonsoft.Json.Linq;
using PdfSharp.Drawing;
using Serilog;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using Topten.RichTextKit;


namespace ObriZa
{
    /// <summary>
    /// pos, angle, selected, highlighted and boundingRect are used here but not declared in this
    /// class, so they come from the Primitive base.
    /// </summary>
    public class AfdrukObject : Primitive, IPrimitive
    {
        /// <summary>
        /// Every method compares objtype by exact string, so a value outside the handled set gets
        /// the label "onbekend" and, with a childPlan, a plain white box.
        /// </summary>
        public string objtype = "afdrukbereik";
        /// <summary>
        /// W and H are whole numbers; SetBoundsRect truncates and clamps what it is given, and
        /// GetBoundsRect turns them into floats for drawing and hit tests.
        /// </summary>
        public int W = 256;  // mm
        public int H = 256;
        /// <summary>
        /// One text block is reused for every draw; LoadTextblock clears it first, so repeated
        /// draws do not pile up text.
        /// </summary>
        TextBlock textblock = new TextBlock();
        public SKTextAlign align = SKTextAlign.Center;
        public SKColor TextColor = GlobalStyle.blackColor;
        public float fontSize = 30;
        public string fontName = "Arial";

        /// <summary>
        /// Builds a new bold style on each call from fontName, fontSize and TextColor; changing
        /// those fields takes effect on the next LoadTextblock.
        /// </summary>
        public Style GetStyle()
        {
            return new Style()
            {
                FontFamily = fontName,
                FontSize = fontSize,
                FontWeight = (int)(SKFontStyleWeight.Bold),
                TextColor = TextColor
            };
        }


        /// <summary>
        /// Reads the same keys that ToJObject writes. The "pos" key must be present, because
        /// ToString is called on the indexer result and a missing key there is null.
        /// </summary>
        public AfdrukObject(string JSON, PlanView p)
        {
            JObject planData = JObject.Parse(JSON);

            objtype = DataHelpers.GetString(planData, "objtype");
            W = DataHelpers.GetInt(planData, "w");
            H = DataHelpers.GetInt(planData, "h");
            pos = new Vec2f(planData["pos"].ToString());
            angle = DataHelpers.GetFloat(planData, "angle");
        }

        /// <summary>
        /// Keeps the field defaults: type "afdrukbereik" and a 256 by 256 box.
        /// </summary>
        public AfdrukObject()
        {

        }

        /// <summary>
        /// Maps objtype to the placeholder label. "legende" has a label here but no draw branch of
        /// its own, so with a childPlan it is drawn as the white box.
        /// </summary>
        public string GetText()
        {
            if (objtype == "afdrukbereik")
                return "afdrukbereik";
            if (objtype == "legende")
                return "legende";
            if (objtype == "agent_logo")
                return "Opdrachtgever Logo";
            if (objtype == "signature")
                return "Handtekening klant";
            if (objtype == "signatureUser")
                return "Handtekening tekenaar";
            if (objtype == "checkboxBT")
                return "Checkbox BT";
            if (objtype == "checkboxOT")
                return "Checkbox OT";
            return "onbekend";
        }

        /// <summary>
        /// Must run before the block is measured or painted; both Draw and DrawPDF call it right
        /// before they use textblock.
        /// </summary>
        public void LoadTextblock()
        {
            Topten.RichTextKit.Style style = GetStyle();
            textblock.Clear();
            textblock.AddText(GetText(), style);
            // Centres lines inside the block only; placing the whole block in the box is done by
            // the offset in Draw.
            textblock.Alignment = Topten.RichTextKit.TextAlignment.Center;
        }


        /// <summary>
        /// Key names must stay in step with the constructor and with AppendJson. A null pos is
        /// written as JSON null.
        /// </summary>
        public JObject ToJObject()
        {
            return new JObject
            {
                { "w", W },
                { "h", H },
                { "objtype", objtype },
                { "pos", pos != null ? pos.ToJObject() : null },
                { "angle", angle }
        };
        }

        /// <summary>
        /// Produces compact JSON with no indentation or line breaks.
        /// </summary>
        public string ToJSON()
        {
            return ToJObject().ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Writes the same object as ToJSON straight into the builder, in the same key order w, h,
        /// objtype, pos, angle. Any key added to ToJObject must also be added here.
        /// </summary>
        public void AppendJson(System.Text.StringBuilder sb)
        {
            sb.Append("{\"w\":");
            JsonStreamWriter.WriteInt(sb, W);
            sb.Append(",\"h\":");
            JsonStreamWriter.WriteInt(sb, H);
            sb.Append(",\"objtype\":");
            JsonStreamWriter.WriteString(sb, objtype);
            sb.Append(",\"pos\":");
            if (pos != null) pos.AppendJson(sb); else sb.Append("null");
            sb.Append(",\"angle\":");
            JsonStreamWriter.WriteFloat(sb, angle);
            sb.Append('}');
        }


        public void Draw(PlanView p, bool highQuality)
        {
            // Nothing is drawn on the canvas while the view is printing.
            if (p.isPrinting) return;

            // Disposing this restores the canvas matrix on every exit, including the early returns
            // below, so the translate and rotate never reach later primitives.
            using (new SKAutoCanvasRestore(p.canvas))
            {
                p.canvas.Translate(pos.ToSKPoint());
                p.canvas.RotateDegrees(angle);

                // After the translate and rotate, the box spans (0,0) to (W,H) in local space, so
                // it turns about pos, which is its top-left corner.
                var bounds = GetBoundsRect();

                // With a child plan the box shows real content; each branch returns so the
                // placeholder below is skipped.
                if (p.childPlan != null)
                {
                    if (objtype == "afdrukbereik")
                    {
                        DrawPlanInTemplateArea(p, bounds);
                        return;
                    }

                    if (objtype == "agent_logo")
                    {
                        DrawAgentLogo(p, bounds);
                        return;
                    }

                    if (objtype == "signature")
                    {
                        DrawSignature(p, bounds);
                        return;
                    }

                    if (objtype == "signatureUser")
                    {
                        DrawSignatureUser(p, bounds);
                        return;
                    }

                    if (objtype == "checkboxBT" || objtype == "checkboxOT")
                    {
                        DrawCheckboxBTOT(p, bounds, objtype);
                        return;
                    }

                    // kader wit maken
                    var paint = new SKPaint()
                    {
                        Style = SKPaintStyle.Fill,
                        Color = new SKColor(255, 255, 255, 255) // white
                    };
                    // Reached by types without their own branch, such as "legende"; the box is
                    // filled opaque white.
                    p.canvas.DrawRect(bounds, paint);

                    return;
                }

                var paint2 = new SKPaint()
                {
                    Style = SKPaintStyle.Fill,
                };

                // Always true here, because the childPlan case returned above.
                if (p.childPlan == null)
                {
                    // Each colour has alpha 128, so the plan shows through. "signatureUser", the
                    // checkboxes and "legende" all fall to the green default.
                    if (objtype == "afdrukbereik") paint2.Color = new SKColor(128, 128, 255, 128);
                    else if (objtype == "agent_logo") paint2.Color = new SKColor(200, 128, 255, 128);
                    else if (objtype == "signature") paint2.Color = new SKColor(39, 114, 245, 128);
                    else paint2.Color = new SKColor(128, 255, 128, 128);
                }

                p.canvas.DrawRect(bounds, paint2);

                if (selected || highlighted)
                {
                    SKPaint paint3 = new SKPaint();

                    if (selected)
                    {
                        // The width is divided by the view scale, e.g. scale 4 gives 0.25, so the
                        // outline keeps a similar on-screen thickness at any zoom.
                        paint3.StrokeWidth = 1 / p.scale;
                        paint3.Color = GlobalStyle.selectColor;
                    }
                    else
                    {
                        paint3.StrokeWidth = 1 / p.scale;
                        paint3.Color = GlobalStyle.blackColor;
                    }
                    paint3.IsAntialias = true;
                    paint3.Style = SKPaintStyle.Stroke;
                    p.canvas.DrawRect(bounds, paint3);
                }

                LoadTextblock();
                // Half the box size uses integer division, e.g. W 255 gives 127. Box 256 by 256
                // with a text 100 by 30 gives offset (78,113), so the block's top-left lands where
                // the text ends up centred.
                Vec2f bsize = new Vec2f(W / 2, H / 2);
                Vec2f lsize = new Vec2f(textblock.MeasuredWidth / 2f, textblock.MeasuredHeight / 2f);
                Vec2f offset = bsize - lsize;

                // This extra translate stacks on the rotation and is undone by the
                // SKAutoCanvasRestore above.
                p.canvas.Translate(offset.ToSKPoint());
                textblock.Paint(p.canvas);
            }
        }


        /// <summary>
        /// Renders the child plan to a raster image and stretches it over the box.
        /// </summary>
        private void DrawPlanInTemplateArea(PlanView p, SKRect bounds)
        {
            // The raster size follows the view DPI over 150, e.g. DPI 300 and W 256 give a
            // 512-pixel-wide image.
            double scale = p.DPI / 150.0;
            p.childPlan.canvas = null;
            p.childPlan.SetSize((int)(W * scale), (int)(H * scale), p.DPI);
            p.childPlan.isGridVisible = false;
            p.childPlan.GetCurLayer().DeSelectAll();
            // The custom scale is used only when it is switched on and positive; otherwise the
            // plan is zoomed to fit automatically.
            if (p.childPlan.useCustomScale && p.childPlan.customScaleValue > 0f)
            {
                // Use custom scale when enabled
                p.childPlan.DoZoomFitCustomScale(p.childPlan.customScaleValue, p);
            }
            else
            {
                // Use automatic zoom fit for afdrukbereik
                p.childPlan.DoZoomFitAfdrukbereik(false);
            }
            p.childPlan.isDirty = true;
            // The plan is drawn, taken as an image, encoded to PNG bytes and decoded again into a
            // Skia image before it can be painted.
            p.childPlan.Draw(false, false, true);

            using (SKImage image = SKImage.FromEncodedData(ImageResource.imageToByteArray(p.childPlan.GetImage(), System.Drawing.Imaging.ImageFormat.Png)))
            using (SKBitmap bitmap = SKBitmap.FromImage(image))
            {
                bitmap.SetImmutable();
                SKPaint paint = new SKPaint();
                paint.FilterQuality = SKFilterQuality.High;
                // Drawing into the bounds rectangle stretches the whole bitmap to W by H without
                // keeping its aspect ratio.
                p.canvas.DrawBitmap(bitmap, bounds, paint);
            }
        }

        // Signature of the selected print state, falling back to the other state
        private static byte[] TryGetSignatureOrAlternative(PlanView p)
        {
            // Returns null with a warning when the view, its child plan or the plan data is
            // missing, so callers just skip drawing.
            if (p?.childPlan?.planData == null)
            {
                Log.Warning("AfdrukObject: planData is null while resolving signature. Skipping signature rendering.");
                return null;
            }

            byte[] signature = null;

            var planData = p.childPlan.planData;

            // In the existing state, the existing-state signature is preferred and the designed
            // one is the fallback. Any other state reverses the preference. Null comes back when
            // both are missing.
            if (p.childPlan.selectedPrintState == PrintState.existing)
                signature = planData.ExistingStateSignature ?? planData.DesignedStateSignature;
            else
                signature = planData.DesignedStateSignature ?? planData.ExistingStateSignature;

            return signature;
        }

        /// <summary>
        /// Draws the client signature for the current print state, fitted to the box and anchored
        /// at its top-left corner.
        /// </summary>
        private static void DrawSignature(PlanView p, SKRect bounds)
        {
            var signature = TryGetSignatureOrAlternative(p);
            if (signature == null) return;

            var originalBitmap = SKBitmap.Decode(signature);
            var aspectRatio = (float)originalBitmap.Width / originalBitmap.Height;

            // Scale based on WIDTH (never change), let height follow aspect ratio
            var scaledWidth = (int)bounds.Width;
            // Example: box 200 by 50 and image 400 by 200 give aspect 2 and height 100, which
            // exceeds 50, so the image becomes 100 by 50.
            var scaledHeight = (int)(bounds.Width / aspectRatio);

            // If height exceeds bounds, scale by height instead (width shrinks)
            if (scaledHeight > bounds.Height)
            {
                scaledHeight = (int)bounds.Height;
                scaledWidth = (int)(bounds.Height * aspectRatio);
            }

            // The bitmap is resized to the exact target pixels, then drawn into a rectangle of the
            // same size, so no further stretching happens.
            var resizedBitmap = originalBitmap.Resize(new SKImageInfo(scaledWidth, scaledHeight), SKFilterQuality.High);
            var destRect = new SKRect(bounds.Left, bounds.Top, bounds.Left + scaledWidth, bounds.Top + scaledHeight);

            var paint = new SKPaint { FilterQuality = SKFilterQuality.High };
            p.canvas.DrawBitmap(resizedBitmap, destRect, paint);
        }

        /// <summary>
        /// With no child plan, or one with nothing drawn yet, the current user's signature is used.
        /// Otherwise the signature of the user stored in the plan data is looked up, and null is
        /// returned when that id is empty.
        /// </summary>
        private static byte[] DeskundigeSignature(PlanView p)
        {
            var planView = p.childPlan;
            if (planView == null || !planView.HasDrawnContent())
                return Global.Config.CurrentUser?.SignatureImage;

            string userId = planView.planData?.UserId;
            if (!string.IsNullOrEmpty(userId))
                return UserService.GetUser(userId)?.SignatureImage;

            return null;
        }

        /// <summary>
        /// Fits the signature from DeskundigeSignature into the box with the same width-first rule
        /// as DrawSignature.
        /// </summary>
        private static void DrawSignatureUser(PlanView p, SKRect bounds)
        {
            var signature = DeskundigeSignature(p);
            if (signature == null) return;

            var originalBitmap = SKBitmap.Decode(signature);
            var aspectRatio = (float)originalBitmap.Width / originalBitmap.Height;

            // Scale based on WIDTH (never change), let height follow aspect ratio
            var scaledWidth = (int)bounds.Width;
            var scaledHeight = (int)(bounds.Width / aspectRatio);

            // If height exceeds bounds, scale by height instead (width shrinks)
            if (scaledHeight > bounds.Height)
            {
                scaledHeight = (int)bounds.Height;
                scaledWidth = (int)(bounds.Height * aspectRatio);
            }

            var resizedBitmap = originalBitmap.Resize(new SKImageInfo(scaledWidth, scaledHeight), SKFilterQuality.High);
            var destRect = new SKRect(bounds.Left, bounds.Top, bounds.Left + scaledWidth, bounds.Top + scaledHeight);

            var paint = new SKPaint { FilterQuality = SKFilterQuality.High };
            p.canvas.DrawBitmap(resizedBitmap, destRect, paint);
        }

        /// <summary>
        /// A "BT" box is ticked in the existing state and an "OT" box in the designed state. The
        /// test searches the whole type string.
        /// </summary>
        private static void DrawCheckboxBTOT(PlanView p, SKRect bounds, string objType)
        {
            // Ticked when the checkbox matches the selected print state
            bool isTicked = false;
            if (objType.Contains("BT") && p.childPlan.selectedPrintState == PrintState.existing)
                isTicked = true;
            else if (objType.Contains("OT") && p.childPlan.selectedPrintState == PrintState.designed)
                isTicked = true;

            var paint = new SKPaint
            {
                FilterQuality = SKFilterQuality.High,
                IsStroke = true,
                StrokeWidth = 1f,
                IsAntialias = true
            };

            // Draw circle with X
            float radius = bounds.Width / 2f;
            // The circle's diameter equals the box width and its top touches the top edge; H is
            // not read, so a box shorter than it is wide lets the circle reach past the bottom.
            float centerX = bounds.Left + radius;
            float centerY = bounds.Top + radius;

            // Calculate diagonal line offsets (sin and cos of 45 degrees = 0.707)
            float diagOffset = 0.70710678f * radius;

            // Circle
            p.canvas.DrawCircle(new SKPoint(centerX, centerY), radius, paint);

            // Diagonal lines
            if (isTicked)
            {
                // The diagonal ends lie on the circle at 45 degrees, e.g. radius 10 gives an
                // offset of about 7.07, which draws an X inside the circle.
                p.canvas.DrawLine(
                    centerX - diagOffset, centerY - diagOffset,
                    centerX + diagOffset, centerY + diagOffset, paint);
                p.canvas.DrawLine(
                    centerX - diagOffset, centerY + diagOffset,
                    centerX + diagOffset, centerY - diagOffset, paint);
            }
        }

        /// <summary>
        /// Follows the project's AgentId to the agent and its image, and returns silently at the
        /// first missing link. The logo is fitted with the same width-first rule as the signatures.
        /// </summary>
        private static void DrawAgentLogo(PlanView p, SKRect bounds)
        {
            var agentId = p.childPlan?.projectData?.AgentId;
            if (agentId == null) return;

            var agent = AgentService.GetAgent(agentId);
            if (agent == null) return;

            var logo = agent.Image;
            if (logo == null) return;

            var originalBitmap = SKBitmap.Decode(logo);
            var aspectRatio = (float)originalBitmap.Width / originalBitmap.Height;

            // Scale based on WIDTH (never change), let height follow aspect ratio
            var scaledWidth = (int)bounds.Width;
            var scaledHeight = (int)(bounds.Width / aspectRatio);

            // If height exceeds bounds, scale by height instead (width shrinks)
            if (scaledHeight > bounds.Height)
            {
                scaledHeight = (int)bounds.Height;
                scaledWidth = (int)(bounds.Height * aspectRatio);
            }

            var resizedBitmap = originalBitmap.Resize(new SKImageInfo(scaledWidth, scaledHeight), SKFilterQuality.High);
            var destRect = new SKRect(bounds.Left, bounds.Top, bounds.Left + scaledWidth, bounds.Top + scaledHeight);

            var paint = new SKPaint { FilterQuality = SKFilterQuality.High };
            p.canvas.DrawBitmap(resizedBitmap, destRect, paint);
        }

        /// <summary>
        /// Draws the child plan into the PDF as vector items instead of a raster. The plan is sized
        /// at ten times W and H so the zoom fit has enough pixels to work with, and the 0.1 factor
        /// in the transform maps it back to box units; e.g. W 256 gives a 2560-wide plan.
        /// </summary>
        private void DrawPlanInTemplatePDF(XGraphics gfx, PlanView p, XRect bounds, float customOTScale = 1f)
        {
            double scale = 10.0;
            p.childPlan.canvas = null;
            p.childPlan.SetSize((int)(W * scale), (int)(H * scale), p.DPI);
            p.childPlan.isGridVisible = false;
            p.childPlan.GetCurLayer().DeSelectAll();
            if (p.childPlan.useCustomScale && p.childPlan.customScaleValue > 0f)
            {
                // Use custom scale when enabled
                p.childPlan.DoZoomFitCustomScale(p.childPlan.customScaleValue, p);
            }
            else
            {
                // Use automatic zoom fit for afdrukbereik
                p.childPlan.DoZoomFitAfdrukbereik(false);
            }
            p.childPlan.isDirty = true;

            // Save and Restore keep the clip and the transforms below from reaching anything drawn
            // later on the page.
            gfx.Save();
            // Clips to the box so plan items outside it do not show on the page.
            gfx.IntersectClip(bounds);

            // Items are drawn in the child plan's own coordinates, mapped through its zoom and its
            // pan.
            gfx.ScaleAtTransform(p.childPlan.scale * 0.1, p.childPlan.scale * 0.1, 0, 0);
            gfx.TranslateTransform(p.childPlan.pan.x, p.childPlan.pan.y);

            var sortedList = p.childPlan.GetOrderedLayerRenderList();
            foreach (Layer layer in sortedList)
            {
                // Hidden layers and layers with no items are skipped. Within a layer, polygons go
                // first, then lines, dots, curves and text, so later kinds lie on top.
                if (layer.visible && layer.items != null)
                {
                    foreach (var poly in layer.items.polygonobjs)
                        poly.DrawPDF(gfx);

                    // Maps 1/scale from the range 0.2 to 1 onto 0 to 1 and clamps it. For example,
                    // scale 2 gives 1/scale 0.5 and n 0.375. Any scale of 1 or below gives n 1,
                    // and any scale of 5 or above gives n 0.
                    float n = (1.0f / p.childPlan.scale - 0.2f) / (1.0f - 0.2f);
                    if (n < 0)
                        n = 0;
                    else if (n > 1)
                        n = 1;

                    // The power curve thins lines as the zoom grows. n 0.375 gives n_lw about 0.36
                    // and a line width of about 7.2. n 1 gives the full 20. n 0 gives 3.8 for
                    // lines and about 3.06 for dots.
                    float n_lw = 0.19f + (1.0f - 0.19f) * (float)Math.Pow(n, 1.6f);
                    float n_do = 0.18f + (1.0f - 0.18f) * (float)Math.Pow(n, 1.6f);

                    // Determine which scale factor to use based on layer
                    float otScale = layer.titel == PlanView.ontworpenToestandStr ? customOTScale : 1.0f;
                    float pdfLineWidth = 20f * n_lw * otScale;
                    float pdfDotWidth = 17f * n_do * otScale;

                    foreach (var line in layer.items.lineobjs)
                        line.DrawPDF(gfx, p.childPlan.scale, pdfLineWidth, false);
                    foreach (var dot in layer.items.dotobjs)
                        dot.DrawPDF(gfx, p.childPlan.scale, pdfDotWidth, false);
                    foreach (var curve in layer.items.curveobjs)
                        curve.DrawPDF(gfx, p.childPlan.scale, pdfLineWidth, false);
                    foreach (var tekst in layer.items.tekstobjs)
                        tekst.DrawPDF(gfx);
                }
            }

            gfx.Restore();
        }

        // if customOTScale is not 1, changes are made that donot need to be undone anymore
        public void DrawPDF(XGraphics gfx, PlanView p, float customOTScale = 1f)
        {
            // Mirrors Draw for PDF output and returns while the view is printing. The Save here is
            // paired with the Restore at the end, so the position and rotation stay local to this
            // element.
            if (p.isPrinting) return;

            gfx.Save();
            gfx.TranslateTransform(pos.x, pos.y);
            gfx.RotateTransform(angle);

            // As in Draw, the box is local, with its top-left corner at pos after the transforms.
            XRect bounds = new XRect(0, 0, W, H);
            if (p.childPlan != null)
            {
                if (objtype == "afdrukbereik")
                {
                    DrawPlanInTemplatePDF(gfx, p, bounds, customOTScale);
                }
                else if (objtype == "agent_logo")
                {
                    var agentId = p.childPlan?.projectData?.AgentId;
                    if (agentId != null)
                        DrawLogoAsPDF(gfx, bounds, agentId);
                }
                else if (objtype == "signature")
                {
                    var sig = TryGetSignatureOrAlternative(p);
                    if (sig != null)
                        DrawSignatureAsPDF(gfx, bounds, sig);
                }
                else if (objtype == "signatureUser")
                {
                    var sig = DeskundigeSignature(p);
                    if (sig != null)
                        DrawSignatureUserAsPDF(gfx, bounds, sig);
                }
                else if (objtype == "checkboxBT" || objtype == "checkboxOT")
                {
                    // The checkbox gets the print state passed in directly, because this helper
                    // does not take the view.
                    DrawCheckboxBTOTAsPDF(gfx, bounds, objtype, p.childPlan.selectedPrintState);
                }
                else
                {
                    // kader wit maken
                    XSolidBrush wb = new XSolidBrush(XColors.White);
                    gfx.DrawRectangle(wb, bounds);
                }
            }
            else
            {
                XColor color = XColors.White;
                if (p.childPlan == null)
                {
                    // XColor.FromArgb takes alpha first, so these are the same half-transparent
                    // colours that Draw uses, written in another argument order.
                    if (objtype == "afdrukbereik") color = XColor.FromArgb(128, 128, 128, 255);
                    else if (objtype == "agent_logo") color = XColor.FromArgb(128, 200, 128, 255);
                    else if (objtype == "signature") color = XColor.FromArgb(128, 39, 114, 245);
                    else color = XColor.FromArgb(128, 128, 255, 128);
                }
                XSolidBrush greenb = new XSolidBrush(color);
                gfx.DrawRectangle(greenb, bounds);

                if (selected || highlighted)
                {
                    // Red marks selected and black marks highlighted. Draw uses
                    // GlobalStyle.selectColor for selection instead.
                    XPen pen = new XPen(selected ? XColors.Red : XColors.Black, 1 / p.scale);
                    gfx.DrawRectangle(pen, bounds);
                }

                LoadTextblock();
                // text komt in het midden
                var fontObj = new XFont("Arial", 12);
                string text = textblock.ToString();
                var textSize = gfx.MeasureString(text, fontObj);
                var bsize = new Vec2f(W / 2, H / 2);
                var lsize = new Vec2f((float)textSize.Width / 2f, (float)textSize.Height / 2f);
                // The y value is the box centre plus half the text height, e.g. H 256 and text
                // height 14 give 135. Drawing at a point puts the text baseline there, which
                // centres the label vertically.
                gfx.DrawString(text, fontObj, new XSolidBrush(XColors.Black), bsize.x - lsize.x, bsize.y + lsize.y);
            }

            gfx.Restore();

        }

        /// <summary>
        /// Loads the agent's image through a stream and draws it with the same width-first fit, in
        /// doubles, so sizes are not truncated as in the Skia path.
        /// </summary>
        private void DrawLogoAsPDF(XGraphics gfx, XRect bounds, string agentId)
        {
            if (agentId != null)
            {
                var agent = AgentService.GetAgent(agentId);
                if (agent != null && agent.Image != null)
                {
                    // The stream reads a fresh copy of the bytes, not agent.Image itself.
                    byte[] mbuffer = new byte[agent.Image.Length];
                    Array.Copy(agent.Image, mbuffer, agent.Image.Length);
                    XImage pdfImage = XImage.FromStream(new MemoryStream(mbuffer, 0, mbuffer.Length, writable: true, publiclyVisible: true));

                    // Maintain aspect ratio within bounds
                    double imageAspect = (double)pdfImage.PixelWidth / pdfImage.PixelHeight;

                    // Scale based on WIDTH (never change), let height follow aspect ratio
                    double scaledWidth = bounds.Width;
                    double scaledHeight = bounds.Width / imageAspect;

                    // If height exceeds bounds, scale by height instead (width shrinks)
                    if (scaledHeight > bounds.Height)
                    {
                        scaledHeight = bounds.Height;
                        scaledWidth = bounds.Height * imageAspect;
                    }

                    XRect destRect = new XRect(bounds.X, bounds.Y, scaledWidth, scaledHeight);
                    gfx.DrawImage(pdfImage, destRect);
                }
            }
        }

        /// <summary>
        /// Draws the client signature into the PDF, fitted width-first and anchored at the box's
        /// top-left corner.
        /// </summary>
        private void DrawSignatureAsPDF(XGraphics gfx, XRect bounds, byte[] signature)
        {
            if (signature != null)
            {
                byte[] mbuffer = new byte[signature.Length];
                Array.Copy(signature, mbuffer, signature.Length);
                XImage pdfImage = XImage.FromStream(new MemoryStream(mbuffer, 0, mbuffer.Length, writable: true, publiclyVisible: true));

                // Maintain aspect ratio within bounds
                double imageAspect = (double)pdfImage.PixelWidth / pdfImage.PixelHeight;

                // Scale based on WIDTH (never change), let height follow aspect ratio
                double scaledWidth = bounds.Width;
                double scaledHeight = bounds.Width / imageAspect;

                // If height exceeds bounds, scale by height instead (width shrinks)
                if (scaledHeight > bounds.Height)
                {
                    scaledHeight = bounds.Height;
                    scaledWidth = bounds.Height * imageAspect;
                }

                XRect destRect = new XRect(bounds.X, bounds.Y, scaledWidth, scaledHeight);
                gfx.DrawImage(pdfImage, destRect);
            }
        }

        /// <summary>
        /// Draws the user signature into the PDF with the same copy-and-fit steps as
        /// DrawSignatureAsPDF.
        /// </summary>
        private void DrawSignatureUserAsPDF(XGraphics gfx, XRect bounds, byte[] signature)
        {
            if (signature != null)
            {
                byte[] mbuffer = new byte[signature.Length];
                Array.Copy(signature, mbuffer, signature.Length);
                XImage pdfImage = XImage.FromStream(new MemoryStream(mbuffer, 0, mbuffer.Length, writable: true, publiclyVisible: true));

                // Maintain aspect ratio within bounds
                double imageAspect = (double)pdfImage.PixelWidth / pdfImage.PixelHeight;

                // Scale based on WIDTH (never change), let height follow aspect ratio
                double scaledWidth = bounds.Width;
                double scaledHeight = bounds.Width / imageAspect;

                // If height exceeds bounds, scale by height instead (width shrinks)
                if (scaledHeight > bounds.Height)
                {
                    scaledHeight = bounds.Height;
                    scaledWidth = bounds.Height * imageAspect;
                }

                XRect destRect = new XRect(bounds.X, bounds.Y, scaledWidth, scaledHeight);
                gfx.DrawImage(pdfImage, destRect);
            }
        }

        /// <summary>
        /// Uses the same tick rule and circle geometry as DrawCheckboxBTOT, with a 1-unit black
        /// pen.
        /// </summary>
        private void DrawCheckboxBTOTAsPDF(XGraphics gfx, XRect bounds, string objType, PrintState selectedPrintState)
        {
            // Ticked when the checkbox matches the selected print state
            bool isTicked = false;
            if (objType.Contains("BT") && selectedPrintState == PrintState.existing)
                isTicked = true;
            else if (objType.Contains("OT") && selectedPrintState == PrintState.designed)
                isTicked = true;

            var pen = new XPen(XColors.Black, 1);

            // Draw circle with X
            double radius = bounds.Width / 2;
            double centerX = bounds.X + radius;
            double centerY = bounds.Y + radius;

            // Circle
            gfx.DrawEllipse(pen, centerX - radius, centerY - radius, radius * 2, radius * 2);

            // Diagonal lines
            if (isTicked)
            {
                // Calculate diagonal line offsets (sin and cos of 45 degrees = 0.707)
                double diagOffset = 0.70710678118 * radius;
                gfx.DrawLine(pen, centerX - diagOffset, centerY - diagOffset, centerX + diagOffset, centerY + diagOffset);
                gfx.DrawLine(pen, centerX - diagOffset, centerY + diagOffset, centerX + diagOffset, centerY - diagOffset);
            }
        }


        // BOUNDING BOX
        public void CalcBoundingRect()
        {
            // Builds the element's outline in world space from the four local corners.
            boundingRect = new BoundingRect();
            SKRect rect = GetBoundsRect();
            List<Vec2f> pos_list = new List<Vec2f>();

            pos_list.Add(new Vec2f(rect.Left, rect.Top));
            pos_list.Add(new Vec2f(rect.Right, rect.Top));
            pos_list.Add(new Vec2f(rect.Right, rect.Bottom));
            pos_list.Add(new Vec2f(rect.Left, rect.Bottom));

            for (int i = 0; i < pos_list.Count; i++)
            {
                // Rotating each corner and then adding pos repeats the translate-then-rotate used
                // when drawing, so the outline matches what is on screen.
                pos_list[i] = pos_list[i].RotateByDegrees(angle);
                pos_list[i] += pos;
            }

            pos_list.Reverse();  // Clockwise to CounterClockWise (Exterior of polygon)

            boundingRect.Points = pos_list;
        }

        /// <summary>
        /// Always starts at the local origin; placement comes only from pos and angle.
        /// </summary>
        public SKRect GetBoundsRect()
        {
            float w = W;
            float h = H; //mm

            return new SKRect(0, 0, w, h);
        }

        public void SetBoundsRect(float w, float h, PlanView p)
        {
            // Sizes are clamped to at least 10 wide and 20 high, then truncated, e.g. w 5 gives 10
            // and h 20.7 gives 20.
            W = (int)(Math.Max(w, 10));
            H = (int)(Math.Max(h, 20));
        }

        /// <summary>
        /// Undoes the draw transform: subtracts pos, rotates by minus angle, then tests the local
        /// box. The comparisons are strict, so a point exactly on an edge does not count as
        /// hovering.
        /// </summary>
        public bool IsHover(PlanView p, Vec2f worldpos)
        {
            SKRect rect = GetBoundsRect();
            Vec2f p2 = worldpos - pos;
            p2 = p2.RotateByDegrees(-angle);
            if (p2.x > rect.Left && p2.x < rect.Right && p2.y > rect.Top && p2.y < rect.Bottom)
            {
                return true;
            }
            return false;
        }

    }
}
