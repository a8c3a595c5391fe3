/*
 * Keeps a local database copy of addresses in step with the server and with offline edits. Each
 * row carries two sync marks: ModifiedAt for a change still to upload and DeletedAt for a delete
 * still to upload. Offline writes set these marks, and online writes clear them or remove the row.
 * Server data arrives either as a delta (ApplyDelta) or as a full list (SetAddresses);
 * SetAddresses skips marked rows, and ApplyDelta hands DeltaApply the same test.
 * ClearModifiedByIds clears marks after an upload, and PlanService is told about addresses that
 * were removed.
 */
using ObriZa.DB;
using ObriZa.Diagnostics;
using ObriZa.Entities;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ObriZa.LocalStorage
{
    public class AddressService
    {
        /// <summary>
        /// Upserts one address by copying every server field onto the existing row or onto a new
        /// row. Offline, the row is stamped with the current UTC time as pending. Online, both
        /// marks are cleared, so an online save also brings back a row that was soft-deleted
        /// offline.
        /// </summary>
        public static void UpdateAddress(Address address, bool isOffline = false)
        {
            using var perf = PerfMetrics.Measure("local.address.update.single");
            using var db = LocalDb.Lease();

            var exist = db.Addresses?.FirstOrDefault(a => a.Id == address.Id);

            if (exist != null)
            {
                exist.Id = address.Id;
                exist.ProjectId = address.ProjectId;
                exist.Street = address.Street;
                exist.Number = address.Number;
                exist.PostCode = address.PostCode;
                exist.Municipality = address.Municipality;
                exist.CreatedAt = address.CreatedAt;
                exist.UpdatedAt = address.UpdatedAt;
                exist.L72X = address.L72X;
                exist.L72Y = address.L72Y;
                exist.LotJson = address.LotJson;
                exist.ActivePlanId = address.ActivePlanId;
                exist.ActivePlanSetAt = address.ActivePlanSetAt;

                db.Update(exist);
            }
            else
            {
                exist = new AddressLocal
                {
                    Id = address.Id,
                    ProjectId = address.ProjectId,
                    Street = address.Street,
                    Number = address.Number,
                    PostCode = address.PostCode,
                    Municipality = address.Municipality,
                    CreatedAt = address.CreatedAt,
                    UpdatedAt = address.UpdatedAt,
                    L72X = address.L72X,
                    L72Y = address.L72Y,
                    LotJson = address.LotJson,
                    ActivePlanId = address.ActivePlanId,
                    ActivePlanSetAt = address.ActivePlanSetAt,
                    ModifiedAt = null,
                    DeletedAt = null
                };
                db.Add(exist);
            }

            // This runs after either branch, so the marks set here win over the values set while
            // copying.
            if (isOffline)
            {
                exist.ModifiedAt = DateTime.UtcNow;
            }
            else
            {
                exist.ModifiedAt = null;
                exist.DeletedAt = null;
            }

            db.SaveChanges();
        }

        /// <summary>
        /// Offline, the row is kept with DeletedAt stamped, so reads hide it and
        /// GetAllDeletedAddressIds lists it; ModifiedAt is left as it was. Online, the row is
        /// removed at once. An unknown id does nothing and saves nothing.
        /// </summary>
        public static void DeleteAddress(string addressId, bool isOffline = false)
        {
            using var db = LocalDb.Lease();

            var existing = db.Addresses.FirstOrDefault(p => p.Id == addressId);
            if (existing != null)
            {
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

        /// <summary>
        /// Merges a server delta. Only rows whose ids appear in changed or deletedIds are loaded.
        /// DeltaApply receives key selectors for both sides, the test for a row holding unsent
        /// local work (a pending edit or delete), a copier for existing rows and a factory for new
        /// ones. The copier leaves Id alone because rows are matched on it.
        /// </summary>
        public static void ApplyDelta(List<Address> changed, List<string> deletedIds)
        {
            using var perf = PerfMetrics.Measure("local.address.applydelta");

            using var db = LocalDb.Lease();

            // Distinct drops an id that is listed as both changed and deleted, so the Contains
            // filter below gets each id once.
            var ids = changed
                .Select(a => a.Id)
                .Concat(deletedIds)
                .Distinct()
                .ToList();

            var localEntities = db.Addresses
                                  .Where(a => ids.Contains(a.Id))
                                  .ToList();

            // This is computed from the rows as loaded, before the merge changes them. Only
            // ModifiedAt is tested, so a row soft-deleted offline with no pending edit still
            // qualifies. Example: deletedIds [a1, a2], changed holds a2, and a1 is clean locally,
            // giving orphanedIds = [a1].
            var orphanedIds = localEntities
                .Where(a =>
                    a.ModifiedAt == null &&             // not locally dirty
                    deletedIds.Contains(a.Id) &&   // server knows it's gone
                    !changed.Any(c => c.Id == a.Id) // not in changed list = server hard deleted
                )
                .Select(a => a.Id)
                .ToList();

            DeltaApply.Apply(
                db,
                localEntities,
                changed,
                deletedIds,
                l => l.Id,
                r => r.Id,
                l => l.ModifiedAt != null || l.DeletedAt != null,
                (l, r) => {
                    l.ProjectId = r.ProjectId;
                    l.Street = r.Street;
                    l.Number = r.Number;
                    l.PostCode = r.PostCode;
                    l.Municipality = r.Municipality;
                    l.CreatedAt = r.CreatedAt;
                    l.UpdatedAt = r.UpdatedAt;
                    l.L72X = r.L72X;
                    l.L72Y = r.L72Y;
                    l.LotJson = r.LotJson;
                    l.ActivePlanId = r.ActivePlanId;
                    l.ActivePlanSetAt = r.ActivePlanSetAt;
                },
                r => new AddressLocal
                {
                    Id = r.Id,
                    ProjectId = r.ProjectId,
                    Street = r.Street,
                    Number = r.Number,
                    PostCode = r.PostCode,
                    Municipality = r.Municipality,
                    CreatedAt = r.CreatedAt,
                    UpdatedAt = r.UpdatedAt,
                    L72X = r.L72X,
                    L72Y = r.L72Y,
                    LotJson = r.LotJson,
                    ActivePlanId = r.ActivePlanId,
                    ActivePlanSetAt = r.ActivePlanSetAt
                });

            // PlanService is called after the merge, and only when at least one clean local row
            // was dropped by the server.
            if (orphanedIds.Count > 0)
                PlanService.ClearModifiedForOrphanedAddresses(orphanedIds);
        }

        /// <summary>
        /// Replaces the local set with a full server list while keeping unsent local work. Example:
        /// local rows A (clean), B (ModifiedAt set) and C (clean), with incoming A and D. C is
        /// removed, B is left as it is, A is updated or counted as unchanged, and D is added.
        /// </summary>
        public static void SetAddresses(List<Address> addresses)
        {
            using var perfTotal = PerfMetrics.Measure("local.address.setall.total");
            PerfMetrics.Observe("local.address.setall.incoming.count", addresses?.Count ?? 0);

            using var db = LocalDb.Lease();

            List<AddressLocal> existingList;
            using (PerfMetrics.Measure("local.address.setall.fetch.existing"))
                existingList = db.Addresses.ToList();

            // ToDictionary throws if two local rows share an Id. The dictionary gives the loop
            // below a constant-time lookup per incoming address.
            var existingById = existingList.ToDictionary(p => p.Id);

            var incomingIds = new HashSet<string>(addresses.Select(a => a.Id));
            // Only ModifiedAt protects a row from removal. A row soft-deleted offline with no
            // pending edit is removed outright when the server no longer lists it.
            var toDelete = existingList
                .Where(p => p.ModifiedAt == null && !incomingIds.Contains(p.Id))
                .ToList();

            var deletedIds = toDelete.Select(p => p.Id).ToList();
            db.RemoveRange(toDelete);

            int unchanged = 0, updated = 0, added = 0;

            foreach (var address in addresses)
            {
                if (existingById.TryGetValue(address.Id, out var existing))
                {
                    // Rows with pending work are left untouched and counted as unchanged. This
                    // keeps the server copy from overwriting an unsent edit or bringing back a
                    // pending delete.
                    if (existing.ModifiedAt != null || existing.DeletedAt != null)
                    {
                        unchanged++;
                        continue;
                    }

                    // This comparison only decides between the unchanged and updated counters;
                    // equal rows are not written to.
                    if (existing.ProjectId == address.ProjectId &&
                        existing.Street == address.Street &&
                        existing.Number == address.Number &&
                        existing.PostCode == address.PostCode &&
                        existing.Municipality == address.Municipality &&
                        existing.CreatedAt == address.CreatedAt &&
                        existing.UpdatedAt == address.UpdatedAt &&
                        existing.L72X == address.L72X &&
                        existing.L72Y == address.L72Y &&
                        existing.LotJson == address.LotJson &&
                        existing.ActivePlanId == address.ActivePlanId &&
                        existing.ActivePlanSetAt == address.ActivePlanSetAt &&
                        existing.ModifiedAt == null &&
                        existing.DeletedAt == null)
                    {
                        unchanged++;
                        continue;
                    }

                    existing.ProjectId = address.ProjectId;
                    existing.Street = address.Street;
                    existing.Number = address.Number;
                    existing.PostCode = address.PostCode;
                    existing.Municipality = address.Municipality;
                    existing.CreatedAt = address.CreatedAt;
                    existing.UpdatedAt = address.UpdatedAt;
                    existing.L72X = address.L72X;
                    existing.L72Y = address.L72Y;
                    existing.LotJson = address.LotJson;
                    existing.ActivePlanId = address.ActivePlanId;
                    existing.ActivePlanSetAt = address.ActivePlanSetAt;
                    existing.ModifiedAt = null;
                    existing.DeletedAt = null;
                    updated++;
                }
                else
                {
                    // The sync marks are left at their default null, so the new row counts as
                    // clean server data.
                    var entity = new AddressLocal
                    {
                        Id = address.Id,
                        ProjectId = address.ProjectId,
                        Street = address.Street,
                        Number = address.Number,
                        PostCode = address.PostCode,
                        Municipality = address.Municipality,
                        CreatedAt = address.CreatedAt,
                        UpdatedAt = address.UpdatedAt,
                        L72X = address.L72X,
                        L72Y = address.L72Y,
                        LotJson = address.LotJson,
                        ActivePlanId = address.ActivePlanId,
                        ActivePlanSetAt = address.ActivePlanSetAt,
                    };
                    db.Add(entity);
                    added++;
                }
            }

            PerfMetrics.Observe("local.address.setall.unchanged.count", unchanged);
            PerfMetrics.Observe("local.address.setall.updated.count", updated);
            PerfMetrics.Observe("local.address.setall.added.count", added);
            PerfMetrics.Observe("local.address.setall.deleted.count", deletedIds.Count);

            try
            {
                // Removals, updates and inserts are all saved by this one SaveChanges call.
                using (PerfMetrics.Measure("local.address.setall.save"))
                    db.SaveChanges();
                // Plans of the removed addresses lose their pending mark only once the removal is saved.
                if (deletedIds.Count > 0)
                    PlanService.ClearModifiedForOrphanedAddresses(deletedIds);
            }
            catch (Exception ex)
            {
                // A failed save is shown in a message box and not rethrown, so the caller goes on
                // as normal. The plan marks for the removed addresses are then not cleared.
                MessageBox.Show("Address Service: " + ex.Message);
            }
        }

        /// <summary>
        /// Soft-deleted rows are filtered out, and each remaining row is returned as a new Address.
        /// </summary>
        public static List<Address> GetProjectAddresses(string projectId)
        {
            using var perf = PerfMetrics.Measure("local.address.getbyproject");

            using var db = LocalDb.Lease();

            return db.Addresses.Where(p => p.DeletedAt == null).Where(p => p.ProjectId == projectId)
                               .Select(p => new Address(p))
                               .ToList();
        }

        /// <summary>
        /// Counts the addresses that are not soft-deleted, grouped by project id. A project with no
        /// such address is missing from the dictionary rather than mapped to zero.
        /// </summary>
        public static Dictionary<string, int> GetAddressCountsByProject()
        {
            using var perf = PerfMetrics.Measure("local.address.getcountsbyproject");
            using var db = LocalDb.Lease();
            return db.Addresses
                     .Where(p => p.DeletedAt == null)
                     .GroupBy(p => p.ProjectId)
                     .Select(g => new { ProjectId = g.Key, Count = g.Count() })
                     .ToDictionary(x => x.ProjectId, x => x.Count);
        }

        /// <summary>
        /// Returns null when the id is unknown or the row is soft-deleted.
        /// </summary>
        public static Address GetAddressById(string addressId)
        {
            using var db = LocalDb.Lease();
            return db.Addresses.Where(p => p.DeletedAt == null).Where(p => p.Id == addressId)
                               .Select(p => new Address(p))
                               .FirstOrDefault();
        }

        /// <summary>
        /// Returns every row with a pending edit, including rows that are also marked deleted. Rows
        /// that are only marked deleted are listed by GetAllDeletedAddressIds instead.
        /// </summary>
        public static List<Address> GetAllModifiedAddress()
        {
            using var db = LocalDb.Lease();
            return db.Addresses
                     .Where(p => p.ModifiedAt != null)
                     .Select(p => new Address(p))
                     .ToList();
        }

        /// <summary>
        /// After an upload: clears the pending mark of the given rows, except rows modified after
        /// readAt (edited again while the upload ran), which stay pending.
        /// </summary>
        public static void ClearModifiedByIds(List<string> ids, DateTime readAt)
        {
            // A null or empty list returns before a database lease is taken.
            if (ids == null || ids.Count == 0) return;
            using var db = LocalDb.Lease();
            // Example: with readAt at 10:05, a row stamped at 10:00 is cleared, while a row
            // re-stamped at 10:07 stays pending. DeletedAt is not touched here.
            var rows = db.Addresses.Where(p => ids.Contains(p.Id) && p.ModifiedAt != null && p.ModifiedAt <= readAt).ToList();
            foreach (var row in rows)
                row.ModifiedAt = null;
            db.SaveChanges();
        }

        /// <summary>
        /// Lists the ids of rows soft-deleted offline, whether or not ModifiedAt is also set.
        /// </summary>
        public static List<string> GetAllDeletedAddressIds()
        {
            using var db = LocalDb.Lease();
            return db.Addresses
                     .Where(p => p.DeletedAt != null)
                     .Select(p => p.Id)
                     .ToList();
        }
    }
}
