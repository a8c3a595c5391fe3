/*
 * Keeps the local plan store and the server's plans in step, and serves plans to callers from
 * whichever side holds the current copy. Saves are written locally first and uploaded only when
 * online; a plan whose upload fails keeps its modified mark so SyncLocalChanges can push it later.
 * SyncAll first pushes local changes, then compares per-plan hashes from both sides, removes clean
 * local plans the server no longer lists, and downloads plans whose hash is absent or different
 * locally. Plans still marked modified are never downloaded over, and orphan removal only
 * considers ids from GetAllCleanLocalPlanIds. Several failure paths call
 * ConnectionManager.Instance.HandleConnectionLost and fall back to local data, null or false.
 */
using ObriZa.Api;
using ObriZa.Api.Shared;
using ObriZa.Entities;
using ObriZa.Diagnostics;
using ObriZa.LocalStorage;
using Serilog;

namespace ObriZa;

public static class PlanProvider
{
    /// <summary>
    /// Pushes local edits and deletions, then clears only the marks the server confirmed, so failed
    /// plans stay queued for the next call. Ids that SyncErrorStore reports as dead-lettered or
    /// backing off are left out of this attempt. The result is the overall flag from
    /// SyncEntitiesDetailed.
    /// </summary>
    private static async Task<bool> SyncLocalChanges()
    {
        using var _ = PerfMetrics.Measure("provider.plan.synclocal");

        var syncService = new SyncService();
        var localModifiedPlans = PlanService.GetAllModifiedPlans();
        var localDeletedPlanIds = PlanService.GetAllDeletedPlanIds();
        var skipIds = SyncErrorStore.GetDeadLetteredIds("plan");
        // UnionWith merges the backing-off ids into the dead-lettered set, giving one skip set for
        // both lists.
        skipIds.UnionWith(SyncErrorStore.GetBackingOffIds("plan"));
        if (skipIds.Count > 0)
        {
            // The logged skip count covers modified plans only; for example 5 modified with 2
            // skipped logs 2, however many deletions were skipped.
            var before = localModifiedPlans.Count;
            localModifiedPlans = localModifiedPlans.Where(p => !skipIds.Contains(p.Id)).ToList();
            localDeletedPlanIds = localDeletedPlanIds.Where(id => !skipIds.Contains(id)).ToList();
            Log.Information("[PlanProvider] SyncLocalChanges: skipping {SkipCount} plan(s) (dead-lettered or backing off)",
                before - localModifiedPlans.Count);
        }
        Log.Information("[PlanProvider] SyncLocalChanges: {ModifiedCount} modified, {DeletedCount} deleted",
            localModifiedPlans.Count, localDeletedPlanIds.Count);
        var (overallSyncSuccess, confirmedDeletedIds, confirmedModifiedIds, failedIds) = await syncService
            .SyncEntitiesDetailed<Plan>("plans", localDeletedPlanIds, localModifiedPlans);

        if (confirmedDeletedIds.Count > 0)
        {
            // Unconfirmed deletions stay in the local deleted list and are sent again on the next
            // sync.
            PlanService.RemoveDeletedByIds(confirmedDeletedIds);
        }

        if (confirmedModifiedIds.Count > 0)
        {
            PlanService.ClearModifiedByIds(confirmedModifiedIds);
        }

        if (failedIds.Count > 0)
        {
            Log.Warning("[PlanProvider] SyncLocalChanges: {FailedCount} plans failed to sync: {FailedIds}",
                failedIds.Count, string.Join(", ", failedIds));
        }

        return overallSyncSuccess;
    }

    /// <summary>
    /// Pushes queued edits without the hash comparison and download that SyncAll adds.
    /// </summary>
    public static Task<bool> UploadPendingAsync() => SyncLocalChanges();

    public static async Task<List<DeletedPlan>?> GetDeletedAsync()
    {
        try
        {
            return await ApiClient.GetAsync<List<DeletedPlan>>("plans/deleted");
        }
        catch (Exception ex)
        {
            // Failure is logged and reported as null; this path does not mark the connection as
            // lost.
            Log.Warning(ex, "[PlanProvider] Could not load deleted plans");
            return null;
        }
    }

