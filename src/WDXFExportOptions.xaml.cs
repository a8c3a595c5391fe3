/*
 * Maps whichever radio button is checked to a state code in SelectedState and closes with
 * DialogResult true on OK, or false on Cancel. Cancel leaves SelectedState unset, so callers
 * should read it only after a true result.
 */
using System.Windows;
using System.Windows.Controls;
using ObriZa.Entities;
using PdfSharp.Pdf.Advanced;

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
			if (RBBestaand.IsChecked == true)
			{
				this.SelectedState = "BT";
			}
			else if (RBOntworpen.IsChecked == true)
			{
				this.SelectedState = "OT";
			}
			else if (RBBeide.IsChecked == true)
			{
				this.SelectedState = "BTOT";
			}
			else if (RBApart.IsChecked == true)
			{
				this.SelectedState = "BTOT2";
			}
			else
			{
				// With no radio button checked, the result falls back to the same code as RBBeide.
				this.SelectedState = "BTOT";
			}

			this.DialogResult = true;
			this.Close();
		}

		private void BCancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}
	}
}
