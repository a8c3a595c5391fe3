using ObriZa.Api;
using Newtonsoft.Json;
using Serilog;

namespace ObriZa.LocalStorage;

/// <summary>
/// Persisted failure record for a single locally-modified record that fails to sync.
///
/// IsPermanent is the dead-letter flag: once true, the record is excluded from the
/// outbound sync queue and surfaced to the operator instead (see GetDeadLetteredIds /
/// Retry), so a record the server permanently rejects (4xx) is not retried every cycle.
/// </summary>
public class SyncErrorEntry
{
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public int? StatusCode { get; set; }
    public string LastError { get; set; } = "";
    public bool IsPermanent { get; set; }
    public int AttemptCount { get; set; }
    public DateTime FirstFailedUtc { get; set; }
    public DateTime LastAttemptUtc { get; set; }

    /// <summary>
    /// True once enough time has passed since the last failed attempt to retry this
    /// record. Transient failures (network, 5xx) back off exponentially per record,
    /// up to 256 seconds. Permanently-rejected records are never "ready" — only an
    /// explicit retry clears them (which removes their entry entirely).
    /// </summary>
    [JsonIgnore]
    public bool IsReadyForRetry =>
        !IsPermanent &&
        DateTime.UtcNow - LastAttemptUtc >= TimeSpan.FromSeconds(
            Math.Min(300, Math.Pow(2, Math.Min(AttemptCount, 8))));
}

/// <summary>
/// Tracks per-record sync failures in the local Config table (key: "syncErrors"), so
/// failed uploads are visible to the operator and poison records stop being retried
/// forever. Backed by the existing Config key/value store.
/// </summary>
internal static class SyncErrorStore
{
    private const string ConfigKey = "syncErrors";

    private static readonly object _lock = new object();

    /// <summary>
    /// Entity type and id form one key, so equal ids of different types never collide. For example,
    /// "Project" and "42" give "Project:42".
    /// </summary>
    private static string Key(string entityType, string entityId) => $"{entityType}:{entityId}";

    public static Dictionary<string, SyncErrorEntry> LoadAll() => LoadAll(out _);

    // readFailed is true when the store could not be read. An unreadable stored value does not
    // count: the store then starts empty.
    private static Dictionary<string, SyncErrorEntry> LoadAll(out bool readFailed)
    {
        // The lock is re-entrant, so RecordFailure and Clear can call this while already holding
        // it.
        lock (_lock)
        {
            readFailed = false;
            try
            {
                var config = ConfigService.GetByKey(ConfigKey);
                // A missing or blank config value means no failures have been recorded.
                if (config is null || string.IsNullOrWhiteSpace(config.Value))
                {
                    return new Dictionary<string, SyncErrorEntry>();
                }

                return JsonConvert.DeserializeObject<Dictionary<string, SyncErrorEntry>>(config.Value)
                       ?? new Dictionary<string, SyncErrorEntry>();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SyncErrorStore] Could not read sync errors; starting empty");
                readFailed = ex is not JsonException;
                return new Dictionary<string, SyncErrorEntry>();
            }
        }
    }

    /// <summary>
    /// Callers hold _lock, so the load, modify and save sequence is never interleaved.
    /// </summary>
    private static void SaveAll(Dictionary<string, SyncErrorEntry> entries)
    {
        try
        {
            ConfigService.SetByKey(ConfigKey, "string", JsonConvert.SerializeObject(entries));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[SyncErrorStore] Could not persist sync errors");
        }
    }

    public static void RecordFailure(string entityType, string entityId, Exception ex)
    {
        // Only ApiException carries a status and a permanence flag. Any other exception, such as a
        // network error, counts as transient.
        var apiEx = ex as ApiException;

        lock (_lock)
        {
            var all = LoadAll(out var readFailed);
            if (readFailed) return;
            var key = Key(entityType, entityId);

            if (!all.TryGetValue(key, out var entry))
            {
                entry = new SyncErrorEntry
                {
                    EntityType = entityType,
                    EntityId = entityId,
                    FirstFailedUtc = DateTime.UtcNow
                };
                all[key] = entry;
            }

            // The count drives the backoff. For example, after 3 failures the next retry waits 2^3
            // = 8 seconds.
            entry.AttemptCount++;
            entry.LastAttemptUtc = DateTime.UtcNow;
            entry.LastError = ex.Message;
            entry.StatusCode = apiEx?.StatusCode.HasValue == true ? (int)apiEx.StatusCode.Value : null;
            // Each failure overwrites the flag. A later transient failure on the same record turns
            // a permanent entry back into a retryable one.
            entry.IsPermanent = apiEx?.IsPermanent ?? false;

            SaveAll(all);

            if (entry.IsPermanent)
            {
                Log.Warning("[SyncErrorStore] {EntityType} {EntityId} permanently rejected ({Status}); will not retry: {Error}",
                    entityType, entityId, entry.StatusCode, entry.LastError);
            }
        }
    }

    /// <summary>Record synced successfully — drop any prior failure entry.</summary>
    public static void Clear(string entityType, string entityId)
    {
        lock (_lock)
        {
            // The store is only written when an entry was actually removed.
            var all = LoadAll();
            if (all.Remove(Key(entityType, entityId)))
            {
                SaveAll(all);
            }
        }
    }

    /// <summary>Clear many records in one pass with a single write.</summary>
    public static void ClearMany(string entityType, IEnumerable<string>? entityIds)
    {
        if (entityIds is null) return;

        lock (_lock)
        {
            var all = LoadAll();
            var changed = false;
            foreach (var id in entityIds)
            {
                // The bitwise OR assignment keeps evaluating Remove for every id while remembering
                // whether any removal happened.
                changed |= all.Remove(Key(entityType, id));
            }
            if (changed) SaveAll(all);
        }
    }

    /// <summary>IDs of records the server permanently rejected — excluded from sync.</summary>
    public static HashSet<string> GetDeadLetteredIds(string entityType) =>
        LoadAll().Values
            .Where(e => e.EntityType == entityType && e.IsPermanent)
            .Select(e => e.EntityId)
            .ToHashSet();

    /// <summary>IDs with a transient failure still inside their backoff window.</summary>
    public static HashSet<string> GetBackingOffIds(string entityType) =>
        LoadAll().Values
            .Where(e => e.EntityType == entityType && !e.IsPermanent && !e.IsReadyForRetry)
            .Select(e => e.EntityId)
            .ToHashSet();

    /// <summary>Snapshot of all tracked failures (for the operator-facing error report).</summary>
    public static List<SyncErrorEntry> GetAll() => LoadAll().Values.ToList();

    /// <summary>
    /// Operator-initiated retry — clears the failure record so the next sync cycle
    /// attempts the record again.
    /// </summary>
    public static void Retry(string entityType, string entityId) => Clear(entityType, entityId);
}
