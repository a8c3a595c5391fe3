/*
 * Keeps addresses in step between the remote API and a local store. Loads and writes first push
 * pending local edits and deletions through SyncLocalChanges, then call the API. If the API call
 * fails, they signal a lost connection and fall back to a local write or read, passing true on
 * writes. GetAll replaces the whole local set when no project is given and merges project results
 * otherwise, returning them sorted by municipality, street and house number. Lot geometry comes
 * from the map service and is cached as JSON on the address.
 */
using ObriZa.Api;
using ObriZa.Api.Shared;
using ObriZa.Diagnostics;
using ObriZa.Entities;
using ObriZa.LocalStorage;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObriZa
{
    public static class AddressProvider
    {
        public static Task UploadPendingAsync() => SyncLocalChanges();

        public static async Task<List<DeletedAddress>?> GetDeletedAsync()
        {
            // Any failure yields null rather than an exception, so callers must tell null apart
            // from an empty list.
            try { return await ApiClient.GetAsync<List<DeletedAddress>>("addresses/deleted"); }
            catch (System.Exception ex) { Log.Warning(ex, "[AddressProvider] Could not load deleted addresses"); return null; }
        }

        public static async Task<bool> RestoreAsync(string addressId)
        {
            try
            {
                await ApiClient.PostAsync<object>($"addresses/{addressId}/restore", new { });
                // A full reload and a plan sync follow so local data reflects the restored
                // address. A failure in either also returns false, even though the restore call
                // itself succeeded.
                await GetAll(null);
                await PlanProvider.SyncAll();
                return true;
            }
            catch (System.Exception ex) { Log.Warning(ex, "[AddressProvider] Could not restore address {AddressId}", addressId); return false; }
        }

        private static async Task SyncLocalChanges()
        {
            using var _ = PerfMetrics.Measure("provider.address.synclocal");
            var syncService = new SyncService();
            // The timestamp is taken before the local reads and passed to ClearModifiedByIds along
            // with the ids that were sent.
            var readAt = System.DateTime.UtcNow;
            var modifiedAddresses = AddressService.GetAllModifiedAddress();
            var deletedAdressIds = AddressService.GetAllDeletedAddressIds();

            // Local deletions and modified markers are cleared only when SyncEntities reports
            // success. Otherwise they stay and are sent again on the next sync.
            if (await syncService.SyncEntities("addresses", deletedAdressIds, modifiedAddresses))
            {
                foreach (string id in deletedAdressIds)
                {
                    AddressService.DeleteAddress(id);
                }

                AddressService.ClearModifiedByIds(modifiedAddresses.Select(a => a.Id).ToList(), readAt);
            }
        }

        public static async Task<List<Address>?> GetAll(string projectId)
        {
            using var _total = PerfMetrics.Measure("provider.address.getall.total");
            // Pending local changes are pushed before fetching, so the server copy includes them
            // before it overwrites local state.
            await SyncLocalChanges();
            var addresses = new List<Address>();

            try
            {
                var loadTarget = "addresses";
                if (!string.IsNullOrEmpty(projectId))
                    loadTarget = $"addresses?projectId={projectId}";

                List<Address>? apiAddresses;
                using (PerfMetrics.Measure("provider.address.getall.api"))
                {
                    apiAddresses = await ApiClient.GetAsync<List<Address>>(loadTarget);
                }

                using (PerfMetrics.Measure("provider.address.getall.local.set"))
                {
                    // With no project, the API list replaces the whole local set. With a project,
                    // results are merged through ApplyDelta with no deletions, and the returned
                    // list is read back from the local store.
                    if (string.IsNullOrEmpty(projectId))
                        AddressService.SetAddresses(apiAddresses);
                    else
                    {
                        PerfMetrics.Observe("provider.address.getall.local.update.count", apiAddresses?.Count ?? 0);
                        AddressService.ApplyDelta(apiAddresses ?? new List<Address>(), new List<string>());
                    }
                }

                addresses = string.IsNullOrEmpty(projectId) ? apiAddresses : AddressService.GetProjectAddresses(projectId);
            }
            catch (System.Exception ex)
            {
                ConnectionManager.Instance.HandleConnectionLost();
                using (PerfMetrics.Measure("provider.address.getall.local.fallback"))
                {
                    // Any exception in the try block, including local store errors, lands here.
                    // projectId may still be null or empty.
                    addresses = AddressService.GetProjectAddresses(projectId);
                }
            }

            using (PerfMetrics.Measure("provider.address.getall.sort"))
            {
                // Keys are lower-cased. The house number comparer puts "2" before "10", which a
                // plain string sort would reverse.
                return addresses.OrderBy(address => address.Municipality.ToLower())
                    .ThenBy(address => address.Street.ToLower())
                    .ThenBy(address => address.Number.ToLower(), new HouseNumberComparer()).ToList();
            }
        }

        public static async Task CreateOrUpdate(Address address)
        {
            await SyncLocalChanges();

            try
            {
                // A null LotJson is sent as an empty string.
                var payload = new { ProjectId = address.ProjectId, Street = address.Street, Number = address.Number, PostCode = address.PostCode, Municipality = address.Municipality, LotJson = address.LotJson ?? "", L72X = address.L72X, L72Y = address.L72Y, ActivePlanId = address.ActivePlanId, ActivePlanSetAt = address.ActivePlanSetAt };
                await ApiClient.PutAsync<object>($"addresses/{address.Id}", payload);
                System.Console.WriteLine($"Agent {address.Id} updated successfully.");
                AddressService.UpdateAddress(address);
            }
            catch (System.Exception)
            {
                ConnectionManager.Instance.HandleConnectionLost();
                System.Console.WriteLine($"Error updating agent {address.Id}.");
                // The local copy is still updated when the server call fails, so the edit is not
                // lost.
                AddressService.UpdateAddress(address, true);
            }
        }

        public static async Task DeleteAddress(string addressId)
        {
            await SyncLocalChanges();

            try
            {
                await ApiClient.DeleteAsync($"addresses/{addressId}");
                AddressService.DeleteAddress(addressId);
            }
            catch (System.Exception)
            {
                ConnectionManager.Instance.HandleConnectionLost();
                System.Console.WriteLine($"Error deleting address {addressId}.");
                // As with updates, the local delete happens even when the server call fails.
                AddressService.DeleteAddress(addressId, true);
            }
        }

        public static async Task<Lot> GetAdressLot(Address a, bool forceUpdate = false)
        {
            using var _lotScope = PerfMetrics.Measure("provider.address.getadreslot.total");
            var position = a.GetPos();

            if (string.IsNullOrEmpty(a.LotJson) || forceUpdate)
            {
                try
                {
                    (Lot, string) results;
                    using (PerfMetrics.Measure("provider.address.getadreslot.wmts"))
                    {
                        // ConfigureAwait(false) lets the rest of this method, including
                        // CreateOrUpdate, continue off the caller's context.
                        results = await Global.wmtsService.GetLot(position).ConfigureAwait(false);
                    }

                    // Only a found lot is stored and saved. A null lot is returned without
                    // caching, so the next call queries the service again.
                    if (results.Item1 != null)
                    {
                        a.LotJson = results.Item2;
                        await CreateOrUpdate(a);
                    }

                    return results.Item1;
                }
                catch (System.Exception ex)
                {
                    ConnectionManager.Instance.HandleConnectionLost();
                    return null;
                }
            }
            else
            {
                using var _ = PerfMetrics.Measure("provider.address.getadreslot.cached");
                // This cached path makes no network call and parses the stored JSON.
                return Global.wmtsService.GetLotFromJSON(a.LotJson);
            }
        }
    }

    /// <summary>
    /// Compares the leading run of digits as an integer, then breaks ties with a culture-sensitive
    /// string comparison. For example, "12a" vs "12b" tie at 12 and then sort "12a" first.
    /// </summary>
    public class HouseNumberComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            int numericX = ExtractNumericPart(x);
            int numericY = ExtractNumericPart(y);

            int result = numericX.CompareTo(numericY);
            if (result == 0)
            {
                result = x.CompareTo(y);
            }

            return result;
        }

        private int ExtractNumericPart(string houseNumber)
        {
            int i = 0;
            while (i < houseNumber.Length && char.IsDigit(houseNumber[i]))
            {
                i++;
            }

            // No leading digits (such as "A" or an empty string) or a digit run too long for int
            // gives int.MaxValue, so those numbers sort after all parsed ones.
            if (!int.TryParse(houseNumber.Substring(0, i), out int result))
                result = int.MaxValue;
            return result;
        }
    }
}
