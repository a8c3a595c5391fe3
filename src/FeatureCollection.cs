/*
 * Turns a GeoJSON-style feature collection into plain objects and pulls drawing inputs out of it.
 * FeatureCollection.FromJSON walks the features array, and each Feature fills its FeatureGeometry
 * and Properties from the matching child tokens. The geometry keeps Point, Polygon or LineString
 * data in separate fields, chosen by its type string. The Get methods then filter features by that
 * same string and return rings, polylines and label positions tagged with the feature id, so each
 * result can be matched to the ids that RemoveFeaturesByIds takes.
 */
using ObriZa.Entities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriZa
{
    public class FeatureCollection
    {
        /// <summary>
        /// Raw response text, stored as given so the caller can persist it. FromJSON sets it from
        /// its second argument, which GRBData passes as empty when restoring.
        /// </summary>
        public string originalJSONData { get; set; }

        public string type { get; set; }

        public List<Feature> features { get; set; }

        public FeatureCollection()
        {
            type = "";
            features = new List<Feature>();
        }

        /// <summary>
        /// Walks from the end so RemoveAt never shifts an element that still has to be checked. A
        /// forward loop that removed index 2 would skip the old index 3. Ids that match nothing are
        /// ignored, and each check is a linear Contains over the id list.
        /// </summary>
        public void RemoveFeaturesByIds(List<string> deleteFeatureIds)
        {
            for (int i = features.Count - 1; i >= 0; i--)
            {
                if(deleteFeatureIds.Contains(features[i].id))
                {
                    features.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Appends to the existing features list rather than replacing it. The type token is
        /// required, because ToString on a missing token throws. The features token must be a JSON
        /// array.
        /// </summary>
        public void FromJSON(JObject jsonObject, string raw)
        {
            originalJSONData = raw;
            type = jsonObject.SelectToken("type").ToString();

            foreach (JToken child in (JArray)jsonObject.SelectToken("features"))
            {
                Feature f = new Feature();
                f.FromJSON(child);
                features.Add(f);
            }
        }

        /// <summary>
        /// Returns every ring of every Polygon feature, inner rings included, each stamped with its
        /// feature id. The rings are the features' own objects, so setting GRBID here also changes
        /// them inside the collection.
        /// </summary>
        public List<coordinateList> GetPolygons()
        {
            List<coordinateList> result = new List<coordinateList>();

            foreach (Feature f in features)
            {
                if(f.geometry.type == "Polygon")
                {
                    int nr = 0;
                    foreach (coordinateList c in f.geometry.coordinates)
                    {
                        c.GRBID = f.id;
                        result.Add(c);
                        nr++;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Copies each LineString's points into a new coordinateList, so lines come back in the
        /// same ring type that GetPolygons returns. Features with no points are skipped.
        /// </summary>
        public List<coordinateList> GetPolyLineListsAsCoords()
        {
            List<coordinateList> result = new List<coordinateList>();

            foreach (Feature f in features)
            {
                if (f.geometry.type == "LineString" && f.geometry.linePoints.Count > 0)
                {
                    coordinateList c = new coordinateList();
                    c.GRBID = f.id;
                    foreach (MapVec p in f.geometry.linePoints)
                    {
                        c.coordinates.Add(p);
                    }
                    result.Add(c);
                }
            }
            return result;
        }
        /// <summary>
        /// Unlike the copying variant above, each tuple holds the feature's own point list, so
        /// editing it changes the feature.
        /// </summary>
        public List<(string id, List<MapVec> mapVecs)> GetPolyLineLists()
        {
            List<(string id, List<MapVec> mapVecs)> result = new List<(string id, List<MapVec> mapVecs)>();

            foreach (Feature f in features)
            {
                if (f.geometry.type == "LineString" && f.geometry.linePoints.Count > 0)
                {
                    result.Add((f.id, f.geometry.linePoints));
                }
            }
            return result;
        }
        /// <summary>
        /// Places each Polygon's label at the centroid of its first ring, which in GeoJSON is the
        /// outer boundary. The label text is the CANU property.
        /// </summary>
        public List<(MapVec pos, string text, string id)> GetParcelNumbers()
        {
            List<(MapVec pos, string text, string id)> result = new List<(MapVec pos, string text, string id)>();

            foreach (Feature f in features)
            {
                if (f.geometry.type == "Polygon" && f.geometry.coordinates.Count > 0)
                {
                    MapVec center = f.geometry.coordinates[0].GetCentroid();
                    result.Add((center, f.properties.CANU, f.id));
                }
            }
            return result;
        }
        public List<(MapVec pos, string text, string id)> GetHouseNumbers()
        {
            List<(MapVec pos, string text, string id)> result = new List<(MapVec pos, string text, string id)>();

            foreach (Feature f in features)
            {
                if (f.geometry.type == "Point")
                {
                    result.Add((f.geometry.point, f.properties.HNRLABEL, f.id));
                }
            }

            return result;
        }
    }

    public class Feature
    {
        public string type { get; set; }

        public string id { get; set; }

        public string geometry_name { get; set; }

        public FeatureGeometry geometry { get; set; }

        public Properties properties { get; set; }

        public Feature()
        {
            type = "";
            id = "";
            geometry_name = "";
            geometry = new FeatureGeometry();
            properties = new Properties();
        }

        public void FromJSON(JToken token)
        {
            id = token.SelectToken("id").ToString();
            type = token.SelectToken("type").ToString();
            JToken jtoken = token.SelectToken("geometry_name");
            if (jtoken != null)
            {
                geometry_name = jtoken.ToString();
            }
            else
            {
                geometry_name = "";
            }
            geometry.FromJSON(token.SelectToken("geometry"));
            properties.FromJSON(token.SelectToken("properties"));
        }
    }

    public class FeatureGeometry
    {
        public string type { get; set; }

        public List<coordinateList> coordinates { get; set; }

        public MapVec point { get; set; }

        public List<MapVec> linePoints { get; set; }

        public FeatureGeometry()
        {
            type = "";
            coordinates = new List<coordinateList>();
            point = new MapVec();
            linePoints = new List<MapVec>();
        }

        /// <summary>
        /// Only Point, Polygon and LineString are read. Any other type keeps the default point and
        /// the empty lists from the constructor.
        /// </summary>
        public void FromJSON(JToken token)
        {

            type = token.SelectToken("type").ToString();

            if (type == "Point")
            {
                JToken coords = token.SelectToken("coordinates");
                // A position is a JSON array. Its first and last elements are joined with a space
                // and parsed by MapVec.FromString.
                point = MapVec.FromString($@"{coords.First} {coords.Last}");
            }
            else if (type == "Polygon")
            {
                JArray jcoords = (JArray)token.SelectToken("coordinates");
                // nr records the ring's index, so 0 marks the outer ring and higher numbers mark
                // the holes.
                int nr = 0;
                foreach (JToken child in jcoords)
                {
                    coordinateList c = new coordinateList();
                    c.FromJSON(child);
                    c.nr = nr;
                    coordinates.Add(c);
                    nr++;
                }
            }
            else if (type == "LineString")
            {
                linePoints = new List<MapVec>();
                JArray jcoords = (JArray)token.SelectToken("coordinates");
                foreach (JToken child in jcoords)
                {
                    MapVec p = MapVec.FromString($@"{child.First} {child.Last}");
                    linePoints.Add(p);
                }
            }
        }
    }

    public class coordinateList
    {
        public int nr;
        public List<MapVec> coordinates { get; set; }
        public string GRBID = "";

        public coordinateList()
        {
            coordinates = new List<MapVec>();
        }

        /// <summary>
        /// Each child is one position array, read the same way as a Point: first and last values
        /// become the x and y.
        /// </summary>
        public void FromJSON(JToken token)
        {
            foreach (JToken child in (JArray)token)
            {
                MapVec c = MapVec.FromString($@"{child.First} {child.Last}");


                coordinates.Add(c);
            }
        }


        /// <summary>
        /// Polygon centroid that closes the ring by pairing the last point with the first. The
        /// third accumulator sums the plain cross products, which is twice the signed area, so
        /// dividing by three times it equals dividing by six times the area. The sign cancels, so
        /// either winding works. For the square (0,0),(2,0),(2,2),(0,2) the cross products are 0,
        /// 4, 4, 0, summing to 8. Both weighted sums are 24, giving 24/24 = (1,1). An empty or
        /// zero-area ring makes the divisor zero, and decimal division throws
        /// DivideByZeroException.
        /// </summary>
        public MapVec GetCentroid()
        {
            decimal signedArea = 0;
            decimal centroidX = 0;
            decimal centroidY = 0;

            for (int i = 0; i < coordinates.Count; i++)
            {
                int j = (i + 1) % coordinates.Count;

                decimal cross = (coordinates[i].x * coordinates[j].y) - (coordinates[j].x * coordinates[i].y);

                signedArea += (coordinates[i].x + coordinates[j].x) * cross;
                centroidY += (coordinates[i].y + coordinates[j].y) * cross;
                centroidX += cross;
            }

            decimal cX = (signedArea / (3 * centroidX));
            decimal cY = (centroidY / (3 * centroidX));

            return new MapVec(cX, cY);
        }
    }

    public class Properties
    {
        public string HNRLABEL { get; set; }
        public string CANU { get; set; }

        public Properties()
        {
            HNRLABEL = string.Empty;
            CANU = string.Empty;
        }

        /// <summary>
        /// Keys that are missing keep the empty strings set by the constructor.
        /// </summary>
        public void FromJSON(JToken token)
        {
            JToken j = token.SelectToken("HNRLABEL");
            if (j != null)
            {
                HNRLABEL = j.ToString();
            }
            j = token.SelectToken("CANU");
            if (j != null)
            {
                CANU = j.ToString();
            }
        }
    }
}
