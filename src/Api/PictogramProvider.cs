/*
 * Server access for pictograms with a local fallback. Each public call except GetAllOffline first
 * pushes pending local changes through SyncService, then calls the API. On an exception it reads
 * from or writes to PictogramService's local store instead, which successful GetAll calls refresh.
 */
using ObriZa.Entities;
using ObriZa.LocalStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObriZa.Api;

public class PictogramProvider
{
    /// <summary>
    /// Sends the locally modified pictograms and the ids marked deleted in one SyncService pass;
    /// the boolean result is ignored, so the request that follows still runs if the push failed.
    /// </summary>
    private static async Task SyncLocalChanges()
    {
        using var _ = ObriZa.Diagnostics.PerfMetrics.Measure("provider.pictogram.synclocal");
        var syncService = new Shared.SyncService();

        var modifiedPictograms = PictogramService.GetAllModifiedPictograms();

        var elementsToDeleteIds = PictogramService.GetAllDeletedPictogramIds();
        await syncService.SyncEntities("pictograms", elementsToDeleteIds, modifiedPictograms);
    }

    public static async Task CreateOrUpdate(Pictogram pictogram)
    {
        await SyncLocalChanges();

        try
        {
            // The upsert endpoint takes an array, so the single pictogram is wrapped in a
            // one-element array.
            await ApiClient.PutAsync<object>("pictograms/upsert", new[] { pictogram });
        }
        catch
        {
            Console.WriteLine("Error syncing agents.");
            PictogramService.UpdatePictogram(pictogram, false);
        }
    }

    public static async Task<List<Pictogram>> GetAll()
    {
        using var _total = ObriZa.Diagnostics.PerfMetrics.Measure("provider.pictogram.getall.total");
        // Pending local changes go up first, so they reach the server before the fetched list is
        // written over the local set.
        await SyncLocalChanges();

        try
        {
            List<Pictogram> pictograms;
            using (ObriZa.Diagnostics.PerfMetrics.Measure("provider.pictogram.getall.api"))
            {
                pictograms = await ApiClient.GetAsync<List<Pictogram>>("pictograms");
            }
            using (ObriZa.Diagnostics.PerfMetrics.Measure("provider.pictogram.getall.local.set"))
            {
                PictogramService.SetPictograms(pictograms);
            }
            return pictograms;
        }
        catch
        {
            using (ObriZa.Diagnostics.PerfMetrics.Measure("provider.pictogram.getall.local.fallback"))
            {
                // Any exception in the try, including one thrown by SetPictograms, ends up here
                // and returns the cached list.
                return PictogramService.GetAllPictograms();
            }
        }

    }

    // Retrieves the locally cached pictograms, e.g. while offline
    public static List<Pictogram> GetAllOffline()
    {
        return PictogramService.GetAllPictograms();
    }

    public static async Task<Pictogram?> GetById(string id)
    {
        await SyncLocalChanges();

        try
        {
            return await ApiClient.GetAsync<Pictogram?>($"pictograms/{id}");
        }
        catch
        {
            // When offline, fetch the pictogram from local storage
            var localPictograms = PictogramService.GetAllPictograms();
            // Returns null when no cached pictogram has the id; a null from the API is returned as
            // is without this lookup.
            return localPictograms.FirstOrDefault(p => p.Id == id);
        }
    }

    public static async Task DeletePictogram(string pictogramId)
    {

        await SyncLocalChanges();

        try
        {
            await ApiClient.DeleteIdsAsync("pictograms", new List<string> { pictogramId });
            PictogramService.DeletePictogram(pictogramId, false);
            Console.WriteLine($"Pictogram {pictogramId} deleted successfully.");
        }
        catch
        {
            PictogramService.DeletePictogram(pictogramId, true);
            Console.WriteLine($"Error deleting pictogram {pictogramId}");
        }
    }
}
