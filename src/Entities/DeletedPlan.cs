using Newtonsoft.Json;

namespace ObriZa.Entities;

/// <summary>A plan in the trash (prullenbak).</summary>
public class DeletedPlan
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("label")]
    public string Label { get; set; } = "";
}
