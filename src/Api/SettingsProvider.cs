using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriZa.LocalStorage;
using Newtonsoft.Json;
using Serilog;

namespace ObriZa.Api;

/// <summary>
/// Central access layer for server-stored settings (e.g. the multi-line title
/// block / company lines). Entries are also cached into the local config store
/// (prefixed "server.") so reads stay fast and work offline.
/// </summary>
public static class SettingsProvider
{
    public const string CompanyLineKey = "company.line"; // company.line1 .. company.line3
    public const int CompanyLineCount = 3;
    private const string LocalPrefix = "server.";

    private class SettingDto
    {
        [JsonProperty("key")]
        public string Key { get; set; } = "";

        [JsonProperty("value")]
        public string Value { get; set; } = "";
    }

    /// <summary>Fetches all settings from the server and refreshes the local cache.</summary>
    public static async Task RefreshAsync()
    {
        try
        {
            // A null body is treated as an empty list, so the cache is left unchanged.
            var dtos = await ApiClient.GetAsync<List<SettingDto>>("settings") ?? new List<SettingDto>();
            foreach (var dto in dtos)
            {
                // Keys are stored with the "server." prefix so they cannot collide with local
                // config keys; a null value is cached as an empty string.
                ConfigService.SetByKey(LocalPrefix + dto.Key, "string", dto.Value ?? "");
            }
        }
        catch (Exception ex)
        {
            // Offline / not logged in – keep whatever is cached locally.
            Log.Information(ex, "[SettingsProvider] Settings not refreshed");
        }
    }

    public static async Task SaveAsync(Dictionary<string, string> values)
    {
        // The server call comes first; if it throws, nothing is written to the local cache.
        await ApiClient.PutAsync<object>("settings", values);
        foreach (var (key, value) in values)
        {
            ConfigService.SetByKey(LocalPrefix + key, "string", value);
        }
    }

    /// <summary>
    /// Reads only the cache; returns null when the key was never refreshed or saved.
    /// </summary>
    public static string? Get(string key)
        => ConfigService.GetByKey(LocalPrefix + key)?.Value;

    /// <summary>
    /// Returns the company lines used as title-block lines 1-3:
    /// server settings first, then the legacy local config, then the single
    /// CompanyName as a last fallback.
    /// </summary>
    public static List<string> CompanyLines()
    {
        // Builds keys company.line1 to company.line3; missing ones stay null.
        var lines = Enumerable.Range(1, CompanyLineCount)
            .Select(i => Get(CompanyLineKey + i))
            .ToList();

        // A single server line is enough to use the server set, with gaps filled by empty strings,
        // e.g. only line2 set gives ["", "x", ""].
        if (lines.Any(l => l != null))
        {
            return lines.Select(l => l ?? "").ToList();
        }

        var local = Global.Config?.TitleBlockLines;
        if (local != null && local.Count > 0)
        {
            return local;
        }

        // Always returns at least one line, empty when no company name is configured.
        return new List<string> { Global.Config?.CompanyName ?? "" };
    }
}
