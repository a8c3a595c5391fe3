/*
 * Appends JSON values directly to a StringBuilder, for writers such as AppendJson that build
 * output text without creating a JObject. Strings and floats go through JsonConvert.ToString for
 * quoting, escaping and number formatting, and ints use the invariant culture so the output does
 * not depend on the machine's locale.
 */
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using Newtonsoft.Json;

namespace ObriZa
{
    internal static class JsonStreamWriter
    {
        public static void WriteString(StringBuilder sb, string value)
        {
            // A null string becomes the JSON literal null rather than an empty string.
            if (value == null)
            {
                sb.Append("null");
                return;
            }
            sb.Append(JsonConvert.ToString(value));
        }

        public static void WriteFloat(StringBuilder sb, float value)
        {
            sb.Append(JsonConvert.ToString(value));
        }

        public static void WriteInt(StringBuilder sb, int value)
        {
            sb.Append(value.ToString(CultureInfo.InvariantCulture));
        }

        public static void WriteBool(StringBuilder sb, bool value)
        {
            sb.Append(value ? "true" : "false");
        }

        public static void WriteColorArray(StringBuilder sb, SkiaSharp.SKColor c)
        {
            // Writes the channels in R, G, B, A order as integers from 0 to 255, so opaque white
            // gives [255,255,255,255].
            sb.Append('[');
            sb.Append((int)c.Red);
            sb.Append(',');
            sb.Append((int)c.Green);
            sb.Append(',');
            sb.Append((int)c.Blue);
            sb.Append(',');
            sb.Append((int)c.Alpha);
            sb.Append(']');
        }

        public static void WriteIntList(StringBuilder sb, List<int> values)
        {
            sb.Append('[');
            for (int i = 0; i < values.Count; i++)
            {
                // Commas go only between items, so an empty list gives [] and {1,2} gives [1,2].
                if (i > 0) sb.Append(',');
                sb.Append(values[i].ToString(CultureInfo.InvariantCulture));
            }
            sb.Append(']');
        }
    }
}
