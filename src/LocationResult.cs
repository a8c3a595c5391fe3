/*
 * Holds one address lookup hit: the address parts, a numeric ID, the formatted address and a map
 * position. WMTSService.LocationResultFromJson fills it, with empty strings for missing text
 * fields and 0 for a missing ID.
 */
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using XAct;


namespace ObriZa
{
    public class LocationResult {
        public string Municipality { get; set; }   // gemeente
        public string Zipcode { get; set; }         // postcode   
        public string Thoroughfarename { get; set; }  // straat
        public string Housenumber { get; set; }
        public int ID { get; set; }
        public string FormattedAddress { get; set; }
        public MapVec Location { get; set; }
        public LocationResult() {

        }
    }
}
