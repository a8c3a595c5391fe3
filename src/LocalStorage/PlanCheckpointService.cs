/*
 * Stores numbered undo checkpoints of plans in the local database and recovers plans from them.
 * InsertCheckpoint keeps a sliding window of CheckpointOrder values per plan Id, and
 * FetchCheckpoint reads one order back. The cleanup methods delete by plan or by address.
 * TryRecoverPlans takes the highest-order checkpoint per address, uploads it as a new plan, and
 * then removes that address's checkpoints.
 */
using ObriZa.DB;
using ObriZa.Entities;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using XAct;

namespace ObriZa.LocalStorage {

    internal class PlanCheckpointService {

        /// <summary>
        /// Checkpoints with this name are deleted at the start of TryRecoverPlans and never
        /// recovered.
        /// </summary>
        public const string OverviewCheckpointName = "__overzichtsplan__";

        /// <summary>
        /// Deletes orders that fall out of the window and any orders at or above checkpointNr, so a
        /// new step after undoing replaces the undone steps. For example, if maxCheckpoints were 10
        /// and checkpointNr 15, orders 5 and below and 15 and above go, leaving 6 to 14 plus the
        /// new 15.
        /// </summary>
        public static void InsertCheckpoint(Plan plan, int checkpointNr) {
            using (var db = LocalDb.Lease()) {
                // ExecuteDelete runs in the database straight away, outside SaveChanges, so the
                // transaction is what ties both deletes and the insert into one unit.
                using var transaction = db.Database.BeginTransaction();

                // delete items with checkpointnumber lowe than max allowed
                db.PlanCheckpoints.Where(item => item.Id == plan.Id && item.CheckpointOrder <= checkpointNr - Global.maxCheckpoints).ExecuteDelete();
                // delete items with checkpoint nr bigger than or equal to current
                db.PlanCheckpoints.Where(item => item.Id == plan.Id && item.CheckpointOrder >= checkpointNr).ExecuteDelete();
                // checkpoint = new id
                var checkpointId = Guid.NewGuid().ToString();
                // insert new recored
                var checkpoint = new PlanCheckpointLocal() {
                    CheckpointId = checkpointId,
                    Id = plan.Id,
                    Name = plan.Name.IsNullOrEmpty() ? "-" : plan.Name,
                    AddressId = plan.AddressId,
                    Data = plan.Data,
                    ExistingStateSignature = plan.ExistingStateSignature,
                    DesignedStateSignature = plan.DesignedStateSignature,
                    RevisionNumber = plan.RevisionNumber,
                    UpdatedAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow,
                    CheckpointOrder = checkpointNr
                };
                db.Add(checkpoint);
                db.SaveChanges();
                transaction.Commit();
                // NotifyActivity om te voorkomen dat VACUUM tussen undo-stappen wordt uitgevoerd
                LocalDbMaintenance.NotifyActivity();
            }

        }


        /// <summary>
        /// Returns null when no checkpoint has that plan Id and order.
        /// </summary>
        public static PlanCheckpointLocal? FetchCheckpoint(string planId, int checkpointNr) {
            using (Diagnostics.PerfMetrics.Measure("undo.fetch.db")) {
                using var db = LocalDb.Lease();
                return db.PlanCheckpoints.Where(item => item.Id == planId && item.CheckpointOrder == checkpointNr).FirstOrDefault();
            }
        }

        public static void CleanUpCheckpointsForPlan(string planId) {
            // A null or empty id returns without touching the database. ExecuteDelete commits
            // directly, with no SaveChanges needed.
            if (planId.IsNullOrEmpty()) return;
            using (var db = LocalDb.Lease()) {
                db.PlanCheckpoints.Where(item => item.Id == planId).ExecuteDelete();
            }
        }

        public static void CleanUpCheckpointsForAddress(string addressId) {
            // Removes checkpoints of every plan at this address.
            if (addressId.IsNullOrEmpty()) return;
            using (var db = LocalDb.Lease()) {
                db.PlanCheckpoints.Where(item => item.AddressId == addressId).ExecuteDelete();
            }
        }


