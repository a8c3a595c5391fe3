using ObriZa.LocalStorage;
using System.ComponentModel;

namespace ObriZa.Entities;

/// <summary>
/// A row of the address list (UCAdressen) and the address history: the address plus its plans,
/// the active plan's revision, the deskundige and the selection state.
/// </summary>
public class AddressExtended : Address, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private List<PlanListItem> _plans;
    private string _author = "";
    private bool _isSelected;
    private bool _isDetailOpen;

    /// <summary>The address's plans, newest first; null until they are loaded.</summary>
    public List<PlanListItem> plans
    {
        get => _plans;
        set
        {
            _plans = value;
            Changed(nameof(plans), nameof(StatusDescr), nameof(SyncStatusDescr), nameof(ActiveRevision));
        }
    }

    public string Author
    {
        get => _author;
        set { _author = value; Changed(nameof(Author)); }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; Changed(nameof(IsSelected)); }
    }

    public bool IsDetailOpen
    {
        get => _isDetailOpen;
        set { _isDetailOpen = value; Changed(nameof(IsDetailOpen)); }
    }

    public PlanListItem ActivePlan => plans == null ? null : Revisions.PickActive(plans, ActivePlanId);

    public int? ActiveRevision => ActivePlan == null ? null : ActivePlan.RevisionNumber ?? 0;

    public string StatusDescr => plans == null ? ""
        : plans.Count == 0 ? "Geen plan"
        : plans.Count == 1 ? "1 plan" : $"{plans.Count} plannen";

    public string SyncStatusDescr => plans == null || plans.Count == 0 ? ""
        : plans.Any(p => p.ModifiedAt != null) ? "Niet gesynchroniseerd" : "Gesynchroniseerd";

    public void InitFrom(Address a)
    {
        CopyFrom(a);
        Author = "";
    }

    public void SetPlans(List<PlanListItem> list)
    {
        plans = list;
    }

    private void Changed(params string[] names)
    {
        foreach (var n in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
