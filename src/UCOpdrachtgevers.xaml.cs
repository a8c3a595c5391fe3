using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ObriZa.Entities;
using ObriZa.Interface;

namespace ObriZa
{
    /// <summary>
    /// Clients (agents) of the projects: name and the logo printed on the plans.
    /// </summary>
    public partial class UCOpdrachtgevers : UserControl
    {
        public UCOpdrachtgevers()
        {
            InitializeComponent();
        }

        public async void Setup()
        {
            DG.ItemsSource = await AgentProvider.GetAll();
        }

        private async void BAdd_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new WInputDialog("Naam opdrachtgever:") { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && dlg.Answer != "")
            {
                await AgentProvider.CreateOrUpdate(new Agent { Id = Guid.NewGuid().ToString(), Name = dlg.Answer });
                Setup();
            }
        }

        private async void BEdit_Click(object sender, RoutedEventArgs e)
        {
            if (DG.SelectedItem is not Agent a) return;
            var dlg = new WInputDialog("Naam opdrachtgever:", a.Name) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && dlg.Answer != "")
            {
                a.Name = dlg.Answer;
                await AgentProvider.CreateOrUpdate(a);
                Setup();
            }
        }

        private void DG_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            BEdit_Click(sender, e);
        }

        private async void BLogo_Click(object sender, RoutedEventArgs e)
        {
            if (DG.SelectedItem is not Agent a) return;
            var ofd = new OpenFileDialog { Filter = "Afbeeldingen|*.png;*.jpg;*.jpeg" };
            if (ofd.ShowDialog() == true)
            {
                a.Image = File.ReadAllBytes(ofd.FileName);
                await AgentProvider.CreateOrUpdate(a);
                Setup();
            }
        }

        private async void BDelete_Click(object sender, RoutedEventArgs e)
        {
            if (DG.SelectedItem is not Agent a) return;
            if (MessageBox.Show("Opdrachtgever '" + a.Name + "' verwijderen?", "Verwijderen", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                await AgentProvider.DeleteAgent(a.Id);
                Setup();
            }
        }
    }
}
