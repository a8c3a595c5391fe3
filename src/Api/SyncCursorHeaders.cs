using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Serilog;

namespace ObriZa.Api;

/// <summary>
/// Picks up the X-Server-Time / X-Tombstone-Cursor headers of server responses
/// and collects them per logical sync operation.
///
/// AsyncLocal holds the current operation's scope, so concurrent syncs in
/// different logical flows do not mix each other's responses, while the static
/// state still sees every response.
/// </summary>
internal static class SyncCursorHeaders
{
    // Last cursors seen across all operations.
    private static readonly object _lock = new();

    public static string? LastServerTime { get; private set; }
    public static long? LastTombstoneCursor { get; private set; }

    // Which operation the current async flow belongs to.
    private static readonly AsyncLocal<SyncCursorRun?> _run = new();

    /// <summary>
    /// Starts a fresh scoped sync operation in the current async flow.
    /// The scope flows to child tasks and awaited continuations.
    /// </summary>
    public static SyncCursorRun BeginRun()
    {
        var run = new SyncCursorRun();
        _run.Value = run;
        return run;
    }

    /// <summary>
    /// A call in the current operation died before any response headers could be
    /// read (timeout, reset, and so on).
    /// </summary>
    public static void MarkRequestFailed() => _run.Value?.MarkFailed();

    // Responses may be captured on any thread, so the fields only change under a lock.
    public static void Capture(HttpResponseMessage? response)
    {
        if (response == null)
        {
            return;
        }

        try
        {
            // Only the first value of each header is read.
            string? serverTime = FirstValue(response, "X-Server-Time");
            string? cursorRaw = FirstValue(response, "X-Tombstone-Cursor");
            // A response carrying neither header leaves both the run and the global state
            // untouched.
            if (serverTime == null && cursorRaw == null)
            {
                return;
            }

            // Parse with the invariant culture, never the OS locale.
            long? cursor = null;
            // An unparsable cursor is treated as absent, but a server time that did not parse is
            // still stored as raw text below.
            if (cursorRaw != null && long.TryParse(cursorRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                cursor = parsed;
            }

            DateTimeOffset? observedServerTime = null;
            // A time given without an offset is read as UTC.
            if (serverTime != null && DateTimeOffset.TryParse(serverTime, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var parsedTime))
            {
                observedServerTime = parsedTime;
            }

            // Scope first, process-wide state second.
            _run.Value?.Observe(observedServerTime, cursor);

            lock (_lock)
            {
                if (serverTime != null)
                {
                    LastServerTime = serverTime;
                }

                // Only a changed cursor is logged and stored, so repeated responses with the same
                // cursor do not flood the debug log.
                if (cursor != null && cursor != LastTombstoneCursor)
                {
                    Log.Debug("[Sync] Tombstone cursor {Previous} -> {Current} (server time {ServerTime})",
                        LastTombstoneCursor?.ToString() ?? "-", cursor, LastServerTime ?? "-");
                    LastTombstoneCursor = cursor;
                }
            }
        }
        catch (Exception ex)
        {
            // Header parsing never throws into the HTTP pipeline.
            Log.Debug(ex, "[Sync] Could not read sync cursor headers");
        }
    }

    private static string? FirstValue(HttpResponseMessage response, string name)
    {
        return response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
    }
}

/// <summary>
/// Server times and cursors collected during one logical sync operation.
/// </summary>
internal sealed class SyncCursorRun
{
    private readonly object _gate = new();
    /// <summary>
    /// Stored as an int counter so Interlocked can update it from any thread; any count above zero
    /// means failed.
    /// </summary>
    private int _failed;

    /// <summary>Earliest server time seen in this operation, or null if none was received.</summary>
    public DateTimeOffset? EarliestServerTime { get; private set; }

    /// <summary>Lowest tombstone cursor seen in this operation, or null if none was received.</summary>
    public long? LowestTombstoneCursor { get; private set; }

    /// <summary>True if a call in this operation failed before reading its response headers.</summary>
    public bool Failed => Volatile.Read(ref _failed) > 0;

    internal void Observe(DateTimeOffset? serverTime, long? tombstoneCursor)
    {
        lock (_gate)
        {
            // Keeps the minimum, so the run reflects the oldest server state any of its responses
            // saw.
            if (serverTime is { } time && (EarliestServerTime == null || time < EarliestServerTime))
            {
                EarliestServerTime = time;
            }

            // The lowest cursor is kept so a resumed sync cannot skip tombstones recorded between
            // responses.
            if (tombstoneCursor is { } cursor && (LowestTombstoneCursor == null || cursor < LowestTombstoneCursor))
            {
                LowestTombstoneCursor = cursor;
            }
        }
    }

    internal void MarkFailed() => Interlocked.Increment(ref _failed);
}
