/*
 * Defines local-database entity types and a service that keeps pictogram folders in the local
 * store. Most types extend shared entities with nullable ModifiedAt and DeletedAt markers;
 * alongside them sit standalone user and config rows, a lightweight plan projection and a plan
 * checkpoint type. Offline folder edits stamp ModifiedAt, and offline deletes stamp DeletedAt
 * instead of removing the row, so the modified and deleted queries can collect pending changes
 * later. SetPictogramFolders replaces the local folder set with a given list and clears both
 * markers on the folders it keeps. Each service method leases its own context and saves before
 * disposing it.
 */
using ObriZa.DB;
using ObriZa.Diagnostics;
using ObriZa.Entities;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Windows;

namespace ObriZa.LocalStorage
{
    /// <summary>
    /// ModifiedAt and DeletedAt serialize as modifiedAt and deletedAt. The same pair recurs on the
    /// project, plan, address, template, pictogram and pictogram-folder local types below.
    /// </summary>
    public class AgentLocal : Agent
    {
        [JsonProperty("modifiedAt")]
        public DateTime? ModifiedAt { get; set; }
        [JsonProperty("deletedAt")]
        public DateTime? DeletedAt { get; set; }
    }

    public class ProjectLocal : Project
    {
        [JsonProperty("modifiedAt")]
        public DateTime? ModifiedAt { get; set; }
        [JsonProperty("deletedAt")]
        public DateTime? DeletedAt { get; set; }
    }

    public class PlanLocal : Plan
    {
        [JsonProperty("modifiedAt")]
        public DateTime? ModifiedAt { get; set; }
        [JsonProperty("deletedAt")]
        public DateTime? DeletedAt { get; set; }
    }

    /// <summary>
    /// Lightweight plan projection carrying just the identity + version
    /// metadata, without the BLOB or the heavier entity columns.
    /// </summary>
    public class PlanListItem
    {
        /// <summary>
        /// Id, Md5, UpdatedAt and ModifiedAt feed VersionKey below, and RevisionNumber does not.
        /// For example, Id "p1", Md5 "ab", UpdatedAt ticks 5 and no ModifiedAt give "p1|ab|5|". A
        /// null Md5 or ModifiedAt leaves an empty field between the separators.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string AddressId { get; set; } = string.Empty;
        public string? UserId { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public string? Md5 { get; set; }

        /// <summary>
        /// Revision number of the plan; <c>null</c> when not provided.
        /// </summary>
        public int? RevisionNumber { get; set; }

        /// <summary>
        /// Compact composite key of Id, Md5, UpdatedAt and ModifiedAt, so that
        /// both BLOB edits (Md5) and metadata edits (timestamps) change it.
        /// </summary>
        public string VersionKey =>
            $"{Id}|{Md5}|{UpdatedAt.Ticks}|{(ModifiedAt?.Ticks.ToString() ?? string.Empty)}";
    }

    /// <summary>
    /// CheckpointId is marked as the key with database-generated values, and CheckpointOrder
    /// defaults to 0.
    /// </summary>
    public class PlanCheckpointLocal : Plan
    {
        [JsonProperty("checkpointId")]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Key]
        public string CheckpointId { get; set; } = string.Empty;

        [JsonProperty("checkpointOrder")]
        public int CheckpointOrder { get; set; } = 0;
    }

    public class AddressLocal : Address
    {
        [JsonProperty("modifiedAt")]
        public DateTime? ModifiedAt { get; set; }
        [JsonProperty("deletedAt")]
        public DateTime? DeletedAt { get; set; }
    }

    public class TemplateLocal : Template
    {
        [JsonProperty("modifiedAt")]
        public DateTime? ModifiedAt { get; set; }
        [JsonProperty("deletedAt")]
        public DateTime? DeletedAt { get; set; }
    }

    public class PictogramLocal : Pictogram
    {
        [JsonProperty("modifiedAt")]
        public DateTime? ModifiedAt { get; set; }
        [JsonProperty("deletedAt")]
        public DateTime? DeletedAt { get; set; }
    }

    public class PictogramFolderLocal : PictogramFolder
    {
        [JsonProperty("modifiedAt")]
        public DateTime? ModifiedAt { get; set; }
        [JsonProperty("deletedAt")]
        public DateTime? DeletedAt { get; set; }
    }

