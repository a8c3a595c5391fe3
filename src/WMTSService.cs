/*
 * Talks to the remote tile, address and parcel services over HTTP. The capabilities XML is fetched
 * once and parsed by a chain of Process* methods (Capabilities, Contents, Layer and TileMatrixSet,
 * TileMatrixSetLink) into the WMTS* classes, then kept in capabilities. CalcDefinition turns one
 * layer and tile matrix set from it into a TileMapDefinition, so it needs capabilities loaded
 * first. GetPNG fetches single tiles for the cache, while the Geolocate overloads and GetLot turn
 * JSON replies into LocationResult and Lot objects.
 */
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Xml;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using XAct;
using System.Threading.Tasks;

using Serilog;
using ObriZa.Diagnostics;

namespace ObriZa
{
    public class WMTSService
    {
        /// <summary>
        /// Query strings are appended to these with "?" directly, so none of them may carry a query
        /// part of its own.
        /// </summary>
        public static string baseURL = "https://geo.api.vlaanderen.be/GRB/wmts";
        public static string geoLocationBaseURLV2 = "https://geo.api.vlaanderen.be/geolocation/v2/location";
        public static string geoLocationBaseURL = "https://geo.api.vlaanderen.be/geolocation/v4/location";
        public static string perceelBaseURL = "https://geo.api.vlaanderen.be/capakey/v2/parcel";

        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// Stays null until GetCapabilities parses a response; RequestCapabilitiesInBackground
        /// treats null as not loaded yet.
        /// </summary>
        public WMTSCapabilities capabilities;

