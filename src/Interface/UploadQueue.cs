using ObriZa.Api;
using ObriZa.Diagnostics;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObriZa.Interface
{
    /// <summary>
    /// Background flush of the local upload queue: pushes every locally modified/deleted item to the server
    /// every few minutes and whenever connectivity returns. Runs are skipped while a sync owns the provider
    /// state, and exclusive via a flag, so at most one background upload is ever in flight.
    /// </summary>
    internal static class UploadQueue
    {
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// 0 means idle and 1 means a flush is in flight. The value changes only through
        /// Interlocked.
        /// </summary>
        private static int _running;
        private static System.Threading.Timer _timer;
        private static CancellationTokenSource _shutdown;   // cancelled by Stop

        public static void Start()
        {
            // Repeated calls to Start have no effect, so the event handler is never subscribed
            // twice.
            if (_timer != null)
                return;

            ConnectionManager.Instance.IsOnlineChanged += OnConnectivityChanged;
            _shutdown = new CancellationTokenSource();
            // The first tick comes one interval after Start, not immediately. Each callback is
            // fire-and-forget, and overlapping ticks are dropped by the _running guard.
            _timer = new System.Threading.Timer(_ => _ = TriggerAsync("timer"), null, Interval, Interval);

            Log.Information("[UploadQueue] Background uploader started ({Minutes} min interval)", Interval.TotalMinutes);
        }

        public static void Stop()
        {
            ConnectionManager.Instance.IsOnlineChanged -= OnConnectivityChanged;
            _timer?.Dispose();
            _timer = null;
            // Cancel may race with disposal of the source, so ObjectDisposedException is ignored
            // here.
            try { _shutdown?.Cancel(); } catch (ObjectDisposedException) { }
        }

        private static void OnConnectivityChanged(object sender, EventArgs e)
        {
            if (ConnectionManager.Instance.IsOnline)
                _ = TriggerAsync("reconnect");
        }

        /// <summary>Flushes iff there is something pending, we are online and no sync is running.</summary>
        public static async Task TriggerAsync(string reason)
        {
            if (!ConnectionManager.Instance.IsOnline)
                return;

            // These checks run before the lock is taken, so a sync that starts just after them can
            // still overlap with this flush.
            if (SyncManager.isSyncing)
                return;

            // exclusive: never two uploads in flight (timer + reconnect can race)
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
                return;

            try
            {
                var counts = SyncManager.GetSyncCounts();
                if (counts == null || counts["total"] == 0)
                    return;

                // Network presence is not server reachability: probe the authenticated endpoint first;
                // only a confirmed-reachable API gets an upload flush.
                if (!await ApiClient.ProbeAuthenticatedAsync(ProbeTimeout).ConfigureAwait(false))
                {
                    Log.Information("[UploadQueue] Skipping flush: authenticated probe failed (trigger={Reason})", reason);
                    PerfMetrics.Count("uploadqueue.skipped.probe");
                    return;
                }

                Log.Information("[UploadQueue] Flushing {Count} pending item(s), trigger={Reason}", counts["total"], reason);
                PerfMetrics.Count("uploadqueue.run." + reason);

                using (PerfMetrics.Measure("uploadqueue.flush"))
                    await SyncManager.UploadPendingChanges().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[UploadQueue] Flush failed; items remain queued");
            }
            finally
            {
                // The flag is reset in finally, so a failed or skipped flush does not block later
                // triggers.
                Interlocked.Exchange(ref _running, 0);
            }
        }
    }
}