    /// <summary>
    /// Not derived from a shared entity. Roles and AllowedProjectIdsJson are plain strings, the
    /// latter defaulting to the empty JSON array "[]", and the signature image is optional raw
    /// bytes.
    /// </summary>
    public class UserLocal
    {
        [JsonProperty("id")]
        [Key]
        public string Id { get; set; } = string.Empty;
        [Required]
        [JsonProperty("username")]
        public string Username { get; set; } = string.Empty;
        [JsonProperty("password")]
        public string? Password { get; set; }
        [JsonProperty("lastToken")]
        public string LastToken { get; set; } = string.Empty;
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }
        [JsonProperty("roles")]
        public string Roles { get; set; } = string.Empty;
        [JsonProperty("signatureImage")]
        public byte[]? SignatureImage { get; set; }
        [JsonProperty("canAccessAllProjects")]
        public bool CanAccessAllProjects { get; set; }
        [JsonProperty("isDeactivated")]
        public bool IsDeactivated { get; set; }
        [JsonProperty("allowedProjectIdsJson")]
        public string AllowedProjectIdsJson { get; set; } = "[]"; // Stores list as JSON, for offline
    }

    /// <summary>
    /// One row per Key. ContentDataType holds a free-text tag, such as the "bool" written by
    /// ConfigService.SetBoolByKey. Value serializes under the capitalized name "Value", unlike the
    /// camel-case names of the other properties.
    /// </summary>
    public class ConfigLocal
    {
        [JsonProperty("key")]
        [Key]
        public string Key { get; set; } = string.Empty;
        [JsonProperty("contentDataType")]
        public string ContentDataType { get; set; } = string.Empty;
        [JsonProperty("Value")]
        public string Value { get; set; } = string.Empty;
    }

    public class PictogramFolderService
    {
        /// <summary>
        /// Upserts by Id, copying only Name and ParentFolderId. With isOffline set, ModifiedAt gets
        /// the current UTC time so GetAllModifiedPictogramFolders returns the folder. The online
        /// path leaves any existing ModifiedAt untouched.
        /// </summary>
        public static void UpdatePictogramFolder(PictogramFolder pictogramFolder, bool isOffline = false)
        {
            using var db = LocalDb.Lease();
            var wp = db.PictogramFolders?.FirstOrDefault(a => a.Id == pictogramFolder.Id);

            if (wp != null)
            {
                wp.Name = pictogramFolder.Name;
                wp.ParentFolderId = pictogramFolder.ParentFolderId;
                if (isOffline) wp.ModifiedAt = DateTime.UtcNow;
                db.Update(wp);
            }
            else
            {
                var newElement = new PictogramFolderLocal
                {
                    Id = pictogramFolder.Id,
                    ParentFolderId = pictogramFolder.ParentFolderId,
                    Name = pictogramFolder.Name,    
                };
                if (isOffline) newElement.ModifiedAt = DateTime.UtcNow;
                db.Add(newElement);
            }
            db.SaveChanges();

        }

        /// <summary>
        /// Offline, the row stays and DeletedAt is stamped, which hides it from
        /// GetAllPictogramFolders and lists its Id in GetAllDeletedPictogramFolderIds. Online, the
        /// row is removed. An unknown Id changes nothing and skips the save.
        /// </summary>
        public static void DeletePictogramFolder(string pictogramFolderId, bool isOffline = false)
        {
            using var db = LocalDb.Lease();
            var pictogramFolder = db.PictogramFolders.FirstOrDefault(p => p.Id == pictogramFolderId);
            if (pictogramFolder != null)
            {
                if (isOffline)
                {
                    pictogramFolder.DeletedAt = DateTime.UtcNow;
                    db.Update(pictogramFolder);
                }
                else
                {
                    db.Remove(pictogramFolder);
                }
                db.SaveChanges();
            }
        }


        /// <summary>
        /// The incoming list is the full set. Local rows whose Id is absent from it are removed,
        /// whatever markers they carry, and every listed folder is updated or inserted. Each lookup
        /// scans the loaded local list.
        /// </summary>
        public static void SetPictogramFolders(List<PictogramFolder> pictogramFolders)
        {
            using var _perf = PerfMetrics.Measure("local.pictogramfolder.setall.total");
            PerfMetrics.Observe("local.pictogramfolder.setall.incoming.count", pictogramFolders?.Count ?? 0);
            using var db = LocalDb.Lease();
            var localPictogramFolders = db.PictogramFolders.ToList();
            var localPictogramFoldersToRemove = localPictogramFolders
                                                    .Where(p => !pictogramFolders.Any(a => a.Id == p.Id));
            db.RemoveRange(localPictogramFoldersToRemove);

            foreach (var pictogramFolder in pictogramFolders)
            {
                var pw = localPictogramFolders.FirstOrDefault(p => p.Id == pictogramFolder.Id);
                if (pw != null)
                {
                    // replace the entity's value
                    pw.Name = pictogramFolder.Name;
                    pw.ParentFolderId = pictogramFolder.ParentFolderId;
                    // Clearing both markers treats the row as in sync again. A folder soft-deleted
                    // offline that is still in the incoming list becomes visible once more.
                    pw.ModifiedAt = null;
                    pw.DeletedAt = null;
                    db.Update(pw);
                }
                else
                {
                    var newElement = new PictogramFolderLocal
                    {
                        Id = pictogramFolder.Id,
                        ParentFolderId = pictogramFolder.ParentFolderId,
                        Name = pictogramFolder.Name,
                    };
                    db.Add(newElement);
                }
            }
            // A failed save is shown in a message box prefixed "PictogramFolder: " and is not
            // rethrown, so the caller cannot tell the sync failed.
            try
            {
                db.SaveChanges();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("PictogramFolder: " + ex.Message);
            }
        }

        /// <summary>
        /// Excludes soft-deleted rows and builds a new PictogramFolder from each remaining row.
        /// </summary>
        public static List<PictogramFolder> GetAllPictogramFolders()
        {
            using var db = LocalDb.Lease();
            return db.PictogramFolders.Where(p => p.DeletedAt == null).Select(p => new PictogramFolder(p)).ToList();
        }

        /// <summary>
        /// Filters only on ModifiedAt, so a folder both edited and soft-deleted offline appears
        /// here as well as in the deleted-Id list.
        /// </summary>
        public static List<PictogramFolder> GetAllModifiedPictogramFolders()
        {
            using var db = LocalDb.Lease();
            return db.PictogramFolders.Where(p => p.ModifiedAt != null).Select(p => new PictogramFolder(p)).ToList();
        }

        public static List<string> GetAllDeletedPictogramFolderIds()
        {
            using var db = LocalDb.Lease();
            return db.PictogramFolders.Where(p => p.DeletedAt != null).Select(p => p.Id).ToList();
        }
    }
}