        public WMTSService(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Child names are compared lower-cased with their namespace prefix, so ows:Identifier
        /// matches but the same element under another prefix is skipped, and unknown children are
        /// ignored. The bounding box takes its first child as min and its last as max, each a
        /// space-separated pair. Each TileMatrix child becomes one WMTSTileMatrix in document
        /// order.
        /// </summary>
        public WMTSTileMatrixSet ProcessTileMatrixSet(System.Xml.XmlNode matrixSetNode) {
            WMTSTileMatrixSet matrixSet = new WMTSTileMatrixSet();
            foreach (System.Xml.XmlNode node in matrixSetNode.ChildNodes) {
                string name = node.Name.ToLower();
                if (name == "ows:identifier") {
                    matrixSet.identifier = node.InnerText;
                } else if (name == "ows:boundingbox") {
                    matrixSet.boundingbox.min = MapVec.FromString(node.FirstChild.InnerText);
                    matrixSet.boundingbox.max = MapVec.FromString(node.LastChild.InnerText);
                } else if (name == "tilematrix") {
                    WMTSTileMatrix matrix = new WMTSTileMatrix();
                    foreach (XmlNode childNode in node.ChildNodes) {
                        string childName = childNode.Name.ToLower();
                        if( childName == "ows:identifier") {
                            // The identifier must be an integer; otherwise int.Parse throws and
                            // the whole capabilities parse stops.
                            matrix.identifier = int.Parse(childNode.InnerText);
                        } else if(childName == "scaledenominator") {
                            matrix.scaledenominator = DataHelpers.DecimalFromString(childNode.InnerText);
                        } else if (childName == "topleftcorner") {
                            matrix.topLeftCorner = MapVec.FromString(childNode.InnerText);
                        } else if (childName == "tilewidth") {
                            matrix.tileWidth = long.Parse(childNode.InnerText);
                        } else if (childName == "tileheight") {
                            matrix.tileHeight = long.Parse(childNode.InnerText);
                        } else if (childName == "matrixwidth") {
                            matrix.matrixWidth = long.Parse(childNode.InnerText);
                        } else if (childName == "matrixheight") {
                            matrix.matrixHeight = long.Parse(childNode.InnerText);
                        }
                    }

                    matrixSet.tileMatrices.Add(matrix);
                }

            }
            return matrixSet;
        }

        /// <summary>
        /// Every child of TileMatrixSetLimits becomes one limit in document order. CalcDefinition
        /// pairs these with tile matrices by position, not by the tileMatrix number read here.
        /// </summary>
        public WMTSTileMatrixSetLink ProcessTileMatrixSetLink(XmlNode link) {
            WMTSTileMatrixSetLink tmsLink = new WMTSTileMatrixSetLink();
            foreach (XmlNode node in link.ChildNodes) {
                string name = node.Name.ToLower();
                if (name == "tilematrixset") {
                    tmsLink.tileMatrixSet = node.InnerText;
                }
                if (name == "tilematrixsetlimits") {
                    foreach (XmlNode limitNode in node.ChildNodes) {
                        WMTSTileMatrixLimit limit = new WMTSTileMatrixLimit();
                        foreach (XmlNode childNode in limitNode.ChildNodes) {
                            string childName = childNode.Name.ToLower();
                            if( childName == "tilematrix") {
                                limit.tileMatrix = int.Parse(childNode.InnerText);
                            } else if( childName == "mintilerow") {
                                limit.minTileRow = int.Parse(childNode.InnerText);
                            } else if (childName == "maxtilerow") {
                                limit.maxTileRow = int.Parse(childNode.InnerText);
                            } else if (childName == "mintilecol") {
                                limit.minTileCol = int.Parse(childNode.InnerText);
                            } else if (childName == "maxtilecol") {
                                limit.maxTileCol = int.Parse(childNode.InnerText);
                            }
                        }
                        tmsLink.tileMatrixSetLimits.Add(limit);
                    }
                }
            }
            return tmsLink;
        }

        public WMTSLayer ProcessLayer(XmlNode layerNode) {
            WMTSLayer layer = new WMTSLayer();
            foreach (XmlNode node in layerNode.ChildNodes) {
                string name = node.Name.ToLower();
                if (name == "ows:identifier") {
                    layer.identifier = node.InnerText;
                }
                if(name == "tilematrixsetlink") {
                    layer.tileMatrixSetLinks.Add(ProcessTileMatrixSetLink(node));
                }
            }
            return layer;
        }

        /// <summary>
        /// Both lists are created here, so they are empty rather than null when no layers or sets
        /// appear.
        /// </summary>
        public WMTSContents ProcessContents(XmlNode contentNode) {
            WMTSContents cont = new WMTSContents();
            cont.layers = new List<WMTSLayer>();
            cont.tileMatrixSets = new List<WMTSTileMatrixSet>();
            
            foreach (XmlNode node in contentNode.ChildNodes) {
                if (node.Name.ToLower() == "layer") {
                    cont.layers.Add(ProcessLayer(node));
                }else if(node.Name.ToLower() == "tilematrixset") {
                    cont.tileMatrixSets.Add(ProcessTileMatrixSet(node));
                }
            }
            return cont;
        }

        /// <summary>
        /// Only the last Contents child of the root is kept, because the loop keeps overwriting
        /// contentNode; with none, contents stays null.
        /// </summary>
        public WMTSCapabilities ProcessCapabilities(XmlDocument doc) {
            WMTSCapabilities cap = new WMTSCapabilities();
            if (cap == null) {
                return null;
            }

            XmlNodeList triggerNodes = doc.DocumentElement.ChildNodes;
            XmlNode contentNode = null;
            foreach (System.Xml.XmlNode node in triggerNodes) {
                if (node.Name.ToLower() == "contents") {
                    contentNode = node;
                }
            }

            if (contentNode != null) {
                cap.contents = ProcessContents(contentNode);
            }
            
            return cap;
        }

        /// <summary>
        /// Does three lookups: the layer by identifier, that layer's link naming the set, and the
        /// set itself. A miss at any step shows a message box and returns null. Needs capabilities
        /// loaded, or capabilities.contents throws.
        /// </summary>
        public TileMapDefinition CalcDefinition(string map_identifier, string tilematrixset_identifier) {
            TileMapDefinition def = new TileMapDefinition();

            WMTSLayer layer = null;
            WMTSTileMatrixSetLink link = null;
            WMTSTileMatrixSet tileMatrixSet = null;

            foreach (WMTSLayer testLayer in capabilities.contents.layers) {
                if(testLayer.identifier == map_identifier) {
                    layer = testLayer;
                    break;
                }
            }
            if(layer == null) {
                System.Windows.MessageBox.Show("error layer");
                return null;
            }

            foreach (WMTSTileMatrixSetLink testLink in layer.tileMatrixSetLinks) {
                if(testLink.tileMatrixSet == tilematrixset_identifier) {
                    link = testLink;
                    break;
                }
            }
            if (link == null) {
                System.Windows.MessageBox.Show("error link");
                return null;
            }

            foreach (WMTSTileMatrixSet set in capabilities.contents.tileMatrixSets) {
                if(set.identifier == tilematrixset_identifier) {
                    tileMatrixSet = set;
                    break;
                }
            }
            if (tileMatrixSet == null) {
                System.Windows.MessageBox.Show("error tilematrixset");
                return null;
            }

            // The level count is the shorter of the two lists, since level i takes matrix i and
            // limit i. Example: 16 matrices and 14 limits give 14 levels, and matrices 14 and 15
            // are left out.
            def.levels = Math.Min(link.tileMatrixSetLimits.Count, tileMatrixSet.tileMatrices.Count);
            def.boundingbox = tileMatrixSet.boundingbox;

            for (int i = 0; i < def.levels; ++i) {
                WMTSTileMatrix matrix = tileMatrixSet.tileMatrices[i];
                TileMatrix mat = new TileMatrix();

                mat.scaledenominator = matrix.scaledenominator;
                mat.topLeftCorner = matrix.topLeftCorner;
                mat.tileWidth = matrix.tileWidth;
                mat.tileHeight = matrix.tileHeight;

                mat.minTileRow = link.tileMatrixSetLimits[i].minTileRow;
                mat.maxTileRow = link.tileMatrixSetLimits[i].maxTileRow;
                mat.minTileCol = link.tileMatrixSetLimits[i].minTileCol;
                mat.maxTileCol = link.tileMatrixSetLimits[i].maxTileCol;
                def.tileMatrices.Add(mat);
            }
            return def;
        }

        DateTime _lastCapabilitiesRequest = DateTime.MinValue;
        int _capabilitiesRequestRunning = 0;        // Interlocked flag: only one in flight at a time.

        /// <summary>
        /// Starts at most one capabilities download without blocking the caller. It returns at once
        /// if capabilities are loaded, if the last attempt began under a minute ago, or if one is
        /// still running. The timestamp is set before the task starts, so a failed attempt also
        /// waits a minute before the next try. Errors are logged at debug level and the flag is
        /// cleared in finally.
        /// </summary>
        public void RequestCapabilitiesInBackground()
        {
            if (capabilities != null) return;
            if (DateTime.UtcNow - _lastCapabilitiesRequest < TimeSpan.FromMinutes(1)) return;
            // Exchange sets the flag and returns its old value in one step, so two racing callers
            // cannot both see 0.
            if (Interlocked.Exchange(ref _capabilitiesRequestRunning, 1) == 1) return;

            _lastCapabilitiesRequest = DateTime.UtcNow;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try { await GetCapabilities(); }
                catch (Exception ex) { Log.Debug(ex, "[WMTS] Background capabilities request failed"); }
                finally { Interlocked.Exchange(ref _capabilitiesRequestRunning, 0); }
            });
        }

