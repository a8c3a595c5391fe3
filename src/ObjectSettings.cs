/*
 * Builds and serves a lazily filled, process-wide catalogue of drawing styles for put symbols,
 * arrows and curves, plus a table mapping put category keys to display descriptions. Each style
 * holds a description, a lookup name, a label text, a line colour, a line width and a size. Every
 * public accessor first calls PrepareOptions, which fills the four static dictionaries once and
 * then sets IsCached so later calls reuse them. Lookups by name return the stored shared instance,
 * or the shared empty entry when the name is unknown, and the combobox lists put that empty entry
 * first. Put option names are a category key with a BT_ or OT_ prefix, where the OT variant mostly
 * takes GlobalStyle.OTThickness as its line width instead of 1, and GetPutOptionByName can return
 * a fresh copy adjusted for PDF output.
 */
using SkiaSharp;
using System.Collections.Generic;
using System.Linq;

namespace ObriZa
{
    //This class contains general settings for putobjects and curveobjects
    public class ObjectSettings
    {
        /// <summary>
        /// Guard flag for PrepareOptions, false until a full build finishes. It is public, so
        /// setting it back to false makes the next accessor discard and rebuild all four tables,
        /// which also rereads the GlobalStyle colours and thicknesses.
        /// </summary>
        public static bool IsCached = false;
        /// <summary>
        /// Put symbol styles keyed by their name field, e.g. "BT_sPutRWA". PrepareOptions assigns a
        /// new dictionary here on each build, so code that kept a reference to an earlier one keeps
        /// seeing the earlier contents.
        /// </summary>
        public static Dictionary<string, ObjectSettings> allPutOptions = new();
        /// <summary>
        /// Arrow styles keyed by name, filled only by PrepareOptions and read through
        /// GetArrowOptionByName and allArrowOptionsCombobox.
        /// </summary>
        public static Dictionary<string, ObjectSettings> allArrowOptions = new();
        /// <summary>
        /// Curve object styles keyed by name, such as "gracht", read through GetCurveOptionByName
        /// and allCurveOptionsCombobox.
        /// </summary>
        public static Dictionary<string, ObjectSettings> allCurveOptions = new();
        /// <summary>
        /// Maps a category key, which is a put option name without its BT_ or OT_ prefix (e.g.
        /// "sPutRWA"), to its display description ("Put RWA"). The key is the name and the value is
        /// the description, the reverse of the InsertOptionCat parameter order.
        /// </summary>
        public static Dictionary<string, string> allOptionCats = new Dictionary<string, string>();
        /// <summary>
        /// Base size for square put symbols; several entries derive from it, e.g. pompput uses 45 /
        /// 2 = 22.5, foto-aanduiding 45 * 1.75 = 78.75 and hergebruik 45 * 2 = 90.
        /// </summary>
        private static float defaultSquarePutSize = (float)45;
        /// <summary>
        /// Size shared by the ground-cover and landscape icons, natuursteen through haag.
        /// </summary>
        private static float defaultSoilIconSize = 90;
        /// <summary>
        /// Size for the six regenwaterton entries, half of the round put value of 45.
        /// </summary>
        private static float defaultRoundTonRadius = (float)22.5;
        /// <summary>
        /// Size for most rPut entries; ref verslag scales it down to 45 * .55 = 24.75.
        /// </summary>
        private static float defaultRoundPutRadius = 45;
        /// <summary>
        /// Size for the six afvoer put entries, the smallest of the defaults.
        /// </summary>
        private static float defaultAfvoerRadius = (float)11;
        /// <summary>
        /// Size for the six lozingspunt put entries.
        /// </summary>
        private static float defaultlozingspuntSize = 30;

        /// <summary>
        /// Fallback returned by every lookup when a name is not found, and the first item of each
        /// combobox list. It is one shared instance with public mutable fields, so changing a field
        /// on a returned value changes it for all later callers. Its line width is 5 and its size
        /// 45, and it is returned unchanged even when a PDF copy was asked for.
        /// </summary>
        public static ObjectSettings empty = new ObjectSettings("-aangepast-", "", "", new SkiaSharp.SKColor(0, 0, 0), 5, defaultSquarePutSize);
        /// <summary>
        /// Display text only; descriptions can repeat (the three BT Regenwaterton entries share
        /// one), so the name is what tells entries apart.
        /// </summary>
        public string description { get; set; }
        /// <summary>
        /// Key used by all lookups; it must be unique within its table because the Insert helpers
        /// use Dictionary.Add.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Short label such as "G", "HD" or "RWP"; empty for several kinds, and always emptied in
        /// the PDF copy made by GetPutOptionByName.
        /// </summary>
        public string innerText;
        /// <summary>
        /// Stroke colour, read from GlobalStyle when PrepareOptions builds the entry.
        /// </summary>
        public SkiaSharp.SKColor lineColor;
        /// <summary>
        /// Stroke width: 1 for every BT entry, GlobalStyle.OTThickness for most OT entries, 2 for
        /// gracht and wadi; the PDF copy subtracts 0.95 from it.
        /// </summary>
        public float LineWidth;
        /// <summary>
        /// Size or radius of the symbol, one of the defaults above or a multiple of one; 0 for
        /// every arrow and curve entry.
        /// </summary>
        public float size;

        /// <summary>
        /// Adds one put style under its name. Dictionary.Add throws ArgumentException on a repeated
        /// name, which would stop PrepareOptions before IsCached is set, so the next accessor would
        /// retry the whole build from fresh dictionaries.
        /// </summary>
        private static void InsertPutOption(ObjectSettings o)
        {
            allPutOptions.Add(o.name, o);
        }

        /// <summary>
        /// Arrow counterpart of InsertPutOption, with the same rule that a repeated name throws.
        /// </summary>
        private static void InsertArrowOption(ObjectSettings o)
        {
            allArrowOptions.Add(o.name, o);
        }

