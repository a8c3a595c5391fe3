using Microsoft.Data.Sqlite;
using Serilog;
using System;
using System.Data.Common;
using System.IO;

namespace ObriZa.DB
{
    /// <summary>
    /// Provides SQLCipher AES-256 encryption for <c>local.db</c>.
    /// The encryption key is a static value passed to SQLite through the connection string.
    /// Existing unencrypted databases are transparently migrated on first launch.
    /// </summary>
    public static class LocalDbEncryption
    {
        // ---------------------------------------------------------------------
        // Static key for SQLCipher.
        // Pairs with PRAGMA kdf_iter = 64000 below.
        // ---------------------------------------------------------------------
        public const string Password = "SQLCIPHER_PASSWORD_PLACEHOLDER";
        /// <summary>
        /// The expected kdf_iter for a healthy file; opening with any other value fails the key
        /// check, so changing it requires a re-key path like the one for LegacyKdfIterations.
        /// </summary>
        public const int KdfIterations = 64000;
        /// <summary>
        /// The higher count that older files were created with; EnsureCurrentKdf probes it only
        /// after KdfIterations fails.
        /// </summary>
        public const int LegacyKdfIterations = 256_000;

        /// <summary>
        /// Builds the pooled, read-write-create connection string for the encrypted local database.
        /// </summary>
        public static string BuildConnectionString(string dbPath)
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Password   = Password,
                Pooling    = true,
                Mode       = SqliteOpenMode.ReadWriteCreate
            };
           
