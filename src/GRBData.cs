/*
 * Holds the seven feature collections fetched for one plan location, together with their raw JSON,
 * and can restore them from that raw form. A fresh fetch calls init, which resets rawData and
 * stores the home position, and then FetchAll. Each step of FetchAll requests one layer through
 * WFS and, when a collection comes back, adds its original response text under a fixed key.
 * FetchAllFromJSON reverses this from a serialized string-to-string dictionary of the same shape.
 * GetAllFeatureCollections gives the other methods one list of the layers that are present.
 */
using ObriZa.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObriZa
{
    public class GRBData
    {
        /// <summary>
        /// The keys are homePos plus the layer names used below, and each value is JSON text.
        /// </summary>
        public Dictionary<string, string> rawData = new Dictionary<string, string>();
        public FeatureCollection? ADP;
        public FeatureCollection? GBG;
        public FeatureCollection? GBA;
        public FeatureCollection? TBLGBGADR;
        public FeatureCollection WBN;
        public FeatureCollection WGO;
        public FeatureCollection WGR;
        public MapVec homePos;

        /// <summary>
        /// Awaits each layer in turn, so one request finishes before the next starts, and an
        /// exception stops the remaining fetches. Each step uses Dictionary.Add, so running
        /// FetchAll twice without init in between throws on the duplicate key.
        /// </summary>
        public async Task FetchAll(WFS wfs)
        {
            await FetchADP(wfs);
            await FetchGebouwen(wfs);
            await FetchGebouwAanhorigheden(wfs);
            await FetchHouseNumbers(wfs);
            await FetchWBN(wfs);
            await FetchWGO(wfs);
            await FetchWGR(wfs);
        }
        /// <summary>
        /// Returns the layers in a fixed order, leaving out those never loaded or that came back
        /// null.
        /// </summary>
        public List<FeatureCollection> GetAllFeatureCollections()
        {
            List<FeatureCollection> fc = new List<FeatureCollection>();
            if (ADP != null)
            {
                fc.Add(ADP);
            }
            if (GBG != null)
            {
                fc.Add(GBG);
            }
            if (GBA != null)
            {
                fc.Add(GBA);
            }
            if (TBLGBGADR != null)
            {
                fc.Add(TBLGBGADR);
            }
            if (WBN != null)
            {
                fc.Add(WBN);
            }
            if (WGO != null)
            {
                fc.Add(WGO);
            }
            if (WGR != null)
            {
                fc.Add(WGR);
            }
            return fc;
        }

        /// <summary>
        /// Applies the same id list to every loaded layer.
        /// </summary>
        public void RemoveFeaturesByIds(List<string> deleteFeatureIds)
        {
            foreach (FeatureCollection fc in GetAllFeatureCollections())
            {
                fc.RemoveFeaturesByIds(deleteFeatureIds);
            }
        }

        /// <summary>
        /// Layers whose key is absent keep whatever value they already had. Restored layers get an
        /// empty originalJSONData, while their raw text stays in rawData.
        /// </summary>
        public void FetchAllFromJSON(string dataJSON)
        {
            rawData = JsonConvert.DeserializeObject<Dictionary<string, string>>(dataJSON);
            if (rawData.ContainsKey("homePos"))
            {
                homePos = MapVec.FromJSON(rawData["homePos"]);
            }

            if (rawData.ContainsKey("ADP"))
            {
                JObject json = JObject.Parse(rawData["ADP"]);
                ADP = new FeatureCollection();
                ADP.FromJSON(json, "");
            }
            if (rawData.ContainsKey("GBG"))
            {
                JObject json = JObject.Parse(rawData["GBG"]);
                GBG = new FeatureCollection();
                GBG.FromJSON(json, "");
            }
            if (rawData.ContainsKey("GBA"))
            {
                JObject json = JObject.Parse(rawData["GBA"]);
                GBA = new FeatureCollection();
                GBA.FromJSON(json, "");
            }
            if (rawData.ContainsKey("TBLGBGADR"))
            {
                JObject json = JObject.Parse(rawData["TBLGBGADR"]);
                TBLGBGADR = new FeatureCollection();
                TBLGBGADR.FromJSON(json, "");
            }
            if (rawData.ContainsKey("WBN"))
            {
                JObject json = JObject.Parse(rawData["WBN"]);
                WBN = new FeatureCollection();
                WBN.FromJSON(json, "");
            }
            if (rawData.ContainsKey("WGO"))
            {
                JObject json = JObject.Parse(rawData["WGO"]);
                WGO = new FeatureCollection();
                WGO.FromJSON(json, "");
            }
            if (rawData.ContainsKey("WGR"))
            {
                JObject json = JObject.Parse(rawData["WGR"]);
                WGR = new FeatureCollection();
                WGR.FromJSON(json, "");
            }
        }

        /// <summary>
        /// Must run before the Fetch methods, because it replaces rawData and drops the text of any
        /// earlier layers.
        /// </summary>
        public void init(PlanView pv)
        {
            rawData = new Dictionary<string, string>();
            rawData.Add("homePos", pv.homePos.toJSON());
        }

        public async Task FetchADP(WFS wfs)
        {
            // A null result, returned when the HTTP status is not a success, adds nothing to
            // rawData.
            ADP = await wfs.GetADP();
            if (ADP != null)
            {
                rawData.Add("ADP", ADP.originalJSONData);
            }
        }

        public async Task FetchGebouwen(WFS wfs)
        {
            GBG = await wfs.GetGebouwen();
            if (GBG != null)
            {
                rawData.Add("GBG", GBG.originalJSONData);
            }
        }

        public async Task FetchGebouwAanhorigheden(WFS wfs)
        {
            GBA = await wfs.GetGebouwAanhorigheden();
            if (GBA != null)
            {
                rawData.Add("GBA", GBA.originalJSONData);
            }
        }

        public async Task FetchHouseNumbers(WFS wfs)
        {
            TBLGBGADR = await wfs.GetHouseNumbers();
            if (TBLGBGADR != null)
            {
                rawData.Add("TBLGBGADR", TBLGBGADR.originalJSONData);
            }
        }

        public async Task FetchWBN(WFS wfs)
        {
            WBN = await wfs.GetWBN();
            if (WBN != null)
            {
                rawData.Add("WBN", WBN.originalJSONData);
            }
        }
        public async Task FetchWGO(WFS wfs)
        {
            WGO = await wfs.GetWGO();
            if (WGO != null)
            {
                rawData.Add("WGO", WGO.originalJSONData);
            }
        }
        public async Task FetchWGR(WFS wfs)
        {
            WGR = await wfs.GetWGR();
            if (WGR != null)
            {
                rawData.Add("WGR", WGR.originalJSONData);
            }
        }

    }
}
