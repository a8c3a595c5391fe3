/*
 * A settings panel for one flag, "showScalePDF". It reads the flag from ConfigService when the
 * panel is built, using true if nothing is stored. It writes the flag back when the checkbox
 * changes or the save button is clicked, and each write shows a status text for two seconds.
 */
using ObriZa.LocalStorage;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CheckBox = System.Windows.Controls.CheckBox;

namespace ObriZa
{
    public partial class UCInstellingen : UserControl
    {
        public UCInstellingen()
        {
            InitializeComponent();
            LoadSettings();
        }

        private void LoadSettings()
        {
            var showScale = ConfigService.GetBoolByKey("showScalePDF", true);
            CBShowScalePDF.IsChecked = showScale;
        }

        private void CBShowScalePDF_Changed(object sender, RoutedEventArgs e)
        {
            // A null IsChecked (a three-state box left indeterminate) is not saved and shows no
            // message.
            if (CBShowScalePDF.IsChecked.HasValue)
            {
                ConfigService.SetBoolByKey("showScalePDF", CBShowScalePDF.IsChecked.Value);
                ShowStatusMessage("Instelling opgeslagen");
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (CBShowScalePDF.IsChecked.HasValue)
            {
                ConfigService.SetBoolByKey("showScalePDF", CBShowScalePDF.IsChecked.Value);
                ShowStatusMessage("Instellingen opgeslagen");
            }
        }

        private async void ShowStatusMessage(string message)
        {
            TBStatus.Text = message;
            TBStatus.Visibility = Visibility.Visible;
            // The text is collapsed two seconds after this call, even if a later call has since
            // put up another message.
            await Task.Delay(2000);
            TBStatus.Visibility = Visibility.Collapsed;
        }
    }
}
