using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using ObriZa.Api;
using ObriZa.Api.Shared;
using ObriZa.Diagnostics;
using ObriZa.Entities;
using ObriZa.Interface;
using ObriZa.LocalStorage;

using Serilog;

namespace ObriZa
{
    /// <summary>
    /// Provides methods for managing plans, including synchronization, retrieval, and hash operations.
    /// </summary>
    /// <remarks>The PlanProvider class offers static methods to upload pending changes, synchronize local data
    /// with the server, and compare plan hashes between local and remote sources. It is intended for scenarios where
    /// plans need to be kept consistent across devices or backup locations. All operations are asynchronous and designed
    /// to be used with the async/await pattern.</remarks>
    public static class PlanProvider
    {
        private static async System.Threading.Tasks.Task<bool> SyncLocalChanges()
        {
            using var _total = ObriZa.Diagnostics.PerfMetrics.Measure("provider.plan.synclocal");
            var api = new SyncService();

            var changedAt = DateTime.UtcNow;

            var modified = PlanService.GetAllModifiedPlans();
            var deleted = PlanService.GetAllDeletedPlanIds();
            var skipIds = ObriZa.LocalStorage.SyncErrorStore.GetDeadLetteredIds("plan");
            skipIds.UnionWith(ObriZa.LocalStorage.SyncErrorStore.GetBackingOffIds("plan"));
            if (skipIds.Count > 0)
            {
                var beforeCount = modified.Count;
                modified = modified.Where(p => !skipIds.Contains(p.Id)).ToList();
                deleted = deleted.Where(id => !skipIds.Contains(id)).ToList();
                Log.Information("[PlanProvider] SyncLocalChanges: skipping {SkipCount} plan(s) (dead-lettered or backing off)", beforeCount - modified.Count);
            }
            Log.Information("[PlanProvider] SyncLocalChanges: {ModifiedCount} modified, {DeletedCount} deleted", modified.Count, deleted.Count);

            var (success, syncedDeletedIds, syncedModifiedIds, failedIds) = await api.SyncEntitiesDetailed("plans", deleted, modified);

            if (syncedDeletedIds.Count > 0)
            {
                PlanService.RemoveDeletedByIds(syncedDeletedIds);
            }

            if (syncedModifiedIds.Count > 0)
            {
                PlanService.ClearModifiedByIds(syncedModifiedIds, changedAt);
            }

            if (failedIds.Count > 0)
            {
                Log.Warning("[PlanProvider] SyncLocalChanges: {FailedCount} plans failed to sync: {FailedIds}", failedIds.Count, string.Join(", ", failedIds));
            }

            return success;
        }

        public static Task<bool> UploadPendingAsync() => SyncLocalChanges();

        /// <summary>
        /// Retrieves the list of plans that have been deleted from the system asynchronously.
        /// </summary>
        /// <remarks>This method performs a network request. Errors are logged and result in <c>null</c>.</remarks>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of deleted plans if the
        /// operation succeeds; otherwise, <c>null</c> if deleted plans cannot be retrieved.</returns>
        public static async Task<List<DeletedPlan>> GetDeletedAsync()
        {
            try
            {
                return await ApiClient.GetAsync<List<DeletedPlan>>("plans/deleted");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[PlanProvider] Could not load deleted plans");
                return null;
            }
        }

        /// <summary>
        /// Restores a deleted plan on the server and refreshes the local data.
        /// </summary>
        /// <remarks>If the restore operation succeeds, the local data is synchronized with the server
        /// before the method returns. Errors are logged and result in <see langword="false"/>.</remarks>
        /// <param name="planId">The unique identifier of the plan to restore. This value must correspond to an existing deleted plan.</param>
        /// <returns>A task that represents the asynchronous operation. The task result is <see langword="true"/> if the plan was
        /// restored successfully; otherwise, <see langword="false"/> if the operation failed.</returns>
        public static async Task<bool> RestoreAsync(string planId)
        {
            try
            {
                await ApiClient.PostAsync<dynamic>($"plans/{planId}/restore", new { });
                await SyncAll();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[PlanProvider] Could not restore plan {PlanId}", planId);
                return false;
            }
        }

