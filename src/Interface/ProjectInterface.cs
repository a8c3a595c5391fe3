/*
 * Prepares a project's addresses for offline use and tallies the outcome in an OfflinePrepResult.
 * PrepareProjectAsync walks the addresses in order; for each one it fetches the parcel outline
 * when LotJson is empty and caches GRB data when the address id is not yet in the GRB cache. GRB
 * data is fetched through a PlanView built for that address alone, in CacheGrbForAddress. Progress
 * is reported after every address, including failed ones. Cancellation is checked between
 * addresses and stops the loop early.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObriZa;
using ObriZa.Entities;
using ObriZa.LocalStorage;
using Serilog;

namespace ObriZa.Interface
{
    /// <summary>
    /// The counters need not add up to Total: one address can count in both LotJsonFetched and
    /// GrbCached or Failed, and after cancellation the unvisited addresses are counted nowhere.
    /// </summary>
    public class OfflinePrepResult
    {
        public int Total { get; set; }
        public int LotJsonFetched { get; set; }
        public int GrbCached { get; set; }
        public int AlreadyReady { get; set; }
        public int Failed { get; set; }
        public bool Cancelled { get; set; }
    }

    static class OfflinePreparation
    {
        /// <summary>
        /// Downloads what the desktop keeps in cache for every address of the
        /// project: the cadastral parcel outline (LotJson) and the GRB
        /// features, so the plans of the project can be used offline.
        /// </summary>
        public static async Task<OfflinePrepResult> PrepareProjectAsync(
            string projectId,
            IProgress<(int done, int total)> progress = null,
            CancellationToken cancellationToken = default)
        {
            var result = new OfflinePrepResult();
            var addresses = AddressService.GetProjectAddresses(projectId);
            result.Total = addresses?.Count ?? 0;
            // A null address list and an empty one both return a result with Total 0 and no
            // progress reports.
            if (addresses == null || result.Total == 0) return result;

            // The cached id set is read once before the loop, so GRB data cached during this run
            // is not reflected in it.
            var alreadyCached = GrbCacheService.GetCachedAddressIds();
            int done = 0;
            Log.Information("[OfflinePrep] Preparing {Count} address(es) for project {ProjectId}",
                            result.Total, projectId);

            foreach (var address in addresses)
            {
                // Cancellation is only checked before each address, so a fetch already running
                // completes first; the remaining addresses get no progress report.
                if (cancellationToken.IsCancellationRequested)
                {
                    result.Cancelled = true;
                    break;
                }
                try
                {
                    bool hasLot = !string.IsNullOrEmpty(address.LotJson);
                    bool hasGrb = alreadyCached.Contains(address.Id);

                    // An address that has both LotJson and cached GRB counts only as AlreadyReady
                    // and triggers no requests.
                    if (hasLot && hasGrb)
                    {
                        result.AlreadyReady++;
                    }
                    else
                    {
                        // LotJson missing → pull from the API.
                        if (!hasLot && await AddressProvider.GetAdressLot(address, false) != null)
                            result.LotJsonFetched++;

                        // Only the GRB step counts a failure; a parcel fetch that returns null
                        // leaves every counter unchanged.
                        if (!hasGrb)
                        {
                            if (await CacheGrbForAddress(address)) result.GrbCached++;
                            else result.Failed++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception counts one failure for the address, even if LotJsonFetched was
                    // already incremented for it.
                    result.Failed++;
                    Log.Warning(ex, "[OfflinePrep] Failed to prepare address {AddressId}", address.Id);
                }
                finally
                {
                    // Reporting in finally means done reaches Total whenever the loop is not
                    // cancelled, for example (5, 5) for five addresses.
                    done++;
                    progress?.Report((done, result.Total));
                }
            }

            Log.Information("[OfflinePrep] Project {ProjectId}: {Cached} cached, {Lot} parcels fetched, {Ready} already ready, {Failed} failed, cancelled={Cancelled}",
                            projectId, result.GrbCached, result.LotJsonFetched, result.AlreadyReady, result.Failed, result.Cancelled);
            return result;
        }

        /// <summary>
        /// Loads one address's plan in a background-only PlanView and runs
        /// the regular GRB fetch for it. Returns true when usable GRB data
        /// was obtained; an address without coordinates returns false.
        /// </summary>
        private static async Task<bool> CacheGrbForAddress(Address address)
        {
            // A zero on either coordinate means no location, so the caller counts the address as
            // Failed.
            if (address.L72X == 0 || address.L72Y == 0) return false;

            var pv = new PlanView
            {
                planData = new Plan(address)
            };
            // planId is copied from the plan built from the address before Setup and SetPageBounds
            // run; addressData and homePos are assigned only after them.
            pv.planId = pv.planData.Id;
            pv.Setup();
            pv.SetPageBounds();
            pv.addressData = address;
            pv.homePos = new MapVec(address.L72X, address.L72Y);

            GRBData result = await pv.AutoFetchGRB();
            // A null result, a null rawData or a list with at most one entry all count as no
            // usable GRB data.
            return result?.rawData != null && result.rawData.Count > 1;
        }
    }
}
