using Newtonsoft.Json;
using ObriZa.LocalStorage;

namespace ObriZa.Entities;

public class Project
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("number")]
    public string? Number { get; set; }

    /// <summary>The opdrachtgever (agent) of the project.</summary>
    [JsonProperty("agentId")]
    public string? AgentId { get; set; }

    [JsonProperty("isArchived")]
    public bool? IsArchived { get; set; }

    [JsonProperty("createdAt")]
    public DateTime? CreatedAt { get; set; }

    [JsonProperty("updatedAt")]
    public DateTime UpdatedAt { get; set; }

    public Project()
    {
    }

    public Project(ProjectLocal p)
    {
        Id = p.Id;
        Name = p.Name;
        Number = p.Number;
        AgentId = p.AgentId;
        IsArchived = p.IsArchived;
        CreatedAt = p.CreatedAt;
        UpdatedAt = p.UpdatedAt;
    }
}
