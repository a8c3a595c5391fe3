using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace ObriZa
{
    /// <summary>
    /// Readers for the saved plan JSON (the reading side of JsonStreamWriter). A missing key or a
    /// JSON null gives the default.
    /// </summary>
    public static class DataHelpers
    {
        private static JToken Value(JObject o, string key)
        {
            JToken t = o[key];
            return t == null || t.Type == JTokenType.Null ? null : t;
        }

        public static int GetInt(JObject o, string key, int defaultValue = 0)
        {
            JToken t = Value(o, key);
            return t == null ? defaultValue : (int)t;
        }

        public static float GetFloat(JObject o, string key, float defaultValue = 0)
        {
            JToken t = Value(o, key);
            return t == null ? defaultValue : (float)t;
        }

        public static bool GetBool(JObject o, string key, bool defaultValue = false)
        {
            JToken t = Value(o, key);
            return t == null ? defaultValue : (bool)t;
        }

        public static string GetString(JObject o, string key, string defaultValue = "")
        {
            JToken t = Value(o, key);
            return t == null ? defaultValue : (string)t;
        }

        public static string GetStringNullable(JObject o, string key, string defaultValue = null)
        {
            return GetString(o, key, defaultValue);
        }

        /// <summary>A missing list reads as an empty list.</summary>
        public static List<int> GetIntList(JObject o, string key)
        {
            List<int> list = new List<int>();
            if (Value(o, key) is JArray a)
            {
                foreach (JToken t in a) list.Add((int)t);
            }
            return list;
        }

        /// <summary>Reads [r,g,b,a] as JsonStreamWriter.WriteColorArray writes it; missing is black.</summary>
        public static SKColor GetSKColor(JObject o, string key)
        {
            if (Value(o, key) is JArray a && a.Count >= 3)
            {
                byte alpha = a.Count > 3 ? (byte)(int)a[3] : (byte)255;
                return new SKColor((byte)(int)a[0], (byte)(int)a[1], (byte)(int)a[2], alpha);
            }
            return SKColors.Black;
        }

        /// <summary>
        /// Accepts a decimal comma as well as a dot ("12,5" and "12.5" both give 12.5); text that
        /// is no number gives 0.
        /// </summary>
        public static decimal DecimalFromString(string s)
        {
            decimal.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d);
            return d;
        }
    }
}
