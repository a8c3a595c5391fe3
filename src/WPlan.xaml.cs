using System.ComponentModel;
using System.Windows;
using ObriZa.Entities;

namespace ObriZa
{
    /// <summary>
    /// Window around the plan editor. The caller fills it with ucPlan.initFromPlanAsync.
    /// </summary>
    public partial class WPlan : Window
    {
        bool closeConfirmed = false;

        public WPlan(Plan plan) : this(plan, false)
        {
        }

        /// <param name="totaalPlan">An overview plan of a project, which is shown but not saved.</param>
        public WPlan(Plan plan, bool totaalPlan)
        {
            InitializeComponent();
            ((App)Application.Current).WindowPlace.Register(this, "WPlan");
            Title = totaalPlan ? "Overzichtsplan" : "Plan " + plan.Name;
        }

        /// <summary>
        /// Unsaved changes are offered for saving; Cancel, or a failed save, keeps the window open.
        /// </summary>
        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            if (closeConfirmed || !ucPlan.HasChanges) return;

            var answer = MessageBox.Show(this, "Wijzigingen opslaan?", Global.Config.CompanyName, MessageBoxButton.YesNoCancel);
            if (answer == MessageBoxResult.No) return;

            e.Cancel = true;
            if (answer == MessageBoxResult.Yes && await ucPlan.Save())
            {
                closeConfirmed = true;
                Close();
            }
        }
    }
}
