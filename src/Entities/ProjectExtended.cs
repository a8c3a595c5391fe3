using Newtonsoft.Json;

namespace ObriZa.Entities;

/// <summary>A project row of the project list.</summary>
public class ProjectExtended : Project
{
    [JsonProperty("addressCount")]
    public int AddressCount { get; set; }

    public string AgentName { get; set; }
}