        public static async Task OverWritePlanFromPlanView(Plan dbplan, PlanView pv)
        {
            if (pv.totaalPlanMode)
            {
                throw new InvalidOperationException("Kan overzichtsplan niet opslaan.");
            }

            var hadDrawnContent = pv.DrawnContentAtLoad
                ?? PlanContent.HasDrawnContent(dbplan.Data);
            var hasDrawnContent = pv.HasDrawnContent();

            PlanFile file = new PlanFile();
            file.FromPlan(pv);
            var data = file.GetByteArray();

            dbplan.Data = data;
            dbplan.ExistingStateSignature = pv.planData.ExistingStateSignature;
            dbplan.DesignedStateSignature = pv.planData.DesignedStateSignature;
            dbplan.UserId = DeskundigeAfterSave(dbplan.UserId, hadDrawnContent, hasDrawnContent);

            if (pv.planData != null && !ReferenceEquals(pv.planData, dbplan))
            {
                pv.planData.UserId = dbplan.UserId;
            }

            await PlanUploadDataAsync(dbplan);
            pv.DrawnContentAtLoad = hasDrawnContent;
            ObriZa.LocalStorage.PlanCheckpointService.CleanUpCheckpointsForPlan(pv.planId);
        }

        /// <summary>
        /// Claims a design plan for the current desktop user and returns that id
        /// when the first drawing is saved while no other designer owns the plan.
        /// </summary>
        public static string DeskundigeAfterSave(string userId, bool hadDrawnContent, bool hasDrawnContent)
        {
            if (!hadDrawnContent && hasDrawnContent && Global.Config.CurrentUser != null
                && (string.IsNullOrEmpty(userId) || userId == Global.Config.CurrentUser.Id))
            {
                return Global.Config.CurrentUser.Id;
            }

            return string.IsNullOrEmpty(userId) ? null : userId;
        }

        public static async Task PlanUploadDataAsync(Plan plan)
        {
            using var _save = PerfMetrics.Measure("save.total");

            using (PerfMetrics.Measure("save.localwrite"))
            {
                PlanService.UpdatePlan(plan, true);
            }

            if (!ConnectionManager.Instance.IsOnline)
            {
                Log.Information("[PlanProvider] Plan {PlanId} saved locally; offline, upload queued", plan.Id);
                return;
            }

            _ = UploadSavedPlanAsync(plan.Id);
        }

