/*
 * Imports addresses for one project from a chosen worksheet of an Excel workbook. The constructor
 * fills in default column letters and lists the sheets. The preview button parses rows into
 * AddressImport items that the grid and the other buttons share. The Lambert check geolocates each
 * item and looks up its parcel without saving anything. Saving merges rows with the project's
 * stored addresses by a normalized key, geolocates and inserts the new ones, and can then build
 * GRB background plans for the new addresses on a worker task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ObriZa;
using ObriZa.Entities;
using ObriZa.LocalStorage;

namespace ObriZa
{
	/// <summary>
	/// Interaction logic for WImportAdressen.xaml
	/// </summary>
	public partial class WImportAdressen : Window
	{
		/// <summary>
		/// True while ImportAsync runs; SetActive also disables the save button for that time.
		/// </summary>
		public bool isActive = false;
		public string projectId = "";
		public string filePath = "";
		/// <summary>
		/// Sheet names in workbook order, bound to CWerkblad by FetchWorksheets.
		/// </summary>
		public List<string> availableWorksheets = new List<string>();

		/// <summary>
		/// Rows from the last preview; the Lambert check and ImportAsync both work on this same
		/// list and change its items in place.
		/// </summary>
		private List<AddressImport> adressen = new List<AddressImport>();
		/// <summary>
		/// The path must point to a readable .xlsx file, because Laden opens it at once to list the
		/// sheets.
		/// </summary>
		public WImportAdressen(string path, string pId)
		{
			InitializeComponent();
			((App)Application.Current).WindowPlace.Register(this, "WImportAdressen");
			filePath = path;
			projectId = pId;
			Laden();
		}

		/// <summary>
		/// The defaults are street B, number C, postcode F, municipality G, parcel H, with data
		/// starting at row 22.
		/// </summary>
		public void Laden()
		{
			TStraat.Text = "B";
			TNummer.Text = "C";
			TPostcode.Text = "F";
			TGemeente.Text = "G";
			TPerceelnummer.Text = "H";
			TEersteRij.Text = "22";
			ChAutoDownloadGRB.IsChecked = true;
			FetchWorksheets();
		}

		#region check input

		private void SetActive(bool active)
		{
			isActive = active;
			BOpslaan.IsEnabled = !active;
			SetProgress(0);
		}
		public void SetProgress(double val)
		{
			progressBar.Value = val;
		}
		/// <summary>
		/// Integer percentage with the fraction dropped, e.g. item 3 of 8 gives 300 / 8 = 37.5,
		/// reported as 37.
		/// </summary>
		private int CalcProgress(int num, int total)
		{
			return (int)((double)(num * 100) / total);
		}

		public string SanetizeInput(string input)
		{
			return input.Trim().ToUpper();
		}
		public bool IsValidColumn(string input)
		{
			// Letters only after trimming and upper-casing, so " ab" passes as "AB"; a value with
			// digits, such as "B2", fails.
			return SanetizeInput(input).All(Char.IsLetter);
		}
		public bool IsValidRow(string input)
		{
			return SanetizeInput(input).All(Char.IsDigit);
		}

		public bool IsEmpty(string input)
		{
			return SanetizeInput(input) == "";
		}

		public void ErrorMessageInvalidValue(string value)
		{
			MessageBox.Show("Ongeldige kolom voor '" + value + "'");
		}

		public bool CheckValidInput()
		{
			// check columns
			if (!IsValidColumn(TStraat.Text) && !IsEmpty(TStraat.Text))
			{
				ErrorMessageInvalidValue("straat");
				return false;
			}
			if (!IsValidColumn(TNummer.Text) && !IsEmpty(TNummer.Text))
			{
				ErrorMessageInvalidValue("nummer");
				return false;
			}
			if (!IsValidColumn(TPostcode.Text) && !IsEmpty(TPostcode.Text))
			{
				ErrorMessageInvalidValue("postcode");
				return false;
			}
			if (!IsValidColumn(TGemeente.Text) && !IsEmpty(TGemeente.Text))
			{
				ErrorMessageInvalidValue("gemeente");
				return false;
			}
			if (!IsValidColumn(TPerceelnummer.Text) && !IsEmpty(TPerceelnummer.Text))
			{
				ErrorMessageInvalidValue("perceelnummer");
				return false;
			}

			// check rows
			if (!IsValidRow(TEersteRij.Text) && !IsEmpty(TEersteRij.Text))
			{
				ErrorMessageInvalidValue("eerste rij");
				return false;
			}
			return true;
		}
		#endregion

		#region excel
		/// <summary>
		/// ElementAt walks the shared string table from its start, and an index past its end
		/// throws.
		/// </summary>
		public static SharedStringItem GetSharedStringItemById(WorkbookPart workbookPart, int id)
		{
			return workbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(id);
		}
		public string Getcurrentcellvalue(Cell thecurrentcell, WorkbookPart wbPart)
		{
			//Get the value of the cell, and store it in the variable s
			string s = String.Empty;
			if (thecurrentcell != null)
			{
				if (thecurrentcell.DataType != null)
				{
					switch (thecurrentcell.DataType.Value)
					{
						case CellValues.SharedString:
							if (Int32.TryParse(thecurrentcell.InnerText, out int id))
							{
								SharedStringItem ssi = GetSharedStringItemById(wbPart, id);
								// Text is set only when the item holds a single plain text
								// element; rich-text items have runs instead, so their InnerText
								// joins the run texts.
								if (ssi.Text != null)
								{
									// Text is taken as is, like text from rich-text runs
									// (InnerText) or from a non-shared-string cell.
									s = ssi.Text.Text;
									break;
								}
								else if (ssi.InnerText != null)
								{
									s = ssi.InnerText;
									break;
								}
								else if (ssi.InnerXml != null)
								{
									s = ssi.InnerXml;
									break;
								}
							}
							break;
						case CellValues.Boolean:
							s = thecurrentcell.InnerText;
							break;
						case CellValues.Date:
							s = thecurrentcell.InnerText;
							break;
						case CellValues.InlineString:
							s = thecurrentcell.InnerText;
							break;
						case CellValues.Number:
							s = thecurrentcell.InnerText;
							break;
						case CellValues.Error:
							s = thecurrentcell.InnerText;
							break;
						case CellValues.String:
							s = thecurrentcell.InnerText;
							break;
						default:
							s = thecurrentcell.InnerText;
							break;
					}
				}
				else
				{
					if (thecurrentcell.DataType == null)
					{
						// For a formula cell with no data type, the cached result in CellValue is
						// read rather than the formula text.
						if (thecurrentcell.CellFormula != null)
						{
							s = thecurrentcell.CellValue.InnerText;
						}
						else
						{
							s = thecurrentcell.InnerText;
						}
					}
				}
			}
			return s;
		}
		public List<AddressImport> ProcessXLSX()
		{
			List<AddressImport> result = new List<AddressImport>();

			var oXmlSettings = new OpenSettings { RelationshipErrorHandlerFactory = package => new UriRelationshipErrorHandler() };
			// The file is read into memory with ReadWrite sharing so it can be read while Excel
			// holds it, and the in-memory copy is opened writable. The relationship handler
			// rewrites malformed hyperlinks so opening does not throw. The document is never disposed.
			var openXML = SpreadsheetDocument.Open(OpenWorkbookCopy(), true, oXmlSettings);

			var workbookPart = openXML.WorkbookPart;
			Sheet currentSheet = null;
			foreach (var sheet in workbookPart.Workbook.Sheets)
			{
				Sheet shs = (Sheet)sheet;
				if (shs.Name == (string)(CWerkblad.SelectedItem))
				{
					currentSheet = shs;
				}
			}
			// Rows are taken in document order, and the first-row setting counts these Row
			// elements by position, not by their RowIndex.
			List<Row> Rows = ((WorksheetPart)workbookPart.GetPartById(currentSheet.Id)).Worksheet.Descendants<Row>().ToList();

			string tempString = SanetizeInput(TEersteRij.Text);
			if (tempString == "") { tempString = "1"; }
			// An empty or unparsable first row falls back to 1, which imports every row.
			if (!int.TryParse(tempString, out int startingRow)) { startingRow = 1; }

			string streetCol = SanetizeInput(TStraat.Text);
			string numberCol = SanetizeInput(TNummer.Text);
			string postCodeCol = SanetizeInput(TPostcode.Text);
			string municipalityCol = SanetizeInput(TGemeente.Text);
			string perceelNummerCol = SanetizeInput(TPerceelnummer.Text);

			int rownr = 1;
			foreach (Row r in Rows)
			{
				if (rownr < startingRow)
				{
					rownr++;
					continue;
				}
				string street = "";
				string number = "";
				string postCode = "";
				string municipality = "";
				string perceelNummer = "";
				int count = 0;

				foreach (Cell cell in r.Elements<Cell>())
				{
					// Cell references such as "AB12" are reduced to "AB" and compared with the
					// upper-cased column inputs; cells in other columns are ignored.
					string currentColumn = GetColumnName(cell.CellReference);
					if (currentColumn == streetCol) { street = Getcurrentcellvalue(cell, workbookPart); if (street.Trim() != "") { count++; } }
					if (currentColumn == numberCol) { number = Getcurrentcellvalue(cell, workbookPart); if (number.Trim() != "") {  count++; } }
					if (currentColumn == postCodeCol) { postCode = Getcurrentcellvalue(cell, workbookPart); if (postCode.Trim() != "") { count++; } }
					if (currentColumn == municipalityCol) { municipality = Getcurrentcellvalue(cell, workbookPart); if (municipality.Trim() != "") { count++; } }
					if (currentColumn == perceelNummerCol) { perceelNummer = Getcurrentcellvalue(cell, workbookPart); if (perceelNummer.Trim() != "") { count++; } }
				}

				// The count covers all five fields, parcel number included. A row with only street
				// and number gives 2 and is kept; a row with a parcel number alone gives 1 and is
				// dropped.
				if (count >= 2)
				{
					// at least two fields present
					AddressImport a = new AddressImport();
					a.Street = street;
					a.Number = number;
					a.PostCode = postCode;
					a.Municipality = municipality;
					a.PerceelNummer = perceelNummer;
					// Four or five filled fields count as complete; two or three keep the row but
					// mark it as incomplete.
					a.ImportStatus = (count >= 4 ? "-" : "Niet alle gegevens aanwezig.");
					result.Add(a);
				}
			}

			return result;
		}
		private Stream OpenWorkbookCopy()
		{
			var ms = new MemoryStream();
			using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { fs.CopyTo(ms); }
			ms.Position = 0;
			return ms;
		}
		private static string GetColumnName(string cellName)
		{
			Regex regex = new Regex("[A-Za-z]+");
			return (regex.Match(cellName).Value);
		}
		public void FetchWorksheets()
		{
			availableWorksheets = new List<string>();
			var oXmlSettings = new OpenSettings { RelationshipErrorHandlerFactory = package => new UriRelationshipErrorHandler() };
			// Opened from an in-memory copy, as in ProcessXLSX, so a workbook open in Excel can
			// still be listed.
			var openXML = SpreadsheetDocument.Open(OpenWorkbookCopy(), true, oXmlSettings);
			var workbookPart = openXML.WorkbookPart;
			foreach (var sheet in workbookPart.Workbook.Sheets)
			{
				Sheet shs = (Sheet)sheet;
				availableWorksheets.Add(shs.Name);
			}
			CWerkblad.ItemsSource = availableWorksheets;
			// Selecting the first sheet gives ProcessXLSX a sheet name to match even if the user
			// changes nothing.
			CWerkblad.SelectedIndex = 0;
		}
		#endregion

		private void BVoorbeeld_Clicked(object sender, RoutedEventArgs e)
		{
			// Validation only controls the two buttons below, and the preview is parsed and shown
			// either way.
			bool canContinue = CheckValidInput();
			adressen = ProcessXLSX();
			DG.ItemsSource = adressen;
			string s = $"Aantal adressen gevonden: {adressen.Count}.";
			LVoorbeeldInfo.Content = s;
			BOpslaan.IsEnabled = canContinue;
			BCheckLambert.IsEnabled = canContinue;
		}


		private async void BCheckLambert_Clicked(object sender, RoutedEventArgs e)
		{
			// Addresses are geolocated one after another with awaits; the button stays disabled
			// until the whole list is done.
			BCheckLambert.IsEnabled = false;
			foreach (var a in adressen)
			{
				// Reset first, so a repeated check doesn't keep a flag from an earlier run when
				// geolocation now fails.
				a.CoordFound = false;
				
				LocationResult lambert72Address = await FindLocationForAddress(a);
				if (lambert72Address == null)
				{
					a.ImportStatus = "Geen Lambert coordinaten gevonden.";
				}
				else
				{
					a.L72X = DataHelpers.DecimalFromString(lambert72Address.Location.x.ToString());
					a.L72Y = DataHelpers.DecimalFromString(lambert72Address.Location.y.ToString());
					string status = $"GEVONDEN: {lambert72Address.FormattedAddress} || Lambert72: {a.L72X} | {a.L72Y}";

					// Only the parcel from the returned tuple is used; the lookup point is the
					// geolocated Lambert72 coordinate.
					Lot perceelLot = (await Global.wmtsService.GetLot(new MapVec(a.L72X, a.L72Y))).Item1;
					if (perceelLot == null)
					{
						status += " || Geen perceelnummer gevonden.";
					}
					else
					{
						status += " || Perceelnummer: " + perceelLot.capakey;
						// On a mismatch the whole status text is replaced by the error, dropping
						// the found address and coordinates from it.
						if ((a.PerceelNummer ?? "") != "" && perceelLot.capakey != a.PerceelNummer)
						{
							status = "FOUT: Perceelnummers komen niet overeen. (gevonden: " + perceelLot.capakey + ")";
						}
						// An empty parcel number is filled from the lookup, and ImportAsync later
						// saves it with the item.
						if ((a.PerceelNummer ?? "") == "")
						{
							a.PerceelNummer = perceelLot.capakey;
						}
					}
					a.ImportStatus = status;
					a.CoordFound = true;
				}
			}

			// The largest distance between any two located addresses, checked over every ordered
			// pair including each address with itself. Two points 300 m apart give 300; with one
			// or no located address it stays 0.
			float maxDistance = 0f;
			foreach (var a in adressen)
			{
				if (a.CoordFound)
				{
					MapVec mvA = new MapVec(a.L72X, a.L72Y);
					foreach (var b in adressen)
					{
						if (b.CoordFound)
						{
							Vec2f dist = (new MapVec(b.L72X, b.L72Y) - mvA).ToVec2f();
							maxDistance = Math.Max(maxDistance, dist.GetLengthF());
						}
					}
				}
			}

			// Truncated to whole metres for display, e.g. 299.8 becomes 299.
			int maxDistanceAbs = (int)maxDistance;

			// Clearing first makes the grid read the same list again, so the changed statuses and
			// coordinates appear.
			DG.ItemsSource = null;
			DG.ItemsSource = adressen;
			string s = $"Aantal adressen gevonden: {adressen.Count}. Maximale afstand: {maxDistanceAbs} meter";
            LVoorbeeldInfo.Content = s;
			BCheckLambert.IsEnabled = true;
		}

		private async Task<LocationResult> FindLocationForAddress(AddressImport a)
		{
			return await Global.wmtsService.Geolocate(a.Street, a.Number, a.PostCode, a.Municipality);
		}

		private static string MatchKey(string street, string number, string postCode, string municipality)
		{
			// Example: " Kerkstraat ", "5", "9000", "GENT" and "kerkstraat", "5 ", "9000", "Gent"
			// both give "kerkstraat|5|9000|gent". The parcel number is not part of the key.
			return string.Join("|", NormalizeKeyPart(street), NormalizeKeyPart(number), NormalizeKeyPart(postCode), NormalizeKeyPart(municipality));
		}

		internal static string NormalizeKeyPart(string s)
		{
			// Null is treated as empty, so a missing field still matches an empty cell.
			return (s ?? string.Empty).Trim().ToLowerInvariant();
		}

		public async void ImportAsync()
		{
			SetActive(true);
			int imported = 0;
			int matched = 0;
			List<string> addressIds = new List<string>();
			List<string> newAddressIds = new List<string>();

			// Index existing project addresses by (street|number|postcode|municipality) so
			// repeated imports reuse the same rows instead of piling up duplicates with fresh ids.
			var existingByKey = new Dictionary<string, ObriZa.Entities.Address>();
			foreach (var existing in AddressService.GetProjectAddresses(projectId))
			{
				var key = MatchKey(existing.Street, existing.Number, existing.PostCode, existing.Municipality);
				// On duplicate keys among stored addresses the first one returned is kept.
				if (!existingByKey.ContainsKey(key)) existingByKey[key] = existing;
			}

			foreach (AddressImport a in adressen)
			{
				a.ProjectId = projectId;
				var rowKey = MatchKey(a.Street, a.Number, a.PostCode, a.Municipality);
				ObriZa.Entities.Address existing;
				existingByKey.TryGetValue(rowKey, out existing);

				if (existing != null)
				{
					// Existing address: update it in place (keeping its Id, coords and any cached
					// perceel location) so attached plans/drawings remain linked.
					a.Id = existing.Id;
					// Stored coordinates replace any found by the Lambert check, so matched
					// addresses aren't moved.
					a.L72X = existing.L72X;
					a.L72Y = existing.L72Y;
					a.LotJson = existing.LotJson;
					matched++;
				}
				else
				{
					// New address: geolocate and insert.
					LocationResult locatedAddress = await FindLocationForAddress(a);
					if (locatedAddress != null)
					{
						a.L72X = DataHelpers.DecimalFromString(locatedAddress.Location.x.ToString());
						a.L72Y = DataHelpers.DecimalFromString(locatedAddress.Location.y.ToString());
					}

					// A new Guid is assigned even when geolocation fails, in which case the
					// coordinates are whatever the item already held.
					a.Id = System.Guid.NewGuid().ToString();
					newAddressIds.Add(a.Id);
					imported++;
					// Adding the new row to the index means a later identical row in the same
					// sheet reuses this Id and coordinates and is counted as matched, not inserted
					// twice.
					existingByKey[rowKey] = a;
				}

				addressIds.Add(a.Id);
				// Each row is saved before the next is handled, so a matched row after a new one
				// finds that new one already stored.
				await AddressProvider.CreateOrUpdate(a);
			}

			if (ChAutoDownloadGRB.IsChecked == true)
			{
				// use this to execute async code in new thread
				SetProgress(0);
				var progress = new Progress<int>(report =>
				{
					// Use 'report' to update the progress bar
					SetProgress(report);
				});
				// Only the newly inserted ids are passed, so matched addresses never get automatic
				// plans. The Progress instance is created on the UI thread and passes each report
				// back to it.
				await Task.Run(() => PreLoadPlans(progress, newAddressIds));
			}
			SetActive(false);
			string finished = matched > 0
				? $"adressen geïmporteerd: {imported}\nbestaande adressen bijgewerkt (tekeningen behouden): {matched}"
				: $"adressen geïmporteerd: {imported}";
			MessageBox.Show(finished);
			Close();
		}

		/// <summary>
		/// Pre-loads GRB background plans for the given addresses.
		/// Addresses that already have (non-deleted) plans are skipped (progress still advances)
		/// so their drawings are not duplicated.
		/// </summary>
		private async Task PreLoadPlans(IProgress<int> progress, List<string> addressIds)
		{
			// An empty list skips the loop, so CalcProgress never divides by zero here.
			int totalCount = addressIds.Count;
			int i = 0;

			Project project = ProjectService.GetProjectById(projectId);
			if (project == null)
			{
				MessageBox.Show("Project niet gevonden");
				return;
			}

			foreach (var adrid in addressIds)
			{
				i++;
				ObriZa.Entities.Address address = AddressService.GetAddressById(adrid);
				if (address == null)
				{
					progress?.Report(CalcProgress(i, totalCount));
					continue;
				}
				// skip if no coordinates
				if (address.L72X == 0 || address.L72Y == 0)
				{
					progress?.Report(CalcProgress(i, totalCount));
					continue;
				}

				// Re-import case: this address may already have plans. Re-running the automatic
				// GRB pipeline would create duplicate background plans, so leave them untouched.
				List<PlanLocal> existingPlans = PlanService.GetAllAddressPlansNonDeletedLocal(adrid);
				// Every skipped or finished address still reports progress, so the bar reaches 100
				// at the last id.
				if (existingPlans != null && existingPlans.Count > 0)
				{
					Serilog.Log.Information("[Import] Skipping GRB preload for address {AddressId}: {Count} existing plan(s)", adrid, existingPlans.Count);
					progress?.Report(CalcProgress(i, totalCount));
					continue;
				}

				Debug.Assert(Global.wmtsService != null);

				// Without a parcel there is nothing to frame the print area, so the address is
				// skipped.
				Lot perceel = await AddressProvider.GetAdressLot(address);
				if (perceel == null)
				{
					progress?.Report(CalcProgress(i, totalCount));
					continue;
				}

				// Build the new plan off a headless PlanView that mirrors the user's project.
				PlanView pv = new PlanView();
				// planId is copied from the new plan's Id, so planData has to be set first. Setup
				// and SetPageBounds run before the project and address are attached.
				pv.planData = new ObriZa.Entities.Plan(address);
				pv.planId = pv.planData.Id;
				pv.Setup();
				pv.SetPageBounds();
				pv.projectData = project;
				pv.AttachToAddress(address);
				// Preliminary print area on the parcel.
				pv.SetAfdrukbereikForPerceel(perceel, 0.5f);

				// Auto-fetch GRB and place the drawing.
				GRBData grbData = await pv.AutoFetchGRB();
				// The GRB drawing is inserted before the print area is fitted to the parcel and
				// the plan is written.
				pv.InsertGRBItems(grbData, true);

				// Fit the print area around the parcel.
				pv.ApplySmartAfdrukbereik(perceel);

				// Persist the new drawing onto the address record
				await PlanProvider.OverWritePlanFromPlanView(pv.planData, pv);

				progress?.Report(CalcProgress(i, totalCount));
			}
		}

		#region window events
		/// <summary>
		/// Runs as async void, so control returns right away and the window closes itself when the
		/// import ends.
		/// </summary>
		private void BOpslaan_Clicked(object sender, RoutedEventArgs e)
		{
			ImportAsync();
		}
		#endregion
	} // end class

	/// <summary>
	/// Replaces every malformed relationship URI with one fixed string, so opening the package goes
	/// on instead of failing on broken hyperlinks.
	/// </summary>
	public class UriRelationshipErrorHandler : RelationshipErrorHandler
	{
		public override string Rewrite(Uri partUri, string id, string uri)
		{
			return "http://link-ongeldig";
		}
	}

	// structure
	public class AddressImport : ObriZa.Entities.Address
	{
		/// <summary>
		/// Text shown per row in the grid: the completeness or geolocation result.
		/// </summary>
		public string ImportStatus { get; set; }
		public string PerceelNummer{ get; set; }
		/// <summary>
		/// Set by the Lambert check and used to pick which addresses count toward the maximum
		/// distance.
		/// </summary>
		public bool CoordFound { get; set; }
	}
}
