using ObriZa.Diagnostics;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Serilog;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ObriZa.DB
{
    /// <summary>
    /// Applies SQLite tuning PRAGMAs to each newly opened connection.
    ///
    /// With concurrent readers and writers, WAL mode plus a busy timeout avoids
    /// "database is locked" errors.
    ///
    /// PRAGMA set rationale:
    ///   journal_mode = WAL           — readers no longer block on writer; the single biggest
    ///                                  win for concurrent readers + writer workloads.
    ///   synchronous = NORMAL          — fsync only at checkpoint; fewer fsync calls during
    ///                                  sync batches than FULL.
    ///   temp_store = MEMORY           — temporary tables and sorter data stay in memory
    ///                                  instead of spilling to disk.
    ///   cache_size = -65536           — 64 MB per connection (negative = KB). The default
    ///                                  page cache is small for large index scans.
    ///   mmap_size = 268435456         — memory-mapped I/O for read paths. Avoids a syscall per
    ///                                  page for full scans.
    ///   wal_autocheckpoint = 1000     — every ~4 MB of WAL gets checkpointed back to the main
    ///                                  file. Default 1000 pages is fine; documented for clarity.
    ///   foreign_keys = ON             — defensive in case a connection bypasses the context.
    ///   busy_timeout = 5000           — safety net for the brief instants WAL writers do block
    ///                                  (checkpoint, schema DDL).
    /// </summary>
    public class SqliteTuningInterceptor : DbConnectionInterceptor
    {
        public static readonly SqliteTuningInterceptor Instance = new();

        /// <summary>
        /// Example: cache_size -65536 means 65536 KiB, which is 64 MiB; mmap_size 268435456 bytes
        /// is 256 MiB; 1000 WAL pages of 4 KiB each is about 4 MB.
        /// </summary>
        private const string TuningPragmas =
            "PRAGMA journal_mode = WAL;" +
            "PRAGMA synchronous = NORMAL;" +
            "PRAGMA temp_store = MEMORY;" +
            "PRAGMA cache_size = -65536;" +
            "PRAGMA mmap_size = 268435456;" +
            "PRAGMA wal_autocheckpoint = 1000;" +
            "PRAGMA foreign_keys = ON;" +
            "PRAGMA busy_timeout = 5000;";

        // The PRAGMAs above persist for the lifetime of the underlying connection.
        // Pooling means the same physical connection is reused across
        // opens, so re-executing on every EF Core open repeats the PRAGMAs
        // for no effect. Track per-connection and skip on re-open.
        // ConditionalWeakTable lets GC reclaim entries when the connection is collected,
        // so no explicit cleanup is needed.
        private static readonly ConditionalWeakTable<DbConnection, object> _tuned = new();
        private static readonly object _tunedSentinel = new();

        /// <summary>
        /// GetValue runs the factory only for a connection not yet in the table, so firstTime is
        /// true exactly once per connection object.
        /// </summary>
        private static bool TryMarkTuned(DbConnection conn)
        {
            bool firstTime = false;
            _tuned.GetValue(conn, _ =>
            {
                firstTime = true;
                return _tunedSentinel;
            });
            return firstTime;
        }

        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            PerfMetrics.Count("db.connection.opened");
            if (TryMarkTuned(connection))
            {
                using (PerfMetrics.Measure("db.pragmas.apply"))
                {
                    ApplyPragmas(connection);
                }
            }
            else
            {
                PerfMetrics.Count("db.pragmas.skipped");
            }
            base.ConnectionOpened(connection, eventData);
        }

        public override async Task ConnectionOpenedAsync(
            DbConnection connection,
            ConnectionEndEventData eventData,
            CancellationToken cancellationToken = default)
        {
            PerfMetrics.Count("db.connection.opened.async");
            if (TryMarkTuned(connection))
            {
                using (PerfMetrics.Measure("db.pragmas.apply.async"))
                {
                    await ApplyPragmasAsync(connection, cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                PerfMetrics.Count("db.pragmas.skipped.async");
            }
            await base.ConnectionOpenedAsync(connection, eventData, cancellationToken).ConfigureAwait(false);
        }

        private static void ApplyPragmas(DbConnection connection)
        {
            try
            {
                using DbCommand cmd = connection.CreateCommand();
                cmd.CommandText = TuningPragmas;
                cmd.ExecuteNonQuery();
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "Failed to apply SQLite tuning PRAGMAs on connection open.");
            }
        }

        private static async Task ApplyPragmasAsync(DbConnection connection, CancellationToken ct)
        {
            try
            {
                using DbCommand cmd = connection.CreateCommand();
                cmd.CommandText = TuningPragmas;
                // Cancellation raises an exception that is caught and logged like any other
                // failure, so it does not propagate to the caller.
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "Failed to apply SQLite tuning PRAGMAs on async connection open.");
            }
        }
    }
}
