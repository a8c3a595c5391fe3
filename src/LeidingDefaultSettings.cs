/*
 * Holds named line styles, each made of a color, a line width and a dash-interval array, in a
 * static dictionary that is filled on the first lookup and reused afterwards. GetOptionByName is
 * the entry point: it builds the table if needed, returns the stored entry for a known name and
 * returns the shared empty style for an unknown one. For PDF export it returns a new object
 * instead, with the width reduced by 0.9 and replacement dashes for the afvoergeul entries,
 * leaving the stored entries unchanged.
 */
using System.Collections.Generic;
using SkiaSharp;


namespace ObriZa
{
    public class LeidingDefaultSettings
    {
        public string name;
        public SKColor lineColor;
        public float LineWidth;
        public float[] dashIntervals;

        /// <summary>
        /// Guards PrepareOptions, which skips rebuilding the table while this is true.
        /// </summary>
        public static bool IsCached = false;
        public static Dictionary<string, LeidingDefaultSettings> allOptions = new Dictionary<string, LeidingDefaultSettings>();

        private static void InsertOption(LeidingDefaultSettings o)
        {
            // Dictionary.Add throws on a repeated key, so every name in the table must be unique.
            allOptions.Add(o.name, o);
        }

        private static void PrepareOptions()
        {
            if (IsCached)
            {
                return;
            }

            allOptions = new Dictionary<string, LeidingDefaultSettings>();
            // Scales the first four patterns, so 60 and 15 become 90 and 22.5 units of on and off.
            float dashMult = 1.5f;

            InsertOption(new LeidingDefaultSettings("BT_RWA", GlobalStyle.RWAColor, 1f, new float[] { 60 * dashMult, 15 * dashMult }));
            InsertOption(new LeidingDefaultSettings("BT_DWA", GlobalStyle.DWAColor, 1f, new float[] { 90 * dashMult, 15 * dashMult, 20 * dashMult, 15 * dashMult }));
            InsertOption(new LeidingDefaultSettings("OT_RWA", GlobalStyle.RWAColor, GlobalStyle.OTThickness, new float[] { 60 * dashMult, 20 * dashMult }));
            InsertOption(new LeidingDefaultSettings("OT_DWA", GlobalStyle.DWAColor, GlobalStyle.OTThickness, new float[] { 90 * dashMult, 20 * dashMult, 20 * dashMult, 20 * dashMult }));
            InsertOption(new LeidingDefaultSettings("BT_gemengd", GlobalStyle.gemengdColor, 1f, new float[] { }));
            InsertOption(new LeidingDefaultSettings("OT_gemengd", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, new float[] { }));
            // Each of these two arrays is shared by three entries, so changing one entry's
            // dashIntervals in place changes all three.
            float[] performanceBodemDashes = new float[] { 1, 20 };
            float[] performanceOeverDashes = new float[] { 3, 17 };
            InsertOption(new LeidingDefaultSettings("BT_afvoergeulRWA", GlobalStyle.RWAColor, 1f, performanceBodemDashes));
            InsertOption(new LeidingDefaultSettings("BT_afvoergeulDWA", GlobalStyle.DWAColor, 1f, performanceBodemDashes));
            InsertOption(new LeidingDefaultSettings("OT_afvoergeulRWA", GlobalStyle.RWAColor, GlobalStyle.OTThickness, performanceOeverDashes));
            InsertOption(new LeidingDefaultSettings("OT_afvoergeulDWA", GlobalStyle.DWAColor, GlobalStyle.OTThickness, performanceOeverDashes));
            InsertOption(new LeidingDefaultSettings("BT_afvoergeulgemengd", GlobalStyle.gemengdColor, 1f, performanceBodemDashes));
            InsertOption(new LeidingDefaultSettings("OT_afvoergeulgemengd", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, performanceOeverDashes));

            IsCached = true;
        }

        public static LeidingDefaultSettings GetOptionByName(string option, bool isPDFExport = false)
        {
            PrepareOptions();
            if (allOptions.ContainsKey(option))
            {
                if (isPDFExport)
                {
                    // For example, BT_afvoergeulRWA at width 1 comes back with width 0.1 and
                    // dashes {0.5, 20.5}; other names keep the stored dash array itself, not a
                    // copy.
                    float[] performanceBodemDashes = new float[] { 0.5f, 20.5f };
                    float[] performanceOeverDashes = new float[] { 5, 15 };
                    LeidingDefaultSettings originalObj = allOptions[option];
                    float[] dashes = originalObj.dashIntervals;
                    if (originalObj.name.StartsWith("BT_afvoergeul"))
                    {
                        dashes = performanceBodemDashes;
                    }
                    else if (originalObj.name.StartsWith("OT_afvoergeul"))
                    {
                        dashes = performanceOeverDashes;
                    }

                    return new LeidingDefaultSettings(originalObj.name, originalObj.lineColor, originalObj.LineWidth - 0.9f, dashes);
                }
                // Returns the cached instance itself, so any change a caller makes to it persists
                // for later lookups.
                return allOptions[option];                
            }

            return empty;
        }

        /// <summary>
        /// Black, width 1 and no dashes; this one instance is returned for every unknown name.
        /// </summary>
        public static LeidingDefaultSettings empty = new LeidingDefaultSettings("", new SKColor(0, 0, 0), 1f, new float[] { });

        public LeidingDefaultSettings(string nm, SKColor col, float lineW, float[] dashInts)
        {
            name = nm;
            lineColor = col;
            LineWidth = lineW;
            // Stores the array reference without copying it.
            dashIntervals = dashInts;
        }
    }
}
