using Newtonsoft.Json;

namespace ObriZa.Entities;

/// <summary>An address in the trash (prullenbak).</summary>
public class DeletedAddress
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("label")]
    public string Label { get; set; } = "";
}
