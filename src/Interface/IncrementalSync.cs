using ObriZa.Api;
using ObriZa.Diagnostics;
using ObriZa.Entities;
using ObriZa.LocalStorage;
using System.Globalization;
using System.Linq;
using Serilog;

namespace ObriZa.Interface;

/// <summary>
/// One tombstone as the sync/delta endpoints report it: the entity id plus the deletion
/// time and the serial row cursor. The cursor drives the deletion watermark.
/// </summary>
public class SyncTombstone
{
	/// <summary>
	/// Defaults to empty so a tombstone without an id deserializes without a null.
	/// </summary>
	[Newtonsoft.Json.JsonProperty("id")] public string Id { get; set; } = "";
	/// <summary>
	/// Serial row cursor; its highest value received moves the deletedSince watermark forward.
	/// </summary>
	[Newtonsoft.Json.JsonProperty("tombstoneId")] public long TombstoneId { get; set; }
	[Newtonsoft.Json.JsonProperty("deletedAt")] public DateTime DeletedAt { get; set; }
}

/// <summary>
/// The body of the cursor-mode sync/delta read: changed rows and the tombstones of rows
/// deleted since the client's deletedSince watermark.
/// </summary>
public class SyncDelta<T>
{
	[Newtonsoft.Json.JsonProperty("changed")] public List<T> Changed { get; set; } = [];
	[Newtonsoft.Json.JsonProperty("deleted")] public List<SyncTombstone> Deleted { get; set; } = [];

	/// <summary>
	/// Projects the tombstones down to their ids, which is the shape the ApplyDelta methods take.
	/// </summary>
	public List<string> DeletedIds => Deleted.Select(t => t.Id).ToList();
}

/// <summary>
/// The two change cursors every cursor-mode sync read starts from (changedSince,
/// deletedSince), persisted one by one through ConfigService.SetByKey.
/// </summary>
internal static class SyncCursors
{
	const string ChangedSinceKey = "sync.changedSince";
	const string DeletedSinceKey = "sync.deletedSince";
	const string LastFullKey = "sync.lastFullAt";

	/// <summary>ChangedSince is stored one overlap before the earliest server time, so rows
	/// written around sync start are read again on the next run.</summary>
	static readonly TimeSpan ChangedSinceOverlap = TimeSpan.FromSeconds(60);

	/// <summary>Interval after which a full pass re-establishes the cursors from scratch.</summary>
	static readonly TimeSpan FullSyncEvery = TimeSpan.FromHours(24);

	/// <summary>Loads both cursors; false when either is missing or unreadable, which fails
	/// over to a full pass and a fresh pair of cursors.</summary>
	public static bool TryLoad(out DateTimeOffset changedSince, out long deletedSince)
	{
		changedSince = default;
		deletedSince = 0;
		var changed = ConfigService.GetByKey(ChangedSinceKey)?.Value;
		var deleted = ConfigService.GetByKey(DeletedSinceKey)?.Value;
		// Both cursors must parse; one without the other counts as missing and leads to a full
		// pass.
		return !string.IsNullOrEmpty(changed)
			&& !string.IsNullOrEmpty(deleted)
			&& DateTimeOffset.TryParse(changed, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out changedSince)
			&& long.TryParse(deleted, NumberStyles.Integer, CultureInfo.InvariantCulture, out deletedSince);
	}

