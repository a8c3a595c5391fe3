using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ObriZa.Api;
using Serilog;

namespace ObriZa
{
    /// <summary>
    /// Company lines 1-3 of the title block, kept as server settings company.line1..3.
    /// </summary>
    public partial class WBedrijfsgegevens : Window
    {
        public WBedrijfsgegevens()
        {
            InitializeComponent();
        }

        private TextBox[] Regels => new[] { TRegel1, TRegel2, TRegel3 };

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await SettingsProvider.RefreshAsync();
            for (int i = 0; i < SettingsProvider.CompanyLineCount; i++)
            {
                Regels[i].Text = SettingsProvider.Get(SettingsProvider.CompanyLineKey + (i + 1)) ?? "";
            }
        }

        private async void BOpslaan_Click(object sender, RoutedEventArgs e)
        {
            var values = new Dictionary<string, string>();
            for (int i = 0; i < SettingsProvider.CompanyLineCount; i++)
            {
                values[SettingsProvider.CompanyLineKey + (i + 1)] = Regels[i].Text;
            }

            try
            {
                await SettingsProvider.SaveAsync(values);
                Close();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Company details not saved");
                MessageBox.Show("FOUT: Kon de bedrijfsgegevens niet opslaan.", Global.Config.CompanyName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
