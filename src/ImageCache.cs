using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using SkiaSharp;

namespace ObriZa
{
    /// <summary>
    /// The symbol images of dot options, read once from the app's resources (icons/&lt;name&gt;.png)
    /// and kept. A name without an icon gives null.
    /// </summary>
    public static class ImageCache
    {
        private static readonly Dictionary<string, SKImage> cache = new Dictionary<string, SKImage>();
        private static readonly object gate = new object();

        public static SKImage FetchByName(string name)
        {
            lock (gate)
            {
                if (cache.TryGetValue(name, out SKImage image))
                {
                    return image;
                }

                // WPF keeps the resource keys of the ".g" set in lowercase with spaces escaped.
                string key = ("icons/" + name + ".png").Replace(" ", "%20").ToLowerInvariant();
                Assembly assembly = typeof(ImageCache).Assembly;
                ResourceManager rm = new ResourceManager(assembly.GetName().Name + ".g", assembly);
                try
                {
                    using Stream stream = rm.GetStream(key);
                    if (stream != null)
                    {
                        using MemoryStream ms = new MemoryStream();
                        stream.CopyTo(ms);
                        image = SKImage.FromEncodedData(ms.ToArray());
                    }
                }
                catch (MissingManifestResourceException)
                {
                    image = null;
                }
                finally
                {
                    rm.ReleaseAllResources();
                }

                cache[name] = image;
                return image;
            }
        }
    }
}
