using System.Collections.Generic;
using Color = System.Windows.Media.Color;

namespace ObriZa
{
    /// <summary>
    /// Defaults for newly drawn walls, pipes and texts, and the angles rotation snaps to. The WPF
    /// colours are built on request, so the other members work without PresentationCore.
    /// </summary>
    public static class GlobalSettings
    {
        public static float WallWidth = 30f;
        public static float LeidingWidth = 4f;

        public static float TextFontsize = 50f;
        public static string TextFontName = "Arial";
        public static bool TextBold = false;
        public static bool TextItalic = false;
        public static bool TextUnderline = false;
        /// <summary>0 left, 1 right, 2 center (TekstObject.TextAlignmentFromInt).</summary>
        public static int Textalignment = 0;

        public static Color WallColor => GlobalStyle.blackColorC;
        public static Color LeidingColor => GlobalStyle.blackColorC;
        public static Color TextColor => GlobalStyle.blackColorC;

        /// <summary>Degrees a rotation snaps to when within 5 degrees.</summary>
        public static IEnumerable<float> AngleSnapPoints = new float[] { 0, 45, 90, 135, 180, 225, 270, 315 };
    }
}
