using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace ObriZa
{
    /// <summary>
    /// Decides whether a plan archive holds drawn content by streaming its DATA.json with a
    /// token reader instead of loading the whole document.
    /// </summary>
    public static class PlanContent
    {
        private enum Role { Other, Layer, Items, DrawnArray }

        /// <summary>Per-layer fields collected while scanning.</summary>
        private class LayerFrame
        {
            public int Drawn;
            public string Titel;
            public int? LayerType;
        }

        /// <summary>One entry per container still open while scanning.</summary>
        private record struct Container(bool IsArray, string Property, Role Role, LayerFrame Layer);

        /// <summary>Object rows that make a level non-empty.</summary>
        private static readonly HashSet<string> DrawnArrays =
            new HashSet<string>
            {
                "tekstobjs", "dotobjs", "lineobjs",
                "polygonobjs", "imageobjs", "curveobjs",
            };

        /// <summary>
        /// Looks at the plan's two standard levels: true as soon as one of them holds drawn items,
        /// false once both have been found empty or the data ends. An archive that cannot be read
        /// counts as drawn, and so does one without DATA.json.
        /// </summary>
        public static bool HasDrawnContent(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }

            try
            {
                // The archive is read entirely from memory; the caller's byte array is never
                // modified.
                using var zip = new ZipArchive(new System.IO.MemoryStream(data), ZipArchiveMode.Read);
                ZipArchiveEntry json = zip.GetEntry("DATA.json");
                if (json == null)
                {
                    // A plan with no DATA.json counts as drawn, so it is never treated as empty.
                    return true;
                }

                using JsonTextReader reader = new JsonTextReader(new System.IO.StreamReader(json.Open()));
                return Scan(reader);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[PlanContent] Could not read plan data; treating it as drawn");
                return true;
            }
        }

        private static bool Scan(JsonReader r)
        {
            var stack = new Stack<Container>();
            string pendingProperty = null;

            bool seenDefault = false, seenSoil = false;

            while (r.Read())
            {
                // At the root there is no container, so parent is default: not an array, null
                // property, Role.Other.
                var parent = stack.Count > 0 ? stack.Peek() : default;

                switch (r.TokenType)
                {
                    case JsonToken.PropertyName:
                        // The property name applies only to the very next token. Every other
                        // branch falls through to the reset at the bottom of the loop.
                        pendingProperty = (string)r.Value;
                        continue;

                    case JsonToken.StartObject:
                    case JsonToken.StartArray:
                    {
                        // Any object or array inside a drawn-object array counts as one item and
                        // is skipped whole, so nested fields never alter the stack.
                        if (parent.Role == Role.DrawnArray)
                        {
                            parent.Layer.Drawn++;
                            r.Skip();
                            break;
                        }

                        bool isArray = r.TokenType == JsonToken.StartArray;
                        Role role = Role.Other;
                        LayerFrame layer = null;

                        // Every object directly inside a "layers" or "children" array starts a new
                        // layer frame. Nested child layers get their own frame and their own
                        // count.
                        if (!isArray && parent.IsArray
                            && (parent.Property == "layers" || parent.Property == "children"))
                        {
                            role = Role.Layer;
                            layer = new LayerFrame();
                        }
                        else if (!isArray && parent.Role == Role.Layer && pendingProperty == "items")
                        {
                            role = Role.Items;
                            layer = parent.Layer;
                        }
                        else if (isArray && parent.Role == Role.Items
                            && pendingProperty != null && DrawnArrays.Contains(pendingProperty))
                        {
                            role = Role.DrawnArray;
                            layer = parent.Layer;
                        }

                        stack.Push(new Container(isArray, pendingProperty, role, layer));
                        break;
                    }

                    case JsonToken.EndObject:
                    case JsonToken.EndArray:
                    {
                        Container c = stack.Pop();
                        // Only the two standard levels with layerType 2 decide the result. For
                        // example, a "bestaande" level with Drawn 0 followed by an empty
                        // "ontworpen" level returns false before the rest of the stream is read.
                        if (c.Role == Role.Layer
                            && c.Layer.LayerType == 2
                            && (c.Layer.Titel == PlanView.bestaandeToestandStr
                                || c.Layer.Titel == PlanView.ontworpenToestandStr))
                        {
                            if (c.Layer.Drawn > 0)
                            {
                                return true;
                            }

                            if (c.Layer.Titel == PlanView.bestaandeToestandStr) seenDefault = true;
                            else seenSoil = true;
                            if (seenDefault && seenSoil)
                            {
                                return false;
                            }
                        }
                        break;
                    }

                    default:
                        // Scalars such as numbers or strings sitting directly in a drawn array
                        // also count as items.
                        if (parent.Role == Role.DrawnArray)
                        {
                            parent.Layer.Drawn++;
                        }
                        else if (parent.Role == Role.Layer && pendingProperty == "titel")
                        {
                            parent.Layer.Titel = r.Value as string;
                        }
                        else if (parent.Role == Role.Layer && pendingProperty == "layerType"
                            && r.Value != null)
                        {
                            parent.Layer.LayerType = Convert.ToInt32(r.Value);
                        }
                        break;
                }

                // Cleared after every token other than a property name, so a stale name cannot tag
                // a later value.
                pendingProperty = null;
            }

            // The stream ended before both standard levels were seen; this counts as not drawn.
            return false;
        }
    }
}
