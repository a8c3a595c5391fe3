/*
 * Shows every revision of one address as a list, one row per revision number with the newest
 * first, and lets the user open a revision, make it active, create a new one or delete one. Laden
 * fetches the plans and users, picks the active plan, builds the Rij rows and restores a
 * selection. Each changing action runs through Uitvoeren, which locks the window, reports and logs
 * any exception, and reloads. Openen fills PlanToOpen and PlanToOpenIsActive and closes with
 * DialogResult true, so the caller reads those two properties after ShowDialog.
 */
using ObriZa.Entities;
using ObriZa.LocalStorage;
using Serilog;
using System.Windows;
using System.Windows.Input;

namespace ObriZa;

/// <summary>
/// Overzicht van alle revisies van een adres — incl. naam, wie 'm gewijzigd heeft
/// en de handtekeningen. Openen = revisie in tab openen; Actief = als actief zetten.
/// </summary>
public partial class WRevisies : Window
{
    /// <summary>Het plan van de geopende revisie (null = niets om te openen gekozen).</summary>
    public Plan? PlanToOpen { get; private set; }
    /// <summary>
    /// Copied from the chosen row's IsActief in Openen, together with PlanToOpen.
    /// </summary>
    public bool PlanToOpenIsActive { get; private set; }

    private readonly Address address;
    /// <summary>
    /// Current rows; UpdateButtons and the delete handler read it, and only Laden replaces it.
    /// </summary>
    private List<Rij> rijen = new();

    public WRevisies(Address address)
    {
        InitializeComponent();
        this.address = address;
        TAdres.Text = "Revisies van " + address.GetOneLineDescription();
        Loaded += async (_, _) => await Laden();
    }

    /// <summary>
    /// Laadt de revisies van het adres en toont per revisienummer één rij.
    /// De net gemaakte/gekozen revisie wordt na het laden automatisch geselecteerd,
    /// anders de actieve.
    /// </summary>
    private async Task Laden(int? selecteerRev = null)
    {
        SetBusy(true);
        try
        {
            // A null result counts as no plans, which gives zero rows and the "no plan yet"
            // status.
            var plans = await PlanProvider.GetAllPlansForAddress(address.Id) ?? new();
            var active = PlanProvider.PickActivePlan(address, plans);
            var users = LocalStorage.UserService.GetAllUsers();

            // Plans sharing a Revision form one row, with all of them kept in Versies and one
            // shown plan chosen by Revisions.PickActive. For example, plans with revisions 1, 1
            // and 2 give two rows, revision 2 listed first. A default UpdatedAt shows an empty
            // date, and an unknown user id shows an empty name.
            rijen = plans
                .GroupBy(p => p.Revision)
                .Select(g => new
                {
                    Plan = Entities.Revisions.PickActive(g, active?.Id),
                    Versies = g.ToList(),
                    Rev = g.Key,
                    Naam = Entities.Revisions.Name(g.Key),
                })
                .Select(x => new Rij
                {
                    Plan = x.Plan,
                    Versies = x.Versies,
                    Rev = x.Rev,
                    Naam = x.Naam,
                    Gewijzigd = x.Plan.UpdatedAt != default
                        ? x.Plan.UpdatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                        : "",
                    Deskundige = users.FirstOrDefault(u => u.Id == x.Plan.UserId)?.Username ?? "",
                    Handtekeningen = x.Plan.Signatures,
                    IsActief = x.Plan.Id == active?.Id,
                })
                .OrderByDescending(r => r.Rev)
                .ToList();

            LRevisies.ItemsSource = rijen;
            // A null selecteerRev matches no row, so the active row is selected; if neither
            // exists, nothing is selected.
            LRevisies.SelectedItem = rijen.FirstOrDefault(r => r.Rev == selecteerRev)
                                     ?? rijen.FirstOrDefault(r => r.IsActief);
            // With rows present the status text is kept, so a message set by an action just before
            // the reload stays visible.
            TStatus.Text = rijen.Count == 0 ? "Dit adres heeft nog geen plan." : TStatus.Text;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        Mouse.OverrideCursor = busy ? Cursors.Wait : null;
        // Disabling the whole window blocks a second click while an await is running.
        IsEnabled = !busy;
        UpdateButtons();
    }

    private Rij? Geselecteerd => LRevisies.SelectedItem as Rij;

    private void UpdateButtons()
    {
        BOpenen.IsEnabled = Geselecteerd != null;
        // The revision that is already active cannot be made active again.
        BActief.IsEnabled = Geselecteerd != null && Geselecteerd.IsActief == false;
        // Deleting is refused when only one revision remains.
        BVerwijderen.IsEnabled = Geselecteerd != null && rijen.Count > 1;
        // A new revision is offered only when at least one plan version has non-empty Data.
        BNieuw.IsEnabled = rijen.Any(r => r.Versies.Any(p => p.Data is { Length: > 0 }));
    }

    private void LRevisies_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateButtons();
    }

