using Newtonsoft.Json;
using ObriZa.LocalStorage;

namespace ObriZa.Entities;

/// <summary>A print template (afdruktemplate): a plan file laid out on one page.</summary>
public class Template
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("data")]
    public byte[]? Data { get; set; }

    /// <summary>0 = horizontal (liggend), otherwise vertical (staand).</summary>
    [JsonProperty("orientation")]
    public int Orientation { get; set; }

    /// <summary>Paper format: A4, A3, A2, A1 or A0.</summary>
    [JsonProperty("format")]
    public string Format { get; set; }

    public Template()
    {
    }

    public Template(TemplateLocal t)
    {
        Id = t.Id;
        Name = t.Name;
        Data = t.Data;
        Orientation = t.Orientation;
        Format = t.Format;
    }

    public string GetDescription()
    {
        return $"{Name} ({Format} {(Orientation == 0 ? "liggend" : "staand")})";
    }

    public PlanPagina GetPagina()
    {
        return PlanPagina.GetPlanPagina(Format, Orientation);
    }
}