        /// <summary>
        /// Curve counterpart of InsertPutOption, with the same rule that a repeated name throws.
        /// </summary>
        private static void InsertCurveOption(ObjectSettings o)
        {
            allCurveOptions.Add(o.name, o);
        }
        /// <summary>
        /// Arguments arrive as (description, key) but are stored key first, so allOptionCats maps
        /// the key to the description; a repeated key throws like the other Insert helpers.
        /// </summary>
        private static void InsertOptionCat(string descr, string name)
        {
            allOptionCats.Add(name, descr);
        }

        /// <summary>
        /// Stores the arguments as given without any checks; descr becomes description and nm
        /// becomes the lookup name.
        /// </summary>
        public ObjectSettings(string descr, string nm, string _innerText, SkiaSharp.SKColor col, float lineW, float _size)
        {
            description = descr;
            name = nm;
            innerText = _innerText;
            lineColor = col;
            LineWidth = lineW;
            size = _size;       
        }
        /// <summary>
        /// Builds a new list on each read: the shared empty entry first, then every put style in
        /// the dictionary's enumeration order.
        /// </summary>
        public static List<ObjectSettings> allPutOptionsCombobox 
        {
            get 
            {
                // Ensures the tables exist before reading, so the first read of any accessor
                // triggers the full build.
                PrepareOptions();
                // Starting the list with empty gives callers an entry whose description is
                // "-aangepast-" ahead of all named styles.
                List<ObjectSettings> l = new() { ObjectSettings.empty };
                // The list itself is new on each call, but its elements are the cached instances,
                // so editing one edits the stored style.
                l.AddRange(allPutOptions.Values.ToList());
                return l;
            }
        }
        /// <summary>
        /// Same shape as allPutOptionsCombobox for arrows: empty first, then the seven arrow
        /// styles.
        /// </summary>
        public static List<ObjectSettings> allArrowOptionsCombobox
        {
            get
            {
                PrepareOptions();
                List<ObjectSettings> l = new() { ObjectSettings.empty };
                l.AddRange(allArrowOptions.Values.ToList());
                return l;
            }
        }

        /// <summary>
        /// Same shape for curves: empty first, then the three curve styles.
        /// </summary>
        public static List<ObjectSettings> allCurveOptionsCombobox
        {
            get
            {
                PrepareOptions();
                List<ObjectSettings> l = new() { ObjectSettings.empty };
                l.AddRange(allCurveOptions.Values.ToList());
                return l;
            }
        }
        /// <summary>
        /// Flattens the category table into (description, key) pairs, e.g. ("Put RWA", "sPutRWA"),
        /// in dictionary enumeration order, as a new list on each read.
        /// </summary>
        public static List<(string, string)> allPutOptionCatsFlat
        {
            get
            {
                PrepareOptions();
                var out_ = new List<(string, string)>();
                foreach (var kv in ObjectSettings.allOptionCats)
                {
                    // kv.Value is the description and kv.Key the category key, so the tuple
                    // reverses the dictionary's order.
                    out_.Add((kv.Value, kv.Key));
                }
                return out_;
            }
        }
        /// <summary>
        /// Returns the display description for a category key, e.g. "afvoerDWA" gives "Afvoer DWA".
        /// </summary>
        public static string GetPutOptionCatDescr(string o) 
        {
            PrepareOptions();
            // A null key makes ContainsKey throw ArgumentNullException before any lookup happens.
            if (allOptionCats.ContainsKey(o)) return allOptionCats[o];
            // Unknown keys, including the arrow and curve names, which are never registered as
            // categories, yield an empty string rather than an exception.
            return "";
        }

