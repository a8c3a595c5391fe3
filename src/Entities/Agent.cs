using Newtonsoft.Json;
using ObriZa.LocalStorage;

namespace ObriZa.Entities;

/// <summary>An opdrachtgever; its logo is printed on the plans.</summary>
public class Agent
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("image")]
    public byte[]? Image { get; set; }

    public Agent()
    {
    }

    public Agent(AgentLocal a)
    {
        Id = a.Id;
        Name = a.Name;
        Image = a.Image;
    }
}
