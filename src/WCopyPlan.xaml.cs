/*
 * Copies the latest plan of one project address onto another address in the same project. The
 * constructor registers window placement and starts Startup, which loads the project's addresses
 * into both combo boxes. Copy_Click checks that two different addresses are selected, marks the
 * window busy, and starts DoCopy. DoCopy rebases the source plan's drawing to the target address,
 * stores the new bytes in the target's plan, can also copy signatures, uploads the result, and
 * clears the busy state. The isActive flag keeps a second copy from starting while one is running.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using ObriZa.Entities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for WCopyPlan.xaml
    /// </summary>
    public partial class WCopyPlan : Window
    {
        /// <summary>
        /// Pairs an address with the one-line label shown for it in the combo boxes.
        /// </summary>
        public class AddressItem
        {
            public Address address { get; set; }
            public string label { get; set; }
            public AddressItem(Address address, string label)
            {
                this.address = address;
                this.label = label;
            }
        }

        List<AddressItem> addressList = new List<AddressItem>();
        string projectId = "";

        /// <summary>
        /// Set by SetActive(true) in Copy_Click and cleared by SetActive(false) inside DoCopy.
        /// </summary>
        bool isActive = false;

        string addressIdA = null;
        string addressIdB = null;

        public WCopyPlan(string _projectId)
        {
            InitializeComponent();
            var winplace = (Application.Current as App).WindowPlace;
            winplace.Register(this, "WCopyPlan");
            projectId = _projectId;
            Startup();
        }

        /// <summary>
        /// Setup
        /// </summary>
        private async void Startup()
        {
            List<Address> adressen = await AddressProvider.GetAll(projectId);
            addressList = new List<AddressItem>();
            foreach (var a in adressen)
            {
                addressList.Add(new AddressItem(a, a.GetOneLineDescription()));
            }
            // Both combo boxes share one list instance, so any project address can be chosen as
            // source or target.
            CAddressA.ItemsSource = addressList;
            CAddressB.ItemsSource = addressList;
        }

        private void SetActive(bool active)
        {
            isActive = active;
            progressRing.IsActive = active;
        }

        private async void DoCopy()
        {
            // Copy_Click has already checked that both boxes have a selection before DoCopy runs.
            Address addressA = (CAddressA.SelectedItem as AddressItem).address;
            Address addressB = (CAddressB.SelectedItem as AddressItem).address;
            Plan planA = await PlanProvider.GetLatestPlanForAddress(addressA);
            Plan planB = await PlanProvider.GetLatestPlanForAddress(addressB);
            // A copy needs a plan on the source address (without one, GetLatestPlanForAddress gives a
            // new plan with no data); SetActive(false) is needed on every exit or Copy stays blocked.
            if (planA == null || planA.Data == null || planA.Data.Length == 0)
            {
                MessageBox.Show("Dit adres heeft nog geen plan.");
                SetActive(false);
                return;
            }
            // A target address without a plan gets a fresh Plan for that address.
            if (planB == null) // mag null zijn
            {
                planB = new Plan(addressB);
            }

            PlanFile a = new PlanFile();
            planA.AddressId = addressB.Id;
            // The source data is parsed and attached to the source address. It is then rebased
            // onto the target address and serialized back to bytes through FromPlan.
            var oldPlan = a.ReadPlanFromData(planA.Data);
            oldPlan.AttachToAddress(addressA);
            oldPlan.RebaseTo(addressB);
            a.FromPlan(oldPlan);
            var bytes = a.GetByteArray();
            // Whether the target already had drawn content is read before its Data is overwritten,
            // because DeskundigeAfterSave needs the before and after state.
            bool hadContentB = PlanContent.HasDrawnContent(planB.Data);
            planB.Data = bytes;
            // Signatures are copied only when the box is checked; otherwise the target keeps its
            // own.
            if (ChHandtekeningen.IsChecked == true)
            {
                planB.ExistingStateSignature = planA.ExistingStateSignature;
                planB.DesignedStateSignature = planA.DesignedStateSignature;
            }
            planB.UserId = PlanProvider.DeskundigeAfterSave(planB.UserId, hadContentB, oldPlan.HasDrawnContent());
            await PlanProvider.PlanUploadDataAsync(planB);

            SetActive(false);
            MessageBox.Show("Plan successvol gekopiëerd.");
        }

        private string GetAddressId(ComboBox cb)
        {
            if (cb.SelectedItem != null)
            {
                return (cb.SelectedItem as AddressItem).address.Id;
            }
            // No selection gives an empty string, which Copy_Click treats as a missing address.
            return "";
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (isActive) { return; } //scan busy indicator

            addressIdA = GetAddressId((CAddressA));
            addressIdB = GetAddressId((CAddressB));
            if (addressIdA == "" || addressIdB == "")
            {
                MessageBox.Show("Selecteer beide adressen");
                return;
            }
            // Addresses count as the same when their Ids are equal.
            if (addressIdA == addressIdB)
            {
                MessageBox.Show("Selecteer twee verschillende adressen");
                return;
            }

            SetActive(true);
            DoCopy();
        }
    }
}