        /// <summary>
        /// Builds all four tables at most once per IsCached cycle. The new dictionaries are
        /// assigned before any insert, so a rebuild starts empty and its Add calls cannot collide
        /// with entries from an earlier build. IsCached is set only after the last insert, so an
        /// exception part-way leaves the flag false and partly filled tables in place.
        /// </summary>
        private static void PrepareOptions()
        {
            // Fast path for every call after the first completed build.
            if (IsCached) return;
            // Assigns new dictionaries rather than clearing the old ones; references taken earlier
            // keep pointing at the previous tables.
            allPutOptions = new Dictionary<string, ObjectSettings>();
            allArrowOptions = new Dictionary<string, ObjectSettings>();
            allCurveOptions = new Dictionary<string, ObjectSettings>();
            allOptionCats = new Dictionary<string, string>();

            // Each group below follows one pattern: categories for Gemengd, RWA and DWA are
            // registered, then a BT_ and an OT_ put option for each category key, with
            // gemengdColor, RWAColor or DWAColor matching the suffix.
            InsertOptionCat("Put Gemengd", "sPutGemengd");
            InsertOptionCat("Put RWA", "sPutRWA");
            InsertOptionCat("Put DWA", "sPutDWA");

            #region dd
            #region put 
            // BT entries use line width 1 and the square size 45; the label letter matches the
            // water type of the colour.
            InsertPutOption(new ObjectSettings("BT Put Gemengd", "BT_sPutGemengd", "G", GlobalStyle.gemengdColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("BT Put RWA", "BT_sPutRWA", "R", GlobalStyle.RWAColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("BT Put DWA", "BT_sPutDWA", "D", GlobalStyle.DWAColor, 1, defaultSquarePutSize));

            // OT entries repeat the BT ones with GlobalStyle.OTThickness as line width; names
            // differ only by prefix, e.g. OT_sPutRWA and BT_sPutRWA.
            InsertPutOption(new ObjectSettings("OT Put Gemengd", "OT_sPutGemengd", "G", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT Put RWA", "OT_sPutRWA", "R", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT Put DWA", "OT_sPutDWA", "D", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));
            #endregion
            // Huisput labels use two letters: H followed by the water-type letter, e.g. "HG" for
            // gemengdColor.
            InsertOptionCat("Huisaansluitput Gemengd", "sPutHuisputGemengd");
            InsertOptionCat("Huisaansluitput RWA", "sPutHuisputRWA");
            InsertOptionCat("Huisaansluitput DWA", "sPutHuisputDWA");
            #region huisput
            InsertPutOption(new ObjectSettings("BT Huisaansluitput Gemengd", "BT_sPutHuisputGemengd", "HG", GlobalStyle.gemengdColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("BT Huisaansluitput DWA", "BT_sPutHuisputDWA", "HD", GlobalStyle.DWAColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("BT Huisaansluitput RWA", "BT_sPutHuisputRWA", "HR", GlobalStyle.RWAColor, 1, defaultSquarePutSize));

            InsertPutOption(new ObjectSettings("OT Huisaansluitput Gemengd", "OT_sPutHuisputGemengd", "HG", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT Huisaansluitput DWA", "OT_sPutHuisputDWA", "HD", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT Huisaansluitput RWA", "OT_sPutHuisputRWA", "HR", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));
            #endregion
            // Afvoer category keys have no sPut prefix, so their put names are BT_afvoerGemengd,
            // OT_afvoerDWA and so on.
            InsertOptionCat("Afvoer Gemengd", "afvoerGemengd");
            InsertOptionCat("Afvoer RWA", "afvoerRWA");
            InsertOptionCat("Afvoer DWA", "afvoerDWA");
            #region afvoer
            // Afvoer entries use size 11 and lower-case labels "gem", "dwa" and "rw".
            InsertPutOption(new ObjectSettings("BT afvoer gemengd", "BT_afvoerGemengd", "gem", GlobalStyle.gemengdColor, 1, defaultAfvoerRadius));
            InsertPutOption(new ObjectSettings("BT afvoer DWA", "BT_afvoerDWA", "dwa", GlobalStyle.DWAColor, 1, defaultAfvoerRadius));
            InsertPutOption(new ObjectSettings("BT afvoer RWA", "BT_afvoerRWA", "rw", GlobalStyle.RWAColor, 1, defaultAfvoerRadius));

            InsertPutOption(new ObjectSettings("OT afvoer gemengd", "OT_afvoerGemengd", "gem", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultAfvoerRadius));
            InsertPutOption(new ObjectSettings("OT afvoer DWA", "OT_afvoerDWA", "dwa", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultAfvoerRadius));
            InsertPutOption(new ObjectSettings("OT afvoer RWA", "OT_afvoerRWA", "rw", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultAfvoerRadius));
            #endregion
            // The category keys are spelled lozingspunt while the descriptions say lozingsput;
            // lookups depend only on the key spelling.
            InsertOptionCat("Lozingsput Gemengd", "lozingspuntGemengd");
            InsertOptionCat("Lozingsput RWA", "lozingspuntRWA");
            InsertOptionCat("Lozingsput DWA", "lozingspuntDWA");
            #region lozingspunt
            // Lozingspunt entries carry an empty label and use size 30.
            InsertPutOption(new ObjectSettings("BT lozingsput gemengd", "BT_lozingspuntGemengd", "", GlobalStyle.gemengdColor, 1, defaultlozingspuntSize));
            InsertPutOption(new ObjectSettings("BT lozingsput DWA", "BT_lozingspuntDWA", "", GlobalStyle.DWAColor, 1, defaultlozingspuntSize));
            InsertPutOption(new ObjectSettings("BT lozingsput RWA", "BT_lozingspuntRWA", "", GlobalStyle.RWAColor, 1, defaultlozingspuntSize));

            InsertPutOption(new ObjectSettings("OT lozingsput gemengd", "OT_lozingspuntGemengd", "", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultlozingspuntSize));
            InsertPutOption(new ObjectSettings("OT lozingsput DWA", "OT_lozingspuntDWA", "", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultlozingspuntSize));
            InsertPutOption(new ObjectSettings("OT lozingsput RWA", "OT_lozingspuntRWA", "", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultlozingspuntSize));
            #endregion
            // From here the category keys start with rPut and size comes from the round ton or
            // round put defaults.
            InsertOptionCat("Regenwaterton Gemengd", "rPutRegenwatertonGemengd");
            InsertOptionCat("Regenwaterton RWA", "rPutRegenwatertonRWA");
            InsertOptionCat("Regenwaterton DWA", "rPutRegenwatertonDWA");
            #region regenwaterton
            // The three BT regenwaterton entries share the description "BT Regenwaterton" and
            // differ only by name and colour; size is 22.5 and the label "T".
            InsertPutOption(new ObjectSettings("BT Regenwaterton", "BT_rPutRegenwatertonGemengd", "T", GlobalStyle.gemengdColor, 1, defaultRoundTonRadius));
            InsertPutOption(new ObjectSettings("BT Regenwaterton", "BT_rPutRegenwatertonDWA", "T", GlobalStyle.DWAColor, 1, defaultRoundTonRadius));
            InsertPutOption(new ObjectSettings("BT Regenwaterton", "BT_rPutRegenwatertonRWA", "T", GlobalStyle.RWAColor, 1, defaultRoundTonRadius));

            InsertPutOption(new ObjectSettings("OT Regenwaterton", "OT_rPutRegenwatertonGemengd", "T", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultRoundTonRadius));
            InsertPutOption(new ObjectSettings("OT Regenwaterton", "OT_rPutRegenwatertonDWA", "T", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultRoundTonRadius));
            InsertPutOption(new ObjectSettings("OT Regenwaterton", "OT_rPutRegenwatertonRWA", "T", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultRoundTonRadius));
            #endregion
            InsertOptionCat("Regenwaterput Gemengd", "rPutRegenwaterputGemengd");
            InsertOptionCat("Regenwaterput RWA", "rPutRegenwaterputRWA");
            InsertOptionCat("Regenwaterput DWA", "rPutRegenwaterputDWA");
            #region regenwaterput
            // Regenwaterput uses the label RWP and size 45; the rPut groups that follow keep this
            // layout with their own label.
            InsertPutOption(new ObjectSettings("BT Regenwaterput", "BT_rPutRegenwaterputGemengd", "RWP", GlobalStyle.gemengdColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Regenwaterput", "BT_rPutRegenwaterputDWA", "RWP", GlobalStyle.DWAColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Regenwaterput", "BT_rPutRegenwaterputRWA", "RWP", GlobalStyle.RWAColor, 1, defaultRoundPutRadius));

            InsertPutOption(new ObjectSettings("OT Regenwaterput", "OT_rPutRegenwaterputGemengd", "RWP", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Regenwaterput", "OT_rPutRegenwaterputDWA", "RWP", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Regenwaterput", "OT_rPutRegenwaterputRWA", "RWP", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            #endregion
            InsertOptionCat("Grondwaterput Gemengd", "rPutGrondwaterputGemengd");
            InsertOptionCat("Grondwaterput RWA", "rPutGrondwaterputRWA");
            InsertOptionCat("Grondwaterput DWA", "rPutGrondwaterputDWA");
            #region grondwaterput
            // Grondwaterput entries use the label GWP and size 45.
            InsertPutOption(new ObjectSettings("BT Grondwaterput gemengd", "BT_rPutGrondwaterputGemengd", "GWP", GlobalStyle.gemengdColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Grondwaterput DWA", "BT_rPutGrondwaterputDWA", "GWP", GlobalStyle.DWAColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Grondwaterput RWA", "BT_rPutGrondwaterputRWA", "GWP", GlobalStyle.RWAColor, 1, defaultRoundPutRadius));

            InsertPutOption(new ObjectSettings("OT Grondwaterput gemengd", "OT_rPutGrondwaterputGemengd", "GWP", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Grondwaterput DWA", "OT_rPutGrondwaterputDWA", "GWP", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Grondwaterput RWA", "OT_rPutGrondwaterputRWA", "GWP", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            #endregion
            // Septische put entries use the label SP.
            InsertOptionCat("Septische put Gemengd", "rPutSeptischeputGemengd");
            InsertOptionCat("Septische put RWA", "rPutSeptischeputRWA");
            InsertOptionCat("Septische put DWA", "rPutSeptischeputDWA");
            #region septische put
            InsertPutOption(new ObjectSettings("BT Septische Put gemengd", "BT_rPutSeptischeputGemengd", "SP", GlobalStyle.gemengdColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Septische Put DWA", "BT_rPutSeptischeputDWA", "SP", GlobalStyle.DWAColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Septische Put RWA", "BT_rPutSeptischeputRWA", "SP", GlobalStyle.RWAColor, 1, defaultRoundPutRadius));

            InsertPutOption(new ObjectSettings("OT Septische Put gemengd", "OT_rPutSeptischeputGemengd", "SP", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Septische Put DWA", "OT_rPutSeptischeputDWA", "SP", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Septische Put RWA", "OT_rPutSeptischeputRWA", "SP", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            #endregion
            // Voorbezinktank entries use the label VBT.
            InsertOptionCat("Voorbezinktank Gemengd", "rPutVoorbezinktankGemengd");
            InsertOptionCat("Voorbezinktank RWA", "rPutVoorbezinktankRWA");
            InsertOptionCat("Voorbezinktank DWA", "rPutVoorbezinktankDWA");
            #region voorbezinktank
            InsertPutOption(new ObjectSettings("BT Voorbezinktank gemengd", "BT_rPutVoorbezinktankGemengd", "VBT", GlobalStyle.gemengdColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Voorbezinktank DWA", "BT_rPutVoorbezinktankDWA", "VBT", GlobalStyle.DWAColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Voorbezinktank RWA", "BT_rPutVoorbezinktankRWA", "VBT", GlobalStyle.RWAColor, 1, defaultRoundPutRadius));

            InsertPutOption(new ObjectSettings("OT Voorbezinktank gemengd", "OT_rPutVoorbezinktankGemengd", "VBT", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Voorbezinktank DWA", "OT_rPutVoorbezinktankDWA", "VBT", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Voorbezinktank RWA", "OT_rPutVoorbezinktankRWA", "VBT", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            #endregion
            // Category keys capitalise Bufferput inside rPutOndergrondseBufferput, so lookups must
            // match that exact casing.
            InsertOptionCat("Ondergrondse bufferput Gemengd", "rPutOndergrondseBufferputGemengd");
            InsertOptionCat("Ondergrondse bufferput RWA", "rPutOndergrondseBufferputRWA");
            InsertOptionCat("Ondergrondse bufferput DWA", "rPutOndergrondseBufferputDWA");
            #region ondergrondse bufferput
            InsertPutOption(new ObjectSettings("BT Ondergrondse bufferput gemengd", "BT_rPutOndergrondseBufferputGemengd", "BUF", GlobalStyle.gemengdColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Ondergrondse bufferput DWA", "BT_rPutOndergrondseBufferputDWA", "BUF", GlobalStyle.DWAColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Ondergrondse bufferput RWA", "BT_rPutOndergrondseBufferputRWA", "BUF", GlobalStyle.RWAColor, 1, defaultRoundPutRadius));

            InsertPutOption(new ObjectSettings("OT Ondergrondse bufferput gemengd", "OT_rPutOndergrondseBufferputGemengd", "BUF", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Ondergrondse bufferput DWA", "OT_rPutOndergrondseBufferputDWA", "BUF", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Ondergrondse bufferput RWA", "OT_rPutOndergrondseBufferputRWA", "BUF", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            #endregion
            // Vetvangput entries use the label VET.
            InsertOptionCat("Vetvangput Gemengd", "rPutVetvangputGemengd");
            InsertOptionCat("Vetvangput RWA", "rPutVetvangputRWA");
            InsertOptionCat("Vetvangput DWA", "rPutVetvangputDWA");
            #region vetvangput
            InsertPutOption(new ObjectSettings("BT Vetvangput gemengd", "BT_rPutVetvangputGemengd", "VET", GlobalStyle.gemengdColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Vetvangput DWA", "BT_rPutVetvangputDWA", "VET", GlobalStyle.DWAColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Vetvangput RWA", "BT_rPutVetvangputRWA", "VET", GlobalStyle.RWAColor, 1, defaultRoundPutRadius));

            InsertPutOption(new ObjectSettings("OT Vetvangput gemengd", "OT_rPutVetvangputGemengd", "VET", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Vetvangput DWA", "OT_rPutVetvangputDWA", "VET", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Vetvangput RWA", "OT_rPutVetvangputRWA", "VET", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            #endregion
            // Zinkput entries use the label ZP.
            InsertOptionCat("Zinkput Gemengd", "rPutZinkputGemengd");
            InsertOptionCat("Zinkput RWA", "rPutZinkputRWA");
            InsertOptionCat("Zinkput DWA", "rPutZinkputDWA");
            #region zinkput
            InsertPutOption(new ObjectSettings("BT Zinkput gemengd", "BT_rPutZinkputGemengd", "ZP", GlobalStyle.gemengdColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Zinkput DWA", "BT_rPutZinkputDWA", "ZP", GlobalStyle.DWAColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Zinkput RWA", "BT_rPutZinkputRWA", "ZP", GlobalStyle.RWAColor, 1, defaultRoundPutRadius));

            InsertPutOption(new ObjectSettings("OT Zinkput gemengd", "OT_rPutZinkputGemengd", "ZP", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Zinkput DWA", "OT_rPutZinkputDWA", "ZP", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Zinkput RWA", "OT_rPutZinkputRWA", "ZP", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            #endregion
            // Gesloten opvangsysteem entries use the label OPV.
            InsertOptionCat("Gesloten opvangsysteem Gemengd", "rPutGeslotenOpvangsysteemGemengd");
            InsertOptionCat("Gesloten opvangsysteem RWA", "rPutGeslotenOpvangsysteemRWA");
            InsertOptionCat("Gesloten opvangsysteem DWA", "rPutGeslotenOpvangsysteemDWA");
            #region gesloten opvangsysteem
            InsertPutOption(new ObjectSettings("BT Gesloten opvangsysteem gemengd", "BT_rPutGeslotenOpvangsysteemGemengd", "OPV", GlobalStyle.gemengdColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Gesloten opvangsysteem DWA", "BT_rPutGeslotenOpvangsysteemDWA", "OPV", GlobalStyle.DWAColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Gesloten opvangsysteem RWA", "BT_rPutGeslotenOpvangsysteemRWA", "OPV", GlobalStyle.RWAColor, 1, defaultRoundPutRadius));

            InsertPutOption(new ObjectSettings("OT Gesloten opvangsysteem gemengd", "OT_rPutGeslotenOpvangsysteemGemengd", "OPV", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Gesloten opvangsysteem DWA", "OT_rPutGeslotenOpvangsysteemDWA", "OPV", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Gesloten opvangsysteem RWA", "OT_rPutGeslotenOpvangsysteemRWA", "OPV", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            #endregion
            // Koolwaterstofafscheider entries use the label KWS.
            InsertOptionCat("Koolwaterstofafscheider Gemengd", "rPutKoolwaterstofafscheiderGemengd");
            InsertOptionCat("Koolwaterstofafscheider RWA", "rPutKoolwaterstofafscheiderRWA");
            InsertOptionCat("Koolwaterstofafscheider DWA", "rPutKoolwaterstofafscheiderDWA");
            #region koolwaterstofafscheider
            InsertPutOption(new ObjectSettings("BT Koolwaterstofafscheider gemengd", "BT_rPutKoolwaterstofafscheiderGemengd", "KWS", GlobalStyle.gemengdColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Koolwaterstofafscheider DWA", "BT_rPutKoolwaterstofafscheiderDWA", "KWS", GlobalStyle.DWAColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Koolwaterstofafscheider RWA", "BT_rPutKoolwaterstofafscheiderRWA", "KWS", GlobalStyle.RWAColor, 1, defaultRoundPutRadius));

            InsertPutOption(new ObjectSettings("OT Koolwaterstofafscheider gemengd", "OT_rPutKoolwaterstofafscheiderGemengd", "KWS", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Koolwaterstofafscheider DWA", "OT_rPutKoolwaterstofafscheiderDWA", "KWS", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Koolwaterstofafscheider RWA", "OT_rPutKoolwaterstofafscheiderRWA", "KWS", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            #endregion
            // Category descriptions are abbreviated ("Indiv. behand.") while the put descriptions
            // spell out Individuele behandeling; the keys use IndivBehand and the label is IBA.
            InsertOptionCat("Indiv. behand. Gemengd", "rPutIndivBehandGemengd");
            InsertOptionCat("Indiv. behand. RWA", "rPutIndivBehandRWA");
            InsertOptionCat("Indiv. behand. DWA", "rPutIndivBehandDWA");
            #region individuele behandeling
            InsertPutOption(new ObjectSettings("BT Individuele behandeling gemengd", "BT_rPutIndivBehandGemengd", "IBA", GlobalStyle.gemengdColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Individuele behandeling DWA", "BT_rPutIndivBehandDWA", "IBA", GlobalStyle.DWAColor, 1, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("BT Individuele behandeling RWA", "BT_rPutIndivBehandRWA", "IBA", GlobalStyle.RWAColor, 1, defaultRoundPutRadius));

            InsertPutOption(new ObjectSettings("OT Individuele behandeling gemengd", "OT_rPutIndivBehandGemengd", "IBA", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Individuele behandeling DWA", "OT_rPutIndivBehandDWA", "IBA", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            InsertPutOption(new ObjectSettings("OT Individuele behandeling RWA", "OT_rPutIndivBehandRWA", "IBA", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultRoundPutRadius));
            #endregion
            // The sPutOther groups register categories in RWA, DWA, Gemengd order and insert a
            // BT/OT pair per colour rather than all BT first; the names still follow the
            // prefix-plus-key rule.
            InsertOptionCat("overstort RWA", "sPutOtherOverstortRWA");
            InsertOptionCat("overstort DWA", "sPutOtherOverstortDWA");
            InsertOptionCat("overstort Gemengd", "sPutOtherOverstortGemengd");
            #region overstort
            // Overstort entries carry no label and use the square size 45.
            InsertPutOption(new ObjectSettings("BT overstort RWA", "BT_sPutOtherOverstortRWA", "", GlobalStyle.RWAColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT overstort RWA", "OT_sPutOtherOverstortRWA", "", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));

            InsertPutOption(new ObjectSettings("BT overstort DWA", "BT_sPutOtherOverstortDWA", "", GlobalStyle.DWAColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT overstort DWA", "OT_sPutOtherOverstortDWA", "", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));

            InsertPutOption(new ObjectSettings("BT overstort Gemengd", "BT_sPutOtherOverstortGemengd", "", GlobalStyle.gemengdColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT overstort Gemengd", "OT_sPutOtherOverstortGemengd", "", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultSquarePutSize));
            #endregion
            // Filter entries use the label F and the square size 45.
            InsertOptionCat("filter RWA", "sPutOtherFilterRWA");
            InsertOptionCat("filter DWA", "sPutOtherFilterDWA");
            InsertOptionCat("filter Gemengd", "sPutOtherFilterGemengd");
            #region filter
            InsertPutOption(new ObjectSettings("BT filter RWA", "BT_sPutOtherFilterRWA", "F", GlobalStyle.RWAColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT filter RWA", "OT_sPutOtherFilterRWA", "F", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));

            InsertPutOption(new ObjectSettings("BT filter DWA", "BT_sPutOtherFilterDWA", "F", GlobalStyle.DWAColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT filter DWA", "OT_sPutOtherFilterDWA", "F", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));

            InsertPutOption(new ObjectSettings("BT filter Gemengd", "BT_sPutOtherFilterGemengd", "F", GlobalStyle.gemengdColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT filter Gemengd", "OT_sPutOtherFilterGemengd", "F", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultSquarePutSize));
            #endregion
            // Sifonput entries carry no label.
            InsertOptionCat("sifonput RWA", "sPutOtherSifonRWA");
            InsertOptionCat("sifonput DWA", "sPutOtherSifonDWA");
            InsertOptionCat("sifonput Gemengd", "sPutOtherSifonGemengd");
            #region sifonput
            InsertPutOption(new ObjectSettings("BT sifonput RWA", "BT_sPutOtherSifonRWA", "", GlobalStyle.RWAColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT sifonput RWA", "OT_sPutOtherSifonRWA", "", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));

            InsertPutOption(new ObjectSettings("BT sifonput DWA", "BT_sPutOtherSifonDWA", "", GlobalStyle.DWAColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT sifonput DWA", "OT_sPutOtherSifonDWA", "", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));

            InsertPutOption(new ObjectSettings("BT sifonput Gemengd", "BT_sPutOtherSifonGemengd", "", GlobalStyle.gemengdColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT sifonput Gemengd", "OT_sPutOtherSifonGemengd", "", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultSquarePutSize));
            #endregion
            // Terugslagklep entries carry no label.
            InsertOptionCat("terugslagklep RWA", "sPutOtherTerugslagklepRWA");
            InsertOptionCat("terugslagklep DWA", "sPutOtherTerugslagklepDWA");
            InsertOptionCat("terugslagklep Gemengd", "sPutOtherTerugslagklepGemengd");
            #region terugslagklep
            InsertPutOption(new ObjectSettings("BT terugslagklep RWA", "BT_sPutOtherTerugslagklepRWA", "", GlobalStyle.RWAColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT terugslagklep RWA", "OT_sPutOtherTerugslagklepRWA", "", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));

            InsertPutOption(new ObjectSettings("BT terugslagklep DWA", "BT_sPutOtherTerugslagklepDWA", "", GlobalStyle.DWAColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT terugslagklep DWA", "OT_sPutOtherTerugslagklepDWA", "", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));

            InsertPutOption(new ObjectSettings("BT terugslagklep Gemengd", "BT_sPutOtherTerugslagklepGemengd", "", GlobalStyle.gemengdColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT terugslagklep Gemengd", "OT_sPutOtherTerugslagklepGemengd", "", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultSquarePutSize));
            #endregion
            // Klokput entries use the label KP.
            InsertOptionCat("klokput RWA", "sPutOtherKlokputRWA");
            InsertOptionCat("klokput DWA", "sPutOtherKlokputDWA");
            InsertOptionCat("klokput Gemengd", "sPutOtherKlokputGemengd");
            #region klokput
            InsertPutOption(new ObjectSettings("BT klokput RWA", "BT_sPutOtherKlokputRWA", "KP", GlobalStyle.RWAColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT klokput RWA", "OT_sPutOtherKlokputRWA", "KP", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));

            InsertPutOption(new ObjectSettings("BT klokput DWA", "BT_sPutOtherKlokputDWA", "KP", GlobalStyle.DWAColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT klokput DWA", "OT_sPutOtherKlokputDWA", "KP", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultSquarePutSize));

            InsertPutOption(new ObjectSettings("BT klokput Gemengd", "BT_sPutOtherKlokputGemengd", "KP", GlobalStyle.gemengdColor, 1, defaultSquarePutSize));
            InsertPutOption(new ObjectSettings("OT klokput Gemengd", "OT_sPutOtherKlokputGemengd", "KP", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultSquarePutSize));
            #endregion
            // Pompput is the only square group that scales the base size.
            InsertOptionCat("pompput RWA", "sPutOtherPompputRWA");
            InsertOptionCat("pompput DWA", "sPutOtherPompputDWA");
            InsertOptionCat("pompput Gemengd", "sPutOtherPompputGemengd");
            #region pompput
            // Size here is 45 / 2 = 22.5 and the label is empty.
            InsertPutOption(new ObjectSettings("BT pompput RWA", "BT_sPutOtherPompputRWA", "", GlobalStyle.RWAColor, 1, defaultSquarePutSize / 2));
            InsertPutOption(new ObjectSettings("OT pompput RWA", "OT_sPutOtherPompputRWA", "", GlobalStyle.RWAColor, GlobalStyle.OTThickness, defaultSquarePutSize / 2));

            InsertPutOption(new ObjectSettings("BT pompput DWA", "BT_sPutOtherPompputDWA", "", GlobalStyle.DWAColor, 1, defaultSquarePutSize / 2));
            InsertPutOption(new ObjectSettings("OT pompput DWA", "OT_sPutOtherPompputDWA", "", GlobalStyle.DWAColor, GlobalStyle.OTThickness, defaultSquarePutSize / 2));

            InsertPutOption(new ObjectSettings("BT pompput Gemengd", "BT_sPutOtherPompputGemengd", "", GlobalStyle.gemengdColor, 1, defaultSquarePutSize / 2));
            InsertPutOption(new ObjectSettings("OT pompput Gemengd", "OT_sPutOtherPompputGemengd", "", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, defaultSquarePutSize / 2));
            #endregion
            // The im-prefixed categories have a single key each, with no water-type variants, and
            // their entries use blackColor.
            InsertOptionCat("foto-aanduiding", "imPutOtherFotoAanduiding");
            #region foto-aanduiding
            // Size 45 * 1.75 = 78.75 and no label.
            InsertPutOption(new ObjectSettings("BT foto-aanduiding", "BT_imPutOtherFotoAanduiding", "", GlobalStyle.blackColor, 1, defaultSquarePutSize * 1.75f));
            // This OT entry keeps line width 1 instead of OTThickness, so its style matches the BT
            // entry apart from description and name.
            InsertPutOption(new ObjectSettings("OT foto-aanduiding", "OT_imPutOtherFotoAanduiding", "", GlobalStyle.blackColor, 1, defaultSquarePutSize * 1.75f));
            #endregion
            // Hergebruik has no region around it; its BT and OT entries use the label HER.
            InsertOptionCat("hergebruik", "imPutOtherHergebruik");
            // Size is 45 * 2 = 90, the same as the ground-cover icons.
            InsertPutOption(new ObjectSettings("BT hergebruik", "BT_imPutOtherHergebruik", "HER", GlobalStyle.blackColor, 1, defaultSquarePutSize * 2f));
            InsertPutOption(new ObjectSettings("OT hergebruik", "OT_imPutOtherHergebruik", "HER", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSquarePutSize * 2f));

            // Ref verslag is an rPut category with a single key and greenColor instead of a
            // water-type colour.
            InsertOptionCat("ref verslag", "rPutOtherRefVerslag");
            // Size 45 * .55 = 24.75; the arrow table later adds OT_refverslag, a separate name
            // that does not collide with this key.
            InsertPutOption(new ObjectSettings("BT ref verslag", "BT_rPutOtherRefVerslag", "", GlobalStyle.greenColor, 1, defaultRoundPutRadius * .55f));
            InsertPutOption(new ObjectSettings("OT ref verslag", "OT_rPutOtherRefVerslag", "", GlobalStyle.greenColor, GlobalStyle.OTThickness, defaultRoundPutRadius * .55f));

            // The ground-cover and landscape icons from here to haag all use size 90, blackColor
            // and no label.
            InsertOptionCat("natuursteen", "imPutOtherNatuursteen");
            #region natuursteen
            // BT and OT differ only in line width, as in the other groups.
            InsertPutOption(new ObjectSettings("BT natuursteen", "BT_imPutOtherNatuursteen", "", GlobalStyle.blackColor, 1, defaultSoilIconSize));
            InsertPutOption(new ObjectSettings("OT natuursteen", "OT_imPutOtherNatuursteen", "", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSoilIconSize));
            #endregion
            InsertOptionCat("asfalt", "imPutOtherAsfalt");
            #region asfalt
            InsertPutOption(new ObjectSettings("BT asfalt", "BT_imPutOtherAsfalt", "", GlobalStyle.blackColor, 1, defaultSoilIconSize));
            InsertPutOption(new ObjectSettings("OT asfalt", "OT_imPutOtherAsfalt", "", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSoilIconSize));
            #endregion
            InsertOptionCat("steenslag", "imPutOtherSteenslag");
            #region steenslag
            InsertPutOption(new ObjectSettings("BT steenslag", "BT_imPutOtherSteenslag", "", GlobalStyle.blackColor, 1, defaultSoilIconSize));
            InsertPutOption(new ObjectSettings("OT steenslag", "OT_imPutOtherSteenslag", "", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSoilIconSize));
            #endregion
            InsertOptionCat("cementbeton", "imPutOtherCementbeton");
            #region cementbeton
            InsertPutOption(new ObjectSettings("BT cementbeton", "BT_imPutOtherCementbeton", "", GlobalStyle.blackColor, 1, defaultSoilIconSize));
            InsertPutOption(new ObjectSettings("OT cementbeton", "OT_imPutOtherCementbeton", "", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSoilIconSize));
            #endregion
            InsertOptionCat("kasseien", "imPutOtherKasseien");
            #region kasseien
            InsertPutOption(new ObjectSettings("BT kasseien", "BT_imPutOtherKasseien", "", GlobalStyle.blackColor, 1, defaultSoilIconSize));
            InsertPutOption(new ObjectSettings("OT kasseien", "OT_imPutOtherKasseien", "", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSoilIconSize));
            #endregion
            InsertOptionCat("bodembedekkers", "imPutOtherBodembedekkers");
            #region bodembedekkers
            InsertPutOption(new ObjectSettings("BT bodembedekkers", "BT_imPutOtherBodembedekkers", "", GlobalStyle.blackColor, 1, defaultSoilIconSize));
            InsertPutOption(new ObjectSettings("OT bodembedekkers", "OT_imPutOtherBodembedekkers", "", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSoilIconSize));
            #endregion
            InsertOptionCat("grasdallen", "imPutOtherGrasdallen");
            #region grasdallen
            InsertPutOption(new ObjectSettings("BT grasdallen", "BT_imPutOtherGrasdallen", "", GlobalStyle.blackColor, 1, defaultSoilIconSize));
            InsertPutOption(new ObjectSettings("OT grasdallen", "OT_imPutOtherGrasdallen", "", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSoilIconSize));
            #endregion
            InsertOptionCat("tegels", "imPutOtherTegels");
            #region tegels
            InsertPutOption(new ObjectSettings("BT tegels", "BT_imPutOtherTegels", "", GlobalStyle.blackColor, 1, defaultSoilIconSize));
            InsertPutOption(new ObjectSettings("OT tegels", "OT_imPutOtherTegels", "", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSoilIconSize));
            #endregion
            InsertOptionCat("boom", "imPutOtherBoom");
            #region boom
            InsertPutOption(new ObjectSettings("BT boom", "BT_imPutOtherBoom", "", GlobalStyle.blackColor, 1, defaultSoilIconSize));
            InsertPutOption(new ObjectSettings("OT boom", "OT_imPutOtherBoom", "", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSoilIconSize));
            #endregion
            InsertOptionCat("betonstraatstenen", "imPutOtherBetonstraatstenen");
            #region betonstraatstenen
            InsertPutOption(new ObjectSettings("BT betonstraatstenen", "BT_imPutOtherBetonstraatstenen", "", GlobalStyle.blackColor, 1, defaultSoilIconSize));
            InsertPutOption(new ObjectSettings("OT betonstraatstenen", "OT_imPutOtherBetonstraatstenen", "", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSoilIconSize));
            #endregion
            InsertOptionCat("afsluiting", "imPutOtherAfsluiting");
            #region afsluiting
            InsertPutOption(new ObjectSettings("BT afsluiting", "BT_imPutOtherAfsluiting", "", GlobalStyle.blackColor, 1, defaultSoilIconSize));
            InsertPutOption(new ObjectSettings("OT afsluiting", "OT_imPutOtherAfsluiting", "", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSoilIconSize));
            #endregion
            InsertOptionCat("haag", "imPutOtherHaag");
            #region haag
            InsertPutOption(new ObjectSettings("BT haag", "BT_imPutOtherHaag", "", GlobalStyle.blackColor, 1, defaultSoilIconSize));
            InsertPutOption(new ObjectSettings("OT haag", "OT_imPutOtherHaag", "", GlobalStyle.blackColor, GlobalStyle.OTThickness, defaultSoilIconSize));
            #endregion
            #endregion

            #region arrow
            #region afvoer met vrije uitloop
            // Arrow styles have size 0 and no categories, so their keys are not found by
            // GetPutOptionCatDescr.
            InsertArrowOption(new ObjectSettings("BT afvoer met vrije uitloop gemengd", "BT_afvoerVrijeUitloopGemengd", "", GlobalStyle.gemengdColor, 1, 0));
            InsertArrowOption(new ObjectSettings("BT afvoer met vrije uitloop DWA", "BT_afvoerVrijeUitloopDWA", "", GlobalStyle.DWAColor, 1, 0));
            InsertArrowOption(new ObjectSettings("BT afvoer met vrije uitloop RWA", "BT_afvoerVrijeUitloopRWA", "", GlobalStyle.RWAColor, 1, 0));

            InsertArrowOption(new ObjectSettings("OT afvoer met vrije uitloop gemengd", "OT_afvoerVrijeUitloopGemengd", "", GlobalStyle.gemengdColor, GlobalStyle.OTThickness, 0));
            InsertArrowOption(new ObjectSettings("OT afvoer met vrije uitloop DWA", "OT_afvoerVrijeUitloopDWA", "", GlobalStyle.DWAColor, GlobalStyle.OTThickness, 0));
            InsertArrowOption(new ObjectSettings("OT afvoer met vrije uitloop RWA", "OT_afvoerVrijeUitloopRWA", "", GlobalStyle.RWAColor, GlobalStyle.OTThickness, 0));
            #endregion
            // The only arrow without a BT variant; its name has no underscore between ref and
            // verslag.
            InsertArrowOption(new ObjectSettings("OT ref verslag", "OT_refverslag", "", GlobalStyle.greenColor, GlobalStyle.OTThickness, 0));
            #endregion

            #region curveobjects
            // Curve styles use short lower-case names with no prefix; verharding has line width 1
            // and its own colour.
            InsertCurveOption(new ObjectSettings("Verharding", "verharding", "", GlobalStyle.verhardingColor, 1, 0));
            // Gracht and wadi both use RWAColor and line width 2, so they differ only in
            // description and name.
            InsertCurveOption(new ObjectSettings("Gracht", "gracht", "", GlobalStyle.RWAColor, 2, 0));
            InsertCurveOption(new ObjectSettings("Wadi", "wadi", "", GlobalStyle.RWAColor, 2, 0));
            #endregion

            // Marks the build complete; reached only if every insert above succeeded.
            IsCached = true;
        }

        /// <summary>
        /// Returns the stored put style for a name, or empty when it is unknown. With isPDF true it
        /// returns a fresh copy instead, so the cached entry stays unchanged.
        /// </summary>
        public static ObjectSettings GetPutOptionByName(string option, bool isPDF = false)
        {
            // Building first means a put lookup called before any other accessor still finds the
            // full table.
            PrepareOptions();
            if (allPutOptions.ContainsKey(option))
            {
                // PDF copy keeps description, name, colour and size, empties the label and reduces
                // line width by 0.95. Example: a BT entry goes from 1 to 0.05, and an OT entry
                // from GlobalStyle.OTThickness to that value minus 0.95.
                if (isPDF) return new ObjectSettings(allPutOptions[option].description, allPutOptions[option].name, "", allPutOptions[option].lineColor, allPutOptions[option].LineWidth - 0.95f, allPutOptions[option].size);
                // Without isPDF the caller gets the shared cached instance, so edits to its fields
                // affect every later lookup.
                return allPutOptions[option];
            }
            // Unknown names fall back to empty even when isPDF is true, keeping its width 5 and
            // size 45.
            return ObjectSettings.empty;
        }
        /// <summary>
        /// Arrow lookup with no PDF variant; it returns the stored instance directly.
        /// </summary>
        public static ObjectSettings GetArrowOptionByName(string option)
        {
            PrepareOptions();
            if (allArrowOptions.ContainsKey(option))
            {
                return allArrowOptions[option];
            }
            // Unknown arrow names return the shared empty entry.
            return empty;
        }
        /// <summary>
        /// Curve lookup; the name must match exactly, e.g. "wadi", because the dictionary uses the
        /// default case-sensitive string comparison.
        /// </summary>
        public static ObjectSettings GetCurveOptionByName(string option)
        {
            PrepareOptions();
            if (allCurveOptions.ContainsKey(option))
            {
                return allCurveOptions[option];
            }
            // Unknown curve names also return the shared empty entry, whose size is 45 although
            // every curve entry has size 0.
            return empty;
        }
    }
}
