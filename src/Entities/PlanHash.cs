using Newtonsoft.Json;

namespace ObriZa.Entities;

public class PlanHash
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("hash")]
    public string Hash { get; set; }
}
