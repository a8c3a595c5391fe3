using ObriZa.DB;
using ObriZa.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ObriZa.Entities;

namespace ObriZa.LocalStorage
{
    public class PlanService
    {
        // Skip the materializing MD5 backfill scan once the local DB is known
        // clean (no NULL-Md5 rows). Persisted so it also short-circuits after a
        // restart — without it the scan ran on every sync for older installs.
        private const string Md5BackfillVerifiedConfigKey = "planMD5BackfillVerified";
        private static readonly object _md5BackfillFlagGate = new();
        private static volatile bool _md5BackfillVerifiedClean;

        public static void UpdatePlan(Plan plan, bool isOffline = false)
        {
            InvalidateHashesCache();
            using (var context = LocalDb.Lease())
            {
                plan.CalcMD5();
                var existingPlan = context.Plans?.FirstOrDefault(a => a.Id == plan.Id);

                if (existingPlan != null)
                {
                    existingPlan.Name = plan.Name;
                    existingPlan.AddressId = plan.AddressId;
                    existingPlan.UserId = plan.UserId;
                    // A metadata-only save (Data null) keeps the stored content and its Md5.
                    existingPlan.Data = plan.Data ?? existingPlan.Data;
                    existingPlan.ExistingStateSignature = plan.ExistingStateSignature;
                    existingPlan.DesignedStateSignature = plan.DesignedStateSignature;
                    // ??= keeps the stored revision once one is set; the incoming value is used
                    // only when the local row has none yet.
                    existingPlan.RevisionNumber ??= plan.RevisionNumber;
                    existingPlan.UpdatedAt = DateTime.UtcNow;
                    existingPlan.Md5 = plan.Md5 ?? existingPlan.Md5;
                    // Every offline save of a stored plan marks it for upload, a metadata-only one too.
                    if (isOffline)
                    {
                        existingPlan.ModifiedAt = DateTime.UtcNow;
                    }
                    context.Update(existingPlan);
                }
                else
                {
                    PlanLocal newPlan = new()
                    {
                        Id = plan.Id,
                        Name = plan.Name,
                        AddressId = plan.AddressId,
                        Data = plan.Data,
                        ExistingStateSignature = plan.ExistingStateSignature,
                        DesignedStateSignature = plan.DesignedStateSignature,
                        RevisionNumber = plan.RevisionNumber,
                        UserId = plan.UserId,
                        Md5 = plan.Md5,
                        UpdatedAt = DateTime.UtcNow,
                        CreatedAt = DateTime.UtcNow,
                    };
                    if (isOffline && plan.Data != null)
                    {
                        newPlan.ModifiedAt = DateTime.UtcNow;
                    }
                    context.Add(newPlan);
                }

                context.SaveChanges();
            }
        }

        public static void DeletePlan(string planId, bool isOffline = false)
        {
            InvalidateHashesCache();
            using (var context = LocalDb.Lease())
            {
                var plan = context.Plans.FirstOrDefault(p => p.Id == planId);
                if (plan != null)
                {
                    // Offline deletion keeps the row as a tombstone so the delete can be uploaded
                    // later; online deletion removes it at once.
                    if (isOffline)
                    {
                        plan.DeletedAt = DateTime.UtcNow;
                        context.Update(plan);
                    }
                    else
                    {
                        context.Remove(plan);
                    }
                    context.SaveChanges();
                }
            }
        }

