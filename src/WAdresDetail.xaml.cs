/*
 * Lets the user edit one address, look up its Lambert-72 coordinates and parcel number, and save
 * it. Setup either loads an existing Address into the text boxes or starts a new one tied to the
 * project. MakeAdres copies the boxes back into that same shared address field, and the save and
 * lookup handlers all go through it. Setup should run before the window is used; otherwise the
 * field stays a default Address with no ProjectId. The fetch button opens a context menu whose two
 * items lead to the address-based or parcel-based lookup.
 */
using DocumentFormat.OpenXml.Drawing.Charts;
using ObriZa.Entities;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for WAdresDetail.xaml
    /// </summary>
    public partial class WAdresDetail : Window
    {
        /// <summary>
        /// The address being edited. Setup may replace it, MakeAdres writes into it, and BOpslaan
        /// saves it.
        /// </summary>
        Address address = new Address();
        public WAdresDetail()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Als adress null is wordt er een nieuw adress object aangemaakt.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="a"></param>
        public void Setup(Project project, Address? a = null)
        {
            if (a != null)
            {
                address = a;
                TStraat.Text = address.Street;
                TNummer.Text = address.Number;
                TPostcode.Text = address.PostCode;
                TGemeente.Text = address.Municipality;
                // Where the culture uses a comma as decimal separator, a value shown as 152345,67
                // appears in the box as 152345.67.
                TX.Text = address.L72X.ToString().Replace(",", ".");
                TY.Text = address.L72Y.ToString().Replace(",", ".");

                // A null LotJson counts as empty, so the parcel box is only filled when stored
                // JSON parses to a lot.
                string j = a.LotJson ?? "";
                if (j != "")
                {
                    var lot = Global.wmtsService.GetLotFromJSON(j);
                    if (lot != null)
                    {
                        TPerceelnummer.Text = lot.capakey;
                    }
                }
            }
            else
            {
                // A new address gets only its project link here; its Id is assigned when it is
                // saved.
                address = new Address() { ProjectId = project.Id };
            }
        }

        /// <summary>
        /// Kijkt de inhoud van de textboxen na en zet deze om in een adress
        /// </summary>
        public void MakeAdres()
        {
            // ProjectId, Id and LotJson are left as they are, and the parcel number box is not
            // copied into the address.
            address.Street = TStraat.Text;
            address.Number = TNummer.Text;
            address.PostCode = TPostcode.Text;
            address.Municipality = TGemeente.Text;
            address.L72X = DataHelpers.DecimalFromString(TX.Text);
            address.L72Y = DataHelpers.DecimalFromString(TY.Text);
        }


        private async void BOpslaan(object sender, RoutedEventArgs e)
        {

            MakeAdres();
            // Only a new address gets a fresh Guid, so an existing address keeps its Id across
            // saves.
            if (address.Id == null){
                address.Id = Guid.NewGuid().ToString();
            }
            await AddressProvider.CreateOrUpdate(address);
            // The lot is requested only after the address has been stored, and the window closes
            // only after both awaits finish.
            await AddressProvider.GetAdressLot(address, true);
            this.Close();
        }

        
        /// <summary>
        /// Haal op basis van het ingegeven info de Lambert-72 coordinaten op.
        /// </summary>
        public async void FetchLambert()
        {
            MakeAdres();
            // An empty parcel box is passed as null, so the lookup then relies on the address
            // fields alone.
            string capakey = TPerceelnummer.Text == "" ? null : TPerceelnummer.Text;
            var loc = await Global.wmtsService.Geolocate(address.Street, address.Number, address.PostCode, address.Municipality, capakey);
            if (loc == null)
            {
                MessageBox.Show("Kon locatie niet ophalen.");
                return;
            }

            TX.Text = loc.Location.x.ToString();
            TY.Text = loc.Location.y.ToString();
            // The parcel is looked up at the coordinates just found. A different typed parcel
            // number is only reported and kept, while an empty box is filled in.
            var (lot, e) = await Global.wmtsService.GetLot(new MapVec(loc.Location.x, loc.Location.y));
            if (lot != null)
            {
                if (TPerceelnummer.Text != "" && lot.capakey != TPerceelnummer.Text)
                {
                    MessageBox.Show("Perceelnummer komt niet overeen. (gevonden: " + lot.capakey + ")");
                }
                if (TPerceelnummer.Text == "")
                {
                    TPerceelnummer.Text = lot.capakey ?? "";
                }
            }
            // Each address field is filled from the lookup only when it is empty, so values the
            // user typed are never overwritten.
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

        /// <summary>
        /// Haal op basis van het ingegeven perceelnummer de Lambert-72 coordinaten op.
        /// </summary>
        public async void FetchLambertForParcel()
        {
            MakeAdres();
            string capakey = TPerceelnummer.Text;

            if (string.IsNullOrWhiteSpace(capakey))
            {
                MessageBox.Show("Geef eerst een perceelnummer op.");
                return;
            }

            // Only the parcel key is sent, with every address argument empty. Only the X and Y
            // boxes change afterwards.
            var loc = await Global.wmtsService.Geolocate(string.Empty, string.Empty, string.Empty, string.Empty, capakey);
            if (loc == null)
            {
                MessageBox.Show("Kon geen locatie vinden voor perceelnummer: " + capakey + ".");
                return;
            }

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

        /// <summary>
        /// Setting PlacementTarget before opening anchors the context menu to the clicked button on
        /// a normal left click.
        /// </summary>
        private void OpenFetchMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }
    }
}