        public static async Task<int> TryRecoverPlans() {
            int recoveredCount = 0;

            // One leased context serves the scan, the fetch and the overview delete. The later
            // cleanup calls lease their own contexts.
            using var context = LocalDb.Lease();

            // Verwijder de overview-checkpoints zodat ze niet worden meegenomen in de recovery
            context.PlanCheckpoints.Where(c => c.Name == OverviewCheckpointName).ExecuteDelete();

            // 1) Welke checkpoint-CheckpointIds moeten we ophalen?
            List<string> idsToLoad;
            using (Diagnostics.PerfMetrics.Measure("plan.recover.scan")) {
                // ROW_NUMBER partitioned by AddressId keeps only the highest CheckpointOrder per
                // address, not per plan. For example, if plan P at address X has orders 3 and 4
                // and plan Q has order 7, only Q's 7 is loaded. The column is aliased Value
                // because EF Core's scalar SqlQueryRaw reads that name.
                idsToLoad = context.Database.SqlQueryRaw<string>(@"
                    SELECT CheckpointId AS Value
                    FROM (
                        SELECT CheckpointId,
                               ROW_NUMBER() OVER (PARTITION BY AddressId ORDER BY CheckpointOrder DESC) AS rn
                        FROM PlanCheckpoints
                    )
                    WHERE rn = 1;").ToList();

                // Returning here still disposes the measurement scope and the context through
                // their using blocks.
                if (idsToLoad.Count == 0) {
                    return 0; // geen checkpoints te herstellen
                }
            }

            // 2) Pak alleen de echte entiteiten met data
            List<PlanCheckpointLocal> checkpoints;
            using (Diagnostics.PerfMetrics.Measure("plan.recover.fetch")) {
                // AsNoTracking fits here because these rows are only read.
                checkpoints = context.PlanCheckpoints
                    .AsNoTracking()
                    .Where(c => idsToLoad.Contains(c.CheckpointId))
                    .ToList();
            }

            foreach (var checkpoint in checkpoints) {
                // A fresh Id makes the recovery a new plan beside the original rather than
                // overwriting it.
                var recover = new Plan() {
                    Id = Guid.NewGuid().ToString(),
                    Name = checkpoint.Name,
                    AddressId = checkpoint.AddressId,
                    Data = checkpoint.Data,
                    ExistingStateSignature = checkpoint.ExistingStateSignature,
                    DesignedStateSignature = checkpoint.DesignedStateSignature,
                    RevisionNumber = checkpoint.RevisionNumber
                };

                // Bepaal welke expert gekoppeld moet worden op basis van het ouder plan:
                // - Variant X (geen nieuwe inhoud ingetypt) → neem de originele expert over
                // - Variant Y (inhoud ingetypt) met ondersigned expert → verklaring ongeldig, geen expert
                var originalPlan = PlanService.GetAllAddressPlans(checkpoint.AddressId).FirstOrDefault(pl => pl.Id == checkpoint.Id);
                // The assigned user is derived from the original plan's user and from whether the
                // original and the recovered data contain drawn content.
                recover.UserId = PlanProvider.DeskundigeAfterSave(
                    originalPlan?.UserId,
                    PlanContent.HasDrawnContent(originalPlan?.Data),
                    PlanContent.HasDrawnContent(recover.Data));

                await PlanProvider.PlanUploadDataAsync(recover);

                var addr = AddressService.GetAddressById(checkpoint.AddressId);
                // The active plan is switched only when the address pointed at the plan this
                // checkpoint came from.
                if (addr != null && addr.ActivePlanId == checkpoint.Id) {
                    await PlanProvider.SetActivePlanAsync(addr, recover.Id);
                }

                // Clearing the address's checkpoints stops the same state from being recovered
                // again on the next run.
                CleanUpCheckpointsForAddress(checkpoint.AddressId);
                recoveredCount++;

            }

            // The message is shown only when at least one plan was recovered.
            if (recoveredCount > 0) {
                MessageBox.Show(recoveredCount + " plan(nen) hersteld.");
            }
            return recoveredCount;
        }


    }
}