        public static void SetPlan(Plan plan)
        {
            InvalidateHashesCache();
            using (var context = LocalDb.Lease())
            {
                plan.CalcMD5();
                var existingPlan = context.Plans.FirstOrDefault(p => p.Id == plan.Id);

                if (existingPlan != null)
                {
                    existingPlan.Name = plan.Name;
                    existingPlan.AddressId = plan.AddressId;
                    existingPlan.UserId = plan.UserId;
                    existingPlan.Data = plan.Data;

                    // A server copy replaces any pending state, so the offline edit and delete
                    // markers are cleared and the plan no longer counts as pending.
                    existingPlan.ModifiedAt = null;
                    existingPlan.DeletedAt = null;

                    existingPlan.ExistingStateSignature = plan.ExistingStateSignature;
                    existingPlan.DesignedStateSignature = plan.DesignedStateSignature;
                    // Same rule as UpdatePlan: an existing revision number is never overwritten by
                    // the server copy.
                    existingPlan.RevisionNumber ??= plan.RevisionNumber;
                    existingPlan.UpdatedAt = plan.UpdatedAt;
                    existingPlan.CreatedAt = plan.CreatedAt;
                    existingPlan.Md5 = plan.Md5;
                    context.Update(existingPlan);
                }
                else
                {
                    PlanLocal newPlan = new()
                    {
                        Id = plan.Id,
                        Name = plan.Name,
                        AddressId = plan.AddressId ?? "",
                        UserId = plan.UserId,
                        Data = plan.Data,
                        ExistingStateSignature = plan.ExistingStateSignature,
                        DesignedStateSignature = plan.DesignedStateSignature,
                        RevisionNumber = plan.RevisionNumber,
                        Md5 = plan.Md5,
                        UpdatedAt = plan.UpdatedAt,
                        CreatedAt = plan.CreatedAt,
                    };
                    context.Add(newPlan);
                }

                // A failed save is shown to the user rather than rethrown, so callers continue as
                // if the write succeeded.
                try
                {
                    context.SaveChanges();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Plan Service: " + ex.Message);
                }
            }
        }

