using Newtonsoft.Json;

namespace ObriZa.Entities;

public class User
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("username")]
    public string Username { get; set; }

    [JsonProperty("signatureImage")]
    public byte[]? SignatureImage { get; set; }

    /// <summary>Comma-separated role names, e.g. "admin" or "manager".</summary>
    [JsonProperty("roles")]
    public string Roles { get; set; } = "";

    [JsonProperty("canAccessAllProjects")]
    public bool CanAccessAllProjects { get; set; }

    [JsonProperty("allowedProjectIds")]
    public List<string>? AllowedProjectIds { get; set; }

    [JsonProperty("isDeactivated")]
    public bool IsDeactivated { get; set; }

    /// <summary>When the user's app last reported a finished sync (UserProvider.ReportSyncConfirmation), in local time.</summary>
    [JsonProperty("lastSyncAt")]
    public DateTime? LastSyncAt { get => lastSyncAt; set => lastSyncAt = value?.ToLocalTime(); }
    private DateTime? lastSyncAt;

    /// <summary>The app version reported with that sync.</summary>
    [JsonProperty("appVersion")]
    public string? AppVersion { get; set; }

    public bool isAdmin() => HasRole("admin");

    /// <summary>Managers and admins may grant users access to projects.</summary>
    public bool canManageProjectAccess() => isAdmin() || HasRole("manager");

    private bool HasRole(string role) =>
        (Roles ?? "").Split(',', ';', ' ').Any(r => r.Trim().Equals(role, StringComparison.OrdinalIgnoreCase));
}
