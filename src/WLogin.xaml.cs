using System.Windows;
using ObriZa.Api;
using ObriZa.Interface;
using ObriZa.LocalStorage;
using Serilog;

namespace ObriZa
{
    public partial class WLogin : Window
    {
        private string retvalue = "";

        public WLogin()
        {
            InitializeComponent();
            TGebruiker.Text = ConfigService.GetByKey("lastUsername")?.Value ?? "";
            Loaded += (_, _) =>
            {
                if (TGebruiker.Text == "") TGebruiker.Focus();
                else TWachtwoord.Focus();
            };
        }

        /// <summary>
        /// "loggedin" after a successful login; "" when the window was closed otherwise.
        /// </summary>
        public string GetReturnValue => retvalue;

        private async void BInloggen_Click(object sender, RoutedEventArgs e)
        {
            var username = TGebruiker.Text;
            var password = TWachtwoord.Password;
            BInloggen.IsEnabled = false;
            var status = await AuthInterface.TryLogin(username, password);
            BInloggen.IsEnabled = true;

            if (status == AuthErrorCode.NoError)
            {
                Log.Information("Login successful for user: {Username}", username);
                // Read back by App at the next start (auto-login) and by TokenRefresher.
                ConfigService.SetByKey("lastUsername", "string", username);
                ConfigService.SetByKey("lastPassword", "string", Encryption.Encrypt(password));
                TokenRefresher.ResetSessionState();
                retvalue = "loggedin";
                Close();
                return;
            }

            Log.Warning("Login failed for user: {Username}: {Status}", username, status);
            if (status == AuthErrorCode.AccountDeactivated)
            {
                MessageBox.Show(
                    "Je account is gedeactiveerd. Je gegevens zijn gesynchroniseerd.\nNeem contact op met de beheerder.",
                    "Account gedeactiveerd", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (status == AuthErrorCode.OfflineExpired)
            {
                MessageBox.Show(
                    "Je offline sessie is verlopen. Maak verbinding met het internet om in te loggen.",
                    "Sessie verlopen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (status == AuthErrorCode.InvalidCredentials)
            {
                MessageBox.Show("Gebruikersnaam of wachtwoord is onjuist.", "Inloggen mislukt",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (status == AuthErrorCode.ApiError)
            {
                MessageBox.Show("De server is niet bereikbaar. Controleer je internetverbinding en probeer opnieuw.", "Geen verbinding",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show("Je sessie is niet langer geldig. Log opnieuw in.", "Sessie verlopen",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
