/*
 * Pictogram record that Newtonsoft.Json serializes under lowercase property names; the second
 * constructor builds one from a PictogramLocal.
 */
using Newtonsoft.Json;
using ObriZa.LocalStorage;

namespace ObriZa.Entities;

public class Pictogram
{
    [JsonProperty("id")]
    public String? Id { get; set; }

    [JsonProperty("folderId")]
    public String? FolderId { get; set; }

    [JsonProperty("name")]
    public String Name { get; set; } = null!;

    [JsonProperty("thumb")]
    public byte[]? Thumb { get; set; }

    [JsonProperty("data")]
    public byte[]? Data { get; set; }

    public Pictogram()
    {
    }

    /// <summary>
    /// Copies the five values one by one. Thumb and Data are array references, so both objects
    /// share the same byte buffers.
    /// </summary>
    public Pictogram(PictogramLocal pictogramLocal)
    {
        Id = pictogramLocal.Id;
        FolderId = pictogramLocal.FolderId;
        Name = pictogramLocal.Name;
        Thumb = pictogramLocal.Thumb;
        Data = pictogramLocal.Data;
    }
}
