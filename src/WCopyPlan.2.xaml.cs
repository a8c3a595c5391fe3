/*
 * Copies the latest plan of one project address onto another address of the same project. The
 * constructor starts loading the project's addresses into both combo boxes. Copy_Click checks the
 * two selections, sets the busy state and starts DoCopy. DoCopy reads the source plan and shifts
 * its floor, background and print-area layers by the offset between the two addresses' Lambert
 * coordinates. It then stores the result in the target's latest plan, or in a new plan, and
 * uploads it. The isActive flag, shared by Copy_Click and DoCopy, stops a second copy from
 * starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TxtEditor;

namespace ObriZa
{
    public partial class WCopyPlan : Window
    {
        /// <summary>
        /// Pairs an address with its one-line description, so the combo boxes show a label while
        /// the copy code reads the address back.
        /// </summary>
        public class AddressItem
        {
            public ObriZa.Entities.Address address { get; set; }
            public string label { get; set; }

            public AddressItem(ObriZa.Entities.Address address, string label)
            {
                this.address = address;
                this.label = label;
            }
        }

        private List<AddressItem> addressList = new List<AddressItem>();
        private string projectId = "";

        private string? addressIdA;
        private string? addressIdB;

        /// <summary>
        /// Busy flag that Copy_Click checks and sets, and that DoCopy clears on each exit inside
        /// its try block.
        /// </summary>
        private bool isActive = false;

        public WCopyPlan(string _projectId)
        {
            InitializeComponent();

            (App.Current as App).WindowPlace.Register(this, "WCopyPlan");

            projectId = _projectId;
            // Startup is async void, so the constructor returns before the list loads, and both
            // combo boxes stay empty until it does.
            Startup();
        }

        private async void Startup()
        {
            List < ObriZa.Entities.Address> listAddresses  = await AddressProvider.GetAll(projectId);

            addressList = new List<AddressItem>();

            foreach (ObriZa.Entities.Address address in listAddresses)
            {
                addressList.Add(new AddressItem(address, address.GetOneLineDescription()));
            }

            CAddressA.ItemsSource = addressList;
            CAddressB.ItemsSource = addressList;
        }

        private void SetActive(bool active)
        {
            this.isActive = active;
            progressRing.IsActive = active;
        }

        private async void DoCopy()
        {
            ObriZa.Entities.Address addressA = (CAddressA.SelectedItem as AddressItem).address;
            ObriZa.Entities.Address addressB = (CAddressB.SelectedItem as AddressItem).address;

            try
            {
            ObriZa.Entities.Plan? planA = await PlanProvider.GetLatestPlanForAddress(addressA);
            ObriZa.Entities.Plan? planB = await PlanProvider.GetLatestPlanForAddress(addressB);

            // With no source plan there is nothing to copy, and the flag is cleared here because
            // this return skips the later reset.
            if (planA == null)
            {
                MessageBox.Show("Dit adres heeft nog geen plan.");
                SetActive(false);
                return;
            }
            if (planB == null)
            {
                planB = new ObriZa.Entities.Plan(addressB);
            }

            MapVec coords_addressA = new MapVec();
            coords_addressA.x = addressA.L72X;
            coords_addressA.y = addressA.L72Y;

            MapVec coords_addressB = new MapVec();
            coords_addressB.x = addressB.L72X;
            coords_addressB.y = addressB.L72Y;

            // The y component is negated before the move, so a delta of (10, -5) becomes (10, 5),
            // and scaling by 100 below moves items by (1000, 500).
            MapVec delta = coords_addressA - coords_addressB;
            delta.y = delta.y * -1;

            PlanFile file = new PlanFile();
            // Both the plan record and the parsed view are pointed at the target address before
            // the layers move.
            planA.AddressId = addressB.Id;
            PlanView view_A = file.ReadPlanFromData(planA.Data);
            view_A.addressData = addressB;

            Layer layer_existing = view_A.FindLayer(PlanView.bestaandeToestandStr, LayerType.floor);
            Layer layer_designed = view_A.FindLayer(PlanView.ontworpenToestandStr, LayerType.floor);

            Vec2f delta_cm = (delta.ToVec2f() * 100.0f);
            // The two floor layers are moved without a null check, while the background and
            // print-area layers below move only when found.
            layer_existing.items.DoMove(delta_cm);
            layer_designed.items.DoMove(delta_cm);

            Layer layer_background = view_A.FindLayer(PlanView.backgroundStr, LayerType.background);
            if(layer_background != null)
            {
                layer_background.items.DoMove(delta_cm);
                // The background's stored GRB data is cleared after the move, so the target plan
                // does not carry the source's value.
                layer_background.OriginalGRBData = null;
            }

            Layer layer_marges = view_A.FindLayer(PlanView.afdrukbereikStr, LayerType.background);
            if (layer_marges != null)
            {
                layer_marges.items.DoMove(delta_cm);
            }

            file.FromPlan(view_A);
            byte[] data = file.GetByteArray();
            planB.Data = data;

            // Signatures are copied only when the checkbox is ticked, and otherwise the target
            // keeps its own.
            if(ChHandtekeningen.IsChecked == true)
            {
                planB.ExistingStateSignature = planA.ExistingStateSignature;
                planB.DesignedStateSignature = planA.DesignedStateSignature;
            }

            // An existing owner is kept; otherwise the current user's id is used, or null when
            // nobody is logged in.
            planB.UserId = planB.UserId ?? (Global.Config.CurrentUser == null ? null : Global.Config.CurrentUser.Id);

            await PlanProvider.PlanUploadDataAsync(planB);
            SetActive(false);
            MessageBox.Show("Plan successvol gekopiëerd.");
            }
            catch (Exception ex)
            {
                SetActive(false);
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Returns an empty string when nothing is selected, which Copy_Click treats as a missing
        /// choice.
        /// </summary>
        private string GetAddressId(ComboBox cb)
        {
            if (cb.SelectedItem != null)
            {
                return (((cb.SelectedItem as AddressItem).address) as ObriZa.Entities.Address).Id;
            }

            return "";
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if(isActive)
            {
                return;
            }

            this.addressIdA = GetAddressId(CAddressA);
            this.addressIdB = GetAddressId(CAddressB);

            // With both boxes empty, both ids are empty strings, so this check fires first and
            // shows the "different addresses" message.
            if(this.addressIdA == this.addressIdB)
            {
                MessageBox.Show("Selecteer twee verschillende adressen");
                return;
            }
            if (this.addressIdA == "" || this.addressIdB == "")
            {
                MessageBox.Show("Selecteer beide adressen");
                return;
            }

            // DoCopy is async void, so the handler returns at once, and the flag set here blocks
            // further clicks until DoCopy clears it.
            SetActive(true);
            DoCopy();

        }
    }
}
