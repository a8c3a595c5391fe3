using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using ObriZa.Api;
using ObriZa.Entities;
using ObriZa.Interface;
using Serilog;

namespace ObriZa
{
    /// <summary>
    /// New or existing user. Admins edit everything through UserProvider.Update; other users who may
    /// manage project access only change that, through UserProvider.UpdateProjectAccess.
    /// </summary>
    public partial class WUserEdit : Window
    {
        private readonly User? user;
        private readonly string id;
        private readonly bool isAdmin = Global.Config.CurrentUser?.isAdmin() ?? false;
        private readonly List<string> rollen;
        private byte[]? signature;
        private List<ProjectKeuze> projecten = new List<ProjectKeuze>();

        public WUserEdit() : this(null)
        {
        }

        public WUserEdit(User? u)
        {
            InitializeComponent();
            user = u;
            // A new user gets its id here; the PUT on users/{id} creates it on the server.
            id = u?.Id ?? Guid.NewGuid().ToString();
            Title = u == null ? "Nieuwe gebruiker" : "Gebruiker " + u.Username;

            TGebruiker.Text = u?.Username ?? "";
            rollen = (u?.Roles ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            CBAdmin.IsChecked = HeeftRol("admin");
            CBManager.IsChecked = HeeftRol("manager");
            signature = u?.SignatureImage;
            ToonHandtekening();
            CBAlleProjecten.IsChecked = u?.CanAccessAllProjects == true;
            LProjecten.IsEnabled = CBAlleProjecten.IsChecked != true;

            TGebruiker.IsEnabled = TWachtwoord.IsEnabled = CBAdmin.IsEnabled = CBManager.IsEnabled = BSignature.IsEnabled = isAdmin;
        }

        private bool HeeftRol(string rol) => rollen.Any(r => r.Equals(rol, StringComparison.OrdinalIgnoreCase));

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var toegang = user?.AllowedProjectIds ?? new List<string>();
            projecten = (await ProjectProvider.GetAll())
                .OrderBy(p => p.Number)
                .Select(p => new ProjectKeuze { Id = p.Id, Naam = p.Number + " " + p.Name, Toegang = toegang.Contains(p.Id) })
                .ToList();
            LProjecten.ItemsSource = projecten;
        }

        private void CBAlleProjecten_Click(object sender, RoutedEventArgs e)
        {
            LProjecten.IsEnabled = CBAlleProjecten.IsChecked != true;
        }

        private void BSignature_Click(object sender, RoutedEventArgs e)
        {
            var ws = new WSign(signature) { Owner = this };
            if (ws.ShowDialog() == true)
            {
                signature = ws.Signature;
                ToonHandtekening();
            }
        }

        private void ToonHandtekening()
        {
            if (signature == null)
            {
                ISignature.Source = null;
                return;
            }
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = new MemoryStream(signature);
            bmp.EndInit();
            ISignature.Source = bmp;
        }

        private async void BOpslaan_Click(object sender, RoutedEventArgs e)
        {
            bool alleProjecten = CBAlleProjecten.IsChecked == true;
            var toegestaan = projecten.Where(p => p.Toegang).Select(p => p.Id).ToList();
            try
            {
                if (isAdmin)
                {
                    if (user == null && TWachtwoord.Password == "")
                    {
                        MessageBox.Show("Gelieve een wachtwoord in te geven.", Global.Config.CompanyName);
                        return;
                    }
                    // Other roles the user may have are kept.
                    rollen.RemoveAll(r => r.Equals("admin", StringComparison.OrdinalIgnoreCase) || r.Equals("manager", StringComparison.OrdinalIgnoreCase));
                    if (CBAdmin.IsChecked == true) rollen.Add("admin");
                    if (CBManager.IsChecked == true) rollen.Add("manager");
                    // An empty password box leaves the password unchanged.
                    await UserProvider.Update(id, TGebruiker.Text, TWachtwoord.Password == "" ? null : TWachtwoord.Password,
                        signature, string.Join(",", rollen), alleProjecten, toegestaan);
                }
                else
                {
                    await UserProvider.UpdateProjectAccess(id, alleProjecten, toegestaan);
                }
                Close();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "User {UserId} not saved", id);
                MessageBox.Show("FOUT: Kon de gebruiker niet opslaan.", Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public class ProjectKeuze
        {
            public string Id { get; init; } = "";
            public string Naam { get; init; } = "";
            public bool Toegang { get; set; }
        }
    }
}
