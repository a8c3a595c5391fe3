using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObriZa.LocalStorage;

namespace ObriZa.Entities;

public class Address
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("projectId")]
    public string ProjectId { get; set; }

    [JsonProperty("street")]
    public string Street { get; set; }

    [JsonProperty("number")]
    public string Number { get; set; }

    [JsonProperty("postCode")]
    public string PostCode { get; set; }

    [JsonProperty("municipality")]
    public string Municipality { get; set; }

    /// <summary>
    /// Raw capakey parcel JSON; null or empty when the parcel was never looked up.
    /// </summary>
    [JsonProperty("lotJson")]
    public string? LotJson { get; set; }

    /// <summary>Lambert-72 position; 0 means not geolocated.</summary>
    [JsonProperty("l72X")]
    public decimal L72X { get; set; }

    [JsonProperty("l72Y")]
    public decimal L72Y { get; set; }

    [JsonProperty("createdAt")]
    public DateTime CreatedAt { get; set; }

    [JsonProperty("updatedAt")]
    public DateTime UpdatedAt { get; set; }

    [JsonProperty("activePlanId")]
    public string? ActivePlanId { get; set; }

    [JsonProperty("activePlanSetAt")]
    public DateTime? ActivePlanSetAt { get; set; }

    public Address()
    {
    }

    public Address(AddressLocal a)
    {
        CopyFrom(a);
    }

    /// <summary>Copies every stored field of another address.</summary>
    protected void CopyFrom(Address a)
    {
        Id = a.Id;
        ProjectId = a.ProjectId;
        Street = a.Street;
        Number = a.Number;
        PostCode = a.PostCode;
        Municipality = a.Municipality;
        LotJson = a.LotJson;
        L72X = a.L72X;
        L72Y = a.L72Y;
        CreatedAt = a.CreatedAt;
        UpdatedAt = a.UpdatedAt;
        ActivePlanId = a.ActivePlanId;
        ActivePlanSetAt = a.ActivePlanSetAt;
    }

    public MapVec GetPos()
    {
        return new MapVec(L72X, L72Y);
    }

    /// <summary>
    /// The parcel's capakey from LotJson, or null when no (readable) parcel is stored.
    /// </summary>
    public string? GetLotNr()
    {
        if (string.IsNullOrEmpty(LotJson)) return null;
        try
        {
            return JObject.Parse(LotJson)["capakey"]?.ToString();
        }
        catch
        {
            return null;
        }
    }

    public string GetOneLineDescription()
    {
        return $"{Street} {Number}, {PostCode} {Municipality}".Trim(',', ' ');
    }
}