        public static void SetPlans(List<Plan> plans)
        {
            InvalidateHashesCache();
            using (var context = LocalDb.Lease())
            {
                // Loads every local row because any plan missing from the incoming list is
                // removed, including unsent offline edits and tombstones. An empty list clears the
                // table.
                var existingPlans = context.Plans.ToList();
                // Deferred query over the loaded list; it is enumerated once by RemoveRange before
                // the loop below runs.
                var plansToRemove = existingPlans.Where(p => !plans.Any(a => a.Id == p.Id));

                context.RemoveRange(plansToRemove);

                foreach (var plan in plans)
                {
                    plan.CalcMD5();
                    // Looked up in the in-memory list, so each incoming plan costs a linear scan;
                    // n plans against m rows is about n×m comparisons.
                    var existingPlan = existingPlans.FirstOrDefault(p => p.Id == plan.Id);

                    if (existingPlan != null)
                    {
                        existingPlan.Name = plan.Name;
                        existingPlan.AddressId = plan.AddressId;
                        existingPlan.UserId = plan.UserId;
                        existingPlan.Data = plan.Data;

                        existingPlan.ModifiedAt = null;
                        existingPlan.DeletedAt = null;

                        existingPlan.ExistingStateSignature = plan.ExistingStateSignature;
                        existingPlan.DesignedStateSignature = plan.DesignedStateSignature;
                        existingPlan.RevisionNumber ??= plan.RevisionNumber;
                        existingPlan.UpdatedAt = plan.UpdatedAt;
                        existingPlan.CreatedAt = plan.CreatedAt;
                        // As in SetPlan, Md5 is computed and copied so the hash matches the data.
                        existingPlan.Md5 = plan.Md5;
                        context.Update(existingPlan);
                    }
                    else
                    {
                        // Rows added here carry the Md5 computed above.
                        PlanLocal newPlan = new()
                        {
                            Id = plan.Id,
                            Name = plan.Name,
                            AddressId = plan.AddressId,
                            UserId = plan.UserId,
                            Data = plan.Data,
                            ExistingStateSignature = plan.ExistingStateSignature,
                            DesignedStateSignature = plan.DesignedStateSignature,
                            RevisionNumber = plan.RevisionNumber,
                            Md5 = plan.Md5,
                            UpdatedAt = plan.UpdatedAt,
                            CreatedAt = plan.CreatedAt,
                        };
                        context.Add(newPlan);
                    }
                }

                try
                {
                    context.SaveChanges();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Plan Service: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the first plan for the given address (including deleted ones).
        /// Used by GetPlan to check if we have any local data.
        /// </summary>
        public static Plan? GetAddressPlan(string addressId)
        {
            using (var context = LocalDb.Lease())
            {
                return context.Plans?.FirstOrDefault(p => p.AddressId == addressId);
            }
        }

        /// <summary>
        /// Returns all non-deleted plans for the given address.
        /// </summary>
        public static List<Plan>? GetAllAddressPlans(string addressId)
        {
            using (var context = LocalDb.Lease())
            {
                var plans = context.Plans
                    .Where(p => p.AddressId == addressId && p.DeletedAt == null)
                    .ToList();

                var result = new List<Plan>();
                if (plans != null)
                {
                    foreach (var p in plans)
                    {
                        var mapped = new Plan(p);
                        result.Add(mapped);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Lightweight version: returns raw PlanLocal rows without Data decoding/deserialization.
        /// Used by GetAddressPlansForList to avoid the expensive Data processing pipeline.
        /// Callers that only need Name, UpdatedAt, ModifiedAt, etc. should use this version.
        /// </summary>
        public static List<PlanLocal> GetAllAddressPlansNonDeletedLocal(string addressId)
        {
            using (var context = LocalDb.Lease())
            {
                var plans = context.Plans
                    .Where(p => p.AddressId == addressId && p.DeletedAt == null)
                    .ToList();

                // Newest first by UpdatedAt; ties keep no guaranteed order because List.Sort is
                // unstable.
                plans.Sort((x, y) => DateTime.Compare(y.UpdatedAt, x.UpdatedAt));
                return plans;
            }
        }

        /// <summary>
        /// Hard-deletes all plans for a given address.
        /// </summary>
        public static void DeleteAddressPlans(string addressId)
        {
            InvalidateHashesCache();
            using (var context = LocalDb.Lease())
            {
                // Removes tombstones and unsent offline edits for the address as well; nothing of
                // the address is left to upload.
                var plans = context.Plans.Where(p => p.AddressId == addressId);
                context.Plans?.RemoveRange(plans);
                context.SaveChanges();
            }
        }

        public static List<Plan> GetAllModifiedPlans()
        {
            using (var context = LocalDb.Lease())
            {
                return context.Plans
                    .Where(p => p.ModifiedAt != null)
                    .Select(p => new Plan(p))
                    .ToList();
            }
        }

        public static List<string> GetAllDeletedPlanIds()
        {
            using (var context = LocalDb.Lease())
            {
                return context.Plans
                    .Where(p => p.DeletedAt != null)
                    .Select(p => p.Id)
                    .ToList();
            }
        }

        /// <summary>
        /// Call only after the server has taken the pending changes: edit markers are cleared and
        /// tombstones are erased for good.
        /// </summary>
        public static void ClearAllModifiedAndRemoveDeletedPlans()
        {
            InvalidateHashesCache();
            using (var context = LocalDb.Lease())
            {
                var modifiedPlans = context.Plans.Where(p => p.ModifiedAt != null).ToList();
                foreach (var plan in modifiedPlans)
                {
                    plan.ModifiedAt = null;
                    context.Plans.Update(plan);
                }

                var deletedPlans = context.Plans.Where(p => p.DeletedAt != null).ToList();
                context.Plans.RemoveRange(deletedPlans);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Given a list of AddressIds that were removed from the server,
        /// clears ModifiedAt for all local plans belonging to those addresses.
        /// This prevents orphaned markers from accumulating for data that no longer exists locally.
        /// </summary>
        public static void ClearModifiedForOrphanedAddresses(List<string> removedAddressIds)
        {
            // A null or empty list returns early, so no context is leased and nothing is saved.
            if (removedAddressIds == null || removedAddressIds.Count == 0) return;

            using (var context = LocalDb.Lease())
            {
                var orphanedPlans = context.Plans
                    .Where(p => removedAddressIds.Contains(p.AddressId) && p.ModifiedAt != null)
                    .ToList();

                foreach (var plan in orphanedPlans)
                {
                    plan.ModifiedAt = null;
                    context.Plans.Update(plan);
                }

                // Saves only when something changed, which avoids a write when no orphaned markers
                // were found.
                if (orphanedPlans.Count > 0)
                    context.SaveChanges();
            }
        }

        public static Plan? GetModifiedPlan(string id)
        {
            using (var context = LocalDb.Lease())
            {
                // Tombstones are excluded even when they also carry an edit marker, so a deleted
                // plan is never handed back as a pending edit.
                var plan = context.Plans.AsNoTracking().FirstOrDefault(p => p.Id == id && p.ModifiedAt != null && p.DeletedAt == null);
                return plan == null ? null : new Plan(plan);
            }
        }

        /// <summary>
        /// After an upload: clears the pending mark of the given plans, except plans modified
        /// after changedAt (saved again while the upload ran), which stay pending.
        /// </summary>
        public static void ClearModifiedByIds(List<string> ids, DateTime changedAt)
        {
            if (ids == null || ids.Count == 0) return;
            using (var context = LocalDb.Lease())
            {
                var rows = context.Plans.Where(p => ids.Contains(p.Id) && p.ModifiedAt != null && p.ModifiedAt <= changedAt).ToList();
                foreach (var plan in rows)
                    plan.ModifiedAt = null;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Hard-deletes only plans that are still tombstones (DeletedAt != null).
        /// Used after the server acknowledges a deletion so the row is removed locally
        /// without resurrecting live data.
        /// </summary>
        public static void RemoveDeletedByIds(List<string> ids)
        {
            if (ids == null || ids.Count == 0) return;
            InvalidateHashesCache();
            using (var context = LocalDb.Lease())
            {
                // The DeletedAt filter keeps a plan that was restored by SetPlan after its
                // deletion was queued; only rows still marked deleted are removed.
                var rows = context.Plans.Where(p => ids.Contains(p.Id) && p.DeletedAt != null).ToList();
                context.Plans.RemoveRange(rows);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// All local plan ids that are clean (unmodified, not a tombstone). Callers use
        /// this as the KEEP set when hard-deleting stale copies: a plan that flipped to
        /// deleted/modified in another tab now has ModifiedAt != null, so it is excluded
        /// and its new state is preserved. The set must be read AFTER the backend request
        /// finished, so newer in-flight local modifications are never swept. We cannot
        /// compare timestamps because modification stamps time.Now while the backend
        /// UpdatedAt is the client-supplied value.
        /// </summary>
        public static HashSet<string> GetAllCleanLocalPlanIds()
        {
            using (var context = LocalDb.Lease())
            {
                return context.Plans.AsNoTracking()
                    .Where(p => p.ModifiedAt == null && p.DeletedAt == null)
                    .Select(p => p.Id)
                    .ToHashSet();
            }
        }

        /// <summary>
        /// Every plan id with a pending change that has not reached the server: either
        /// an edit (ModifiedAt != null) or a local-only deletion (DeletedAt != null).
        /// The two sets are mutually exclusive, but the union is what every sweep needs
        /// to treat as off-limits.
        /// </summary>
        public static HashSet<string> GetPendingPlanIds()
        {
            using (var context = LocalDb.Lease())
            {
                var edited = context.Plans.AsNoTracking()
                    .Where(p => p.ModifiedAt != null)
                    .Select(p => p.Id)
                    .ToList();
                var deleted = context.Plans.AsNoTracking()
                    .Where(p => p.DeletedAt != null)
                    .Select(p => p.Id)
                    .ToList();
                // A plan edited and then deleted offline can show up in both lists; turning the
                // union into a set removes the duplicate id.
                return edited.Concat(deleted).ToHashSet();
            }
        }

        /// <summary>
        /// Hard-deletes ids that still exist locally (the stale copies left when a plan
        /// was soft-deleted on another client), but only if they are still clean at
        /// execution time. Keeps re-checking ModifiedAt so a plan that was edited or
        /// soft-deleted while the request was in flight is never erased.
        /// </summary>
        public static void HardDeleteUnlessModified(List<string> ids)
        {
            if (ids == null || ids.Count == 0) return;
            InvalidateHashesCache();
            using (var context = LocalDb.Lease())
            {
                // Filters on ModifiedAt at execution time, so a plan edited between reading the
                // ids and this call is left in place. Tombstones with ModifiedAt null still match
                // and are removed.
                var rows = context.Plans.Where(p => ids.Contains(p.Id) && p.ModifiedAt == null).ToList();
                context.Plans.RemoveRange(rows);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Hard-deletes only rows whose id is in the supplied list.
        /// </summary>
        public static void HardDeleteByIds(List<string> ids)
        {
            if (ids == null || ids.Count == 0) return;
            InvalidateHashesCache();
            using (var context = LocalDb.Lease())
            {
                var rows = context.Plans.Where(p => ids.Contains(p.Id)).ToList();
                context.Plans.RemoveRange(rows);
                context.SaveChanges();
            }
        }

	        public static List<Plan> GetAll()
	        {
	            using (var context = LocalDb.Lease())
	            {
	                return context.Plans
	                    .Where(p => p.DeletedAt == null) // Exclude deleted plans
	                    .Select(p => new Plan(p))
	                    .ToList();
	            }
	        }

        private static bool IsMd5BackfillVerifiedPersisted()
        {
            // Double-checked read: the volatile field answers without locking once set, and the
            // config store is read at most once while the flag stays false.
            if (_md5BackfillVerifiedClean)
                return true;

            lock (_md5BackfillFlagGate)
            {
                if (_md5BackfillVerifiedClean)
                    return true;

                if (ConfigService.GetBoolByKey(Md5BackfillVerifiedConfigKey, false))
                {
                    _md5BackfillVerifiedClean = true;
                    return true;
                }

                return false;
            }
        }

        public static async Task PrepareMD5()
        {
            using var _ = PerfMetrics.Measure("local.plan.preparemd5.total");

            // Once the flag is set, even in an earlier run, rows written later with a null Md5 are
            // not backfilled by this method.
            if (IsMd5BackfillVerifiedPersisted())
            {
                PerfMetrics.Count("local.plan.preparemd5.skipped");
                return;
            }

            using var context = LocalDb.Lease();

            bool anyMissing;
            using (PerfMetrics.Measure("local.plan.preparemd5.scan"))
            {
                // A cheap existence check, so the materializing query below runs only when at
                // least one live row lacks a hash.
                anyMissing = context.Plans.Any(p => p.DeletedAt == null && p.Md5 == null);
            }

            // Nothing to backfill. Remember that the data is known-clean so the
            // materializing scan above is skipped on this and every later sync.
            if (!anyMissing)
            {
                MarkMd5BackfillVerified();
                return;
            }

            List<PlanLocal> plansToUpdate;
            using (PerfMetrics.Measure("local.plan.preparemd5.materialize"))
            {
                plansToUpdate = context.Plans
                    .Where(p => p.DeletedAt == null && p.Md5 == null)
                    .ToList();
            }

            PerfMetrics.Observe("local.plan.preparemd5.backfill.count", plansToUpdate.Count);

            using (PerfMetrics.Measure("local.plan.preparemd5.compute"))
            {
                // Runs on tracked entities, so the new Md5 values are written by the single
                // SaveChangesAsync below.
                foreach (var plan in plansToUpdate)
                    plan.CalcMD5();
            }

            using (PerfMetrics.Measure("local.plan.preparemd5.save"))
            {
                await context.SaveChangesAsync();
            }
            // Invalidated after the save, since the cached hash list may hold the null Md5 values
            // that were just filled in.
            InvalidateHashesCache();
            MarkMd5BackfillVerified();
        }

        private static void MarkMd5BackfillVerified()
        {
            // The in-memory flag is set before persisting, so a failed config write still skips
            // the scan for the rest of this run.
            _md5BackfillVerifiedClean = true;
            try
            {
                // Persisted, so a restart keeps the skip and
                // older installs run the backfill scan exactly once.
                ConfigService.SetBoolByKey(Md5BackfillVerifiedConfigKey, true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "PlanService: could not persist MD5 backfill verification flag.");
            }
        }

        private static readonly object _allHashesCacheGate = new();
        private static List<PlanHash>? _allHashesCache;

        /// <summary>
        /// Every method that adds, changes or removes rows calls this before touching the database,
        /// so the next GetAllHashes reads fresh Md5 values.
        /// </summary>
        private static void InvalidateHashesCache()
        {
            _allHashesCache = null;
        }

        public static List<PlanHash> GetAllHashes()
        {
            // Lock-free fast path: the field is read once into a local so a concurrent
            // invalidation cannot turn it null between the check and the return.
            var cached = _allHashesCache;
            if (cached != null)
            {
                PerfMetrics.Count("local.plan.hashes.cache.hit");
                return cached;
            }

            lock (_allHashesCacheGate)
            {
                // Re-check under the lock: another caller may have rebuilt it while we waited.
                if (_allHashesCache != null)
                    return _allHashesCache;

                using var _ = PerfMetrics.Measure("local.plan.hashes.cache.miss");
                using var context = LocalDb.Lease();
                // Selects every row, tombstones included, so a plan deleted offline still has a
                // hash to compare with the server until its row is gone.
                var sql = @"SELECT
                    `Id`,`md5` AS `hash`
                    FROM `Plans`;";

                return _allHashesCache = context.ExecuteRawSql<PlanHash>(sql);
            }
        }

        /// <summary>
        /// Fetches Data for the given plan ids in batches and invokes <paramref name="action"/>
        /// once per plan, with one of its raw Data byte arrays. Each batch runs with change
        /// tracking disabled and releases its context before the next batch is read, so memory
        /// stays bounded by the batch size instead of materializing every blob at once.
        /// </summary>
        public static void ForEachPlanData(IReadOnlyList<string> ids, Action<string, byte[]> action)
        {
            // Batches of 50 ids: 120 ids give three queries of 50, 50 and 20. Ids with no matching
            // row are skipped without calling the action.
            for (int i = 0; i < ids.Count; i += 50)
            {
                var batch = ids.Skip(i).Take(50).ToList();
                List<(string Id, byte[] Data)> rows;
                using (var context = LocalDb.Lease())
                {
                    rows = context.Plans
                        .AsNoTracking()
                        .Where(p => batch.Contains(p.Id))
                        .Select(p => new { p.Id, p.Data })
                        .AsEnumerable()
                        .Select(p => (p.Id, p.Data))
                        .ToList();
                }

                // The action runs after the context is disposed, so it can take a long time
                // without holding a lease on the database.
                foreach (var (id, data) in rows)
                    action(id, data);
            }
        }

        public static ILookup<string, PlanListItem> GetAllPlansForAddressesNonDeletedLocalBulk(List<string> addressIds)
        {
            // An empty lookup is returned for null or empty input instead of querying with an
            // empty Contains list.
            if (addressIds == null || !addressIds.Any())
                return Enumerable.Empty<PlanListItem>().ToLookup(p => p.AddressId);

            using (PerfMetrics.Measure("plan.list.query"))
            using (var context = LocalDb.Lease())
            {
                var rows = context.Plans
                    .AsNoTracking()
                    .Where(p => p.DeletedAt == null && addressIds.Contains(p.AddressId))
                    .Select(p => new PlanListItem
                    {
                        Id = p.Id,
                        AddressId = p.AddressId,
                        UserId = p.UserId,
                        UpdatedAt = p.UpdatedAt,
                        ModifiedAt = p.ModifiedAt,
                        Md5 = p.Md5,
                        RevisionNumber = p.RevisionNumber
                    })
                    .ToList();

                // Ordering before ToLookup keeps each address's plans newest first, because the
                // lookup preserves the order in which the items arrive.
                return rows
                    .OrderByDescending(p => p.UpdatedAt)
                    .ToLookup(p => p.AddressId);
            }
        }
    }
}
