// Stand-in for the NuGet package Topten.RichTextKit (not served by the registry): only the members
// ObriZa calls. Lays out styled runs with SkiaSharp, wraps words to MaxWidth, drops lines past
// MaxHeight, aligns each line and paints it.
using SkiaSharp;

namespace Topten.RichTextKit
{
    public enum TextAlignment { Left, Center, Right }

    public enum UnderlineStyle { None, Solid }

    public class Style
    {
        public string FontFamily { get; set; } = "Arial";
        public float FontSize { get; set; } = 16;
        public int FontWeight { get; set; } = 400;
        public bool FontItalic { get; set; }
        public SKColor TextColor { get; set; } = SKColors.Black;
        /// <summary>Multiplier on the font's own line spacing.</summary>
        public float LineHeight { get; set; } = 1f;
        public UnderlineStyle Underline { get; set; } = UnderlineStyle.None;

        internal SKFont CreateFont()
        {
            var slant = FontItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
            var face = SKTypeface.FromFamilyName(FontFamily, (SKFontStyleWeight)FontWeight, SKFontStyleWidth.Normal, slant)
                       ?? SKTypeface.Default;
            return new SKFont(face, FontSize);
        }
    }

    public class TextBlock
    {
        private readonly List<(string text, Style style)> runs = new();
        private List<Line>? lines;
        private float? maxWidth, maxHeight;
        private TextAlignment alignment = TextAlignment.Left;

        public float? MaxWidth { get => maxWidth; set { maxWidth = value; lines = null; } }
        public float? MaxHeight { get => maxHeight; set { maxHeight = value; lines = null; } }
        public TextAlignment Alignment { get => alignment; set { alignment = value; lines = null; } }

        public float MeasuredWidth { get { Layout(); return measuredWidth; } }
        public float MeasuredHeight { get { Layout(); return measuredHeight; } }
        private float measuredWidth, measuredHeight;

        public void Clear()
        {
            runs.Clear();
            lines = null;
        }

        public void AddText(string text, Style style)
        {
            runs.Add((text ?? "", style));
            lines = null;
        }

        public void Paint(SKCanvas canvas)
        {
            Layout();
            foreach (Line line in lines!)
            {
                float x = line.X;
                foreach (Piece p in line.Pieces)
                {
                    using var paint = new SKPaint { Color = p.Style.TextColor, IsAntialias = true };
                    canvas.DrawText(p.Text, x, line.Baseline, SKTextAlign.Left, p.Font, paint);
                    if (p.Style.Underline == UnderlineStyle.Solid)
                    {
                        paint.StrokeWidth = Math.Max(1, p.Style.FontSize / 15);
                        float uy = line.Baseline + p.Style.FontSize / 10;
                        canvas.DrawLine(x, uy, x + p.Width, uy, paint);
                    }
                    x += p.Width;
                }
            }
        }

        private class Piece
        {
            public string Text = "";
            public Style Style = new();
            public SKFont Font = null!;
            public float Width;
        }

        private class Line
        {
            public List<Piece> Pieces = new();
            public float Width, Ascent, Height, X, Baseline;
        }

        private void Layout()
        {
            if (lines != null) return;
            lines = new List<Line>();
            var line = new Line();

            foreach (var (text, style) in runs)
            {
                SKFont font = style.CreateFont();
                SKFontMetrics m = font.Metrics;
                float ascent = -m.Ascent * style.LineHeight;
                float height = font.Spacing * style.LineHeight;

                string[] paragraphs = text.Replace("\r\n", "\n").Split('\n');
                for (int pi = 0; pi < paragraphs.Length; pi++)
                {
                    if (pi > 0)
                    {
                        Grow(line, ascent, height);
                        lines.Add(line);
                        line = new Line();
                    }
                    // words keep their trailing space so widths add up along the line
                    foreach (string word in SplitWords(paragraphs[pi]))
                    {
                        float w = font.MeasureText(word);
                        float wNoSpace = font.MeasureText(word.TrimEnd(' '));
                        if (maxWidth.HasValue && line.Pieces.Count > 0 && line.Width + wNoSpace > maxWidth.Value)
                        {
                            lines.Add(line);
                            line = new Line();
                        }
                        line.Pieces.Add(new Piece { Text = word, Style = style, Font = font, Width = w });
                        line.Width += w;
                        Grow(line, ascent, height);
                    }
                    Grow(line, ascent, height);
                }
            }
            lines.Add(line);

            float y = 0;
            measuredWidth = 0;
            var kept = new List<Line>();
            foreach (Line l in lines)
            {
                // the first line always shows; later lines only while they fit in MaxHeight
                if (maxHeight.HasValue && kept.Count > 0 && y + l.Height > maxHeight.Value) break;
                float trimmed = l.Width;
                if (l.Pieces.Count > 0)
                {
                    Piece last = l.Pieces[^1];
                    trimmed -= last.Width - last.Font.MeasureText(last.Text.TrimEnd(' '));
                }
                float box = maxWidth ?? trimmed;
                l.X = alignment == TextAlignment.Center ? (box - trimmed) / 2
                    : alignment == TextAlignment.Right ? box - trimmed : 0;
                l.Baseline = y + l.Ascent;
                y += l.Height;
                measuredWidth = Math.Max(measuredWidth, trimmed);
                kept.Add(l);
            }
            measuredHeight = y;
            lines = kept;
        }

        private static void Grow(Line line, float ascent, float height)
        {
            line.Ascent = Math.Max(line.Ascent, ascent);
            line.Height = Math.Max(line.Height, height);
        }

        private static IEnumerable<string> SplitWords(string text)
        {
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == ' ' && (i + 1 == text.Length || text[i + 1] != ' '))
                {
                    yield return text.Substring(start, i + 1 - start);
                    start = i + 1;
                }
            }
            if (start < text.Length) yield return text.Substring(start);
        }
    }
}
