using ObriZa.Entities;
using System.Collections.Generic;

namespace ObriZa.Config
{
    /// <summary>
    /// In-memory runtime configuration.
    /// Server connection values are NOT here.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// Read by the title block as the fallback when TitleBlockLines is null.
        /// </summary>
        public string? CompanyName { get; set; }

        /// <summary>
        /// Lines shown in the DWG title box (company name, address, etc.).
        /// Populated from the server title_block_lines field. Falls back to CompanyName.
        /// </summary>
        public List<string>? TitleBlockLines { get; set; }

        /// <summary>
        /// The server _id of this instance's active map row.
        /// Null       = setup not complete — BackgroundSyncService won't run.
        /// "" (empty) = connected but no map assigned yet.
        /// non-empty  = connected, syncing normally.
        /// </summary>
        public string? MapId { get; set; }

        /// <summary>
        /// JSON-RPC API path, discovered at login.
        /// Non-empty whenever bearerToken is set — both are refreshed together.
        /// </summary>
        public string ApiBasePath { get; set; }

        /// <summary>The currently logged-in user. Null if not signed in this session.</summary>
        public User? CurrentUser { get; set; }

        /// <summary>Bearer token from the most recent successful login. Null = not authenticated.</summary>
        public string? BearerToken { get; set; }

        /// <summary>Version string loaded at startup, used to check for updates.</summary>
        public string AppVersionString { get; set; }

        /// <summary>Addresses of the geo services (WMTS, geolocation v4/v2, parcels, GRB WFS); null keeps the built-in public one.</summary>
        public string? WmtsUrl { get; set; }
        public string? GeolocationUrl { get; set; }
        public string? GeolocationV2Url { get; set; }
        public string? ParcelUrl { get; set; }
        public string? WfsUrl { get; set; }
    }
}
