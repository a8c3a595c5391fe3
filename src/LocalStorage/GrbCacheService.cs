using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using ObriZa.DB;
using Serilog;

namespace ObriZa.LocalStorage
{
    /// <summary>
    /// Permanent cache of GRB responses keyed by local AddressId. The raw JSON
    /// is kept locally, indefinitely.
    ///
    /// Key invariants:
    ///   • One row per AddressId. Re-fetching a GRB overwrites the previous
    ///     cache entry.
    ///   • Failures are non-fatal — logged at Warning, never surfaced as an
    ///     exception to the caller.
    /// </summary>
    public class GrbCacheLocal
    {
        [Key]
        public string AddressId { get; set; } = string.Empty;
        public string RawJson { get; set; } = string.Empty;
        public DateTime FetchedAt { get; set; }
    }

    internal static class GrbCacheService
    {
        /// <summary>Read a cached GRB. Returns null (not throws) on cache miss.</summary>
        public static string? Get(string addressId)
        {
            // A null or empty id is a miss and never touches the database.
            if (string.IsNullOrEmpty(addressId)) return null;
            try
            {
                using var db = LocalDb.Lease();
                return db.GrbCache
                    .Where(g => g.AddressId == addressId)
                    .Select(g => g.RawJson)
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Cache read failures shouldn't block the caller.
                Log.Warning(ex, "[GrbCache] Could not read cache for {AddressId}", addressId);
                // Callers cannot tell a failed read from a cache miss, since both return null.
                return null;
            }
        }

        /// <summary>Write (or overwrite) a cached GRB. Empty responses are ignored.</summary>
        public static void Set(string addressId, string rawJson)
        {
            // Blank JSON is dropped, so an existing entry is never replaced by an empty response.
            if (string.IsNullOrEmpty(addressId) || string.IsNullOrWhiteSpace(rawJson)) return;
            try
            {
                using var db = LocalDb.Lease();
                var existing = db.GrbCache.FirstOrDefault(g => g.AddressId == addressId);
                if (existing == null)
                {
                    // First fetch for this address. FetchedAt is stored in UTC.
                    db.GrbCache.Add(new GrbCacheLocal
                    {
                        AddressId = addressId,
                        RawJson = rawJson,
                        FetchedAt = DateTime.UtcNow
                    });
                }
                else
                {
                    // Overwriting keeps one row per AddressId and refreshes FetchedAt.
                    existing.RawJson = rawJson;
                    existing.FetchedAt = DateTime.UtcNow;
                    db.GrbCache.Update(existing);
                }
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[GrbCache] Could not cache GRB for {AddressId}", addressId);
            }
        }

        /// <summary>True if there's a cached GRB for <paramref name="addressId"/>.</summary>
        public static bool Has(string addressId)
        {
            // Loads the whole JSON just to test presence. A read failure reports false.
            return Get(addressId) != null;
        }

        /// <summary>Return the set of address IDs that have a cached GRB.</summary>
        public static HashSet<string> GetCachedAddressIds()
        {
            try
            {
                using var db = LocalDb.Lease();
                return db.GrbCache.Select(g => g.AddressId).ToHashSet();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[GrbCache] Could not list cached addresses");
                // On failure an empty set is returned, so callers treat every address as uncached.
                return new HashSet<string>();
            }
        }

        public static int Count()
        {
            try
            {
                using var db = LocalDb.Lease();
                // Any failure also yields 0, the same as an empty cache.
                return db.GrbCache.Count();
            }
            catch { return 0; }
        }
    }
}
