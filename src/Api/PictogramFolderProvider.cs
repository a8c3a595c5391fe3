using ObriZa.Entities;
using ObriZa.LocalStorage;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObriZa.Api;

public class PictogramFolderProvider
{
    /// <summary>
    /// Pushes locally modified folders and pending deletions before any server call.
    /// </summary>
    private static async Task SyncLocalChanges()
    {
        using var _ = ObriZa.Diagnostics.PerfMetrics.Measure("provider.pictogramfolder.synclocal");
        var syncService = new Shared.SyncService();

        var modifiedFolders = PictogramFolderService.GetAllModifiedPictogramFolders();
        var elementsToDeleteIds = PictogramFolderService.GetAllDeletedPictogramFolderIds();
        await syncService.SyncEntities("pictogram-folders", elementsToDeleteIds, modifiedFolders);
    }

    public static async Task CreateOrUpdate(PictogramFolder pictogramFolder)
    {
        await SyncLocalChanges();

        try
        {
            await ApiClient.PutAsync<object>($"pictogram-folders/{pictogramFolder.Id}", pictogramFolder);
        }
        catch
        {
            Console.WriteLine("Error syncing pictogram folders.");
            // Kept locally with a pending flag; the next SyncLocalChanges sends it.
            PictogramFolderService.UpdatePictogramFolder(pictogramFolder, true);
        }
    }

    public static async Task<List<PictogramFolder>> GetAll()
    {
        using var _total = ObriZa.Diagnostics.PerfMetrics.Measure("provider.pictogramfolder.getall.total");
        await SyncLocalChanges();

        try
        {
            var pictogramFolders = await ApiClient.GetAsync<List<PictogramFolder>>("pictogram-folders");
            // The server list replaces the local cache.
            PictogramFolderService.SetPictogramFolders(pictogramFolders);
            return pictogramFolders;
        }
        catch
        {
            return PictogramFolderService.GetAllPictogramFolders();
        }
    }

    public static async Task DeletePictogramFolder(string pictogramFolderId)
    {
        await SyncLocalChanges();

        try
        {
            await ApiClient.DeleteIdsAsync("pictogram-folders", new List<string> { pictogramFolderId });
            PictogramFolderService.DeletePictogramFolder(pictogramFolderId, false);
        }
        catch
        {
            // Kept as a pending delete for the next SyncLocalChanges.
            PictogramFolderService.DeletePictogramFolder(pictogramFolderId, true);
            Console.WriteLine($"Error deleting pictogram folder {pictogramFolderId}");
        }
    }
}
