using System.ComponentModel;
using System.Windows;
using ObriZa.Entities;

namespace ObriZa
{
    /// <summary>
    /// Layout editor of a print template: the template's plan data opens in the plan editor in
    /// afdrukTemplateMode and is saved back into the template.
    /// </summary>
    public partial class WPlanTemplate : Window
    {
        public Template template;

        public WPlanTemplate(Template t)
        {
            InitializeComponent();
            ((App)Application.Current).WindowPlace.Register(this, "WPlanTemplate");
            template = t;
        }

        /// <summary>
        /// A template without data starts from PlanView.Setup's template layout: a drawing frame
        /// and a legend on the page.
        /// </summary>
        public void Initialize()
        {
            PlanView pv;
            if (template.Data == null || template.Data.Length == 0)
            {
                pv = new PlanView();
                pv.afdrukTemplateMode = true;
                pv.Setup();
            }
            else
            {
                pv = new PlanFile().ReadPlanFromData(template.Data);
                pv.afdrukTemplateMode = true;
            }

            pv.afdrukTemplate = template;
            pv.SetPageBounds();

            ucPlan.SetPlan(pv);
            Title = "Afdruktemplate " + template.GetDescription();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ucPlan.ConfirmClose(this, e);
        }
    }
}
