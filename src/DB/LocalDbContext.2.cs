/*
 * Defines the EF Core context for a local SQLite database file kept in the user's local
 * application data folder, with one set per locally stored entity type. When no options are
 * injected, OnConfiguring builds the connection string from DbPath through LocalDbEncryption and
 * adds a tuning interceptor. When options are injected, the caller's configuration is used
 * instead. ExecuteRawSql runs Dapper queries on the context's own connection, and OnModelCreating
 * declares the lookup indexes.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Dapper;
using ObriZa.LocalStorage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace ObriZa.DB;

#nullable disable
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

    /// <summary>
    /// Full path of the database file, set the same way by both constructors; within this class
    /// only OnConfiguring reads it, so it is not used when options were injected.
    /// </summary>
    public string DbPath { get; }

    public LocalDbContext()
    {
        // Counted under a different key from the options constructor, so the metrics show how
        // often each path creates a context.
        Diagnostics.PerfMetrics.Count("db.context.ctor");
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        DbPath = System.IO.Path.Join(folderPath, "bralatra_local_storage.db");
    }

    /// <summary>
    /// Constructeur avec options explicites.
    /// </summary>
    public LocalDbContext(DbContextOptions<LocalDbContext> options) : base(options)
    {
        Diagnostics.PerfMetrics.Count("db.context.ctor.pooled");
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        DbPath = System.IO.Path.Join(folderPath, "bralatra_local_storage.db");
    }

    /// <summary>
    /// Returns only the local application data folder, not the database file; DbPath is that folder
    /// joined with the file name.
    /// </summary>
    public static string GetFilePath()
        => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

	public List<T> ExecuteRawSql<T>(string sqlQuery, object parameters = null) where T : class
	{
		// The connection is the context's own; it is opened and closed through the context and
		// not disposed, so later queries on this same context keep working.
		var connection = Database.GetDbConnection();
		Database.OpenConnection();
		try
		{
			// ToList materializes every row before the finally block closes the connection.
			return connection.Query<T>(sqlQuery, parameters).ToList();
		}
		finally
		{
			Database.CloseConnection();
		}
	}

	protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        // Skipped when options are already configured, for example through the options
        // constructor, so injected settings are not overridden.
        if (!options.IsConfigured)
        {
            options.UseSqlite(LocalDbEncryption.BuildConnectionString(DbPath));
            options.AddInterceptors(SqliteTuningInterceptor.Instance);
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // Index composite sur les checkpoints pour accélérer les requêtes de filtrage/tri
        modelBuilder.Entity<PlanCheckpointLocal>()
            .HasIndex(c => new { c.Id, c.CheckpointOrder })
            .HasDatabaseName("IX_PlanCheckpoints_Id_Order");

        // Index sur AddressId pour accélérer le JOIN checkpoints ↔ adresses.
        modelBuilder.Entity<PlanCheckpointLocal>()
            .HasIndex(c => c.AddressId)
            .HasDatabaseName("IX_PlanCheckpoints_AddressId");

        // Index supplémentaires pour les requêtes sur les plans.
        modelBuilder.Entity<PlanLocal>()
            .HasIndex(p => p.AddressId)
            .HasDatabaseName("IX_Plans_AddressId");

        // Filtered index: the raw SQL filter keeps only rows where DeletedAt is null, and the
        // quoted column name must match the stored column name.
        modelBuilder.Entity<PlanLocal>()
            .HasIndex(p => p.DeletedAt)
            .HasFilter("\"DeletedAt\" IS NULL")
            .HasDatabaseName("IX_Plans_DeletedAt_NotNull");

        modelBuilder.Entity<PlanLocal>()
            .HasIndex(p => p.ModifiedAt)
            .HasDatabaseName("IX_Plans_ModifiedAt");

        // Index sur AddressLocal.ProjectId.
        modelBuilder.Entity<AddressLocal>()
            .HasIndex(a => a.ProjectId)
            .HasDatabaseName("IX_Addresses_ProjectId");
    }
}
