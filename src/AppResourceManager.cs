/*
 * Lists the resource keys compiled into the running assembly's "<name>.g" resource set and checks
 * whether a given path is among them. Setup must run first: until then the list is empty and every
 * lookup returns false.
 */
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace ObriZa;

public static class AppResourceManager
{
    /// <summary>
    /// Holds the sequence from GetResourcePaths. Because that method is an iterator, this is not a
    /// stored list, and each ResourceExists call enumerates the resource set again.
    /// </summary>
    private static IEnumerable<object> resourcePaths = new List<object>();

    public static void Setup()
    {
        resourcePaths = GetResourcePaths(Assembly.GetExecutingAssembly());
    }

    public static bool ResourceExists(string resourcePath)
    {
        // The argument is lowercased before comparing, so "Images/Logo.png" is looked up as
        // "images/logo.png".
        return resourcePaths.Contains(resourcePath.ToLowerInvariant());
    }

    public static IEnumerable<object> GetResourcePaths(Assembly assembly)
    {
        var cultureInfo = Thread.CurrentThread.CurrentCulture;
        var resName = assembly.GetName().Name + ".g";
        var resourceManager = new ResourceManager(resName, assembly);

        try
        {
            var resourceSet = resourceManager.GetResourceSet(cultureInfo, true, true);

            foreach (DictionaryEntry resource in resourceSet!)
            {
                yield return resource.Key;
            }
        }
        finally
        {
            // Runs when enumeration finishes or is abandoned, and releases the resource sets the
            // manager opened.
            resourceManager.ReleaseAllResources();
        }
    }
}
