using System;
using ObriZa.Diagnostics;
using ObriZa.Entities;
using ObriZa.LocalStorage;
using Serilog;

namespace ObriZa
{
    /// <summary>
    /// Stores the plan as it is after each edit in the local checkpoint table: the undo steps,
    /// and what PlanCheckpointService.TryRecoverPlans restores after a crash. Saving the plan
    /// clears them (PlanProvider.OverWritePlanFromPlanView).
    /// </summary>
    public static class CheckpointManager
    {
        public static void MakeCheckpoint(PlanView pv)
        {
            // template drawings have no plan row to recover into
            if (pv.planData == null)
            {
                return;
            }

            using (PerfMetrics.Measure("undo.checkpoint"))
            {
                try
                {
                    PlanFile file = new PlanFile();
                    file.FromPlan(pv);

                    Plan checkpoint = new Plan()
                    {
                        Id = pv.planId ?? pv.planData.Id,
                        // overview plans are assembled, not drawn: recovery skips them by this name
                        Name = pv.totaalPlanMode ? PlanCheckpointService.OverviewCheckpointName : pv.planData.Name,
                        AddressId = pv.planData.AddressId,
                        Data = file.GetByteArray(),
                        ExistingStateSignature = pv.planData.ExistingStateSignature,
                        DesignedStateSignature = pv.planData.DesignedStateSignature,
                        RevisionNumber = pv.planData.RevisionNumber
                    };

                    PlanCheckpointService.InsertCheckpoint(checkpoint, pv.checkpointNr);
                    pv.checkpointNr++;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[Checkpoint] Could not store a checkpoint of plan {PlanId}", pv.planId);
                }
            }
        }

        /// <summary>
        /// The editor's undo (-1) and redo (+1): the plan one checkpoint back or forward, keeping
        /// the view and the selected layer; null when there is none. MakeCheckpoint stores the
        /// plan after each edit at order checkpointNr and then raises it, so the current state
        /// sits at checkpointNr - 1, and before the first edit lies the plan as opened or last
        /// saved (openedData; saving clears the checkpoints and the editor restarts at 0).
        /// </summary>
        public static PlanView LoadCheckpoint(PlanView current, int step, byte[] openedData)
        {
            int order = current.checkpointNr - 1 + step;
            if (order < -1) return null;

            using (PerfMetrics.Measure(step < 0 ? "undo.total" : "redo.total"))
            {
                byte[] data = openedData;
                if (order >= 0)
                {
                    PlanCheckpointLocal cp = PlanCheckpointService.FetchCheckpoint(current.planId, order);
                    if (cp == null) return null;
                    data = cp.Data;
                }

                PlanView pv = new PlanFile().ReadPlanFromData(data);
                pv.planData = current.planData;
                pv.planId = current.planId;
                pv.projectData = current.projectData;
                pv.totaalPlanMode = current.totaalPlanMode;
                pv.DrawnContentAtLoad = current.DrawnContentAtLoad;
                pv.SetPageBounds();
                if (current.addressData != null)
                    pv.AttachToAddress(current.addressData);
                else
                    pv.homePos = current.homePos;
                pv.InsertTotalLayersIfNotExist();

                pv.scale = current.scale;
                pv.pan = current.pan;
                pv.W = current.W;
                pv.H = current.H;
                Layer layer = current.selectedLayer == null ? null : pv.FindLayer(current.selectedLayer.titel, current.selectedLayer.layerType);
                if (layer != null) pv.SetSelectedLayer(layer);

                pv.checkpointNr = order + 1;
                return pv;
            }
        }
    }
}
