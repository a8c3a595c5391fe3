using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ObriZa.DB;
using Serilog;
using System.Runtime.InteropServices;

namespace ObriZa;

/// <summary>
/// The lease pool of <see cref="LocalDbContext"/>s over the encrypted local database.
/// <c>using var db = LocalDb.Lease();</c> — disposing the context hands it back to the pool.
/// </summary>
public static class LocalDb
{
    private static PooledDbContextFactory<LocalDbContext>? _factory;

    /// <summary>
    /// Builds the pool for the database at <see cref="LocalDbContext.GetDbPath"/>; run after the
    /// file is encrypted and migrated.
    /// </summary>
    public static void Initialize()
    {
        var options = new DbContextOptionsBuilder<LocalDbContext>()
            .UseSqlite(LocalDbEncryption.BuildConnectionString(LocalDbContext.GetDbPath()))
            .AddInterceptors(SqliteTuningInterceptor.Instance)
            .Options;
        _factory = new PooledDbContextFactory<LocalDbContext>(options);
        Log.Information("LocalDb pool initialized for {DbPath}.", LocalDbContext.GetDbPath());
    }

    public static LocalDbContext Lease()
    {
        if (_factory == null)
            throw new InvalidOperationException("LocalDb.Initialize() has not run.");
        return _factory.CreateDbContext();
    }

    // --- Cipher: SQLCipher 4 scheme of SQLite3 Multiple Ciphers ---------------------------------
    // SQLite3MC encrypts with ChaCha20 unless told otherwise, and ignores SQLCipher's
    // PRAGMA cipher_default_kdf_iter. LocalDbEncryption opens its own connections with only a
    // password, so every new connection is set to SQLCipher 4 with LocalDbEncryption.KdfIterations
    // as it opens, before its key is applied.

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ConnectionOpened(IntPtr db, IntPtr errMsg, IntPtr api);

    private static readonly ConnectionOpened OnConnectionOpened = (db, _, _) =>
    {
        sqlite3mc_config(db, "default:cipher", sqlite3mc_cipher_index("sqlcipher"));
        sqlite3mc_config_cipher(db, "sqlcipher", "default:legacy", 4);
        sqlite3mc_config_cipher(db, "sqlcipher", "default:kdf_iter", LocalDbEncryption.KdfIterations);
        return 0;
    };

    /// <summary>
    /// Loads the SQLite3MC provider into SQLitePCL and selects the SQLCipher scheme for every
    /// connection opened afterwards. Runs once (LocalDbContext's static constructor), before the
    /// database file is first opened.
    /// </summary>
    internal static void SelectSqlCipher()
    {
        SQLitePCL.Batteries_V2.Init();
        int rc = sqlite3_auto_extension(Marshal.GetFunctionPointerForDelegate(OnConnectionOpened));
        if (rc != 0)
            throw new InvalidOperationException($"Could not select the SQLCipher scheme (sqlite rc {rc}).");
    }

    [DllImport("sqlite3mc", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_auto_extension(IntPtr entryPoint);

    [DllImport("sqlite3mc", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3mc_cipher_index([MarshalAs(UnmanagedType.LPUTF8Str)] string cipherName);

    [DllImport("sqlite3mc", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3mc_config(IntPtr db, [MarshalAs(UnmanagedType.LPUTF8Str)] string paramName, int newValue);

    [DllImport("sqlite3mc", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3mc_config_cipher(IntPtr db, [MarshalAs(UnmanagedType.LPUTF8Str)] string cipherName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string paramName, int newValue);
}
