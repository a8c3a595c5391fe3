using Dapper;
using ObriZa.LocalStorage;
using Microsoft.EntityFrameworkCore;
using System.IO;

namespace ObriZa.DB;

public class LocalDbContext : DbContext
{

    public DbSet<ProjectLocal> Projects { get; set; }
    public DbSet<AgentLocal> Agents { get; set; }
    public DbSet<PlanLocal> Plans { get; set; }
    public DbSet<PlanCheckpointLocal> PlanCheckpoints { get; set; }
    public DbSet<PictogramLocal> Pictograms { get; set; }
    public DbSet<PictogramFolderLocal> PictogramFolders { get; set; }
    public DbSet<TemplateLocal> Templates { get; set; }
    public DbSet<AddressLocal> Addresses { get; set; }
    public DbSet<UserLocal> Users { get; set; }
    public DbSet<ConfigLocal> Configs { get; set; }
    public DbSet<GrbCacheLocal> GrbCache { get; set; }
    public string DbPath { get; }

    /// <summary>
    /// Every opener of the database file asks for its path here first, so the cipher is chosen
    /// before the file is opened.
    /// </summary>
    static LocalDbContext()
    {
        LocalDb.SelectSqlCipher();
    }


    /// <summary>
    /// Parameterless path: OnConfiguring supplies the SQLite provider because no options were
    /// passed in.
    /// </summary>
    public LocalDbContext()
    {
        Diagnostics.PerfMetrics.Count("db.context.ctor");
        DbPath = GetDbPath();
    }

    /// <summary>Ctor met vooraf geconfigureerde options (pooling/DI).</summary>
    public LocalDbContext(DbContextOptions<LocalDbContext> options) : base(options)
    {
        Diagnostics.PerfMetrics.Count("db.context.ctor.pooled");
        DbPath = GetDbPath();
    }

    /// <summary>
    /// Returns the per-user local application data folder; the database file sits directly in it.
    /// </summary>
    public static string GetFilePath()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    public static string GetDbPath()
    {
        var path = Path.Join(GetFilePath(), "bralatra_local_storage.db");
        return path;
    }
    
    /// <summary>
    /// Runs the query through Dapper on the context's own connection, bypassing the EF change
    /// tracker, so results are never tracked entities.
    /// </summary>
    public List<T> ExecuteRawSql<T>(string sqlQuery, object? parameters = null) where T : class
    {
        // The connection comes from the context and stays owned by it; it is only closed again
        // here if this method opened it.
        var connection = Database.GetDbConnection();
        var wasClosed = connection.State == System.Data.ConnectionState.Closed;
        if (wasClosed)
            connection.Open();

        try
        {
            return connection.Query<T>(sqlQuery, parameters).ToList();
        }
        finally
        {
            if (wasClosed)
                connection.Close();
        }
    }


    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        // Als de provider al via de options geconfigureerd is → skippen, anders twee
        // providers op dezelfde options ("Cannot overwrite previously configured provider").
        if (!options.IsConfigured)
            options.UseSqlite(LocalDbEncryption.BuildConnectionString(DbPath))
                   .AddInterceptors(SqliteTuningInterceptor.Instance);
    }
    
    /// <summary>
    /// Index names are set explicitly so they stay stable in the schema regardless of EF's naming
    /// convention.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        
        // PlanCheckpointLocal composite index for efficient walking order
        modelBuilder.Entity<PlanCheckpointLocal>()
            .HasIndex(c => new { c.Id, c.CheckpointOrder })
            .HasDatabaseName("IX_PlanCheckpoints_Id_Order");
        
        // PlanCheckpointLocal AddressId index for fast navigation to checkpoint addresses
        modelBuilder.Entity<PlanCheckpointLocal>()
            .HasIndex(c => c.AddressId)
            .HasDatabaseName("IX_PlanCheckpoints_AddressId");
        
        // PlanLocal AddressId index
        modelBuilder.Entity<PlanLocal>()
            .HasIndex(p => p.AddressId)
            .HasDatabaseName("IX_Plans_AddressId");

        // Soft-delete filter: partiële index op niet-verwijderde plannen.
        modelBuilder.Entity<PlanLocal>()
            .HasIndex(p => p.DeletedAt)
            .HasFilter("\"DeletedAt\" IS NULL")
            .HasDatabaseName("IX_Plans_DeletedAt_NotNull");
        // Same column as IX_Plans_PendingModify but unfiltered, so queries that do not restrict to
        // non-null ModifiedAt can still use an index.
        modelBuilder.Entity<PlanLocal>()
            .HasIndex(p => p.ModifiedAt)
            .HasDatabaseName("IX_Plans_ModifiedAt");
        // Plan MD5-compare — (Id,Md5) als covering index.
        modelBuilder.Entity<PlanLocal>()
            .HasIndex(p => new { p.Id, p.Md5 }, "IX_Plans_Id_Md5");
        // Filtered partial indexes keep only rows with pending changes, so listing pending
        // modifications or deletions scans just those rows.
        modelBuilder.Entity<PlanLocal>().HasIndex(p => p.ModifiedAt, "IX_Plans_PendingModify").HasFilter("\"ModifiedAt\" IS NOT NULL");
        modelBuilder.Entity<PlanLocal>().HasIndex(p => p.DeletedAt, "IX_Plans_PendingDelete").HasFilter("\"DeletedAt\" IS NOT NULL");
        // Covers plans with neither a pending modification nor a pending deletion; the filter must
        // stay the exact complement of the two pending indexes above.
        modelBuilder.Entity<PlanLocal>().HasIndex(p => p.Id, "IX_Plans_Clean").HasFilter("\"ModifiedAt\" IS NULL AND \"DeletedAt\" IS NULL");
        // Same pending-modify and pending-delete split as for plans, applied to addresses.
        modelBuilder.Entity<AddressLocal>().HasIndex(a => a.ModifiedAt, "IX_Addresses_PendingModify").HasFilter("\"ModifiedAt\" IS NOT NULL");
        modelBuilder.Entity<AddressLocal>().HasIndex(a => a.DeletedAt, "IX_Addresses_PendingDelete").HasFilter("\"DeletedAt\" IS NOT NULL");
        // ProjectId + DeletedAt — dekt ook ProjectId-alleen (prefix).
        modelBuilder.Entity<AddressLocal>()
            .HasIndex(a => new { a.ProjectId, a.DeletedAt }, "IX_Addresses_ProjectId_DeletedAt");
        // ProjectId-index met dezelfde IX_<Tabel>_<Col>-naamgeving als de andere indexen.
        modelBuilder.Entity<AddressLocal>().HasIndex(a => a.ProjectId).HasDatabaseName("IX_Addresses_ProjectId");
    }

}
