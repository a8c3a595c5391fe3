using Microsoft.EntityFrameworkCore;
using ObriZa.DB;
using ObriZa.Entities;
using Xunit;

namespace ObriZa.Tests;

// The plan loading lock (PlanLoadingManager) and undo/redo of the editor
// (CheckpointManager.LoadCheckpoint). UCPlan itself is a WPF control and does not run on Linux.
public class EditorTests
{
    [Fact]
    public void LoadingLock_AdmitsOnePlanUntilReleased()
    {
        var manager = PlanLoadingManager.Instance;
        int changes = 0;
        EventHandler count = (s, e) => changes++;
        manager.IsLoadingChanged += count;
        try
        {
            Assert.True(manager.TryLockLoading());
            Assert.True(manager.IsLoading);
            Assert.False(manager.TryLockLoading());

            manager.UnlockLoading();
            Assert.False(manager.IsLoading);
            Assert.True(manager.TryLockLoading());
            Assert.Equal(3, changes);
        }
        finally
        {
            manager.UnlockLoading();
            manager.IsLoadingChanged -= count;
        }
    }

    [Fact]
    public void UndoAndRedo_StepThroughTheCheckpointsOfEdits()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("undo").FullName);
        Global.Config = new ObriZa.Config.AppConfig { CompanyName = "Bralatra" };
        LocalDbEncryption.InitializeCipherDefaults();
        using (var db = new LocalDbContext()) db.Database.Migrate();
        LocalDb.Initialize();

        var pv = new PlanView(new Plan { Id = "plan-undo", AddressId = "addr-undo", Name = "Schets" }) { planId = "plan-undo" };
        pv.Setup();
        // what the editor keeps of the plan as opened
        var file = new PlanFile();
        file.FromPlan(pv);
        byte[] opened = file.GetByteArray();
        pv.SetTool(PlanTool.line);
        foreach (var (x, y) in new[] { (100f, 100f), (400f, 100f) })
        {
            pv.SetCursorPos(new Vec2f(x, y));
            pv.CreateEndpointForPreviewLine();
        }
        static int Lines(PlanView p) => p.FindLayer(PlanView.bestaandeToestandStr, LayerType.floor).items.lineobjs.Count;
        Assert.Equal(1, Lines(pv));

        PlanView undone = CheckpointManager.LoadCheckpoint(pv, -1, opened);
        Assert.Equal(0, Lines(undone));
        Assert.Null(CheckpointManager.LoadCheckpoint(undone, -1, opened));

        PlanView redone = CheckpointManager.LoadCheckpoint(undone, 1, opened);
        Assert.Equal(1, Lines(redone));
        Assert.Equal(pv.checkpointNr, redone.checkpointNr);
        Assert.Null(CheckpointManager.LoadCheckpoint(redone, 1, opened));
    }
}
