/*
 * Folder entity that nests pictogram folders into a tree.
 */
using System.Net.Http;
using System.Net.Http.Json;
using ObriZa.LocalStorage;

namespace ObriZa.Entities;

public class PictogramFolder : DBObject
{
    /// <summary>
    /// Null marks a top-level folder.
    /// </summary>
    public string? ParentFolderId { get; set; }
    public string Name { get; set; }

    public PictogramFolder()
    {
    }

    /// <summary>
    /// Copies id, name and parent from a locally stored folder.
    /// </summary>
    public PictogramFolder(PictogramFolderLocal f)
    {
        Id = f.Id;
        Name = f.Name;
        ParentFolderId = f.ParentFolderId;
    }

}