            return builder.ToString();
        }

        /// <summary>
        /// Sets <c>cipher_default_kdf_iter</c> to <see cref="KdfIterations"/> for subsequently-opened
        /// SQLCipher connections, using a one-shot in-memory connection.
        /// </summary>
        public static void InitializeCipherDefaults()
        {
            try
            {
                // The cipher default is set from a throwaway in-memory connection so that no real
                // file is opened before the default is in place.
                using (SqliteConnection conn = new SqliteConnection("Data Source=:memory:"))
                {
                    conn.Open();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"PRAGMA cipher_default_kdf_iter = {KdfIterations};";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failure is only logged, so startup continues and connections open with whatever
                // KDF default SQLCipher already has.
                Log.Warning(ex, "Failed to set cipher_default_kdf_iter; SQLCipher will use its built-in default.");
            }
        }

        /// <summary>
        /// Call once at startup before <see cref="LocalDbContext"/> is first used.
        /// If the existing database file is unencrypted it is migrated to encrypted
        /// in-place without data loss. If the file is missing, a fresh encrypted DB
        /// will be created on first use.
        /// </summary>
        public static void EnsureEncrypted(string dbPath)
        {
            // This runs before the existence check, so a restored backup is then treated like any
            // other live file by the steps below.
            RecoverFromInterruptedPriorMigrations(dbPath);

            if (!File.Exists(dbPath))
            {
                return;
            }

            // A file without the plain header is either already encrypted or unreadable;
            // EnsureCurrentKdf decides which of the two it is.
            if (!IsUnencryptedSqliteFile(dbPath))
            {
                return;
            }

            try
            {
                Log.Information("Detected unencrypted local database at {DbPath}. Migrating to SQLCipher.", dbPath);
                MigrateToEncrypted(dbPath);
                Log.Information("Local database encryption migration complete.");
            }
            catch (Exception ex)
            {
                // Swallow here so callers can still proceed;
                // EnsureCurrentKdf will attempt rescue. The app must remain bootable even when
                // the migration step itself fails.
                Log.Error(ex, "Encryption migration of {DbPath} failed; EnsureCurrentKdf will attempt rescue.", dbPath);
            }
        }

        /// <summary>
        /// If a prior <see cref="MigrateToEncrypted"/> or <see cref="RekeyDatabase"/> run completed the first
        /// move but crashed before the second, the original data is sitting at <c>&lt;path&gt;.unencrypted.bak</c>
        /// or <c>&lt;path&gt;.oldkdf.bak</c> with no live DB. Restoring the backup avoids the otherwise-permanent
        /// quarantine path on next launch.
        /// </summary>
        private static void RecoverFromInterruptedPriorMigrations(string dbPath)
        {
            // A live file always wins; backups are never restored over an existing database.
            if (File.Exists(dbPath)) return;

            string[] candidates =
            {
                dbPath + ".unencrypted.bak",
                dbPath + ".oldkdf.bak",
            };
            foreach (string bak in candidates)
            {
                if (!File.Exists(bak)) continue;
                try
                {
                    Log.Warning("Local DB {DbPath} is missing but {Backup} exists from a prior interrupted migration; restoring it.",
                        dbPath, bak);
                    // Order matters: the unencrypted backup is tried first, and only the first
                    // backup that moves successfully is restored.
                    File.Move(bak, dbPath);
                    break;  // restored, stop scanning
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Could not restore {Backup}; trying next candidate.", bak);
                }
            }
        }

        /// <summary>
        /// This is the 16-byte magic at the start of a plaintext SQLite file; SQLCipher files begin
        /// with encrypted bytes instead.
        /// </summary>
        private static readonly byte[] UnencryptedSqliteHeader =
            System.Text.Encoding.ASCII.GetBytes("SQLite format 3\x00");

        private static bool IsUnencryptedSqliteFile(string dbPath)
        {
            try
            {
                using (FileStream fs = File.OpenRead(dbPath))
                {
                    Span<byte> buf = stackalloc byte[16];
                    // Files shorter than 16 bytes, including empty ones, count as not plaintext
                    // and go down the KDF path.
                    if (fs.Read(buf) < 16) return false;
                    return buf.SequenceEqual(UnencryptedSqliteHeader);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not read database header to determine encryption state.");
                // An unreadable header is treated as encrypted, so the file is left for the KDF
                // probes rather than migrated.
                return false;
            }
        }

        private static void MigrateToEncrypted(string dbPath)
        {
            string tempPath = dbPath + ".encrypted.tmp";
            string backupPath = dbPath + ".unencrypted.bak";

            if (File.Exists(tempPath))
            {
                // A leftover temp file from an earlier run would make the attach open stale
                // content under the key, so it is removed first.
                File.Delete(tempPath);
            }

            // Open the existing unencrypted database (no key).
            SqliteConnectionStringBuilder srcBuilder = new SqliteConnectionStringBuilder { DataSource = dbPath };
            using (SqliteConnection conn = new SqliteConnection(srcBuilder.ToString()))
            {
                conn.Open();

                // Checkpoint the WAL so the main file is self-contained before the SQLCipher rewrite.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    try { cmd.ExecuteNonQuery(); }
                    catch (Exception ex) { Log.Warning(ex, "WAL checkpoint before encryption migration failed; continuing."); }
                }

                // Single quotes are doubled because the path and key are embedded in SQL literals;
                // ATTACH here cannot take parameters.
                string safePath = tempPath.Replace("'", "''");
                string safePw = Password.Replace("'", "''");

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"ATTACH DATABASE '{safePath}' AS encrypted KEY '{safePw}';";
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    // This copies schema and data from the plaintext main database into the
                    // attached encrypted file.
                    cmd.CommandText = "SELECT sqlcipher_export('encrypted');";
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DETACH DATABASE encrypted;";
                    cmd.ExecuteNonQuery();
                }
            }

            // Pooled handles are cleared so no connection keeps the source file open while it is
            // renamed.
            SqliteConnection.ClearAllPools();

            if (File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }

            // Atomic swap with rollback: if step 2 fails after we move dbPath aside, restore it
            // so the next launch still sees a bootable (unencrypted) DB rather than a missing path.
            File.Move(dbPath, backupPath);
            try
            {
                File.Move(tempPath, dbPath);
            }
            catch
            {
                if (File.Exists(backupPath) && !File.Exists(dbPath))
                {
                    File.Move(backupPath, dbPath);
                }
                // The exception is rethrown so that EnsureEncrypted logs it; the caller still gets
                // a bootable plaintext file.
                throw;
            }

            // The old sidecars belong to the plaintext file and must not be replayed against the
            // new encrypted one.
            TryDeleteSidecar(dbPath + "-wal");
            TryDeleteSidecar(dbPath + "-shm");

            try
            {
                // The plaintext copy is removed only after the swap succeeds; if the delete fails,
                // the file is logged and left in place.
                File.Delete(backupPath);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not delete unencrypted backup at {Path}.", backupPath);
            }
        }

        private static void TryDeleteSidecar(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not delete SQLite sidecar file {Path}.", path);
            }
        }

        /// <summary>
        /// If the database was created with a different <c>kdf_iter</c> than <see cref="KdfIterations"/>,
        /// migrate it to the current iteration count. Three cases:
        ///   1. The file opens with the current <see cref="KdfIterations"/> — nothing to do.
        ///   2. The file needs <see cref="LegacyKdfIterations"/> to open (legacy DB from before the
        ///      lowering). Re-key it once via <c>sqlcipher_export</c>.
        ///   3. File cannot be read with any known KDF — treat as corrupt. Quarantine it
        ///      as <c>&lt;path&gt;.corrupt-&lt;reason&gt;.&lt;timestamp&gt;</c> and let the caller create a fresh DB.
        ///      Without this step the app refuses to start for the user.
        /// Must be called once at startup before the first <see cref="LocalDbContext"/> is opened.
        /// </summary>
        public static void EnsureCurrentKdf(string dbPath)
        {
            // When no file exists, the pooled connection creates a fresh one using the current
            // default.
            if (!File.Exists(dbPath)) return;

            // Clean up orphaned temp files from a previous interrupted migration/re-key. Safe to do
            // before any rename, because the temp file is unconditionally redundant at this point.
            TryDeleteOrphanedTemp(dbPath + ".encrypted.tmp");
            // Only the temp files are removed here; .bak files are kept because they may be the
            // only good copy.
            TryDeleteOrphanedTemp(dbPath + ".rekey.tmp");

            // 0-byte local.db is unrecoverable: no schema, no data. Quarantine so the app starts.
            try
            {
                FileInfo fi = new FileInfo(dbPath);
                // An empty file would have failed both probes and been quarantined as
                // "unreadable"; this check gives it a clearer reason tag.
                if (fi.Length == 0)
                {
                    Log.Warning("Local DB at {DbPath} is 0 bytes; quarantining so a fresh DB can be created.", dbPath);
                    QuarantineFile(dbPath, "empty");
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not stat {DbPath}.", dbPath);
            }

            // A file that is still plaintext means EnsureEncrypted's migration failed; it is left
            // as is and never quarantined.
            if (IsUnencryptedSqliteFile(dbPath)) return;

            if (CanOpenWithKdf(dbPath, KdfIterations)) return;

            // If the current iteration count fails, probe with the legacy count and re-key on success.
            if (CanOpenWithKdf(dbPath, LegacyKdfIterations))
            {
                try
                {
                    Log.Information("Local DB at {DbPath} uses legacy KDF iter ({Legacy}); re-keying to {Current}.",
                        dbPath, LegacyKdfIterations, KdfIterations);
                    RekeyDatabase(dbPath, LegacyKdfIterations, KdfIterations);
                    Log.Information("Local DB re-key complete.");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Re-key of local DB failed; reverting cipher_default_kdf_iter to {Legacy} so the app can still open the existing DB.", LegacyKdfIterations);
                    // The old-KDF file stays in place, so the process default is pinned to the
                    // legacy count that can still open it.
                    SetCipherDefaultKdfIter(LegacyKdfIterations);
                }
                return;
            }

            // Before quarantining, try once more — stale WAL/SHM sidecars from a previous
            // crash can make SQLCipher choke on the key check. Archive any existing
            // sidecars, then retry both KDF probes.
            bool sidecarArchived = TryArchiveSidecar(dbPath + "-wal") | TryArchiveSidecar(dbPath + "-shm");
            if (sidecarArchived)
            {
                Log.Information("Archived WAL/SHM sidecars for {DbPath}; retrying probes.", dbPath);
                // The probes are retried only if something was actually moved; otherwise the
                // result would be the same.
                if (CanOpenWithKdf(dbPath, KdfIterations)) return;
                if (CanOpenWithKdf(dbPath, LegacyKdfIterations))
                {
                    try
                    {
                        RekeyDatabase(dbPath, LegacyKdfIterations, KdfIterations);
                        Log.Information("Local DB re-key complete (after sidecar rescue).");
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Re-key after sidecar rescue failed; reverting cipher_default_kdf_iter to {Legacy}.", LegacyKdfIterations);
                        SetCipherDefaultKdfIter(LegacyKdfIterations);
                    }
                    return;
                }
            }

            // Unreadable with any known KDF — almost certainly corrupt. Quarantine it so the
            // app can start with a fresh empty DB.
            // Never throw from this path; the app MUST be able to start.
            Log.Error("Local DB at {DbPath} could not be opened with any known KDF iter. Quarantining; the app will start with an empty local DB and re-sync from the server.", dbPath);
            LogPotentialRecoveryArtifacts(dbPath);
            // A file is quarantined only after every probe has failed; the call never throws, so
            // startup always continues.
            QuarantineFile(dbPath, "unreadable");
        }

        /// <summary>
        /// Sets <c>cipher_default_kdf_iter</c> via a one-shot memory connection and clears the
        /// connection pools so the new default applies to connections opened afterwards. Idempotent.
        /// </summary>
        public static void SetCipherDefaultKdfIter(int iter)
        {
            try
            {
                using (SqliteConnection conn = new SqliteConnection("Data Source=:memory:"))
                {
                    conn.Open();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"PRAGMA cipher_default_kdf_iter = {iter};";
                        cmd.ExecuteNonQuery();
                        // Drop any pooled handles so the new default takes effect
                        // for the very first production use.
                        SqliteConnection.ClearAllPools();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to set cipher_default_kdf_iter to {Iter}.", iter);
            }
        }

        private static void TryDeleteOrphanedTemp(string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                File.Delete(path);
                Log.Information("Removed orphaned temp DB file {Path} from a prior interrupted migration.", path);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not delete orphaned temp file {Path}.", path);
            }
        }

        /// <summary>
        /// WAL/SHM sidecar files belong to a specific, previously-committed DB state. If the main
        /// file is in an indeterminate state, these sidecars can confuse SQLCipher or replay stale
        /// pages. Move each one to a timestamped backup so the operator can inspect them.
        /// </summary>
        private static bool TryArchiveSidecar(string path)
        {
            if (!File.Exists(path)) return false;
            try
            {
                // The timestamp has one-second resolution, so two archives of the same path within
                // one second would collide, the move would throw, and the failure is logged.
                string archived = path + ".corrupt." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                File.Move(path, archived);
                Log.Warning("Archived possibly-corrupt sidecar {Path} → {Archived}.", path, archived);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not archive sidecar {Path}.", path);
                return false;
            }
        }

        /// <summary>
        /// Renames (or deletes) a corrupt or unreadable local DB so the caller can create a fresh
        /// one on next open. Also moves any <c>-wal</c>/<c>-shm</c> sidecars alongside it so they
        /// don't poison the fresh DB. Never throws — logs failures and
        /// continues so the app can still start.
        /// </summary>
        private static void QuarantineFile(string dbPath, string reason)
        {
            string ts = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            // Example: local.db.corrupt-unreadable.20240101-120000, where the timestamp is UTC.
            string archived = dbPath + ".corrupt-" + reason + "." + ts;

            try
            {
                File.Move(dbPath, archived);
                Log.Warning("Quarantined unreadable DB {DbPath} → {Archived}. Recover manually by sending this file to support.",
                    dbPath, archived);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not quarantine {DbPath}; attempting delete as last resort.", dbPath);
                try
                {
                    // Deleting discards the data; this is reached only when the rename fails,
                    // because a path that still exists would block a fresh database.
                    File.Delete(dbPath);
                    Log.Warning("Deleted {DbPath} so a fresh DB can be created.", dbPath);
                }
                catch (Exception ex2)
                {
                    Log.Error(ex2, "Could not delete {DbPath} either. App startup will fail until this file is removed manually.", dbPath);
                }
            }

            // Move WAL/SHM alongside so they don't get picked up by the next open and confuse
            // SQLCipher with pages from the old DB state.
            TryMoveSidecar(dbPath + "-wal", archived + "-wal");
            TryMoveSidecar(dbPath + "-shm", archived + "-shm");

            SqliteConnection.ClearAllPools();
        }

        private static void TryMoveSidecar(string from, string to)
        {
            if (!File.Exists(from)) return;
            try { File.Move(from, to); }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not move sidecar {From} → {To}; deleting instead.", from, to);
                TryDeleteSidecar(from);
            }
        }

        /// <summary>
        /// Before quarantine, log whether a backup copy of the DB exists alongside it so a
        /// support session can pick it back up via a manual rename.
        /// </summary>
        private static void LogPotentialRecoveryArtifacts(string dbPath)
        {
            string[] candidates =
            {
                dbPath + ".unencrypted.bak",
                dbPath + ".oldkdf.bak",
            };
            foreach (string c in candidates)
            {
                if (File.Exists(c))
                {
                    try
                    {
                        FileInfo fi = new FileInfo(c);
                        Log.Warning("Recovery candidate present: {Path} ({Size} bytes, modified {Modified:u}).",
                            c, fi.Length, fi.LastWriteTimeUtc);
                    }
                    catch
                    {
                        Log.Warning("Recovery candidate present: {Path}.", c);
                    }
                }
            }
        }

        private static bool CanOpenWithKdf(string dbPath, int iter)
        {
            try
            {
                // Pooling is off so that a connection with a failed key is never handed out later
                // to the app.
                SqliteConnectionStringBuilder b = new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false };
                using (SqliteConnection conn = new SqliteConnection(b.ToString()))
                {
                    conn.Open();
                    string safePw = Password.Replace("'", "''");
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // The key and then kdf_iter must be set before the first read; SQLCipher
                        // derives the key lazily on first page access.
                        cmd.CommandText = $"PRAGMA key = '{safePw}';";
                        cmd.ExecuteNonQuery();
                    }
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"PRAGMA kdf_iter = {iter};";
                        cmd.ExecuteNonQuery();
                    }
                    // Cheap read: if this fails, the KDF iteration count is wrong.
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // This is the first statement that actually decrypts page 1, so a wrong
                        // key or count fails here.
                        cmd.CommandText = "SELECT count(*) FROM sqlite_master;";
                        cmd.ExecuteScalar();
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Probe open of {DbPath} with kdf_iter={Iter} failed.", dbPath, iter);
                return false;
            }
            finally
            {
                // This also runs on success so that no cached handle with probe settings lingers
                // while the file is later renamed.
                SqliteConnection.ClearAllPools();
            }
        }

        private static void RekeyDatabase(string dbPath, int oldIter, int newIter)
        {
            string tempPath = dbPath + ".rekey.tmp";
            string backupPath = dbPath + ".oldkdf.bak";

            if (File.Exists(tempPath)) File.Delete(tempPath);

            string safePw = Password.Replace("'", "''");
            string safeTemp = tempPath.Replace("'", "''");

            SqliteConnectionStringBuilder b = new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false };
            using (SqliteConnection conn = new SqliteConnection(b.ToString()))
            {
                conn.Open();

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // The source is opened with the old count it was created with, which is the
                    // count CanOpenWithKdf just confirmed.
                    cmd.CommandText = $"PRAGMA key = '{safePw}';PRAGMA kdf_iter = {oldIter};";
                    cmd.ExecuteNonQuery();
                }

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // This forces decryption before the checkpoint and export, so a wrong key
                    // fails early, before any temp file is written.
                    cmd.CommandText = "SELECT count(*) FROM sqlite_master;";
                    cmd.ExecuteScalar();
                }

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    try { cmd.ExecuteNonQuery(); }
                    catch (Exception ex) { Log.Warning(ex, "WAL checkpoint before re-key failed; continuing."); }
                }

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // kdf_iter is set on the attached schema before export, so the new file is
                    // written with the new count rather than the process default.
                    cmd.CommandText = $"ATTACH DATABASE '{safeTemp}' AS rekeyed KEY '{safePw}';PRAGMA rekeyed.kdf_iter = {newIter};";
                    cmd.ExecuteNonQuery();
                }

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT sqlcipher_export('rekeyed');";
                    cmd.ExecuteNonQuery();
                }

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DETACH DATABASE rekeyed;";
                    cmd.ExecuteNonQuery();
                }
            }

            SqliteConnection.ClearAllPools();

            if (File.Exists(backupPath)) File.Delete(backupPath);

            // Atomic swap with rollback: if the second move fails after we moved dbPath aside,
            // restore it from backupPath so the next launch still sees a bootable (old-KDF) DB
            // rather than a missing path.
            File.Move(dbPath, backupPath);
            try
            {
                File.Move(tempPath, dbPath);
            }
            catch
            {
                if (File.Exists(backupPath) && !File.Exists(dbPath))
                {
                    File.Move(backupPath, dbPath);
                }
                throw;
            }

            TryDeleteSidecar(dbPath + "-wal");
            TryDeleteSidecar(dbPath + "-shm");

            try { File.Delete(backupPath); }
            catch (Exception ex) { Log.Warning(ex, "Could not delete old-KDF backup at {Path}.", backupPath); }
        }
    }
}
