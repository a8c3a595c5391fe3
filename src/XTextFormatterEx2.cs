using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;

namespace ObriZa
{
    /// <summary>
    /// Writes text into a rectangle of a PDF page: words wrap to the rectangle's width, each line
    /// is aligned left, centred or right, lines are spaced by the font height times a factor, and
    /// lines that no longer fit under the rectangle are left out.
    /// </summary>
    public class XTextFormatterEx2
    {
        private readonly XGraphics gfx;

        public XParagraphAlignment Alignment { get; set; } = XParagraphAlignment.Left;

        public XTextFormatterEx2(XGraphics gfx)
        {
            this.gfx = gfx;
        }

        public void DrawString(string text, XFont font, XBrush brush, XRect layoutRectangle, float lineSpacingFactor)
        {
            double lineHeight = font.GetHeight() * lineSpacingFactor;
            double y = layoutRectangle.Top;

            foreach (string line in Wrap(text ?? "", font, layoutRectangle.Width))
            {
                if (y + lineHeight > layoutRectangle.Bottom && y > layoutRectangle.Top)
                {
                    break;
                }

                double width = gfx.MeasureString(line, font).Width;
                double x = layoutRectangle.Left;
                if (Alignment == XParagraphAlignment.Center)
                {
                    x += (layoutRectangle.Width - width) / 2;
                }
                else if (Alignment == XParagraphAlignment.Right)
                {
                    x += layoutRectangle.Width - width;
                }

                gfx.DrawString(line, font, brush, new XPoint(x, y), XStringFormats.TopLeft);
                y += lineHeight;
            }
        }

        private List<string> Wrap(string text, XFont font, double maxWidth)
        {
            List<string> lines = new List<string>();
            foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                string current = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = current == "" ? word : current + " " + word;
                    if (current != "" && gfx.MeasureString(candidate, font).Width > maxWidth)
                    {
                        lines.Add(current);
                        current = word;
                    }
                    else
                    {
                        current = candidate;
                    }
                }
                lines.Add(current);
            }
            return lines;
        }
    }
}
