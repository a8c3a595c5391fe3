/*
 * A window that lists deleted addresses and plans kept on the server, filters them by a search
 * term, and restores the selected one. LoadAsync fetches both lists into the two fields.
 * ApplyFilter then derives the grid contents, tab counts and status text from those fields. A
 * restore sends the selected item's Id to the matching provider and then reloads. SetBusy locks
 * the two buttons while a fetch or a restore is running.
 */
using ObriZa.Api;
using ObriZa.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace ObriZa
{
    /// <summary>
    /// De prullenbak: wat iemand heeft verwijderd staat er,
    /// en kan er vandaan worden teruggezet.
    /// </summary>
    public partial class WPrullenbak : Window
    {
        /// <summary>
        /// These hold the complete, unfiltered result of the last successful load. A failed fetch
        /// replaces them with empty lists rather than null.
        /// </summary>
        private List<DeletedAddress> _addresses = new();
        private List<DeletedPlan> _plans = new();

        public WPrullenbak()
        {
            InitializeComponent();
            // Loading waits for Loaded, so the grids and labels already exist when LoadAsync
            // touches them.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            if (!ConnectionManager.Instance.IsOnline)
            {
                SetStatus("Geen verbinding — de prullenbak staat op de server.");
                // Only the grids are cleared. The stored lists and tab headers keep their earlier
                // values.
                AddressGrid.ItemsSource = null;
                PlanGrid.ItemsSource = null;
                return;
            }

            SetBusy(true, "Laden...");

            // The two fetches run one after the other. A null result counts as a failed fetch.
            var addresses = await AddressProvider.GetDeletedAsync();
            var plans = await PlanProvider.GetDeletedAsync();

            // Allebei mislukt: toon een lege lijst, met een foutmelding.
            if (addresses == null && plans == null)
            {
                _addresses = new List<DeletedAddress>();
                _plans = new List<DeletedPlan>();
                ApplyFilter();
                // This runs after ApplyFilter, so the error text replaces the "empty" status that
                // ApplyFilter just set.
                SetBusy(false, "Kon de prullenbak niet laden.");
                return;
            }

            // Eén van de twee kan ook puur niks in de prullenbak hebben.
            _addresses = addresses ?? new List<DeletedAddress>();
            _plans = plans ?? new List<DeletedPlan>();

            // This runs before ApplyFilter, so the count status from ApplyFilter is what remains
            // visible.
            SetBusy(false, "");
            ApplyFilter();
        }

        // --- Zoeken --------------------------------------------------------

        private void ApplyFilter()
        {
            // SearchBox can still be null during initialization. A blank or whitespace-only term
            // shows the full lists unchanged.
            var term = (SearchBox?.Text ?? "").Trim();

            var addresses = _addresses;
            var plans = _plans;

            if (!string.IsNullOrEmpty(term))
            {
                // Labels are matched as case-insensitive substrings.
                addresses = _addresses
                    .Where(a => a.Label.Contains(term, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                plans = _plans
                    .Where(p => p.Label.Contains(term, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            AddressGrid.ItemsSource = addresses;
            PlanGrid.ItemsSource = plans;

            // The tab headers show filtered counts, not totals.
            TabAdressen.Header = $"Adressen ({addresses.Count})";
            TabPlannen.Header = $"Plannen ({plans.Count})";

            // The empty-bin message takes precedence over the no-results message. For example,
            // with 3 addresses, 2 plans and 1 match, the status reads "1 van 5 getoond".
            if (_addresses.Count == 0 && _plans.Count == 0)
                SetStatus("De prullenbak is leeg.");
            else if (addresses.Count == 0 && plans.Count == 0)
                SetStatus($"Geen resultaten voor \"{term}\".");
            else
                SetStatus(string.IsNullOrEmpty(term)
                    ? $"{_addresses.Count} adres(sen), {_plans.Count} plan(nen)"
                    : $"{addresses.Count + plans.Count} van {_addresses.Count + _plans.Count} getoond");
        }

        private void Search_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Tijdens InitializeComponent wordt dit al gebeld, vóór de grid
            // in de XAML bestaat — niet dan meteen filteren vanuit daar.
            if (AddressGrid == null || PlanGrid == null) return;
            ApplyFilter();
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = string.Empty;
            SearchBox.Focus();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Busy state and errors are handled inside LoadAsync.
            await LoadAsync();
        }

        // --- Terugzetten ---------------------------------------------------

        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            if (!ConnectionManager.Instance.IsOnline)
            {
                MessageBox.Show("Maak verbinding om items terug te zetten.",
                    Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only the grid on the active tab counts. Any tab other than addresses uses the plan
            // grid.
            var selected = TabAdressen.IsSelected
                ? (object)AddressGrid.SelectedItem
                : PlanGrid.SelectedItem;

            if (selected == null)
            {
                MessageBox.Show("Selecteer eerst een item.",
                    Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SetBusy(true, "Terugzetten...");

            bool ok;
            // The runtime type of the selection decides which provider is called. Any other type
            // is reported as a failed restore.
            switch (selected)
            {
                case DeletedAddress address:
                    ok = await AddressProvider.RestoreAsync(address.Id);
                    break;

                case DeletedPlan plan:
                    ok = await PlanProvider.RestoreAsync(plan.Id);
                    break;

                default:
                    ok = false;
                    break;
            }

            if (!ok)
            {
                // The buttons are re-enabled before the blocking message box appears.
                SetBusy(false, "");
                MessageBox.Show(
                    "Terugzetten is niet gelukt.\n\n" +
                    "Als het om een plan gaat waarvan het adres zelf verwijderd is, " +
                    "zet dan eerst het adres terug — de bijhorende plannen komen dan mee.",
                    Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Warning);

                return;
            }

            // Niet lokaal uit de lijst laten vallen: opnieuw laden toont
            // meteen de actuele prullenbak.
            await LoadAsync();
        }

        // --- Status --------------------------------------------------------

        private void SetBusy(bool busy, string status)
        {
            // Only these two buttons are locked, so the search box stays usable while busy.
            RestoreButton.IsEnabled = !busy;
            RefreshButton.IsEnabled = !busy;
            SetStatus(status);
        }

        private void SetStatus(string status)
        {
            StatusLabel.Text = status;
        }
    }
}
