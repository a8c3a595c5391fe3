// Stand-in for the NuGet package XAct.Core (not served by the registry): only the members ObriZa calls.
namespace XAct
{
    public static class StringExtensions
    {
        /// <summary>Instance form of string.IsNullOrEmpty, so it also works on a null string.</summary>
        public static bool IsNullOrEmpty(this string? text) => string.IsNullOrEmpty(text);
    }

    public static class CollectionExtensions
    {
        /// <summary>Adds the item unless the collection already holds it.</summary>
        public static void AddIfNotAlreadyAdded<T>(this ICollection<T> collection, T item)
        {
            if (!collection.Contains(item)) collection.Add(item);
        }
    }
}

// ObriZa imports this namespace but uses nothing from it; a namespace only exists through a type.
namespace XAct.Diagnostics
{
    internal static class NamespaceMarker
    {
    }
}
