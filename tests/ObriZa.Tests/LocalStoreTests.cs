using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using ObriZa.DB;
using ObriZa.Entities;
using ObriZa.LocalStorage;
using System.Security.Cryptography;
using Xunit;

namespace ObriZa.Tests;

// The local part of the start and the local store under every job. Global.Startup itself goes on into WPF
// (AppResourceManager, GlobalStyle), so PrepareAsStartup makes the same database calls it makes, in
// its order.
public class LocalStoreTests
{
    private readonly string dbPath;

    public LocalStoreTests()
    {
        // The local database lives in LocalApplicationData, which on Linux follows XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("localstore").FullName);
        dbPath = PrepareAsStartup();
    }

    private static string PrepareAsStartup()
    {
        LocalDbEncryption.InitializeCipherDefaults();
        string path = LocalDbContext.GetDbPath();
        LocalDbEncryption.EnsureEncrypted(path);
        LocalDbEncryption.EnsureCurrentKdf(path);
        using (var context = new LocalDbContext())
        {
            if (context.Database.GetPendingMigrations().Any())
                context.Database.Migrate();
        }
        LocalDb.Initialize();
        return path;
    }

    [Fact]
    public void Startup_CreatesAnEncryptedStoreWithTheSchema_AndOpensItAgainOnTheNextStart()
    {
        ConfigService.SetByKey("lastUsername", "string", "jan");
        SqliteConnection.ClearAllPools();

        byte[] header = File.ReadAllBytes(dbPath)[..16];
        Assert.NotEqual("SQLite format 3\0"u8.ToArray(), header);
        using (var plain = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString()))
        {
            plain.Open();
            using var cmd = plain.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master;";
            Assert.Throws<SqliteException>(() => cmd.ExecuteScalar());
        }

        // Next start: the KDF probe must accept the file, not quarantine it.
        PrepareAsStartup();

        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(dbPath)!, "*.corrupt*"));
        Assert.Equal("jan", ConfigService.GetByKey("lastUsername")?.Value);
        using var db = LocalDb.Lease();
        Assert.Empty(db.Database.GetPendingMigrations());
        // SQLCipher 4 scheme with the key derivation LocalDbEncryption pairs with the password.
        db.Database.OpenConnection();
        string? Pragma(string name)
        {
            using var cmd = db.Database.GetDbConnection().CreateCommand();
            cmd.CommandText = "PRAGMA " + name;
            return cmd.ExecuteScalar()?.ToString();
        }
        Assert.Equal("sqlcipher", Pragma("cipher"));
        Assert.Equal(LocalDbEncryption.KdfIterations.ToString(), Pragma("kdf_iter"));
    }

    [Fact]
    public void ConfigService_OverwritesAKeyAndReadsItBack()
    {
        ConfigService.SetBoolByKey("planMD5BackfillVerified", false);
        ConfigService.SetBoolByKey("planMD5BackfillVerified", true);

        Assert.True(ConfigService.GetBoolByKey("planMD5BackfillVerified", false));
        Assert.Equal("bool", ConfigService.GetByKey("planMD5BackfillVerified")?.ContentDataType);
        Assert.False(ConfigService.GetBoolByKey("missing", false));
    }

    [Fact]
    public void PlanService_StoresAPlanAndReadsItBackWithItsMd5()
    {
        var address = new Address { Id = Guid.NewGuid().ToString() };
        var plan = new Plan(address) { Data = [1, 2, 3, 4, 5] };

        PlanService.UpdatePlan(plan, isOffline: true);

        var stored = Assert.Single(PlanService.GetAllAddressPlans(address.Id)!);
        Assert.Equal(plan.Data, stored.Data);
        Assert.Equal("Origineel", stored.Name);
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(plan.Data)), stored.Md5);
        var hash = Assert.Single(PlanService.GetAllHashes(), h => h.Id == plan.Id);
        Assert.Equal(stored.Md5, hash.Hash);
        Assert.Contains(PlanService.GetAllModifiedPlans(), p => p.Id == plan.Id);

        // Uploaded, then renamed offline without its content: the drawing stays and the rename is queued.
        PlanService.ClearModifiedByIds([plan.Id], DateTime.UtcNow);
        PlanService.UpdatePlan(new Plan(address) { Id = plan.Id, Name = "Hernoemd" }, isOffline: true);
        var renamed = Assert.Single(PlanService.GetAllModifiedPlans(), p => p.Id == plan.Id);
        Assert.Equal("Hernoemd", renamed.Name);
        Assert.Equal(plan.Data, renamed.Data);
        Assert.Equal(stored.Md5, renamed.Md5);
    }

    [Fact]
    public void ClearModifiedByIds_LeavesARowModifiedAfterTheReadTimePending()
    {
        var address = new Address { Id = Guid.NewGuid().ToString() };
        var uploaded = new Plan(address) { Data = [1] };
        var editedDuringUpload = new Plan(address) { Data = [2] };
        PlanService.UpdatePlan(uploaded, isOffline: true);
        PlanService.UpdatePlan(editedDuringUpload, isOffline: true);

        var changedAt = DateTime.UtcNow;
        Thread.Sleep(20);
        editedDuringUpload.Data = [3];
        PlanService.UpdatePlan(editedDuringUpload, isOffline: true);
        PlanService.ClearModifiedByIds([uploaded.Id, editedDuringUpload.Id], changedAt);

        Assert.Equal(new[] { editedDuringUpload.Id }, PlanService.GetAllModifiedPlans().Select(p => p.Id));
    }

    [Fact]
    public void ApplyDelta_KeepsALocalRowWithAPendingChange()
    {
        Address Make(string street) => new()
        {
            Id = Guid.NewGuid().ToString(), ProjectId = "p1", Street = street, Number = "1",
            PostCode = "9000", Municipality = "Gent", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        };
        var editedOffline = Make("Lokaal");
        var deletedButEditedOffline = Make("Lokaal");
        var clean = Make("Oud");
        var cleanDeleted = Make("Oud");
        AddressService.UpdateAddress(editedOffline, isOffline: true);
        AddressService.UpdateAddress(deletedButEditedOffline, isOffline: true);
        AddressService.UpdateAddress(clean);
        AddressService.UpdateAddress(cleanDeleted);

        var fromServer = new[] { editedOffline, clean }.Select(a => { var r = Make("Server"); r.Id = a.Id; return r; }).ToList();
        AddressService.ApplyDelta(fromServer, [deletedButEditedOffline.Id, cleanDeleted.Id]);

        Assert.Equal("Lokaal", AddressService.GetAddressById(editedOffline.Id).Street);
        Assert.Equal("Server", AddressService.GetAddressById(clean.Id).Street);
        Assert.NotNull(AddressService.GetAddressById(deletedButEditedOffline.Id));
        Assert.Null(AddressService.GetAddressById(cleanDeleted.Id));
    }
}
