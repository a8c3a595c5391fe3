/*
 * Keeps a local table of project rows in step with server data and with edits made while offline.
 * Each method leases its own LocalDb context, reads or changes ProjectLocal rows and saves once
 * before the lease is disposed. Two nullable stamps carry sync state: ModifiedAt marks a row whose
 * local edit is still pending, and DeletedAt marks a tombstone left by an offline delete. The
 * writers set or clear these stamps, the full pull skips stamped rows, two getters list the
 * stamped rows, and the other reads hide tombstones.
 */
namespace ObriZa.LocalStorage
{
    using ObriZa.DB;
    using ObriZa.Entities;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ProjectService
    {
        /// <summary>
        /// Upserts one project by id. Name, Number, AgentId, IsArchived and UpdatedAt are copied on
        /// both paths, and isOffline decides the sync stamps.
        /// </summary>
        public static void UpdateProject(Project project, bool isOffline = false)
        {
            using (var db = LocalDb.Lease())
            {
                var existing = db.Projects.FirstOrDefault(p => p.Id == project.Id);
                if (existing is not null)
                {
                    existing.Name = project.Name;
                    existing.Number = project.Number;
                    existing.AgentId = project.AgentId;
                    existing.UpdatedAt = DateTime.UtcNow;
                    existing.IsArchived = project.IsArchived;

                    // Offline edits stamp ModifiedAt so GetAllModifiedProjects returns the row. An
                    // online write means the server already holds this state, so both stamps are
                    // cleared, which also revives a row tombstoned earlier.
                    if (isOffline)
                    {
                        existing.ModifiedAt = DateTime.UtcNow;
                    }
                    else
                    {
                        existing.ModifiedAt = null;
                        existing.DeletedAt = null;
                    }

                    db.Update(existing);
                }
                else
                {
                    var newProject = new ProjectLocal
                    {
                        Id = project.Id,
                        Name = project.Name,
                        Number = project.Number,
                        AgentId = project.AgentId,
                        IsArchived = project.IsArchived,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow
                    };
                    // A new row written online keeps ModifiedAt null and so is not listed as
                    // pending.
                    if (isOffline)
                    {
                        newProject.ModifiedAt = DateTime.UtcNow;
                    }

                    db.Add(newProject);
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// An unknown id is ignored and nothing is saved.
        /// </summary>
        public static void DeleteProject(string projectId, bool isOffline = false)
        {
            using (var db = LocalDb.Lease())
            {
                var existing = db.Projects.FirstOrDefault(p => p.Id == projectId);
                if (existing is not null)
                {
                    // Offline: tombstone so DeletedAt != null → picked up by GetAllDeletedProjectIds.
                    // Online:  hard-delete immediately.
                    if (isOffline)
                    {
                        existing.DeletedAt = DateTime.UtcNow;
                        db.Update(existing);
                    }
                    else
                    {
                        db.Remove(existing);
                    }

                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Applies a pull-sync delta (changed rows and deleted ids) against the local cache.
        /// </summary>
        public static void ApplyDelta(List<Project> changed, List<string> deletedIds)
        {
            // The metric scope is disposed after the lease, so the measured time covers the whole
            // apply.
            using var _ = Diagnostics.PerfMetrics.Measure("local.project.applydelta");
            using var db = LocalDb.Lease();
            // Passes the full local table, the pulled rows and deleted ids, key selectors for both
            // sides, a test that flags rows with ModifiedAt or DeletedAt set (the condition
            // SetProjects uses to protect rows), an updater, and a factory for new rows. Unlike
            // SetProjects, the updater leaves both stamps untouched.
            DeltaApply.Apply<ProjectLocal, Project>(
                db,
                db.Projects.ToList(),
                changed, deletedIds,
                l => l.Id,
                r => r.Id,
                l => l.ModifiedAt.HasValue || l.DeletedAt.HasValue,
                (l, r) => { l.Name = r.Name; l.Number = r.Number; l.AgentId = r.AgentId; l.UpdatedAt = DateTime.UtcNow; l.IsArchived = r.IsArchived; },
                r => new ProjectLocal
                {
                    Id = r.Id, Name = r.Name, Number = r.Number,
                    AgentId = r.AgentId, IsArchived = r.IsArchived,
                    CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
                });
        }

        /// <summary>
        /// Reconciles the table with a full server snapshot in one save. For example, with local
        /// rows A (no stamps) and B (ModifiedAt set) and a snapshot holding only C, A is removed, B
        /// is kept and C is added.
        /// </summary>
        public static void SetProjects(List<Project> projects)
        {
            using var perfAll = Diagnostics.PerfMetrics.Measure("local.project.setall.total");
            Diagnostics.PerfMetrics.Observe("local.project.setall.incoming.count", projects?.Count ?? 0);
            using var db = LocalDb.Lease();

            // Drop local rows missing from the server snapshot unless they carry a pending local change.
            var existing = db.Projects.ToList();
            // Only ModifiedAt is checked here, so a tombstoned row without ModifiedAt that the
            // server no longer lists is removed as well. The query is deferred and runs inside
            // RemoveRange, before the loop.
            var toRemove = existing.Where(p => p.ModifiedAt is null && !projects.Any(a => a.Id == p.Id));
            db.RemoveRange(toRemove);

            foreach (var project in projects)
            {
                // Searches the list loaded before removal. A removed row never matches here,
                // because it was absent from the snapshot.
                var existingProject = existing.FirstOrDefault(p => p.Id == project.Id);

                // Never overwrite a row that has a pending local change or a pending tombstone.
                if (existingProject is not null && (existingProject.ModifiedAt is not null || existingProject.DeletedAt is not null))
                {
                    continue;
                }

                if (existingProject is not null)
                {
                    existingProject.Name = project.Name;
                    existingProject.Number = project.Number;
                    existingProject.AgentId = project.AgentId;
                    existingProject.UpdatedAt = DateTime.UtcNow;
                    existingProject.IsArchived = project.IsArchived;
                    existingProject.ModifiedAt = null;
                    existingProject.DeletedAt = null;
                    db.Update(existingProject);
                }
                else
                {
                    var newProject = new ProjectLocal
                    {
                        Id = project.Id,
                        Name = project.Name,
                        Number = project.Number,
                        AgentId = project.AgentId,
                        IsArchived = project.IsArchived,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow
                    };
                    db.Add(newProject);
                }
            }

            try
            {
                db.SaveChanges();
            }
            catch (Exception)
            {
            }
        }

        public static List<Project> GetAllProjects()
        {
            using var db = LocalDb.Lease();
                // Tombstoned rows are hidden, but rows with a pending edit are still returned.
                return db.Projects.Where(p => p.DeletedAt == null).Select(p => new Project(p)).ToList();
        }

        public static Project? GetProjectById(string id)
        {
            using var db = LocalDb.Lease();

                // Returns null when the id is unknown or its row is tombstoned.
                return db.Projects.Where(p => p.DeletedAt == null)
                    .Where(p => p.Id == id)
                    .Select(p => new Project(p)).FirstOrDefault();
        }

        public static string? GetLastSyncedDate()
        {
            using var db = LocalDb.Lease();

                // The cast to DateTime? makes Max yield null instead of throwing on an empty
                // table, and that null formats as an empty string. A present value is formatted in
                // the current culture.
                var updatedAt = db.Projects.Max(p => (DateTime?)p.UpdatedAt);

                return updatedAt.ToString();
        }

        public static List<Project> GetAllModifiedProjects()
        {
            using var db = LocalDb.Lease();

                // A row can carry both stamps, so an edited-then-deleted row appears both here and
                // in GetAllDeletedProjectIds.
                return db.Projects.Where(p => p.ModifiedAt != null).Select(p => new Project(p)).ToList();
        }

        public static List<string> GetAllDeletedProjectIds()
        {
            using var db = LocalDb.Lease();

            return db.Projects
                .Where(p => p.DeletedAt != null)
                .Select(p => p.Id)
                .ToList();      
        }


    }
}
