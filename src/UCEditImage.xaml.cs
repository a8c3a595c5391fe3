/*
 * Connects the ucImgRes resource picker to one ImageObject in a PlanView: Laden stores the plan
 * and the image, and Reload passes the plan to the picker and hooks its selection callback. Reload
 * runs both on Loaded and on each Laden, so the picker is refreshed whichever comes first; if
 * Loaded comes first, curPlan is still null.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCEditImage.xaml
    /// </summary>
    public partial class UCEditImage : UserControl, INotifyPropertyChanged
    {
        public Action doRedraw;

        private ImageObject imgObj;
        private PlanView curPlan;

        // Constructor
        public UCEditImage()
        {
            InitializeComponent();
            DataContext = this;
            Loaded += UCEditImage_Loaded;
        }

        private void UCEditImage_Loaded(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        public void Laden(PlanView p, ImageObject o)
        {
            curPlan = p;
            imgObj = o;

            Reload();
        }

        /// <summary>
        /// Sets the chosen resource on the image and repaints; doRedraw is called without a null
        /// check, so it must be set before a selection is made.
        /// </summary>
        private void ImageSelectionChanged(string ID)
        {
            imgObj.SetResourceID(ID, curPlan);
            doRedraw();
        }

        public void Reload()
        {
            ucImgRes.Laden(curPlan);
            ucImgRes.ImageSelectionChanged = ImageSelectionChanged;
        }

        // Declare the event
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string property)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler.Invoke(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
