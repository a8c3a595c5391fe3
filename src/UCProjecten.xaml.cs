/*
 * Shows the user's projects in a list bound to IR and handles the buttons that act on them. Reload
 * can first bind projects from the local cache and then binds the projects and agents fetched
 * through the providers. Both passes go through BindProjects, which filters by the archive toggle
 * and user visibility, fills in agent names, sorts, and rebinds. The sort state in sortColumn and
 * sortDirection is kept across reloads, and the handlers that change projects or sorting call
 * Reload afterwards so the list reflects the change.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObriZa.Entities;
using ObriZa.Interface;
using System.Collections.ObjectModel;
using System.Linq;
using ObriZa;
using Serilog;
using ObriZa.Diagnostics;
using System.Threading.Tasks;
using ObriZa.Api;
using ObriZa.LocalStorage;



namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCProjecten.xaml
    /// </summary>
    public partial class UCProjecten : UserControl
    {
        static bool multiselect = false;

        /// <summary>
        /// Sort direction: 0 means unsorted, 1 ascending, -1 descending; ToggleSortDirection moves
        /// through these in that order.
        /// </summary>
        int sortDirection = 0;
        /// <summary>
        /// Replaced with a new collection on every bind instead of being changed in place, so it
        /// always holds exactly the rows that are shown.
        /// </summary>
        ObservableCollection<ProjectExtended> projects = new ObservableCollection<ProjectExtended>();
        /// <summary>
        /// Empty means no sort column; otherwise one of "nummer", "naam", "opdrachtgever" or
        /// "adressen", which SetSortButtons compares with each sort button's Tag.
        /// </summary>
        string sortColumn = "";

        public UCProjecten()
        {
            using (PerfMetrics.Measure("ui.projecten.initcomponent"))
            {
                InitializeComponent();
            }
        }

        public void Setup()
        {
            // The discarded task lets Setup return at once; cached rows appear before the network
            // fetch completes.
            _ = Reload(localFirst: true);
        }

        /// <summary>
        /// With localFirst the grid is bound twice: first from local storage, then from the
        /// providers. The second bind replaces the first, and both use the current filter and sort.
        /// </summary>
        public async Task Reload(bool localFirst = false)
        {
            using var _total = PerfMetrics.Measure("ui.projecten.reload.total");

            // Offline/spotty-connection support: when asked, bind whatever is already in the
            // local cache FIRST so the page is instantly populated instead of blank until the
            // network round-trip finishes.
            if (localFirst)
            {
                using (PerfMetrics.Measure("ui.projecten.reload.local.bind"))
                {
                    var localProjects = ObriZa.LocalStorage.ProjectService.GetAllProjects();
                    var localAgents = ObriZa.LocalStorage.AgentService.GetAllAgents();
                    // Address counts are keyed by project Id; a project with no entry gets 0 in
                    // the initializer below.
                    var localAddressCounts = ObriZa.LocalStorage.AddressService.GetAddressCountsByProject();
                    var localExtended = new List<ProjectExtended>(localProjects.Count);
                    foreach (var p in localProjects)
                    {
                        // Null entries from local storage are skipped so the row mapping never
                        // dereferences null.
                        if (p == null) continue;
                        localExtended.Add(new ProjectExtended
                        {
                            Id = p.Id,
                            Name = p.Name,
                            Number = p.Number,
                            AgentId = p.AgentId,
                            IsArchived = p.IsArchived,
                            CreatedAt = p.CreatedAt,
                            UpdatedAt = p.UpdatedAt,
                            AddressCount = localAddressCounts.TryGetValue(p.Id, out var c) ? c : 0
                        });
                    }
                    BindProjects(localExtended, localAgents);
                }
            }

            List<ProjectExtended> projs;
            using (PerfMetrics.Measure("ui.projecten.reload.fetch.projects"))
            {
                // The fetches run one after the other: projects first, then agents, and only then
                // is the list bound.
                projs = await ProjectProvider.GetAllExtended();
            }

            List<Agent> agents;
            using (PerfMetrics.Measure("ui.projecten.reload.fetch.agents"))
            {
                agents = await AgentProvider.GetAll();
            }

            BindProjects(projs, agents);
        }

        /// <summary>
        /// Filter + sort + agent-merge + DataGrid bind for the projects list. Pulled out so
        /// the offline-first local pass and the final network-backed bind share a single path.
        /// </summary>
        void BindProjects(List<ProjectExtended> projs, List<Agent> agents)
        {
            // If the toggle is not available it counts as unchecked, so only non-archived projects
            // are shown.
            bool showArchived = BToggleArchived?.IsChecked ?? false;
            using (PerfMetrics.Measure("ui.projecten.reload.filter"))
            {
                // A null IsArchived counts as false, so such projects appear only when the archive
                // toggle is off.
                projs = projs
                    .Where(p => (p.IsArchived.GetValueOrDefault() == showArchived))
                    .ToList();
                // Ownership/visibility: only show the projects the current user may see.
                var currentUser = Global.Config.CurrentUser;
                // Runs after the archive filter, so a row is shown only if it passes both checks.
                projs = projs.Where(p => ObriZa.Interface.ProjectAccess.IsVisibleTo(p, currentUser)).ToList();
            }

            using (PerfMetrics.Measure("ui.projecten.reload.merge.agents"))
            {
                // For each project the first agent with a matching Id supplies the name. If no
                // agent matches, AgentName is left unchanged. The work grows with projects times
                // agents.
                foreach (ProjectExtended p in projs)
                {
                    foreach (Agent a in agents)
                    {
                        if (a.Id == p.AgentId)
                        {
                            p.AgentName = a.Name;
                            break;
                        }
                    }
                }
            }

            PerfMetrics.Observe("ui.projecten.reload.row.count", projs.Count);

            // Sorting happens only when a column is chosen and the direction is not 0; otherwise
            // the order from the source is kept.
            if ((sortColumn != "") && (sortDirection != 0))
            {
                if (sortColumn == "nummer") projs = projs.OrderBy(x => x.Number).ToList();
                if (sortColumn == "naam") projs = projs.OrderBy(x => x.Name).ToList();
                // Agent names are compared lowercased and trimmed, with a null name treated as
                // empty, so "  Bob" and "bob" sort together.
                if (sortColumn == "opdrachtgever") projs = projs.OrderBy(x => (x.AgentName ?? "").ToLower().Trim()).ToList();
                if (sortColumn == "adressen") projs = projs.OrderBy(x => x.AddressCount).ToList();
                // Descending is produced by sorting ascending and then reversing the list in
                // place. For example, numbers 3, 1, 2 become 1, 2, 3 and then 3, 2, 1; rows with
                // equal keys also come out in reverse order.
                if (sortDirection == -1) projs.Reverse();
            }

            using (PerfMetrics.Measure("ui.projecten.reload.bind"))
            {
                projects = new ObservableCollection<ProjectExtended>(projs);
                // Assigning a fresh ItemsSource resets the grid's current selection.
                IR.ItemsSource = projects;
            }
        }


        private void BNieuwProject_Click(object sender, RoutedEventArgs e)
        {
            WProjectDetail wProjectDetail = new WProjectDetail();
            // Passing null opens the detail window for a new project.
            wProjectDetail.Setup(null);
            wProjectDetail.ShowDialog();
            // ShowDialog blocks until the window closes, so the reload starts only after the user
            // has finished.
            Reload();
        }

        /// <summary>
        /// An explicitly passed project takes precedence over the grid selection. If neither is
        /// present, nothing happens.
        /// </summary>
        public void TryOpenProject(ProjectExtended? p = null)
        {
            if (p != null)
            {
                WProjectDetail wProjectDetail = new WProjectDetail();
                wProjectDetail.Setup(p);
                wProjectDetail.ShowDialog();
                Reload();
                return;
            }
            else if (IR?.SelectedItem is ProjectExtended ps)
            {
                // via button
                WProjectDetail wProjectDetail = new WProjectDetail();
                wProjectDetail.Setup(ps);
                wProjectDetail.ShowDialog();
                Reload();
                return;
            }
        }

        private void BWijzigProject_Click(object sender, RoutedEventArgs e)
        {
            TryOpenProject();
        }

        private async void BDeleteProject_Click(object sender, RoutedEventArgs e)
        {
           var project = IR?.SelectedItem as ProjectExtended;
            if (project != null)
            {
                // Nothing is deleted unless the user answers Yes.
                if (MessageBox.Show("Verwijderen?", Global.Config.CompanyName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // The delete is awaited before reloading, so the removed project is no longer
                    // returned by the fetch.
                    await ProjectProvider.DeleteProject(project.Id);
                    Reload();
                }
            }
        }

        private void BExportProject_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// "Voorbereiden voor offline": downloads a project's map data (parcels and map
        /// tiles) while online so the project can be used offline later.
        /// </summary>
        private async void BPrepareOffline_Click(object sender, RoutedEventArgs e)
        {
            var project = IR?.SelectedItem as ProjectExtended;
            if (project == null)
            {
                MessageBox.Show("Selecteer eerst een project.");
                return;
            }
            // Checked before anything else, because preparing for offline use downloads map data.
            if (!ConnectionManager.Instance.IsOnline)
            {
                MessageBox.Show("Voorbereiden voor offline vereist een internetverbinding — de kaartgegevens worden dan opgehaald zodat ze later zonder verbinding beschikbaar zijn.",
                    Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The count comes from local storage; a null result counts as zero addresses, which
            // stops the preparation.
            int count = ObriZa.LocalStorage.AddressService.GetProjectAddresses(project.Id)?.Count ?? 0;
            if (count == 0)
            {
                MessageBox.Show("Dit project heeft nog geen adressen.", Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var confirm = MessageBox.Show(
                $"Kaartgegevens ophalen voor {count} adres(sen)?\n\n" +
                "Dit kan enkele minuten duren. Je kan ondertussen verder werken.",
                Global.Config.CompanyName, MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            // The summary lists totals, maps and parcels fetched, and addresses already available;
            // the failure line is added only when Failed is greater than 0.
            var result = await OfflinePreparation.PrepareProjectAsync(project.Id);
            MessageBox.Show(
                $"Klaar voor offline gebruik.\n\n" +
                $"Adressen: {result.Total}\n" +
                $"Kaarten opgehaald: {result.GrbCached}\n" +
                $"Percelen opgehaald: {result.LotJsonFetched}\n" +
                $"Al beschikbaar: {result.AlreadyReady}\n" +
                (result.Failed > 0 ? $"Niet gelukt: {result.Failed}" : ""),
                Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BBulkPrint_Click(object sender, RoutedEventArgs e)
        {
            // Open the bulk-print options dialog for the selected project.
            var project = IR?.SelectedItem as ProjectExtended;
            if (project == null)
            {
                MessageBox.Show("Selecteer eerst een project.");
                return;
            }
            // The owner is set only when the control is inside a window; Show opens the dialog
            // without blocking this control.
            Window? owner = Window.GetWindow(this);
            var dlg = new WBulkPrintOptions(project);
            if (owner != null) dlg.Owner = owner;
            dlg.Show();
        }

        private void DG_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TryOpenProject();
        }

        /// <summary>
        /// Green marks ascending and red marks descending on the button whose Tag equals
        /// sortColumn. All other buttons, and every button when the direction is 0, are reset to
        /// white.
        /// </summary>
        private void SetSortButtons()
        {
            List<Button> buttons = new List<Button>();
            buttons.Add(BNummer);
            buttons.Add(BNaam);
            buttons.Add(BOpdrachtgever);
            buttons.Add(BAdressen);

            foreach (Button b in buttons)
            {

                // A button without a string Tag never matches sortColumn and stays white.
                string? l = b.Tag as string;

                if ((l == sortColumn) && (sortDirection != 0))
                {

                    if (sortDirection == 1)
                        b.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 255, 230));

                    if (sortDirection == -1)
                        b.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 230, 230));

                }
                else
                    b.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));

            }
        }

        /// <summary>
        /// Cycles 0 → 1 → -1 → 0, so every third click on the same column turns sorting off.
        /// </summary>
        private void ToggleSortDirection()
        {
            if (sortDirection == 0)
            {
                sortDirection = 1;
            }
            else if (sortDirection == 1)
            {
                sortDirection = -1;
            }
            else if (sortDirection == -1)
            {
                sortDirection = 0;
            }


        }

        private void SetSortColumn(string col)
        {
            // Clicking the active column cycles its direction. Clicking a new column always starts
            // ascending. For example, three clicks on Naam give ascending, descending, then
            // unsorted, and sortColumn stays "naam".
            if (sortColumn == col)
            {
                ToggleSortDirection();
            }
            else
            {
                sortColumn = col;
                sortDirection = 1;
            }
            SetSortButtons();
            // Sorting is done in BindProjects, so changing the sort fetches the data again.
            Reload();
        }

        private void SortNumberClick(object sender, RoutedEventArgs e)
        {
            SetSortColumn("nummer");
        }

        private void SortNameClick(object sender, RoutedEventArgs e)
        {
            SetSortColumn("naam");
        }

        private void SortAgentClick(object sender, RoutedEventArgs e)
        {
            SetSortColumn("opdrachtgever");
        }

        private void SortAddressCountClick(object sender, RoutedEventArgs e)
        {
            SetSortColumn("adressen");
        }

        private async void BToggleArchived_Click(object sender, RoutedEventArgs e)
        {
            // BindProjects reads the toggle's IsChecked, so the reload is enough to switch between
            // archived and active projects.
            await Reload();
        }

            private async void BArchiveProject_Click(object sender, RoutedEventArgs e)
            {
                var project = IR?.SelectedItem as ProjectExtended;
                if (project != null)
                {
                    // A null flag counts as not archived, so confirming sets it to archived.
                    bool currentlyArchived = project.IsArchived.GetValueOrDefault();
                    var result = MessageBox.Show(
                        currentlyArchived ? "Project uit archief halen?" : "Project archiveren?",
                        Global.Config.CompanyName,
                        MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        // The bound object is changed before saving, and the reload that follows
                        // rebuilds the list from fetched data.
                        project.IsArchived = !currentlyArchived;
                        await ProjectProvider.CreateOrUpdate(project);
                        await Reload();
                    }
                }
                else
                {
                    MessageBox.Show("Selecteer eerst een project.");
                }
            }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var lv = sender as ListView;
            // The double-clicked item is passed explicitly, so TryOpenProject uses it instead of
            // the grid selection.
            ProjectExtended? p = lv?.SelectedItem as ProjectExtended;
            if (p != null)
                TryOpenProject(p);
        }
    }

}
