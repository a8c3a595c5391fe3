using Newtonsoft.Json;
using ObriZa.LocalStorage;
using System.Security.Cryptography;

namespace ObriZa.Entities;

public class Plan
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("addressId")]
    public string AddressId { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>The deskundige (author) of the plan.</summary>
    [JsonProperty("userId")]
    public string? UserId { get; set; }

    /// <summary>Zipped plan file (DATA.json + resources.txt).</summary>
    [JsonProperty("data")]
    public byte[]? Data { get; set; }

    [JsonProperty("existingStateSignature")]
    public byte[]? ExistingStateSignature { get; set; }

    [JsonProperty("designedStateSignature")]
    public byte[]? DesignedStateSignature { get; set; }

    [JsonProperty("revisionNumber")]
    public int? RevisionNumber { get; set; }

    [JsonProperty("createdAt")]
    public DateTime CreatedAt { get; set; }

    [JsonProperty("updatedAt")]
    public DateTime UpdatedAt { get; set; }

    [JsonProperty("md5")]
    public string? Md5 { get; set; }

    /// <summary>0 = the original plan, N = revision N.</summary>
    [JsonProperty("revision")]
    public int Revision => RevisionNumber ?? 0;

    /// <summary>Which signatures the plan carries, for the revision list.</summary>
    [JsonIgnore]
    public string Signatures => string.Join(", ", new[]
    {
        ExistingStateSignature?.Length > 0 ? "Bestaande toestand" : null,
        DesignedStateSignature?.Length > 0 ? "Ontworpen toestand" : null,
    }.Where(s => s != null));

    public Plan()
    {
    }

    /// <summary>
    /// A new, empty original plan for the address, by the current user.
    /// </summary>
    public Plan(Address address)
    {
        Id = Guid.NewGuid().ToString();
        AddressId = address.Id;
        Name = Revisions.Name(0);
        UserId = Global.Config?.CurrentUser?.Id;
        CreatedAt = DateTime.UtcNow;
        UpdatedAt = CreatedAt;
    }

    public Plan(PlanLocal p)
    {
        Id = p.Id;
        AddressId = p.AddressId;
        Name = p.Name;
        UserId = p.UserId;
        Data = p.Data;
        ExistingStateSignature = p.ExistingStateSignature;
        DesignedStateSignature = p.DesignedStateSignature;
        RevisionNumber = p.RevisionNumber;
        CreatedAt = p.CreatedAt;
        UpdatedAt = p.UpdatedAt;
        Md5 = p.Md5;
    }

    /// <summary>
    /// Sets Md5 to the lower-case hex MD5 of Data (null without data).
    /// </summary>
    public void CalcMD5()
    {
        Md5 = Data == null ? null : Convert.ToHexStringLower(MD5.HashData(Data));
    }
}
