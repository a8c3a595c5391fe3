namespace ObriZa.Entities;

/// <summary>
/// Regels en namen rond <b>revisieplannen</b> (&gt; originele plannen): selectie van het actieve plan
/// en de weergavenamen voor revisies.
/// Naamgeving: <b>Name</b> = korte zelfstandige naamwoord (filter/badge/chip): "Revisie 2" /
/// "Origineel"; <b>Label</b> = idem als Name; <b>Suffix</b> = Name voor een plan, of "" bij origineel.
/// </summary>
public static class Revisions
{
    /// <summary>
    /// Het actieve plan gaat voor; anders de hoogste revisie
    /// (tiebreak: recentst geüpdatete). Null indien geen plannen.
    /// </summary>
    public static T? PickActive<T>(
        IEnumerable<T> plans,
        string? activePlanId,
        Func<T, string> id,
        Func<T, int> revision,
        Func<T, DateTime> updatedAt) where T : class
    {
        // Materializes the sequence once, since it may be enumerated up to three times below; an
        // empty input yields null before any selector runs.
        var all = plans.ToList();
        if (all.Count == 0) return null;
        // An id that matches no plan falls through to the revision fallback instead of returning
        // null.
        if (!string.IsNullOrEmpty(activePlanId))
        {
            var active = all.FirstOrDefault(p => id(p) == activePlanId);
            if (active != null) return active;
        }
        // Highest revision wins; among equal revisions the most recently updated one wins, e.g.
        // revisions 2 (Monday) and 2 (Tuesday) pick Tuesday's.
        return all.OrderByDescending(revision).ThenByDescending(updatedAt).First();
    }

    /// <summary>Actief plan voor Plan-instances (UI-observables); zie PickActive.</summary>
    public static Plan? PickActive(IEnumerable<Plan> plans, string? activePlanId)
        => PickActive(plans, activePlanId, p => p.Id, p => p.Revision, p => p.UpdatedAt);

    /// <summary>Actief plan uit de light-lijst; zie PickActive.</summary>
    public static LocalStorage.PlanListItem? PickActive(IEnumerable<LocalStorage.PlanListItem> plans, string? activePlanId)
        => PickActive(plans, activePlanId,
            p => p.Id,
            p => p.RevisionNumber ?? 0,
            p => p.UpdatedAt);

    /// <param name="revision">&gt; 0 = revisie N; anders origineel.</param>
    public static string Name(int revision) => revision > 0 ? $"Revisie {revision}" : "Origineel";

    /// <summary>
    /// Kept equal to Name so filters, badges and chips show identical text.
    /// </summary>
    public static string Label(int revision) => Name(revision);

    /// <summary>Name van het plan, of "" bij null/origineel (revision == 0).</summary>
    public static string Suffix(Plan? plan) => plan is { Revision: not 0 } ? Name(plan.Revision) : "";
}
