/*
 * Fetches one layer as a FeatureCollection. The request URL joins featureBaseURL, a CQL_FILTER
 * clause and a typeNames value, and a successful response is parsed and kept along with its raw
 * text.
 */
using ObriZa.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ObriZa
{
    public class WFSService
    {
        private IHttpClientFactory _httpClientFactory;

        public WFSService(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// A non-success HTTP status returns null rather than throwing, while a body that isn't
        /// valid JSON makes JObject.Parse throw.
        /// </summary>
        public async Task<FeatureCollection?> GetFeatureCollection(string featureType, string intersectFilter)
        {
            string apiURL = featureBaseURL + $@"&CQL_FILTER={intersectFilter}" + $@"&typeNames={featureType}";
            string data = "";
            // Takes a client from the factory on each call, leaving handler lifetime to the
            // factory.
            var response = await _httpClientFactory.CreateClient().GetAsync(apiURL);
            if (response.IsSuccessStatusCode)
            {
                data = await response.Content.ReadAsStringAsync();
            }
            else
            {
                return null;
            }

            JObject json = JObject.Parse(data);

            if (json == null)
            {
                return null;
            }

            FeatureCollection fc = new FeatureCollection();
            fc.FromJSON(json, data);




            return fc;
        }

        public static string baseURL = $@"https://geo.api.vlaanderen.be/GRB/wfs";
        /// <summary>
        /// Requests JSON output with srsName set, so feature coordinates come back in that
        /// reference system.
        /// </summary>
        public static string featureBaseURL = "https://geo.api.vlaanderen.be/GRB/wfs?SERVICE=WFS&REQUEST=GetFeature&FORMAT=application/vnd.ogc.wfs_xml&VERSION=2.0.0&CRS=EPSG:3857&outputFormat=application/json&srsName=epsg:31370";
        public static string TBLGBGADR = $@"GRB:AdresLabel";//huisnummers
        public static string GBG = $@"GRB:GBG";//gebouwen
        public static string GBA = $@"GRB:GBA";//gebouw aanhorigheden
        public static string ADP = $@"GRB:ADP";//percelen
        public static string WBN = $@"GRB:WBN";//wegbelichting
        public static string WGO = $@"GRB:WGO";//wegas
        public static string WGR = $@"GRB:WGR";//kerb
    }
}