	public static bool FullSyncDue()
	{
		var value = ConfigService.GetByKey(LastFullKey)?.Value;
		if (string.IsNullOrEmpty(value) || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var lastFull))
			return true;
		var age = DateTimeOffset.UtcNow - lastFull;
		// A negative age means the stored stamp is ahead of the local clock, and that also forces
		// a full pass instead of trusting the stamp.
		return age > FullSyncEvery || age < TimeSpan.Zero; // stamp in the future / clock jump
	}

	public static bool SaveAfterFull(SyncCursorRun run)
	{
		// Without both server values from the run nothing is saved, so the next run again falls
		// back to a full pass.
		if (run.EarliestServerTime == null || run.LowestTombstoneCursor == null)
			return false;
		// Example: earliest server time 10:00:30 stores changedSince 09:59:30, so rows written in
		// that last minute are read again.
		Save(run.EarliestServerTime.Value - ChangedSinceOverlap, run.LowestTombstoneCursor.Value);
		ConfigService.SetByKey(LastFullKey, "string", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
		return true;
	}

	public static void SaveAfterIncremental(SyncCursorRun run, long previousDeletedSince, long highestTombstoneReceived)
	{
		// With no server time seen, both cursors stay where they were and the same window is read
		// again next time.
		if (run.EarliestServerTime == null)
			return;
		// deletedSince advances only past what the responses actually showed, and never retreats.
		Save(run.EarliestServerTime.Value - ChangedSinceOverlap, Math.Max(previousDeletedSince, highestTombstoneReceived));
	}

	public static void Clear()
	{
		// Empty values make TryLoad return false, and that forces a full pass next time.
		ConfigService.SetByKey(ChangedSinceKey, "string", "");
		ConfigService.SetByKey(DeletedSinceKey, "string", "");
	}

	static void Save(DateTimeOffset changedSince, long deletedSince)
	{
		// Stored as UTC round-trip text with the invariant culture, which TryLoad parses back as
		// universal time.
		ConfigService.SetByKey(ChangedSinceKey, "string", changedSince.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
		ConfigService.SetByKey(DeletedSinceKey, "string", deletedSince.ToString(CultureInfo.InvariantCulture));
	}
}

/// <summary>
/// Runs one incremental synchronization (cursor mode): pulls only what changed since
/// the stored cursors instead of the whole dataset. Users, agents, templates, projects,
/// addresses and the synced plan hashes are fetched as deltas and applied to the local
/// mirror; the caller persists the cursors afterwards.
/// </summary>
internal static class IncrementalSync
{
	/// <summary>
	/// Fetches and applies the deltas. Also returns the highest tombstone cursor received.
	/// </summary>
	public static async Task<(IncrementalSyncResult Result, long HighestTombstoneCursor)> RunAsync(DateTimeOffset changedSince, long deletedSince, IProgress<int> progress)
	{
		using var _total = PerfMetrics.Measure("incsync.total");

		using (PerfMetrics.Measure("incsync.upload"))
		{
			// Local edits are uploaded before the deltas are read, so applying them cannot
			// overwrite changes that have not been sent yet.
			await SyncManager.UploadPendingChanges();
		}
		progress.Report(15);

		// Every delta read uses the same pair of cursors, so all entity kinds cover one common
		// window.
		var cursors = $"changedSince={Uri.EscapeDataString(changedSince.UtcDateTime.ToString("O", CultureInfo.InvariantCulture))}&deletedSince={deletedSince.ToString(CultureInfo.InvariantCulture)}";
		var usersTask = ApiClient.GetAsync<SyncDelta<User>>($"users?{cursors}");
		var agentsTask = ApiClient.GetAsync<SyncDelta<Agent>>($"agents?{cursors}");
		var templatesTask = ApiClient.GetAsync<SyncDelta<Template>>($"templates?{cursors}");
		var projectsTask = ApiClient.GetAsync<SyncDelta<Project>>($"projects?{cursors}");
		var addressesTask = ApiClient.GetAsync<SyncDelta<Address>>($"addresses?{cursors}");
		var planHashesTask = ApiClient.GetAsync<SyncDelta<PlanHash>>($"plans/hashes?{cursors}");
		// Pictogram folders and pictograms are pulled in full.
		var pictogramFoldersTask = ApiClient.GetAsync<List<PictogramFolder>>("pictogram-folders");
		var pictogramsTask = ApiClient.GetAsync<List<Pictogram>>("pictograms");

		// All eight reads run at the same time; WhenAll throws if any one fails, and no partial
		// delta is applied.
		var all = new Task[] { usersTask, agentsTask, templatesTask, projectsTask, addressesTask, planHashesTask, pictogramFoldersTask, pictogramsTask };
		using (PerfMetrics.Measure("incsync.fetch"))
		{
			try
			{
				await Task.WhenAll(all);
			}
			catch (Exception) when (all.Any(t => t.Exception?.InnerException is ApiException api && (api.StatusCode == System.Net.HttpStatusCode.Conflict || api.StatusCode == System.Net.HttpStatusCode.BadRequest)))
			{
				// The server refused the cursors; a full pass is the recovery.
				Log.Warning("[IncrementalSync] Server rejected the cursor (changedSince {ChangedSince}, deletedSince {DeletedSince}); a full sync follows", changedSince, deletedSince);
				// Highest cursor 0 together with CursorRejected tells the caller to run a full
				// pass instead of saving cursors.
				return (IncrementalSyncResult.CursorRejected, 0);
			}
			catch (Exception ex)
			{
				// Logs the first faulted task's inner exception, since WhenAll surfaces only one
				// of them.
				Log.Warning(all.Select(t => t.Exception?.InnerException).FirstOrDefault(e => e != null), "[IncrementalSync] Fetch failed; cursors unchanged, the next sync tries again");
				return (IncrementalSyncResult.Failed, 0);
			}
		}
		progress.Report(50);

		// On failure the cursors do not move, so the next run pulls the same window again.
		try
		{
			using (PerfMetrics.Measure("incsync.apply"))
			{
				// Users, agents and templates go in before projects and addresses, which refer to
				// agents and projects.
				UserService.ApplyDelta(usersTask.Result.Changed, usersTask.Result.DeletedIds);
				AgentService.ApplyDelta(agentsTask.Result.Changed, agentsTask.Result.DeletedIds);
				TemplateService.ApplyDelta(templatesTask.Result.Changed, templatesTask.Result.DeletedIds);

				// Pictograms are replaced in full, and a null response leaves the local set as it
				// was.
				if (pictogramFoldersTask.Result != null)
					PictogramFolderService.SetPictogramFolders(pictogramFoldersTask.Result);
				if (pictogramsTask.Result != null)
					PictogramService.SetPictograms(pictogramsTask.Result);

				ProjectService.ApplyDelta(projectsTask.Result.Changed, projectsTask.Result.DeletedIds);
				AddressService.ApplyDelta(addressesTask.Result.Changed, addressesTask.Result.DeletedIds);
				progress.Report(70);

				await PlanProvider.ApplyDeltaAsync(planHashesTask.Result);
			}
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "[IncrementalSync] Apply failed; cursors unchanged, the next sync tries again");
			return (IncrementalSyncResult.Failed, 0);
		}
		progress.Report(90);

		var allTombstones = new[] { usersTask.Result.Deleted, agentsTask.Result.Deleted, templatesTask.Result.Deleted, projectsTask.Result.Deleted, addressesTask.Result.Deleted, planHashesTask.Result.Deleted };
		// DefaultIfEmpty(0) keeps Max from throwing when nothing was deleted; SaveAfterIncremental
		// then keeps the previous deletedSince.
		var highestTombstoneCursor = allTombstones.SelectMany(t => t).Select(t => t.TombstoneId).DefaultIfEmpty(0).Max();

		Log.Information("[IncrementalSync] Applied: users {Users}, agents {Agents}, templates {Templates}, projects {Projects}, addresses {Addresses}, plans {Plans} changed; {Deleted} deleted",
			usersTask.Result.Changed.Count, agentsTask.Result.Changed.Count, templatesTask.Result.Changed.Count, projectsTask.Result.Changed.Count, addressesTask.Result.Changed.Count, planHashesTask.Result.Changed.Count,
			allTombstones.Sum(d => d.Count()));

		return (IncrementalSyncResult.Applied, highestTombstoneCursor);
	}
}