        private static async Task UploadSavedPlanAsync(string planId)
        {
            var gate = _uploadGates.GetOrAdd(planId, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var changedAt = DateTime.UtcNow;
                var plan = PlanService.GetModifiedPlan(planId);
                if (plan == null)
                {
                    return;
                }
                using (PerfMetrics.Measure("save.upload.wire"))
                {
                    await ApiClient.PutAsync<dynamic>($"plans/{planId}", plan).ConfigureAwait(false);
                }
                PlanService.ClearModifiedByIds(new List<string> { planId }, changedAt);
                PerfMetrics.Count("save.upload.ok");
            }
            catch (Exception ex)
            {
                PerfMetrics.Count("save.upload.failed");
                Log.Warning(ex, "[PlanProvider] Plan {PlanId} saved locally but upload failed; left queued", planId);
                ConnectionManager.Instance.HandleConnectionLost();
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Retrieves all plans associated with the specified address from local storage.
        /// </summary>
        /// <remarks>This method performs a local storage query and does not access remote resources.
        /// As a result, it may return stale data if recent changes have not been synchronized.</remarks>
        /// <param name="addressId">The unique identifier of the address for which to retrieve plans. Cannot be null or empty.</param>
        /// <returns>A list of plans linked to the specified address. The list is empty if no plans are found.</returns>
        public static async Task<List<Plan>> GetAllLocalPlansForAddress(string addressId)
        {
            await Task.CompletedTask;
            return PlanService.GetAllAddressPlans(addressId);
        }

        /// <summary>
        /// Retrieves all plans associated with the specified address identifier.
        /// </summary>
        /// <param name="addressId">The unique identifier of the address for which to retrieve plans. This value must correspond to an existing
        /// address in the system.</param>
        /// <returns>A list of plans linked to the specified address, or <c>null</c> if the server returns no plans for the given
        /// address identifier.</returns>
        public static async Task<List<Plan>> GetAllPlansForAddress(string addressId)
        {
            using var _total = PerfMetrics.Measure("provider.plan.getallforaddress.total");

            // A local copy with unsynced edits must never be clobbered by the
            // server's older copy; that copy is uploaded by the quick pool
            // sync, so serve the local one instead.
            var local = PlanService.GetAllAddressPlansNonDeletedLocal(addressId);
            if (local.Any(p => p.ModifiedAt != null))
            {
                PerfMetrics.Count("provider.plan.getallforaddress.local.pending");
                Log.Information("[PlanProvider] Address {AddressId} has unsynced local plans; serving local copies", addressId);
                return PlanService.GetAllAddressPlans(addressId);
            }

            try
            {
                List<Plan> ret;
                using (PerfMetrics.Measure("provider.plan.getallforaddress.api"))
                {
                    // With a local copy on hand, never wait out a stalled
                    // request; fall back to the local copy after the short
                    // fetch budget.
                    var fetchBudget = local.Count > 0 ? (TimeSpan?)OpenWithLocalCopyTimeout : null;
                    ret = await ApiClient.GetAsync<List<Plan>>($"plans?addressId={addressId}", fetchBudget);
                }
                if (ret == null || ret.Count == 0)
                {
                    return null;
                }
                return ret;
            }
            catch
            {
                ConnectionManager.Instance.HandleConnectionLost();
                using (PerfMetrics.Measure("provider.plan.getallforaddress.local.fallback"))
                {
                    return PlanService.GetAllAddressPlans(addressId);
                }
            }
        }

        public static async Task<Plan> GetLatestPlanForAddress(Address address)
        {
            using var _total = PerfMetrics.Measure("provider.plan.getlatest.total");
            var plans = await GetAllPlansForAddress(address.Id.ToString());
            return PickActivePlan(address, plans) ?? new Plan(address);
        }

        /// <param name="plans">Already loaded address plans, when the caller also needs them.</param>
        public static Plan PickActivePlan(Address address, List<Plan> plans)
        {
            if (plans == null || plans.Count == 0)
            {
                return null;
            }
            var localAddress = AddressService.GetAddressById(address.Id);
            var activePlanId = localAddress?.ActivePlanId ?? address.ActivePlanId;
            return Revisions.PickActive(plans, activePlanId);
        }

        /// <summary>
        /// Points the address at one of its plans ("actief") and uploads the change.
        /// Active plan ids live on local <see cref="Address"/> copies.
        /// </summary>
        public static async Task SetActivePlanAsync(Address address, string planId)
        {
            // Always re-read the local row: the caller may hold an Address built
            // from the server response, which carries no active-plan fields.
            var value = AddressService.GetAddressById(address.Id) ?? address;
            value.ActivePlanId = planId;
            // Stamp the clock so the change outranks any stale copy the server
            // could answer a duplicate request with.
            value.ActivePlanSetAt = DateTime.UtcNow;
            address.ActivePlanId = value.ActivePlanId;
            address.ActivePlanSetAt = value.ActivePlanSetAt;
            await AddressProvider.CreateOrUpdate(value);
        }

        /// <summary>
        /// Creates a new revision ("vervolgtekening") from the current plan and
        /// makes it active. The newest revision is always the active plan, so a
        /// new one copies the current active (or newest) plan; with
        /// <paramref name="withSignatures"/> it carries the signatures over.
        /// </summary>
        public static async Task<Plan> CreateRevisionAsync(Address address, bool withSignatures)
        {
            var plans = await GetAllPlansForAddress(address.Id) ?? new List<Plan>();
            var source = PickActivePlan(address, plans.Where(p => p.Data is { Length: > 0 }).ToList());
            if (source == null)
            {
                throw new InvalidOperationException("Dit adres heeft nog geen tekening.");
            }
            // Include plans that are not downloaded yet (loaded only after a
            // revision is opened): their numbers must not be reused.
            var nextRevision = plans.Concat(PlanService.GetAllAddressPlans(address.Id))
                .Max(p => p.Revision) + 1;
            var revision = new Plan
            {
                Id = Guid.NewGuid().ToString(),
                AddressId = address.Id,
                Name = Entities.Revisions.Label(nextRevision),
                Data = source.Data,
                UserId = source.UserId,
                RevisionNumber = nextRevision,
                ExistingStateSignature = withSignatures ? source.ExistingStateSignature : null,
                DesignedStateSignature = withSignatures ? source.DesignedStateSignature : null,
            };
            await PlanUploadDataAsync(revision);
            await SetActivePlanAsync(address, revision.Id);
            return revision;
        }

        /// <inheritdoc cref="Interface.IProvider.GetAllPlanHistoriesAsync"/>
        public static async Task<(List<Plan> Plans, bool Ok)> GetAllPlanHistoriesAsync(string addressId)
        {
            try
            {
                var list = await ApiClient.GetAsync<List<Plan>>($"plans/history?addressId={addressId}");
                if (list == null || list.Count == 0)
                {
                    return (null, true);
                }
                return (list, true);
            }
            catch
            {
                return (null, false);
            }
        }

        /// <summary>
        /// Asynchronously retrieves a collection of plan hash entries from the backup service.
        /// </summary>
        /// <remarks>This method performs a network request to the remote service. The returned task
        /// result may be <see langword="null"/> if an error occurs during retrieval, rather than throwing an
        /// exception. Callers should check for a <see langword="null"/> result and handle any potential errors
        /// gracefully.</remarks>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of PlanHash from the
        /// backup. Returns <see langword="null"/> if the list cannot be obtained due to an error.</returns>
        public static async Task<List<PlanHash>> GetAllPlanHashes()
        {
            try
            {
                return await ApiClient.GetAsync<List<PlanHash>>($"plans/hashes");
            }
            catch
            {
                ConnectionManager.Instance.HandleConnectionLost();
                return null;
            }
        }

        /// <summary>
        /// Applies a server delta: hard-deletes the removed plans, then downloads only the changed plans
        /// whose local hash differs.
        /// </summary>
        public static async Task ApplyDeltaAsync(SyncDelta<PlanHash> delta)
        {
            using var _total = PerfMetrics.Measure("provider.plan.applydelta");

            var changedIds = new HashSet<string>(delta.Changed.Select(h => h.Id));
            var deletedIds = delta.Deleted.Select(t => t.Id).Where(id => !changedIds.Contains(id)).Distinct().ToList();
            PlanService.HardDeleteUnlessModified(deletedIds);

            if (delta.Changed.Count == 0)
            {
                return;
            }

            var local = new Dictionary<string, string>();
            foreach (var h in PlanService.GetAllHashes())
            {
                local[h.Id] = h.Hash;
            }

            var pendingIds = PlanService.GetPendingPlanIds();
            var toDownload = delta.Changed
                .Where(h => !pendingIds.Contains(h.Id) && (!local.TryGetValue(h.Id, out var l) || l != h.Hash))
                .Select(h => h.Id)
                .Distinct()
                .ToList();
            PerfMetrics.Observe("provider.plan.applydelta.download.count", toDownload.Count);
            if (toDownload.Count == 0)
            {
                return;
            }

            using var gate = new SemaphoreSlim(4);
            var tasks = toDownload.Select(async id =>
            {
                await gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    return await ApiClient.GetAsync<Plan>($"plans/{id}").ConfigureAwait(false);
                }
                finally
                {
                    gate.Release();
                }
            }).ToList();
            var downloaded = await Task.WhenAll(tasks).ConfigureAwait(false);

            using (PerfMetrics.Measure("provider.plan.applydelta.store"))
            {
                foreach (var plan in downloaded)
                {
                    if (plan != null)
                    {
                        PlanService.SetPlan(plan);
                    }
                }
            }
            Log.Information("[PlanProvider] Incremental: {Downloaded} plans downloaded, {Deleted} removed", toDownload.Count, deletedIds.Count);
        }

        /// <summary>
        /// Uploads local changes, then compares local and remote plan hashes, removes stale local plans
        /// and downloads the plans that differ.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation. The task result is <see langword="true"/> if the local
        /// changes were uploaded and the comparison succeeded; otherwise, <see langword="false"/>.</returns>
        public static async Task<bool> SyncAll()
        {
            using var _total = PerfMetrics.Measure("provider.plan.syncall.total");

            var localSyncSuccess = await SyncLocalChanges();
            Log.Information("[PlanProvider] SyncAll: SyncLocalChanges returned {Success}", localSyncSuccess);

            try
            {
                using (PerfMetrics.Measure("provider.plan.syncall.preparemd5"))
                {
                    await PlanService.PrepareMD5();
                }

                List<PlanHash> plansHashesLocal;
                List<PlanHash> plansHashesExternal;
                Task<List<PlanHash>> localTask;
                Task<List<PlanHash>> remoteTask;
                using (PerfMetrics.Measure("provider.plan.syncall.hashes.dispatch"))
                {
                    localTask = Task.Run(() =>
                    {
                        using var _launch = PerfMetrics.Measure("provider.plan.syncall.local.hashes");
                        return PlanService.GetAllHashes();
                    });
                    remoteTask = Task.Run(async () =>
                    {
                        using var _launch = PerfMetrics.Measure("provider.plan.syncall.remote.hashes");
                        return await GetAllPlanHashes();
                    });
                }
                using (PerfMetrics.Measure("provider.plan.syncall.hashes.await"))
                {
                    await Task.WhenAll(localTask, remoteTask);
                    plansHashesLocal = localTask.Result;
                    plansHashesExternal = remoteTask.Result;
                }

                if (plansHashesExternal == null)
                {
                    throw new Exception("No external MD5 hashes.");
                }

                var externalIds = new HashSet<string>(plansHashesExternal.Count);
                foreach (var p in plansHashesExternal)
                {
                    externalIds.Add(p.Id);
                }

                var localSet = new HashSet<(string Id, string Hash)>(plansHashesLocal.Count);
                foreach (var p in plansHashesLocal)
                {
                    localSet.Add((p.Id, p.Hash));
                }

                var plansToDownload = new List<string>();
                using (PerfMetrics.Measure("provider.plan.syncall.diff"))
                {
                    var pending = PlanService.GetPendingPlanIds();
                    foreach (var p in plansHashesExternal)
                    {
                        if (!localSet.Contains((p.Id, p.Hash)) && !pending.Contains(p.Id))
                        {
                            plansToDownload.Add(p.Id);
                        }
                    }
                }
                PerfMetrics.Observe("provider.plan.syncall.missing.count", plansToDownload.Count);

                var orphansToRemove = new List<string>();
                using (PerfMetrics.Measure("provider.plan.syncall.orphan.diff"))
                {
                    foreach (var localPlanId in PlanService.GetAllCleanLocalPlanIds())
                    {
                        if (!externalIds.Contains(localPlanId))
                        {
                            orphansToRemove.Add(localPlanId);
                        }
                    }
                }
                PerfMetrics.Observe("provider.plan.syncall.orphan.count", orphansToRemove.Count);

                Log.Information("[PlanProvider] SyncAll: {MissingCount} plans to download, {OrphanCount} stale local plans to remove",
                    plansToDownload.Count, orphansToRemove.Count);

                if (orphansToRemove.Count > 0)
                {
                    using (PerfMetrics.Measure("provider.plan.syncall.orphan.cleanup"))
                    {
                        PlanService.HardDeleteByIds(orphansToRemove);
                    }
                }

                using (PerfMetrics.Measure("provider.plan.syncall.download"))
                {
                    foreach (var planId in plansToDownload)
                    {
                        var plan = await ApiClient.GetAsync<Plan>($"plans/{planId}");
                        if (plan != null)
                        {
                            PlanService.SetPlan(plan);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[PlanProvider] SyncAll: error during plan hash comparison/download");
                ConnectionManager.Instance.HandleConnectionLost();
                return false;
            }
            return localSyncSuccess;
        }

        // One upload at a time per plan: overlapping PUTs (e.g. the undo-registry
        // disk checkpoint plus the regular save) race at the server and the older
        // payload can win, silently losing the newest strokes.
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _uploadGates = new();

        // Cap how long a plan refresh may hold a locally stored copy hostage; a stalled
        // remote request must never freeze the open/switch flow.
        private static readonly TimeSpan OpenWithLocalCopyTimeout = TimeSpan.FromSeconds(4);
    }
}