    private void LRevisies_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Geselecteerd != null) Openen();
    }

    private void BOpenen_Click(object sender, RoutedEventArgs e) => Openen();

    private void Openen()
    {
        // Both callers run only with a row selected: the double-click checks it, and BOpenen is
        // disabled without a selection.
        PlanToOpen = Geselecteerd!.Plan;
        PlanToOpenIsActive = Geselecteerd.IsActief;
        DialogResult = true;
    }

    private async void BActief_Click(object sender, RoutedEventArgs e)
    {
        // The row is captured before awaiting, because Laden replaces the rows and the selection.
        var rij = Geselecteerd!;
        await Uitvoeren(async () =>
        {
            await PlanProvider.SetActivePlanAsync(address, rij.Plan.Id);
            TStatus.Text = $"Revisie {rij.Rev} is nu actief.";
            await Laden(selecteerRev: rij.Rev);
        });
    }

    private async void BNieuw_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox is read before the action starts, so the value is fixed when the button is
        // pressed.
        bool metHandtekeningen = CHandtekeningen.IsChecked == true;
        await Uitvoeren(async () =>
        {
            var nieuw = await PlanProvider.CreateRevisionAsync(address, metHandtekeningen);
            TStatus.Text = $"{nieuw.Name} aangemaakt en actief gemaakt.";
            await Laden(selecteerRev: nieuw.Revision);
        });
    }

    private async void BVerwijderen_Click(object sender, RoutedEventArgs e)
    {
        var rij = Geselecteerd!;
        if (MessageBox.Show(this,
                $"Revisie {rij.Rev} verwijderen?\n\n" +
                $"De plannen van deze revisie gaan naar de prullenbak en kunnen daar teruggezet worden.",
                Global.Config.CompanyName, MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return;

        await Uitvoeren(async () =>
        {
            // Every plan version of the revision is deleted, not only the shown plan.
            foreach (var p in rij.Versies)
                PlanService.DeletePlan(p.Id, isOffline: true);

            // Was dit de actieve revisie → kies de resterende als actief.
            if (rij.IsActief)
            {
                // The active plan is chosen from the other rows' plans with no preferred id; with
                // no other rows nothing is set.
                var rest = Entities.Revisions.PickActive(rijen.Where(r => r != rij).Select(r => r.Plan), null);
                if (rest != null) await PlanProvider.SetActivePlanAsync(address, rest.Id);
            }

            // The local deletions are synced before the list is reloaded.
            await PlanProvider.SyncAll();
            TStatus.Text = $"Revisie {rij.Rev} verwijderd.";
            await Laden();
        });
    }

    /// <summary>
    /// On failure the exception is logged and shown, then Laden runs so the list matches whatever
    /// part of the action succeeded.
    /// </summary>
    private async Task Uitvoeren(Func<Task> actie)
    {
        SetBusy(true);
        try
        {
            await actie();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[WRevisies] Action failed for address {AddressId}", address.Id);
            MessageBox.Show(this, ex.Message, Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Warning);
            await Laden();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// List row bound to LRevisies; ActiefDescr shows a check mark on the active revision.
    /// </summary>
    public class Rij
    {
        public Plan Plan { get; init; } = null!;
        public List<Plan> Versies { get; init; } = new();
        public int Rev { get; init; }
        public string Naam { get; init; } = "";
        public string Gewijzigd { get; init; } = "";
        public string Deskundige { get; init; } = "";
        public string Handtekeningen { get; init; } = "";
        public bool IsActief { get; init; }
        public string ActiefDescr => IsActief ? "✓" : "";
    }
}
