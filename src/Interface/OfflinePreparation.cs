using ObriZa.Diagnostics;
using ObriZa.Entities;
using ObriZa.LocalStorage;
using Serilog;

namespace ObriZa.Interface;

/// <summary>
/// Fetches the address data (BORIS parcel geometry and the GRB map data) for an entire
/// project, so the user can later re-open the per-address map offline.
/// </summary>
internal static class OfflinePreparation
{
	/// <summary>
	/// Prepares every address of a project for offline use. Addresses that already
	/// have their BORIS lot geometry and a local GRB snapshot are skipped.
	/// </summary>
	public static async Task<OfflinePrepResult> PrepareProjectAsync(string projectId, IProgress<(int Done, int Total)>? progress = null, CancellationToken cancellationToken = default)
	{
		var result = new OfflinePrepResult();
		var addresses = AddressService.GetProjectAddresses(projectId);
		result.Total = addresses?.Count ?? 0;
		// A null or empty address list returns Total 0 with no work done.
		if (addresses == null || result.Total == 0)
			return result;

		// Addresses that already have a GRB snapshot on disk are instantly ready.
		var alreadyCached = GrbCacheService.GetCachedAddressIds();

		int done = 0;

		Log.Information("[OfflinePrep] Preparing {Count} address(es) for project {ProjectId}", result.Total, projectId);

		foreach (var address in addresses)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				result.Cancelled = true;
				break;
			}

			try
			{
				bool hasLot = !string.IsNullOrEmpty(address.LotJson);
				// The cache id set is read once before the loop, so snapshots written during this
				// run are not seen again here.
				bool hasGrb = alreadyCached.Contains(address.Id);

				if (hasLot && hasGrb)
				{
					result.AlreadyReady++;
					continue;
				}

				// Pull the parcel geometry first.
				if (!hasLot)
				{
					var lot = await AddressProvider.GetAdressLot(address);
					if (lot != null) result.LotJsonFetched++;
				}

				// Build and cache the GRB data.
				if (!hasGrb)
				{
					var ok = await CacheGrbForAddress(address);
					if (ok) result.GrbCached++;
					else result.Failed++;
				}
			}
			catch (Exception ex)
			{
				result.Failed++;
				Log.Warning(ex, "[OfflinePrep] Failed to prepare address {AddressId}", address.Id);
			}
			finally
			{
				done++;
				progress?.Report((done, result.Total));
			}
		}

		Log.Information("[OfflinePrep] Project {ProjectId}: {Cached} cached, {Lot} parcels fetched, {Ready} already ready, {Failed} failed, cancelled={Cancelled}",
			projectId, result.GrbCached, result.LotJsonFetched, result.AlreadyReady, result.Failed, result.Cancelled);

		return result;
	}

	/// <summary>
	/// Builds and caches the GRB data for one address through a detached PlanView
	/// that is never attached to a window.
	/// </summary>
	static async Task<bool> CacheGrbForAddress(Address address)
	{
		// A zero Lambert 72 coordinate is taken as an address without a position, and it counts as
		// a failure.
		if (address.L72X == 0 || address.L72Y == 0) return false;

		PlanView view = new PlanView();
		view.planData = new Plan(address);
		view.planId = view.planData.Id;
		// Setup and SetPageBounds run before the home position is set, the same order the view
		// would follow when opened.
		view.Setup();
		view.SetPageBounds();
		view.addressData = address;
		view.homePos = new MapVec(address.L72X, address.L72Y);

		GRBData data = await view.AutoFetchGRB();
		// One raw data entry or fewer counts as no usable GRB data.
		return (data?.rawData != null && data.rawData.Count > 1);
	}
}

/// <summary>
/// Counters for one preparation run; Failed may include addresses whose lot was fetched but whose
/// GRB build failed.
/// </summary>
public class OfflinePrepResult
{
	public int Total { get; set; }
	/// <summary>Number of addresses whose BORIS lot geometry was freshly fetched.</summary>
	public int LotJsonFetched { get; set; }
	/// <summary>Number of addresses whose GRB data was cached.</summary>
	public int GrbCached { get; set; }
	/// <summary>Number of addresses that were already prepared when prep ran.</summary>
	public int AlreadyReady { get; set; }
	/// <summary>Number of addresses that errored or whose GRB build returned no data.</summary>
	public int Failed { get; set; }
	/// <summary>True if cancellation was requested before all addresses were done.</summary>
	public bool Cancelled { get; set; }
}
