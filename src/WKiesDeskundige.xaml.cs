/*
 * Modal picker that assigns one user account to an address, optionally offering a "(geen)" entry
 * whose UserId is null. The constructor builds and preselects the list. The list events enable
 * saving or pick on double-click. Kies stores the choice in GekozenUserId and closes the dialog
 * with a true result.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using ObriZa.Entities;

namespace ObriZa
{
    public partial class WKiesDeskundige : Window
    {
        public string? GekozenUserId { get; private set; }

        public WKiesDeskundige(string adresLabel, IEnumerable<User> users, string? huidigeUserId, bool geenToestaan)
        {
            InitializeComponent();
            // An empty string and null both mean no current user, so the later comparisons with
            // UserId (null for "(geen)") treat them the same.
            huidigeUserId = string.IsNullOrEmpty(huidigeUserId) ? null : huidigeUserId;

            TAdres.Text = $"Deskundige voor {adresLabel}";

            var keuzes = new List<Keuze>();
            if (geenToestaan)
                keuzes.Add(new Keuze { Naam = "(geen)", UserId = null });
            // Deactivated users are hidden unless they are the current one, so an existing
            // assignment still appears, marked "huidige"; the rest are sorted by name ignoring
            // case.
            keuzes.AddRange(users
                .Where(u => !u.IsDeactivated || u.Id == huidigeUserId)
                .OrderBy(u => u.Username, StringComparer.CurrentCultureIgnoreCase)
                .Select(u => new Keuze { Naam = u.Username, UserId = u.Id, Opmerking = u.Id == huidigeUserId ? "huidige" : "" }));
            LKeuzes.ItemsSource = keuzes;

            // With no current user, "(geen)" is preselected only when it was added; otherwise no
            // row is selected.
            var selectie = keuzes.FirstOrDefault(k => k.UserId == huidigeUserId && (huidigeUserId != null || geenToestaan));
            if (selectie != null)
            {
                LKeuzes.SelectedItem = selectie;
                LKeuzes.ScrollIntoView(selectie);
            }

            SourceInitialized += (_, _) =>
            {
                // Caps the height at 90% of the work area for the owner, or for this window if
                // there is no owner; for example, a work area 1040 pixels high gives a MaxHeight
                // of 936.
                if (WindowFit.WorkAreaOf(Owner ?? this) is Rect wa)
                    MaxHeight = wa.Height * 0.9;
            };
        }

        private void LKeuzes_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            BOpslaan.IsEnabled = LKeuzes.SelectedItem != null;
        }

        private void LKeuzes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LKeuzes.SelectedItem != null) Kies();
        }

        private void BOpslaan_Click(object sender, RoutedEventArgs e)
        {
            Kies();
        }

        private void Kies()
        {
            // GekozenUserId == null ⇒ "(geen)" of niets gekozen
            GekozenUserId = (LKeuzes.SelectedItem as Keuze)?.UserId;
            DialogResult = true;
        }

        public class Keuze
        {
            public string Naam { get; init; } = "";
            public string? UserId { get; init; }
            public string Opmerking { get; init; } = "";
        }
    }
}
