/*
 * Dialog that fetches chosen GRB data layers through a WFS client into a GRBData object. Setup
 * must be called before OK is pressed, because it stores the plan and creates grbData with every
 * layer set to null. After the user confirms the overwrite, FetchAll builds the WFS client for the
 * plan, initialises grbData and fetches each checked layer in turn. It then closes the dialog with
 * DialogResult true. The isBusy flag stops a second click from starting another fetch while one is
 * running.
 */
using ObriZa;
using PdfSharp.Pdf.Advanced;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObriZa
{
	public partial class WGRBData : Window
	{
		public WFS wfs { get; set; }
		PlanView plan;
		public GRBData grbData { get; set; }

		public WGRBData()
		{
			InitializeComponent();

			// Vink alle checkboxen aan
			chADP.IsChecked = true;
			chGBG.IsChecked = true;
			chGBA.IsChecked = true;
			chTBLGBGADR.IsChecked = true;
			chWBN.IsChecked = true;
			chWGO.IsChecked = true;
			chWGR.IsChecked = true;
		}

		public void Setup(PlanView _plan)
		{
			plan = _plan;

			grbData = new GRBData();
			grbData.ADP = null;
			grbData.GBG = null;
			grbData.TBLGBGADR = null;
			grbData.WBN = null;
			grbData.WGO = null;
			grbData.WGR = null;
		}

		bool isBusy = false;

		private async Task FetchAll()
		{
			wfs = new WFS(Global.wfsService, plan);
			grbData.init(plan);
			
			// Kijk na of de gebruiker een keuze heeft gemaakt

			if (chADP.IsChecked == true)
			{
				// The layers are awaited one after another, so an exception stops the remaining
				// fetches and propagates to OKClick.
				await grbData.FetchADP(wfs);
			}
			if (chGBG.IsChecked == true)
			{
				await grbData.FetchGebouwen(wfs);
			}
			if (chGBA.IsChecked == true)
			{
				await grbData.FetchGebouwAanhorigheden(wfs);
			}
			if (chTBLGBGADR.IsChecked == true)
			{
				await grbData.FetchHouseNumbers(wfs);
			}
			if (chWBN.IsChecked == true)
			{
				await grbData.FetchWBN(wfs);
			}
			if (chWGO.IsChecked == true)
			{
				await grbData.FetchWGO(wfs);
			}
			if (chWGR.IsChecked == true)
			{
				await grbData.FetchWGR(wfs);
			}
			isBusy = false;

			DialogResult = true;
			Close();
		}

		private async void OKClick(object sender, RoutedEventArgs e)
		{
			// Because OKClick is async void, the UI can deliver another click while a fetch is
			// awaited; this check drops that click.
			if (isBusy) return;
			isBusy = true;

			if (MessageBox.Show("Bent u zeker? Alle bestaande GRB-data zal worden overschreven", Global.Config.CompanyName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
			{
				// Awaited so a failed fetch can be reported; FetchAll itself sets DialogResult
				// and closes the window.
				try
				{
					await FetchAll();
				}
				catch (Exception ex)
				{
					// Clearing the flag keeps the window open and usable, so the user can press OK
					// again after seeing the error.
					isBusy = false;
					MessageBox.Show(ex.Message, Global.Config.CompanyName);
				}
			}
			else
			{
				isBusy = false;
			}
		}
	}
}
