using System.Collections.Generic;
using ObriZa.Entities;

namespace ObriZa
{
    /// <summary>
    /// The images of one plan, keyed by ImageResource.uniqueID (the MD5 of a file image, or
    /// "Pictogram-" plus the pictogram id). Image objects refer to them by that key.
    /// </summary>
    public class ImageResources
    {
        public Dictionary<string, ImageResource> resources = new Dictionary<string, ImageResource>();

        /// <summary>An image read back from a plan file; hash is the key it was saved under.</summary>
        public void AddResourceFromData(string fileName, byte[] data, string hash)
        {
            ImageResource r = new ImageResource();
            r.LoadFromFileBytes(fileName, data, hash);
            resources[r.uniqueID] = r;
        }

        /// <summary>
        /// Loads an image or PDF file. Returns error -1 when the plan already holds the same
        /// image; newid is its key either way.
        /// </summary>
        public (int error, string newid) AddResourceFromPath(string path)
        {
            ImageResource r = new ImageResource();
            r.LoadFromFile(path);
            if (resources.ContainsKey(r.uniqueID))
            {
                return (-1, r.uniqueID);
            }
            resources.Add(r.uniqueID, r);
            return (0, r.uniqueID);
        }

        /// <summary>A pictogram already present is kept as it is.</summary>
        public void AddResourceFromPictogram(Pictogram p)
        {
            if (resources.ContainsKey("Pictogram-" + p.Id)) return;
            ImageResource r = new ImageResource();
            r.LoadFromPictogram(p);
            resources[r.uniqueID] = r;
        }

        public ImageResource GetResource(string id)
        {
            return id != null && resources.TryGetValue(id, out ImageResource r) ? r : null;
        }

        public void RemoveResource(string id)
        {
            resources.Remove(id);
        }
    }
}
