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

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ucPlan.ConfirmClose(this, e);
        }
    }
}
