using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Threading;

namespace ObriZa.DB
{
    /// <summary>
    /// Periodic, gated maintenance against <c>local.db</c>. Runs only when the app has been
    /// idle for at least <see cref="IdleThreshold"/>, so the work is invisible to the user
    /// (the ticks happen on a thread-pool timer, off the UI thread).
    ///
    /// Why this exists separately from per-event maintenance:
    /// - Long-lived sessions don't hit the one-shot startup checkpoint, so WAL grows.
    /// - Sync batches dirty rows but don't reclaim freelist pages.
    ///
    /// <c>incremental_vacuum</c> is a no-op unless the database uses incremental auto-vacuum;
    /// it is kept here so the call site stays uniform.
    /// </summary>
    public static class LocalDbMaintenance
    {
        /// <summary>
        /// The timer is kept in a static field, which stops it from being garbage collected and
        /// silently stopping.
        /// </summary>
        private static Timer? _timer;
        private static bool _started;
        private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan IdleThreshold = TimeSpan.FromSeconds(30);
        private static readonly object _gate = new object();
        /// <summary>
        /// Ticks are stored as a long so Interlocked can read and write them atomically across
        /// threads; the value starts at load time, so the first tick is idle-gated from there.
        /// </summary>
        private static long _lastActivityTicks = DateTime.UtcNow.Ticks;

        public static void NotifyActivity()
        {
            Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        }

        public static void Start()
        {
            // An unlocked fast check; the second check under the lock prevents two timers from
            // starting concurrently.
            if (_started) return;
            lock (_gate)
            {
                if (_started) return;
                _timer = new Timer(Tick, null, TickInterval, TickInterval);
                _started = true;
                Log.Information("LocalDbMaintenance started (interval {Interval}).", TickInterval);
            }
        }

        public static void Stop()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
                _started = false;
            }
        }

        private static void Tick(object? state)
        {
            try
            {
                long lastTicks = Interlocked.Read(ref _lastActivityTicks);
                DateTime lastActivity = new DateTime(lastTicks, DateTimeKind.Utc);
                // Any activity within the last 30 s skips the whole tick; with 5-minute ticks,
                // continuous use can postpone maintenance indefinitely.
                if (DateTime.UtcNow - lastActivity < IdleThreshold)
                {
                    ObriZa.Diagnostics.PerfMetrics.Count("db.maintenance.skipped.busy");
                    return;
                }

                using LocalDbContext ctx = LocalDb.Lease();
                using (ObriZa.Diagnostics.PerfMetrics.Measure("db.maintenance.wal_checkpoint"))
                {
                    ctx.Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);");
                }
                using (ObriZa.Diagnostics.PerfMetrics.Measure("db.maintenance.incremental_vacuum"))
                {
                    // This frees at most 1000 freelist pages per tick, which bounds how long the
                    // idle work runs.
                    ctx.Database.ExecuteSqlRaw("PRAGMA incremental_vacuum(1000);");
                }
                ObriZa.Diagnostics.PerfMetrics.Count("db.maintenance.run");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "LocalDbMaintenance tick failed.");
            }
        }
    }
}
