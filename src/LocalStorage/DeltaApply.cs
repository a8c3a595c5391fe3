using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriZa.LocalStorage
{
    /// <summary>
    /// Shared delta-apply algorithm for entity sync:
    ///   1. Pull the local list of records into a dictionary keyed by Id.
    ///   2. Delete any locally-known deleted Ids, skipping Ids that were also
    ///      sent as changed and records with a pending offline edit.
    ///   3. Walk the remote <c>changed</c> delta: update existing locally (unless
    ///      user has a pending offline edit), insert new otherwise.
    ///   4. SaveChanges once.
    /// </summary>
    internal static class DeltaApply
    {
        /// <summary>
        /// Apply a delta response from the server onto a local <see cref="DbContext"/>.
        /// </summary>
        /// <typeparam name="TLocal">The EF entity type (e.g. AddressLocal).</typeparam>
        /// <typeparam name="TRemote">The remote DTO type (e.g. Address).</typeparam>
        /// <param name="context">Leased DB context. Caller disposes.</param>
        /// <param name="existing">All currently-local entities to match by ID.</param>
        /// <param name="changed">Remote entities changed since <c>since</c>.</param>
        /// <param name="deletedIds">IDs the remote says were soft-deleted.</param>
        /// <param name="localId">Function returning local entity's surrogate ID.</param>
        /// <param name="remoteId">Function returning remote entity's surrogate ID.</param>
        /// <param name="hasPendingChange">User has unsaved offline edits on this one.</param>
        /// <param name="copy">Copy remote entity onto local EF entity.</param>
        /// <param name="create">Build a fresh local entity from the remote one.</param>
        /// <returns>(added, updated, removed) counts.</returns>
        public static (int added, int updated, int removed) Apply<TLocal, TRemote>(
            DbContext context,
            IEnumerable<TLocal> existing,
            IEnumerable<TRemote> changed,
            IEnumerable<string> deletedIds,
            Func<TLocal, string> localId,
            Func<TRemote, string> remoteId,
            Func<TLocal, bool> hasPendingChange,
            Action<TLocal, TRemote> copy,
            Func<TRemote, TLocal> create)
            where TLocal : class
        {
            // Local Ids must be unique, because ToDictionary throws on a duplicate key.
            var localList = existing.ToDictionary(localId);
            // Materialise changed so we can build the skip set while walking deletes.
            var changedList = changed.ToList();
            // Id set used to skip deletes that the same delta also reports as changed.
            var changedRemoteIds = new HashSet<string>(changedList.Select(remoteId));

            int added = 0, updated = 0, removed = 0;

            // Deletes first so that a delete-then-recreate in the same delta doesn't
            // double-track the same entity. Skip anything the remote also sent as
            // "changed" — the changed row will update it below. Also skip locally-
            // modified offline records so user edits don't get nuked by the server's
            // (possibly stale) soft-delete flag.
            foreach (var removedId in deletedIds.Distinct())
            {
                // An Id in both lists counts as a change. It is updated below, or inserted if it
                // is not present locally.
                if (changedRemoteIds.Contains(removedId)) continue;
                // Deleted Ids with no local row are ignored, so repeating a delete changes
                // nothing.
                if (localList.TryGetValue(removedId, out var localEntity))
                {
                    // A pending offline edit wins over the server delete. The row stays so the
                    // edit can still be uploaded.
                    if (hasPendingChange(localEntity)) continue;
                    context.Remove(localEntity);
                    removed++;
                }
            }

            foreach (var changedEntity in changedList)
            {
                if (localList.TryGetValue(remoteId(changedEntity), out var localEntity))
                {
                    // A pending edit is neither overwritten nor counted. The remote version is
                    // dropped for this pass.
                    if (hasPendingChange(localEntity)) continue;
                    copy(localEntity, changedEntity);
                    updated++;
                }
                else
                {
                    // New rows are not added to localList, so two changed entries sharing an
                    // unknown Id would both be added.
                    context.Add(create(changedEntity));
                    added++;
                }
            }

            // Single flush for the whole delta.
            context.SaveChanges();

            // Counts are queued operations. For example, 3 changed (1 pending, 1 known, 1 new)
            // plus 2 deleted (1 also changed) gives (1, 1, 1).
            return (added, updated, removed);
        }
    }
}
