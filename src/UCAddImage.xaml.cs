/*
 * Hosts two image pickers for a PlanView. Laden stores the plan, routes the resource picker's
 * selection callback to the plan's SetCurrentImageID, and loads both pickers, so it must run
 * before any selection.
 */
using System.Windows;
using System.Windows.Controls;


namespace ObriZa
{
    public partial class UCAddImage : UserControl
    {
        PlanView Curplan;

        public UCAddImage()
        {
            InitializeComponent();
        }

        private void ImageSelectionChanged(string ID)
        {
            Curplan.SetCurrentImageID(ID);
        }


        public void Laden(PlanView p)
        {
            Curplan = p;

            ucImageResources.ImageSelectionChanged = ImageSelectionChanged;
            ucImageResources.Laden(p);

            ucTemplateImages.Load(p);
        }
    }
}
