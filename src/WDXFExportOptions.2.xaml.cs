/*
 * Modal dialog that turns the chosen radio button into a state code ("BT", "OT", "BTOT" or
 * "BTOT2") for the caller to read from SelectedState.
 */
using System.Windows;

namespace ObriZa
{
	public partial class WDXFExportOptions : Window
	{
		public string SelectedState { get; private set; }

		public WDXFExportOptions()
		{
			InitializeComponent();
		}

		private void BOK_Click(object sender, RoutedEventArgs e)
		{
			// If no radio button is checked, "BTOT" is used, the same as choosing both states.
			if (RBBestaand.IsChecked == true)
				SelectedState = "BT";
			else if (RBOntworpen.IsChecked == true)
				SelectedState = "OT";
			else if (RBBeide.IsChecked == true)
				SelectedState = "BTOT";
			else if (RBApart.IsChecked == true)
				SelectedState = "BTOT2";
			else
				SelectedState = "BTOT";
			DialogResult = true;
			Close();
		}

		private void BCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}
	}
}