        /// <summary>
        /// Times the total, wire, read and parse stages separately. A network failure or
        /// non-success status leaves results empty, so capabilities keeps its old value. Malformed
        /// XML is not caught here and reaches the caller.
        /// </summary>
        public async Task GetCapabilities() {
            using var _total = PerfMetrics.Measure("wmts.capabilities.total");
            string url = baseURL + "?REQUEST=GetCapabilities";

            var client = _httpClientFactory.CreateClient();
            // Only this request sets the configured map service timeout; the other requests keep
            // the client's own.
            client.Timeout = Global.MapServiceTimeout;

            string results = "";
            try {
                HttpResponseMessage response;
                using (PerfMetrics.Measure("wmts.capabilities.wire"))
                    response = await client.GetAsync(url);
                if (response.IsSuccessStatusCode) {
                    using (PerfMetrics.Measure("wmts.capabilities.read"))
                        results = await response.Content.ReadAsStringAsync();
                }
            } catch(Exception e) {
            }

            if (results != "") {
                using (PerfMetrics.Measure("wmts.capabilities.parse"))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(results);
                    capabilities = ProcessCapabilities(doc);
                }
            }
        }

        /// <summary>
        /// Returns null on a non-success status, while network errors and timeouts throw;
        /// FetchImage catches both cases and drops the cache entry.
        /// </summary>
        public async Task<byte[]> GetPNG(string mapId, string matrixset, int level, long row, long col)
        {
            using var _ = PerfMetrics.Measure("wmts.tile.fetch");
            string url = baseURL + $"?SERVICE=WMTS&VERSION=1.0.0&REQUEST=GetTile&LAYER={mapId}&STYLE=&FORMAT=image/png&TILEMATRIXSET={matrixset}&TILEMATRIX={level}&TILEROW={row}&TILECOL={col}";

            var client = _httpClientFactory.CreateClient();

            HttpResponseMessage response = await client.GetAsync(url);
            if (response.IsSuccessStatusCode) {
                return await response.Content.ReadAsByteArrayAsync();
            }
            return null;
        }

        /// <summary>
        /// Both Location.X_Lambert72 and Location.Y_Lambert72 must be present, otherwise null is
        /// returned. A missing text field becomes an empty string and a missing ID becomes 0, but
        /// an ID or coordinate that does not parse makes Parse throw.
        /// </summary>
        LocationResult LocationResultFromJson(JToken token) {
            LocationResult result = null;

            if(token != null) {
                JToken xTok = token.SelectToken("Location.X_Lambert72");
                JToken yTok = token.SelectToken("Location.Y_Lambert72");

                if (xTok != null && yTok != null) {

                    result = new LocationResult();
                    result.Municipality = (token.SelectToken("Municipality") ?? "").ToString();
                    result.Zipcode = (token.SelectToken("Zipcode") ?? "").ToString();
                    result.Thoroughfarename = (token.SelectToken("Thoroughfarename") ?? "").ToString();
                    result.Housenumber = (token.SelectToken("Housenumber") ?? "").ToString();

                    string IDString = (token.SelectToken("ID") ?? "0").ToString();
                    result.ID = int.Parse(IDString);
                    result.FormattedAddress = (token.SelectToken("FormattedAddress") ?? "").ToString();

                    string xString = (token.SelectToken("Location.X_Lambert72") ?? "").ToString();
                    string yString = (token.SelectToken("Location.Y_Lambert72") ?? "").ToString();

                    decimal x = decimal.Parse(xString);
                    decimal y = decimal.Parse(yString);
                    result.Location = new MapVec(x, y);
                }
            }
            return result;
        }

        /// <summary>
        /// Reverse lookup that sends the two coordinate strings as the xy pair and returns the
        /// first result or null. The strings go into the URL as given.
        /// </summary>
        private async Task<LocationResult> Geolocate(string LambertX, string LambertY) {
            string url = "";
            url = url = geoLocationBaseURL + $"?xy={LambertX},{LambertY}&c=1";

            var client = _httpClientFactory.CreateClient();

            HttpResponseMessage response = await client.GetAsync(url);
            if (response.IsSuccessStatusCode) {
                string txt = await response.Content.ReadAsStringAsync();

                JObject? json = JObject.Parse(txt);
                if (json == null) {
                    return null;
                }

                return LocationResultFromJson(json.SelectToken("LocationResult[0]"));
            }
            return null;
        }

        /// <summary>
        /// Looks up a parcel key through geoLocationBaseURLV2 and returns the first match. It
        /// returns null on a failed status or an empty result list, and invalid JSON makes
        /// JObject.Parse throw.
        /// </summary>
        public async Task<LocationResult> Geolocate(string capakey) {
            string url = geoLocationBaseURLV2 + "?capakey=" + capakey + "&c=1";

            var client = _httpClientFactory.CreateClient();

            HttpResponseMessage response = await client.GetAsync(url);
            if (response.IsSuccessStatusCode) {
                string txt = await response.Content.ReadAsStringAsync();

                JObject? json = JObject.Parse(txt);
                if (json == null) {
                    return null;
                }
                if( json.SelectToken("LocationResult[0]") == null) {
                    return null;   
                }
               return LocationResultFromJson(json.SelectToken("LocationResult[0]"));
            }
            return null;
        }

        /// <summary>
        /// The address is tried only when its four parts together exceed five characters. The
        /// capakey fallback runs only when the address gave no result and a capakey is given. A
        /// non-success status on the address request returns null at once, without trying the
        /// capakey.
        /// </summary>
        public async Task<LocationResult> Geolocate(string street, string number, string postcode, string municipality, string capakey = null) {
            string input = street + number + postcode + municipality;

            LocationResult locResult = null;

            if (input.Length > 5) {
                // Example: street "Main ", number "12", postcode "1000" and municipality "Town"
                // give "Main 12, 1000 Town". Each part is trimmed, so none may be null.
                string input2 = $"{street.Trim()} {number.Trim()}, {postcode.Trim()} {municipality.Trim()}";

                string url = geoLocationBaseURL + "?q=" + input2 + "&c=1";

                string txt = "";

                var client = _httpClientFactory.CreateClient();

                HttpResponseMessage response = await client.GetAsync(url);
                if (response.IsSuccessStatusCode) {
                    txt = await response.Content.ReadAsStringAsync();
                } else {
                    return null;
                }

                JObject? json = JObject.Parse(txt);
                if (json == null) {
                    return null;
                }

                locResult = LocationResultFromJson(json.SelectToken("LocationResult[0]"));
            }

            if (locResult == null && capakey != null) {
                locResult = await Geolocate(capakey);
            }
            return locResult;
        }

        /// <summary>
        /// Null or empty text, text that does not parse, and a reply without geometry all give
        /// null. Once geometry is present, capakey, grondnummer, bisnummer, exponent and macht must
        /// all exist, since ToString is called on each lookup.
        /// </summary>
        public Lot GetLotFromJSON( string json) {
            if (json.IsNullOrEmpty()) {
                return null;
            }

            JObject? jLot = null;
            try {
                jLot = JObject.Parse(json);
            }catch(Exception e) {
                jLot = null;
            }
            if (jLot == null) {
                return null;
            }

            Lot lot = null;

            JToken? jboundingBox = jLot.SelectToken("geometry");

            if (jboundingBox != null) {
                lot = new Lot();
                lot.geometry = new GeometryResult();
                lot.capakey = jLot.SelectToken("capakey").ToString();
                lot.grondnummer = jLot.SelectToken("grondnummer").ToString();
                lot.bisnummer = jLot.SelectToken("bisnummer").ToString();
                lot.exponent = jLot.SelectToken("exponent").ToString();
                lot.macht = jLot.SelectToken("macht").ToString();

                // boundingBox is parsed again from its text form, which works whether it arrives
                // as a nested object or as a JSON string holding one.
                JObject jBoundingBox = JObject.Parse(jboundingBox.SelectToken("boundingBox").ToString());

                // Only the first ring, coordinates[0], is read. Each point's first and last
                // entries are joined into "x y" for MapVec.FromString, so [150000.5, 200000.25]
                // becomes "150000.5 200000.25".
                foreach (JToken coordV in jBoundingBox.SelectToken("coordinates[0]")) {
                    MapVec p = MapVec.FromString($"{coordV.First} {coordV.Last}");
                    lot.geometry.boundingBox.coordinates.Add(p);
                }
            }

            return lot;
        }
        /// <summary>
        /// Returns the parsed Lot together with the raw JSON, or (null, "") on a failed status. The
        /// Lot is also null when the reply has no geometry.
        /// </summary>
        public async Task<(Lot, string)> GetLot(MapVec pos) {
            using var _ = PerfMetrics.Measure("wmts.getlot.total");
            // decimal.ToString follows the current culture, so a comma decimal separator is
            // swapped for a dot: 152345,67 becomes 152345.67.
            string x_Pos  = pos.x.ToString().Replace(",", ".");
            string y_Pos = pos.y.ToString().Replace(",", ".");

            string url = perceelBaseURL + $"?x={x_Pos}&y={y_Pos}&geometry=full";

            var client = _httpClientFactory.CreateClient();

            HttpResponseMessage response;
            using (PerfMetrics.Measure("wmts.getlot.wire"))
                response = await client.GetAsync(url);
            if (response.IsSuccessStatusCode) {
                string json;
                using (PerfMetrics.Measure("wmts.getlot.read"))
                    json = await response.Content.ReadAsStringAsync();
                return (GetLotFromJSON(json), json);
            }
            return (null, "");
        }
    }
}
