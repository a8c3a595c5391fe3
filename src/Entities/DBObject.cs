using Newtonsoft.Json;

namespace ObriZa.Entities;

public class DBObject
{
    [JsonProperty("id")]
    public string Id { get; set; }
}
