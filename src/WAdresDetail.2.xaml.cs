/*
 * Dialog for editing an existing address or creating a new one for a project. Setup must run
 * first: it either loads a given address into the text boxes or starts a new address tied to the
 * project. MakeAdres copies the text boxes back into that object before saving or looking anything
 * up. Two lookups use the geolocation service. The address lookup fills the coordinates, the
 * parcel number and any empty address fields. The parcel lookup fills only the coordinates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObriZa.Entities;


namespace ObriZa
{
    public partial class WAdresDetail : Window
    {
        private Address address = new Address();

        public WAdresDetail()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When an address is passed, the field refers to that same object, so MakeAdres writes
        /// edits into the caller's instance even before saving.
        /// </summary>
        public void Setup(Project project, Address? a = null)
        {
            if (a != null)
            {
                address = a;

                TStraat.Text = address.Street;
                TNummer.Text = address.Number;
                TPostcode.Text = address.PostCode;
                TGemeente.Text = address.Municipality;
                // ToString follows the current culture, and swapping commas for dots shows
                // 152345,5 as 152345.5.
                TX.Text = address.L72X.ToString().Replace(",", ".");
                TY.Text = address.L72Y.ToString().Replace(",", ".");

                // A null LotJson is treated like an empty one, and in both cases the parcel box
                // keeps its current text.
                string lot = a.LotJson ?? "";
                if(lot != "")
                {
                    Lot? addressLot = Global.wmtsService.GetLotFromJSON(lot);
                    if(addressLot != null)
                    {
                        TPerceelnummer.Text = addressLot.capakey;
                    }

                }
            }
            else
            {
                // Only the project id is set here, and BOpslaan gives the address an Id if it has
                // none.
                address = new Address() { ProjectId = project.Id};
            }
        }

        /// <summary>
        /// Overwrites all six editable fields from the text boxes, so the save and both lookups act
        /// on the values currently typed.
        /// </summary>
        public void MakeAdres() 
        {
            address.Street = TStraat.Text;
            address.Number = TNummer.Text;
            address.PostCode = TPostcode.Text;
            address.Municipality = TGemeente.Text;
            address.L72X = DataHelpers.DecimalFromString(TX.Text);
            address.L72Y = DataHelpers.DecimalFromString(TY.Text);
        }

        /// <summary>
        /// Fields are copied before the id check, the record is stored before its lot is fetched,
        /// and the window closes only after both awaits finish.
        /// </summary>
        private async void BOpslaan(object sender, RoutedEventArgs e)
        {
            MakeAdres();
            if(address.Id == null)
            {
                address.Id = System.Guid.NewGuid().ToString();
            }
            await AddressProvider.CreateOrUpdate(address);
            await AddressProvider.GetAdressLot(address, true);
            Close();
        }

        public async void FetchLambert()
        {
            MakeAdres();

            string? capa = TPerceelnummer.Text == "" ? null : TPerceelnummer.Text;

            LocationResult? loc = await Global.wmtsService.Geolocate(address.Street, address.Number, address.PostCode, address.Municipality, capa);
            if (loc == null)
            {
                MessageBox.Show("Kon locatie niet ophalen.");
                return;
            }

            TX.Text = loc.Location.x.ToString();
            TY.Text = loc.Location.y.ToString();

            // GetLot returns a tuple, and only its first element, the lot at the found point, is
            // used.
            Lot loc2 = (await Global.wmtsService.GetLot(new MapVec(loc.Location.x, loc.Location.y))).Item1;
            if (loc2 != null)
            {
                // A parcel number the user typed is never replaced, and a different key at the
                // point only raises a warning.
                if (TPerceelnummer.Text != "")
                {
                    if ((loc2.capakey != TPerceelnummer.Text))
                    {
                        MessageBox.Show("Perceelnummer komt niet overeen. (gevonden: " + loc2.capakey + ")");
                    }
                }

                if (TPerceelnummer.Text == "")
                {
                    TPerceelnummer.Text = loc2.capakey == null ? "" : loc2.capakey;
                }
            }

            // Each address field is filled from the result only when it is empty, so typed values
            // are kept.
            if (TStraat.Text == "")
            {
                TStraat.Text = loc.Thoroughfarename;
            }
            if (TNummer.Text == "")
            {
                TNummer.Text = loc.Housenumber;
            }
            if (TPostcode.Text == "")
            {
                TPostcode.Text = loc.Zipcode;
            }
            if (TGemeente.Text == "")
            {
                TGemeente.Text = loc.Municipality;
            }
        }

        public async void FetchLambertForParcel()
        {
            MakeAdres();

            string capakey = TPerceelnummer.Text;

            // Whitespace-only input counts as missing and stops the lookup before any service
            // call.
            if (string.IsNullOrWhiteSpace(capakey))
            {
                MessageBox.Show("Geef eerst een perceelnummer op.");
                return;
            }

            // Alleen perceelnummer meesturen, de rest leeglaten
            LocationResult? loc = await Global.wmtsService.Geolocate(string.Empty, string.Empty, string.Empty, string.Empty, capakey);

            if (loc == null)
            {
                MessageBox.Show("Kon geen locatie vinden voor perceelnummer: " + capakey + ".");
                return;
            }

            // Only the coordinates change here, and the address and parcel fields stay as they
            // are.
            TX.Text = loc.Location.x.ToString().Replace(",", ".");
            TY.Text = loc.Location.y.ToString().Replace(",", ".");
        }

        private void BFetchLambertViaAdres(object sender, RoutedEventArgs e)
        {
            FetchLambert();
        }

        private void BFetchLambertViaPerceel(object sender, RoutedEventArgs e)
        {
            FetchLambertForParcel();
        }

        private void OpenFetchMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                // Setting the placement target and opening the menu in code lets a normal click
                // show the button's context menu beside it.
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }
    }
}
