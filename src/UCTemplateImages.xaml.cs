/*
 * Buttons that place print placeholders on the currently selected layer of the plan given to Load.
 * Each one creates an AfdrukObject, sizes it through SetBoundsRect with the plan, sets its
 * position to (20, 20) and tags it with a type string. Sizes passed are 400×250 for agent_logo,
 * 250×150 for both signature types and 50×50 for both checkboxes. Load must run before any button
 * is clicked, because every handler dereferences currentPlan.
 */
namespace ObriZa
{
    public partial class UCTemplateImages : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set only by Load; stays null until then.
        /// </summary>
        PlanView? currentPlan;

        public UCTemplateImages()
        {
            InitializeComponent();
        }


        void AgentLogo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AfdrukObject afdrukObject = new AfdrukObject();

            afdrukObject.SetBoundsRect(400, 250, currentPlan);

            // The chained assignment sets both x and y to 20, after SetBoundsRect has run.
            afdrukObject.pos.x = afdrukObject.pos.y = 20;
            afdrukObject.objtype = "agent_logo";

            // Added to whichever layer is selected at the moment of the click.
            currentPlan.selectedLayer.items.afdrukobjs.Add(afdrukObject);
        }

        void Signature_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AfdrukObject afdrukObject = new AfdrukObject();

            afdrukObject.SetBoundsRect(250, 150, currentPlan);


            afdrukObject.pos.x = afdrukObject.pos.y = 20;
            afdrukObject.objtype = "signature";

            currentPlan.selectedLayer.items.afdrukobjs.Add(afdrukObject);
        }

        void SignatureUser_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AfdrukObject afdrukObject = new AfdrukObject();

            afdrukObject.SetBoundsRect(250, 150, currentPlan);

            afdrukObject.pos.x = afdrukObject.pos.y = 20;
            afdrukObject.objtype = "signatureUser";

            currentPlan.selectedLayer.items.afdrukobjs.Add(afdrukObject);
        }

        /// <summary>
        /// Just stores the plan; nothing is read from it until a button is clicked.
        /// </summary>
        public void Load(PlanView p)
        {
            currentPlan = p;
        }

        void CheckboxBT_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AfdrukObject afdrukObject = new AfdrukObject();

            afdrukObject.SetBoundsRect(50, 50, currentPlan);

            afdrukObject.pos.x = afdrukObject.pos.y = 20;
            // The two checkbox handlers differ only in this type string.
            afdrukObject.objtype = "checkboxBT";

            currentPlan.selectedLayer.items.afdrukobjs.Add(afdrukObject);
        }

        void CheckboxOT_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AfdrukObject afdrukObject = new AfdrukObject();

            afdrukObject.SetBoundsRect(50, 50, currentPlan);

            afdrukObject.pos.x = afdrukObject.pos.y = 20;
            afdrukObject.objtype = "checkboxOT";

            currentPlan.selectedLayer.items.afdrukobjs.Add(afdrukObject);
        }
    }
}
