/*
 * Lists users from UserProvider in a grid and lets the user edit and add accounts and switch an
 * account between active and deactivated. The constructor hides admin-only buttons and columns,
 * then loads all users into _allUsers. ApplyFilter builds the grid's items from that cached list,
 * so switching the filter needs no new load. Closing the edit or add dialog, or a successful
 * status change, starts a fresh load. Every new item set and every selection change refreshes the
 * label of the deactivate button.
 */
using ObriZa.Api;
using ObriZa.Entities;
using ModernWpf.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObriZa
{
    public partial class UCUserManagement : UserControl
    {
        /// <summary>
        /// Holds the full, unfiltered result of the last load. It starts empty, so a filter toggle
        /// before the first load completes shows an empty grid instead of failing.
        /// </summary>
        private List<User> _allUsers = new List<User>();
        public UCUserManagement()
        {
            InitializeComponent();
            ApplyPermissionRestrictions();
            ReloadData();
        }

        /// <summary>
        /// The sync time and app version are shown only in the admin columns "Laatste sync" and
        /// "App versie", not as columns of their own.
        /// </summary>
        private void UserList_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            e.Cancel = e.PropertyName == nameof(User.LastSyncAt) || e.PropertyName == nameof(User.AppVersion);
        }

        private void ApplyPermissionRestrictions()
        {
            // If there is no current user, the user counts as non-admin, so the admin buttons and
            // columns are collapsed.
            bool isAdmin = Global.Config.CurrentUser?.isAdmin() ?? false;

            BAddUser.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
            BDeactivateUser.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;

            foreach (var col in new[] { ColStatus, ColLastSync, ColAppVersion })
            {
                if (col != null) col.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
            }
        } 

        /// <summary>
        /// This is async void, so callers cannot await it. A load failure only goes to the console
        /// and leaves the previous list and grid unchanged.
        /// </summary>
        async void ReloadData()
        {
            try
            {
                _allUsers = await UserProvider.GetAll();
                ApplyFilter();
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"Error loading users {ex}");
            }
        }

        private void ApplyFilter()
        {
            // When checked, the grid shows only deactivated users; when unchecked, only active
            // ones, so active and deactivated users never appear together.
            bool includeDeactivated = BToggleDeactivated?.IsChecked == true;
            UserList.ItemsSource = includeDeactivated
                ? _allUsers.Where(u => u.IsDeactivated).ToList()
                : _allUsers.Where(u => !u.IsDeactivated).ToList();
            // The new item source can change the selection, so the label is computed again.
            UpdateDeactivateButtonLabel();
        }

        private void BToggleDeactivated_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        private void UserList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDeactivateButtonLabel();
        }

        private void UpdateDeactivateButtonLabel()
        {
            var user = UserList.SelectedItem as User;
            // With nothing selected, or an active user selected, the label is "Deactiveren".
            BDeactivateUser.Label = (user != null && user.IsDeactivated) ? "Activeren" : "Deactiveren";
        }

        private void EditUserButtonClick(object sender, RoutedEventArgs e)
        {
            if (UserList.SelectedItem != null)
            {
                var collectionView = new WUserEdit(UserList.SelectedItem as User);
                collectionView.Closed += WUserEdit_Closed;
                // ShowDialog blocks until the window closes. Closed then reloads the list whether
                // or not anything was saved.
                collectionView.ShowDialog();
            }
        }

        private void WUserEdit_Closed(object sender, System.EventArgs e) => ReloadData();

        private void AddNewUserClick(object sender, RoutedEventArgs e)
        {
            var collectionView = new WUserEdit();
            collectionView.Closed += WUserEdit_Closed;
            collectionView.ShowDialog();
        }

        private async void DeactivateUserButtonClick(object sender, RoutedEventArgs e)
        {
            var user = UserList.SelectedItem as User;
            if (user == null) return;

            // The check compares Ids, so it still catches the own account when the list holds a
            // different object for the same user.
            if (Global.Config.CurrentUser != null && user.Id == Global.Config.CurrentUser.Id)
            {
                MessageBox.Show("Je kan je eigen account niet (de)activeren.", Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The action is the opposite of the user's current state; for example, a deactivated
            // user gets reactivated.
            bool deactivate = !user.IsDeactivated;
            string action = deactivate ? "deactiveren" : "activeren";
            if (MessageBox.Show($"Gebruiker '{user.Username}' {action}?", Global.Config.CompanyName, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            try
            {
                await UserProvider.SetDeactivated(user, deactivate);
                // ReloadData is not awaited, so the grid refreshes after this handler returns, and
                // this catch does not see its failures.
                ReloadData();
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"Error toggling deactivation: {ex}");
                MessageBox.Show("FOUT: Kon de gebruikersstatus niet wijzigen.", Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
