using System;
using System.Threading;
using System.Threading.Tasks;
using ObriZa.Api;
using ObriZa.Diagnostics;
using Serilog;

namespace ObriZa.Interface;

/// <summary>
/// Background uploader for locally queued changes, so work that accumulated
/// offline is pushed without requiring a manual sync.
///
/// Triggers: a timer (every few minutes) and a connectivity-restored event.
/// The flush is skipped while SyncManager.isSyncing is set, so it never
/// interleaves with a manual sync.
/// </summary>
static class UploadQueue
{
    /// <summary>
    /// The first timer tick happens one interval after Start, not right away.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Changed only through Interlocked so that timer and reconnect triggers never flush at the
    /// same time.
    /// </summary>
    private static int _running;          // 0/1 — guards against overlapping runs
    private static Timer _timer;
    private static CancellationTokenSource _shutdown;

    public static void Start()
    {
        // A second Start is ignored while the timer is running.
        if (_timer != null) return;
        ConnectionManager.Instance.IsOnlineChanged += OnConnectivityChanged;
        _shutdown = new CancellationTokenSource();
        // The task is discarded; TriggerAsync catches its own errors, so nothing escapes into the
        // timer thread.
        _timer = new Timer(_ => _ = TriggerAsync("timer"), null, Interval, Interval);
        Log.Information("[UploadQueue] Background uploader started ({Minutes} min interval)",
                        Interval.TotalMinutes);
    }

    public static void Stop()
    {
        ConnectionManager.Instance.IsOnlineChanged -= OnConnectivityChanged;
        _timer?.Dispose();
        _timer = null;
        // _shutdown is cancelled here but is not passed to the flush, so a flush already running
        // carries on.
        try { _shutdown?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private static void OnConnectivityChanged(object sender, EventArgs e)
    {
        if (ConnectionManager.Instance.IsOnline)
            _ = TriggerAsync("reconnect");
    }

    /// <summary>
    /// Attempts a flush if there is anything pending and the API is really
    /// reachable. Safe to call at any time; cheap no-op when offline/empty.
    /// </summary>
    public static async Task TriggerAsync(string reason)
    {
        // Cheap checks come first, before taking the running flag.
        if (!ConnectionManager.Instance.IsOnline) return;
        if (SyncManager.isSyncing) return;
        // Only one caller gets from 0 to 1; the others return at once without waiting.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        try
        {
            var counts = SyncManager.GetSyncCounts();
            // Nothing pending means no network probe is made.
            if (counts == null || counts["total"] == 0) return;

            // IsOnline alone is not trusted; a short authenticated call must succeed before
            // uploading.
            if (!await ApiClient.ProbeAuthenticatedAsync(ProbeTimeout).ConfigureAwait(false))
            {
                Log.Information("[UploadQueue] Skipping flush: authenticated probe failed (trigger={Reason})", reason);
                PerfMetrics.Count("uploadqueue.skipped.probe", 1);
                return;
            }

            Log.Information("[UploadQueue] Flushing {Count} pending item(s), trigger={Reason}", counts["total"], reason);
            PerfMetrics.Count("uploadqueue.run." + reason, 1);
            using (PerfMetrics.Measure("uploadqueue.flush"))
                await SyncManager.UploadPendingChanges().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[UploadQueue] Flush failed; items remain queued");
        }
        finally
        {
            // Always released, including on the early returns, so later triggers can run.
            Interlocked.Exchange(ref _running, 0);
        }
    }
}