    public static async Task<bool> RestoreAsync(string planId)
    {
        try
        {
            await ApiClient.PostAsync<object>($"plans/{planId}/restore", new { });
            // SyncAll reports problems through its return value, which is ignored here, so this
            // method returns true once the restore post succeeded.
            await SyncAll();
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PlanProvider] Could not restore plan {PlanId}", planId);
            return false;
        }
    }

    /// <summary>
    /// The plan view is serialized to a PlanFile byte array and stored on the plan with both state
    /// signatures, then saved through PlanUploadDataAsync. PlanUploadDataAsync catches upload
    /// errors, so checkpoint cleanup runs even when only the local write succeeded.
    /// </summary>
    public static async Task OverWritePlanFromPlanView(Plan dbplan, PlanView pv)
    {
        var planFile = new PlanFile();
        planFile.FromPlan(pv);
        var fileData = planFile.GetByteArray();

        dbplan.Data = fileData;
        dbplan.ExistingStateSignature = pv.planData.ExistingStateSignature;
        dbplan.DesignedStateSignature = pv.planData.DesignedStateSignature;
        // ??= keeps an existing owner; only a null UserId is filled, and it stays null when no
        // user is logged in.
        dbplan.UserId ??= Global.Config.CurrentUser is null ? null : Global.Config.CurrentUser.Id;

        await PlanUploadDataAsync(dbplan);
        PlanCheckpointService.CleanUpCheckpointsForPlan(pv.planId);
    }

    public static async Task PlanUploadDataAsync(Plan plan)
    {
        using var _total = PerfMetrics.Measure("save.total");
        using (PerfMetrics.Measure("save.localwrite"))
        {
            // The local write comes first so the edit survives being offline or a failed upload.
            PlanService.UpdatePlan(plan, true);
        }

        if (!ConnectionManager.Instance.IsOnline)
        {
            Log.Information("[PlanProvider] Plan {PlanId} saved locally; offline, upload queued", plan.Id);
            return;
        }

        try
        {
            using (PerfMetrics.Measure("save.upload.wire"))
            {
                await ApiClient.PutAsync<object>($"plans/{plan.Id}", plan);
            }
            // The modified mark is cleared only after the PUT returns without throwing.
            PlanService.ClearModifiedByIds(new List<string> { plan.Id });
            PerfMetrics.Count("save.upload.ok");
        }
        catch (Exception ex)
        {
            // The modified mark is left in place so SyncLocalChanges retries the upload, and the
            // connection is treated as lost.
            PerfMetrics.Count("save.upload.failed");
            Log.Warning(ex,
                "[PlanProvider] Plan {PlanId} saved locally but upload failed; left queued",
                plan.Id);
            ConnectionManager.Instance.HandleConnectionLost();
        }
    }

    public static async Task<List<Plan>> GetAllLocalPlansForAddress(string addressId)
    {
        // Awaits a finished task only to keep the async signature; the lookup itself is a
        // synchronous local read.
        await Task.CompletedTask;
        return PlanService.GetAllAddressPlans(addressId);
    }

    public static async Task<Plan?> GetLatestPlanForAddress(Address address)
    {
        using var _ = PerfMetrics.Measure("provider.plan.getlatest.total");
        // GetAllPlansForAddress can return null for an empty server list, hence the null check
        // below.
        var allPlans = await GetAllPlansForAddress(address.Id.ToString());
        if (allPlans is null || allPlans.Count == 0)
            return new Plan(address);
        // Sorts in place by ascending UpdatedAt, so with values t1 < t2 Last returns the t2 plan.
        allPlans.Sort((x, y) => DateTime.Compare(x.UpdatedAt, y.UpdatedAt));
        return allPlans.Last();
    }

    public static async Task<List<Plan>> GetAllPlansForAddress(string addressId)
    {
        using var _total = PerfMetrics.Measure("provider.plan.getallforaddress.total");
        // If this address has unsynced local plans, prefer the local copies.
        var localPlans = PlanService.GetAllAddressPlansNonDeletedLocal(addressId);
        // A single plan with a non-null ModifiedAt is enough to skip the server entirely for this
        // address.
        if (localPlans.Any(p => p.ModifiedAt is not null))
        {
            PerfMetrics.Count("provider.plan.getallforaddress.local.pending");
            Log.Information("[PlanProvider] Address {AddressId} has unsynced local plans; serving local copies", addressId);
            // The result comes from GetAllAddressPlans rather than the non-deleted list just
            // checked.
            return PlanService.GetAllAddressPlans(addressId);
        }
        try
        {
            List<Plan>? plans;
            using (PerfMetrics.Measure("provider.plan.getallforaddress.api"))
            {
                plans = await ApiClient.GetAsync<List<Plan>>($"plans?addressId={addressId}");
            }
            // A null or empty server list is returned as null through null!, not as an empty list.
            if (plans is null || plans.Count == 0) return null!;
            return plans;
        }
        catch
        {
            // Any exception, not only a network error, is treated as a lost connection and
            // answered from local storage.
            ConnectionManager.Instance.HandleConnectionLost();
            using (PerfMetrics.Measure("provider.plan.getallforaddress.local.fallback"))
            {
                return PlanService.GetAllAddressPlans(addressId);
            }
        }
    }

    /// <summary>
    /// The bool tells whether the request succeeded: (null, true) means the server had no history,
    /// (null, false) means the request failed.
    /// </summary>
    public static async Task<(List<Plan>?, bool)> GetAllPlanHistoriesAsync(string addressId)
    {
        try
        {
            var plans = await ApiClient.GetAsync<List<Plan>>($"plans/history?addressId={addressId}");
            if (plans is null || plans.Count == 0) return (null, true);
            return (plans, true);
        }
        catch
        {
            return (null, false);
        }
    }

    public static async Task<List<PlanHash>> GetAllPlanHashes()
    {
        try
        {
            return await ApiClient.GetAsync<List<PlanHash>>("plans/hashes");
        }
        catch
        {
            ConnectionManager.Instance.HandleConnectionLost();
            // Returns null on failure; SyncAll turns that null into an exception.
            return null!;
        }
    }

    public static async Task<bool> SyncAll()
    {
        using var _total = PerfMetrics.Measure("provider.plan.syncall.total");
        // Pushing first means plans uploaded now lose their modified mark and the server hashes
        // fetched below already include them.
        var localSyncSuccess = await SyncLocalChanges();
        Log.Information("[PlanProvider] SyncAll: SyncLocalChanges returned {Success}", localSyncSuccess);

        try
        {
            // PrepareMD5 finishes before GetAllHashes starts reading local hashes.
            using (PerfMetrics.Measure("provider.plan.syncall.preparemd5")) await PlanService.PrepareMD5();

            // Compute local hashes and fetch remote hashes in parallel
            Task<List<PlanHash>> localHashTask, remotePlanHashesTask;
            using (PerfMetrics.Measure("provider.plan.syncall.hashes.dispatch"))
            {
                localHashTask = Task.Run(() =>
                {
                    using (PerfMetrics.Measure("provider.plan.syncall.local.hashes"))
                        return PlanService.GetAllHashes();
                });
                remotePlanHashesTask = Task.Run(async () =>
                {
                    using (PerfMetrics.Measure("provider.plan.syncall.remote.hashes"))
                        return await GetAllPlanHashes();
                });
            }

            List<PlanHash> planHashes, externalPlanHashes;
            using (PerfMetrics.Measure("provider.plan.syncall.hashes.await"))
            {
                await Task.WhenAll(localHashTask, remotePlanHashesTask);
                planHashes = localHashTask.Result;
                externalPlanHashes = remotePlanHashesTask.Result;
            }

            // Throwing here sends a failed remote fetch to the catch block, so an unavailable
            // server list never marks every clean local plan as an orphan.
            if (externalPlanHashes is null) throw new Exception("No external MD5 hashes.");

            // Pre-build server plans lookup set
            var serverPlanIds = new HashSet<string>(externalPlanHashes.Count);
            foreach (var eph in externalPlanHashes)
                serverPlanIds.Add(eph.Id);

            // Pre-build local plans lookup tuples (Id + Hash)
            var localPlanLookup = new HashSet<(string Id, string Hash)>(planHashes.Count);
            foreach (var ph in planHashes)
                localPlanLookup.Add((ph.Id, ph.Hash));

            // Identify plans missing locally or with mismatched MD5 hash
            var missingPlans = new List<string>();
            using (PerfMetrics.Measure("provider.plan.syncall.diff"))
            {
                // Plans still marked modified locally keep their unsent edits and are not downloaded.
                var localModifiedIds = new HashSet<string>(PlanService.GetAllModifiedPlans().Select(p => p.Id));
                foreach (var eph in externalPlanHashes)
                {
                    // Example: server lists (A,h1) and (B,h2), local holds (A,h1) and (B,h3); only
                    // B is downloaded, and not even B if it is still marked modified locally.
                    if (!localModifiedIds.Contains(eph.Id) && !localPlanLookup.Contains((eph.Id, eph.Hash)))
                        missingPlans.Add(eph.Id);
                }
            }
            PerfMetrics.Observe("provider.plan.syncall.missing.count", missingPlans.Count);

            // Delete orphan local plans that no longer exist on the server.
            // Only applies to plans not modified locally so in-flight uploads aren't clobbered.
            var serverPlanIdsSet = serverPlanIds;
            var orphanPlanIds = new List<string>();
            using (PerfMetrics.Measure("provider.plan.syncall.orphan.diff"))
            {
                foreach (var localId in PlanService.GetAllCleanLocalPlanIds())
                {
                    // Example: clean local plans C and D with the server listing only C and E
                    // gives D as the only orphan.
                    if (!serverPlanIdsSet.Contains(localId))
                        orphanPlanIds.Add(localId);
                }
            }
            PerfMetrics.Observe("provider.plan.syncall.orphan.count", orphanPlanIds.Count);

            Log.Information("[PlanProvider] SyncAll: {MissingCount} plans to download, {OrphanCount} stale local plans to remove",
                missingPlans.Count, orphanPlanIds.Count);

            if (orphanPlanIds.Count > 0)
            {
                using (PerfMetrics.Measure("provider.plan.syncall.orphan.cleanup"))
                {
                    // Orphans are hard-deleted before any download begins.
                    PlanService.HardDeleteByIds(orphanPlanIds);
                }
            }

            using (PerfMetrics.Measure("provider.plan.syncall.download"))
            {
                foreach (var id in missingPlans)
                {
                    // Downloads run one at a time; an exception abandons the rest, while plans
                    // already stored by SetPlan remain, and a null response is skipped.
                    var plan = await ApiClient.GetAsync<Plan>($"plans/{id}");
                    if (plan is not null)
                        PlanService.SetPlan(plan);
                }
            }

            // Reports the push phase's result, since reaching here means the hash comparison and
            // downloads completed.
            return localSyncSuccess;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PlanProvider] SyncAll: error during plan hash comparison/download");
            ConnectionManager.Instance.HandleConnectionLost();
            return false;
        }
    }
}
