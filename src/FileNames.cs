using System.IO;
using System.Linq;

namespace ObriZa;

/// <summary>
/// Helpers for turning user-facing strings into safe filesystem path segments
/// (export filenames, scratch directory names). Replaces invalid chars with '_'
/// and trims trailing dots/spaces. Empty input falls back to "export".
/// </summary>
public static class FileNames
{
    /// <summary>
    /// Example: "Plan: v2." becomes "Plan_ v2". Input made only of dots or spaces, such as "..",
    /// trims to empty and becomes "export".
    /// </summary>
    public static string Sanitize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "export";

        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        cleaned = cleaned.TrimEnd(' ', '.');
        return cleaned.Length == 0 ? "export" : cleaned;
    }
}
