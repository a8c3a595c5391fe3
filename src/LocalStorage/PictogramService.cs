/*
 * Keeps a local copy of pictograms and tracks offline edits on each row. UpdatePictogram and
 * DeletePictogram stamp ModifiedAt or DeletedAt when called with isOffline, and
 * GetAllModifiedPictograms and GetAllDeletedPictogramIds later read those stamps back.
 * SetPictograms replaces the whole local set with an incoming list and clears both stamps on every
 * row it keeps. The read methods skip soft-deleted rows, and each method leases its own database
 * context.
 */
using ObriZa.Entities;
using ObriZa.DB;
using ObriZa.Diagnostics;
using Microsoft.EntityFrameworkCore;

namespace ObriZa.LocalStorage;

public class PictogramService {

    /// <summary>
    /// Upserts by Id. When isOffline is false, ModifiedAt is left as it was, so an earlier offline
    /// mark survives a later online update.
    /// </summary>
    public static void UpdatePictogram(Pictogram pictogram, bool isOffline=false) {

        using (var db = LocalDb.Lease()) {

            var existing = db.Pictograms?.FirstOrDefault(a => a.Id == pictogram.Id);

            if (existing != null) {
                existing.Id = pictogram.Id;
                existing.FolderId = pictogram.FolderId;
                existing.Name = pictogram.Name;
                existing.Thumb = pictogram.Thumb;
                existing.Data = pictogram.Data;
                if (isOffline) {
                    existing.ModifiedAt = DateTime.UtcNow;
                }
                db.Update(existing);
            }
            else {
                var newItem = new PictogramLocal() {
                    Id = pictogram.Id,
                    FolderId = pictogram.FolderId,
                    Name = pictogram.Name,
                    Thumb = pictogram.Thumb,
                    Data = pictogram.Data
                };
                if (isOffline) {
                    newItem.ModifiedAt = DateTime.UtcNow;
                }
                db.Add(newItem);
            }
            db.SaveChanges();
        }
    }

    /// <summary>
    /// An unknown id does nothing and saves nothing. Offline, the row is kept and stamped with
    /// DeletedAt so GetAllDeletedPictogramIds can report it. Online, the row is removed outright.
    /// </summary>
    public static void DeletePictogram(string pictogramId, bool isOffline = false) {
        using (var db = LocalDb.Lease()) {
            var item = db.Pictograms.FirstOrDefault(p => p.Id == pictogramId);
            if (item != null) {
                if (isOffline) {
                    item.DeletedAt = DateTime.UtcNow;
                    db.Update(item);
                }
                else {
                    db.Remove(item);
                }
                db.SaveChanges();
            }
        }
    }


    /// <summary>
    /// Makes the local set equal to the incoming list. For example, with local {A,B} and incoming
    /// {B,C}, A is removed, B is overwritten with its stamps cleared, and C is added.
    /// </summary>
    public static void SetPictograms(List<Pictogram> pictograms) {

        using (PerfMetrics.Measure("local.pictogram.setall.total")) {
            PerfMetrics.Observe("local.pictogram.setall.incoming.count", pictograms?.Count ?? 0);
            using (var db = LocalDb.Lease()) {
                // Loads every row into memory, so the matching below runs against this list and
                // not the database.
                var local = db.Pictograms.ToList();
                var toRemove = local.Where(p => !pictograms.Any(a => a.Id == p.Id));
                db.RemoveRange(toRemove);
                foreach (var pictogram in pictograms) {
                    var existing = local.FirstOrDefault(p => p.Id == pictogram.Id);
                    if (existing != null) {
                        existing.Id = pictogram.Id;
                        existing.FolderId = pictogram.FolderId;
                        existing.Name = pictogram.Name;
                        existing.Thumb = pictogram.Thumb;
                        existing.Data = pictogram.Data;
                        // Clearing both stamps means rows that came from the incoming list are no
                        // longer reported as pending offline changes.
                        existing.ModifiedAt = null;
                        existing.DeletedAt = null;
                        db.Update(existing);
                    }
                    else { 
                        var newItem = new PictogramLocal() {
                            Id = pictogram.Id,
                            FolderId = pictogram.FolderId,
                            Name = pictogram.Name,
                            Thumb = pictogram.Thumb,
                            Data = pictogram.Data
                        };
                        db.Add(newItem);
                    }
                }
                // A save failure is only shown in a message box and not rethrown, so the caller
                // returns normally even though nothing was stored.
                try {
                    db.SaveChanges();
                }
                catch (Exception ex) {
                    System.Windows.MessageBox.Show("Pictogram Service: " + ex.Message);
                }
                
            }
        }
    }

    /// <summary>
    /// Rows with DeletedAt set are left out, so soft-deleted pictograms disappear from reads before
    /// they are purged.
    /// </summary>
    public static List<Pictogram> GetAllPictograms() {
        using (var db = LocalDb.Lease()) {
            return db.Pictograms
                .Where(p => p.DeletedAt == null)
                .Select(p => new Pictogram(p))
                .ToList();
        }
    }

    /// <summary>
    /// A null or empty id list returns an empty list without opening the database. Duplicate ids
    /// are removed before the Contains filter is built.
    /// </summary>
    public static List<Pictogram> GetPictogramsByIds(IEnumerable<string> ids) {
        if (ids == null) {
            return new List<Pictogram>();
        }

        var idList = ids.Distinct().ToList();
        if (idList.Count == 0) {
            return new List<Pictogram>();
        }

        using (var db = LocalDb.Lease()) {
            return db.Pictograms
                .Where(p => p.DeletedAt == null && idList.Contains(p.Id))
                .Select(p => new Pictogram(p))
                .ToList();
        }
    }


    /// <summary>
    /// Does not filter on DeletedAt, so a row that was both modified and soft-deleted appears here
    /// and in GetAllDeletedPictogramIds.
    /// </summary>
    public static List<Pictogram> GetAllModifiedPictograms() {
        using (var db = LocalDb.Lease()) {
            return db.Pictograms
                .Where(p => p.ModifiedAt != null)
                .Select(p => new Pictogram(p))
                .ToList();
        }
    }

    public static List<string> GetAllDeletedPictogramIds() {
        using (var db = LocalDb.Lease()) {
            return db.Pictograms
                .Where(p => p.DeletedAt != null)
                .Select(p => p.Id)
                .ToList();
        }
    }

}
