/*
 * Mirrors server templates in a local table and tracks edits and deletes made offline. Each method
 * leases its own LocalDb context for one read or one save. ModifiedAt marks a row with a pending
 * local edit, and DeletedAt marks an offline delete. The full pull skips rows holding either
 * stamp, two getters list those rows, and GetAllTemplates hides tombstones. Unlike projects,
 * template rows carry no created or updated times.
 */
namespace ObriZa.LocalStorage
{
    using ObriZa.DB;
    using ObriZa.Entities;
    using Microsoft.EntityFrameworkCore;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    internal class TemplateService
    {
        /// <summary>
        /// Upserts one template by id, copying Name, Data, Orientation and Format. Offline writes
        /// stamp ModifiedAt, while an online write leaves any existing stamps as they are, so a row
        /// that is already pending stays pending.
        /// </summary>
        public static void UpdateTemplate(Template template, bool isOffline = false)
        {
            using (var db = LocalDb.Lease())
            {
                // If the Templates set is null, the lookup yields null and the template is added
                // as a new row.
                var existing = db.Templates?.FirstOrDefault(a => a.Id == template.Id);
                if (existing is not null)
                {
                    existing.Id = template.Id;
                    existing.Name = template.Name;
                    existing.Data = template.Data;
                    existing.Orientation = template.Orientation;
                    existing.Format = template.Format;

                    if (isOffline)
                    {
                        existing.ModifiedAt = DateTime.UtcNow;
                    }

                    db.Update(existing);
                }
                else
                {
                    existing = new TemplateLocal
                    {
                        Id = template.Id,
                        Name = template.Name,
                        Data = template.Data,
                        Orientation = template.Orientation,
                        Format = template.Format
                    };

                    if (isOffline)
                    {
                        existing.ModifiedAt = DateTime.UtcNow;
                    }

                    db.Add(existing);
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// An unknown id is ignored without a save.
        /// </summary>
        public static void DeleteTemplate(string templateId, bool isOffline = false)
        {
            using (var db = LocalDb.Lease())
            {
                var existing = db.Templates!.FirstOrDefault(p => p.Id == templateId);
                if (existing is not null)
                {
                    // Offline: tombstone so DeletedAt != null → picked up by GetAllDeletedTemplateIds.
                    // Online:  hard-delete immediately.
                    if (isOffline)
                    {
                        existing.DeletedAt = DateTime.UtcNow;
                        db.Update(existing);
                    }
                    else
                    {
                        db.Remove(existing);
                    }
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Applies a pull-sync delta (changed rows and deleted ids) against the local cache.
        /// </summary>
        public static void ApplyDelta(List<Template> changed, List<string> deletedIds)
        {
            using var _ = Diagnostics.PerfMetrics.Measure("local.template.applydelta");
            using var db = LocalDb.Lease();
            // Same call shape as the project delta. The stamp test flags rows with ModifiedAt or
            // DeletedAt set, the updater copies the four content fields and leaves both stamps
            // alone, and the factory builds unstamped rows.
            DeltaApply.Apply<TemplateLocal, Template>(
                db,
                db.Templates!.ToList(),
                changed, deletedIds,
                l => l.Id,
                r => r.Id,
                l => l.ModifiedAt.HasValue || l.DeletedAt.HasValue,
                (l, r) => { l.Name = r.Name; l.Data = r.Data; l.Orientation = r.Orientation; l.Format = r.Format; },
                r => new TemplateLocal { Id = r.Id, Name = r.Name, Data = r.Data, Orientation = r.Orientation, Format = r.Format });
        }

        /// <summary>
        /// Replaces the table contents with a server snapshot in one save, keeping any row that
        /// still carries ModifiedAt.
        /// </summary>
        public static void SetTemplates(List<Template> templates)
        {
            using var perfAll = Diagnostics.PerfMetrics.Measure("local.template.setall.total");
            Diagnostics.PerfMetrics.Observe("local.template.setall.incoming.count", templates?.Count ?? 0);
            using var db = LocalDb.Lease();

                    var existing = db.Templates.ToList();

                    // Rows absent from the snapshot are dropped unless ModifiedAt is set, so a
                    // tombstone without ModifiedAt is dropped too. Example: local T1 unstamped and
                    // T2 with ModifiedAt set, against the snapshot [T3], leaves T2 and T3.
                    var toRemove = existing.Where(p => p.ModifiedAt is null && !templates.Any(a => a.Id == p.Id));

                    db.RemoveRange(toRemove);

                    foreach (var template in templates)
                    {
                        // existing was loaded before removal. Removed rows cannot match, because
                        // the snapshot lacks them.
                        var existingTemplate = existing.FirstOrDefault(p => p.Id == template.Id);

                        // Never overwrite a row that has a pending local change or a pending tombstone.
                        if (existingTemplate is not null && (existingTemplate.ModifiedAt is not null || existingTemplate.DeletedAt is not null))
                            continue;

                        if (existingTemplate is not null)
                        {
                            existingTemplate.Name = template.Name;
                            existingTemplate.Data = template.Data;
                            existingTemplate.Orientation = template.Orientation;
                            existingTemplate.Format = template.Format;
                            // Rows reaching this point already had no stamps, and these
                            // assignments keep that state explicit.
                            existingTemplate.ModifiedAt = null;
                            existingTemplate.DeletedAt = null;
                            db.Update(existingTemplate);
                        }
                        else
                        {
                            var newTemplate = new TemplateLocal
                            {
                                Id = template.Id,
                                Name = template.Name,
                                Data = template.Data,
                                Orientation = template.Orientation,
                                Format = template.Format
                            };
                            db.Add(newTemplate);
                        }
                    }

            try
            {
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                // A save failure is shown in a message box and not rethrown, so the call returns
                // normally.
                MessageBox.Show("Template Service: " + ex.Message);
            }
        }

        public static List<Template> GetAllTemplates()
        {
            using var db = LocalDb.Lease();
                // Tombstoned rows are left out, but rows with a pending edit are included.
                return db.Templates!.Where(p => p.DeletedAt == null).Select(p => new Template(p)).ToList();
        }

        public static List<Template> GetAllModifiedTemplates()
        {
            using var db = LocalDb.Lease();

                // Includes tombstoned rows that also carry ModifiedAt.
                return db.Templates!.Where(p => p.ModifiedAt != null).Select(p => new Template(p)).ToList();
        }

        public static List<string> GetAllDeletedTemplateIds()
        {
            using var db = LocalDb.Lease();

            return db.Templates!
                .Where(p => p.DeletedAt != null)
                .Select(p => p.Id)
                .ToList();        
        }
    }
}
