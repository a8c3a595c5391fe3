/*
 * Pushes local changes for one entity kind to the server and reports per-id outcomes. Deleted ids
 * go out first in a single batch call, then each modified entity is PUT to basePath/id one at a
 * time. Every success or failure is also recorded in SyncErrorStore under the singular entity type
 * from EntityTypeOf. SyncEntities wraps the detailed call for callers that only need the overall
 * flag.
 */
using ObriZa.LocalStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObriZa.Api.Shared;

internal class SyncService
{
    /// <summary>
    /// The flag is false if the batch delete or any PUT failed; FailedIds holds the whole delete
    /// batch when that call failed, plus each id whose PUT failed.
    /// </summary>
    internal async Task<(bool Success, List<string> SyncedDeleteIds, List<string> SyncedModifyIds, List<string> FailedIds)> SyncEntitiesDetailed<T>(
        string basePath,
        List<string> deletedEntityIds,
        List<T> modifiedEntities)
    {
        using var _total = ObriZa.Diagnostics.PerfMetrics.Measure("sync.entities.total");
        ObriZa.Diagnostics.PerfMetrics.Count($"sync.entities.call.{basePath}");
        ObriZa.Diagnostics.PerfMetrics.Observe("sync.entities.delete.count", deletedEntityIds?.Count ?? 0);
        ObriZa.Diagnostics.PerfMetrics.Observe("sync.entities.modify.count", modifiedEntities?.Count ?? 0);
        var syncedDeleteIds = new List<string>();
        var syncedModifyIds = new List<string>();
        var failedIds = new List<string>();
        bool allSuccess = true;

        Serilog.Log.Information("[SyncService] SyncEntities '{BasePath}': {DeleteCount} deletes, {ModifyCount} modifications",
            basePath, deletedEntityIds.Count, modifiedEntities.Count);

        // One batch call for all deleted ids.
        if (deletedEntityIds.Count > 0)
        {
            try
            {
                // All ids share one call, so the batch succeeds or fails as a whole and there is
                // no partial delete result.
                await Api.ApiClient.DeleteIdsAsync(basePath, deletedEntityIds);
                syncedDeleteIds.AddRange(deletedEntityIds);
                ObriZa.LocalStorage.SyncErrorStore.ClearMany(EntityTypeOf(basePath), deletedEntityIds);
                Serilog.Log.Information("[SyncService] '{BasePath}': batch delete succeeded for {Count} ids",
                    basePath, deletedEntityIds.Count);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[SyncService] '{BasePath}': batch delete FAILED for ids: {Ids}",
                    basePath, string.Join(", ", deletedEntityIds));
                failedIds.AddRange(deletedEntityIds);
                allSuccess = false;
                // Each id of the failed batch gets its own failure record, all carrying the same
                // exception.
                foreach (var deleteId in deletedEntityIds)
                {
                    ObriZa.LocalStorage.SyncErrorStore.RecordFailure(EntityTypeOf(basePath), deleteId, ex);
                }
            }
        }

        if (modifiedEntities.Count > 0)
        {
            foreach (var entity in modifiedEntities)
            {
                // The id is found by reflection: entities without a string Id property are skipped
                // without being counted as synced or failed, so they leave the success flag true.
                var idProperty = entity!.GetType().GetProperty("Id");
                if (idProperty == null || idProperty.PropertyType != typeof(string))
                {
                    continue;
                }
                var id = (string)idProperty.GetValue(entity)!;
                var url = $"{basePath}/{id}";

                // A failing PUT is caught per entity, so the rest of the list is still attempted.
                try
                {
                    await ApiClient.PutAsync<object>(url, entity);
                    syncedModifyIds.Add(id);
                    SyncErrorStore.Clear(EntityTypeOf(basePath), id);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "[SyncService] '{BasePath}': PUT FAILED for entity id={Id}",
                        basePath, id);
                    failedIds.Add(id);
                    allSuccess = false;
                    SyncErrorStore.RecordFailure(EntityTypeOf(basePath), id, ex);
                }
            }

            Serilog.Log.Information("[SyncService] '{BasePath}': {SuccessCount}/{TotalCount} modifications synced",
                basePath, syncedModifyIds.Count, modifiedEntities.Count);
        }

        return (allSuccess, syncedDeleteIds, syncedModifyIds, failedIds);
    }

    /// <summary>
    /// Maps the sync basePath ("templates", "projects", ...) onto the entity type
    /// string used by SyncErrorStore.
    /// </summary>
    private static string EntityTypeOf(string basePath)
    {
        // Worked example: "templates" and "pictograms" become "template" and "pictogram", a path
        // not ending in s is kept as is, and null or empty maps to "unknown".
        if (string.IsNullOrEmpty(basePath)) return "unknown";
        // strip a trailing 's' if present – pluralised basePaths map to singular types
        return basePath.EndsWith("s") ? basePath.Substring(0, basePath.Length - 1) : basePath;
    }

    internal async Task<bool> SyncEntities<T>(
        string basePath,
        List<string> deletedEntityIds,
        List<T> modifiedEntities)
    {
        var (success, _, _, _) = await SyncEntitiesDetailed(basePath, deletedEntityIds, modifiedEntities);
        return success;
    }
}
