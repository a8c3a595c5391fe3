using ObriZa.Entities;
using Serilog;

namespace ObriZa;

/// <summary>
/// Builds the overview plan (overzichtsplan) of several addresses. The first plan absorbed
/// becomes the total plan and its address the reference point; every later plan is moved by its
/// address's offset from that point (1 m = 100 units, world y down) and its layers are merged
/// into the layers of the same title. The print area grows to cover all plans.
/// </summary>
public class PlanAssembler
{
    public PlanView? totalPlanView;
    public Address? totalPlanAddress;
    public MapVec refPoint = new MapVec();
    /// <summary>GRB features that a source plan deleted or changed.</summary>
    public List<string> deletedFeatureIds = new List<string>();
    /// <summary>Background items a source plan added or changed, with that plan's origin.</summary>
    public List<(LayerItems, MapVec)> AdditionalGRBItems = new List<(LayerItems, MapVec)>();

    /// <summary>
    /// A plan without data (nothing saved yet) or that cannot be read is left out.
    /// </summary>
    public void TryAbsorb(Plan plan, Address address, bool withGRB)
    {
        if (plan.Data == null)
            return;

        PlanView part;
        try
        {
            part = new PlanFile().ReadPlanFromData(plan.Data);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PlanAssembler] Plan {PlanId} of address {AddressId} left out of the overview", plan.Id, address.Id);
            return;
        }
        part.AttachToAddress(address);

        if (withGRB)
        {
            var (diff, removedGRBIDs) = part.FindGRBChanges(part.homePos);
            deletedFeatureIds.AddRange(removedGRBIDs);
            AdditionalGRBItems.Add((diff, part.homePos));
        }

        if (totalPlanView == null)
        {
            totalPlanView = part;
            totalPlanView.planData = new Plan(address);
            totalPlanView.totaalPlanMode = true;
            totalPlanAddress = address;
            refPoint = part.homePos;
            return;
        }

        MapVec offset = part.homePos - refPoint;
        offset.y = -offset.y;
        Vec2f delta = offset.ToVec2f() * 100;
        foreach (Layer layer in part.rootLayer.children)
            Move(layer, delta);

        AfdrukObject frame = totalPlanView.FindAfdrukObject();
        if (frame != null && part.FindAfdrukObject() != null)
        {
            AABB area = totalPlanView.GetAfdrukBereik();
            area.Absorb(part.GetAfdrukBereik());
            Vec2f size = area.GetSize();
            frame.pos = area.min;
            frame.angle = 0;
            frame.SetBoundsRect(size.x, size.y, totalPlanView);
        }

        foreach (var resource in part.imageResources.resources)
            totalPlanView.imageResources.resources.TryAdd(resource.Key, resource.Value);
        Merge(totalPlanView.rootLayer, part.rootLayer);
    }

    private static void Move(Layer layer, Vec2f delta)
    {
        layer.items.DoMove(delta);
        foreach (Layer child in layer.children)
            Move(child, delta);
    }

    private static void Merge(Layer into, Layer from)
    {
        foreach (Layer child in from.children)
        {
            // the total keeps one print area, grown above
            child.items.afdrukobjs.Clear();
            Layer same = into.children.Find(l => l.titel == child.titel && l.layerType == child.layerType);
            if (same == null)
            {
                into.children.Add(child);
                continue;
            }
            same.items.AddItems(child.items);
            Merge(same, child);
        }
    }
}
