using SkiaSharp;
using Color = System.Windows.Media.Color;

namespace ObriZa
{
    /// <summary>
    /// Drawing colours and widths shared by all plan objects. The WPF colours (the ...C members,
    /// used by the colour picker) are built on request from the SKColors, so the SkiaSharp side
    /// works without WPF's PresentationCore being loaded.
    /// </summary>
    public static class GlobalStyle
    {
        public static SKColor blackColor = new SKColor(0, 0, 0);
        public static SKColor whiteColor = new SKColor(255, 255, 255);
        public static SKColor whiteColorTransparant = new SKColor(255, 255, 255, 0);
        public static SKColor RWAColor = new SKColor(0, 112, 192);
        public static SKColor DWAColor = new SKColor(220, 0, 0);
        public static SKColor gemengdColor = new SKColor(255, 140, 0);
        public static SKColor greenColor = new SKColor(0, 160, 60);
        public static SKColor selectColor = new SKColor(255, 0, 255);
        public static SKColor selectColorBlue = new SKColor(0, 120, 255);
        public static SKColor soilGrayColor = new SKColor(110, 110, 110);
        public static SKColor verhardingColor = new SKColor(150, 150, 150);

        /// <summary>Alpha of objects still being placed.</summary>
        public static byte previewAlpha = 128;

        /// <summary>Stroke width of designed-state (OT) objects; existing-state (BT) ones use 1.</summary>
        public static float OTThickness = 3f;
        public static float afvoerGeulWidth = 20f;
        public static float MaxPDFDotStrokeWidth = 3f;
        public static float MaxPDFLineStrokeWidth = 5f;
        public static float MaxPDFPipeStrokeWidth = 4f;

        /// <summary>Background fill behind symbols; set by Initialize.</summary>
        public static SKPaint paintBG;

        public static Color blackColorC => ToColor(blackColor);
        public static Color BTLeidingRWAC => ToColor(RWAColor);
        public static Color BTLeidingDWAC => ToColor(DWAColor);
        public static Color BTLeidingGemengdC => ToColor(gemengdColor);

        public static void Initialize()
        {
            paintBG = new SKPaint { Color = whiteColor, Style = SKPaintStyle.Fill, IsAntialias = true };
        }

        internal static Color ToColor(SKColor c) => Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue);
    }
}
