/*
 * Thumbnail picker for the image resources of one PlanView. Laden attaches the plan and clears the
 * selection. Every selection change, removal or addition clears and rebuilds the wrap panel, with
 * the selected key framed in green. ImageSelectionChanged reports the selected key, or "" when
 * nothing is selected. Adding goes through a file dialog; removing asks for confirmation only when
 * the plan still uses the image.
 */
namespace ObriZa
{
    public partial class UCImageResources : System.Windows.Controls.UserControl
    {
        System.Windows.Media.Brush BlackBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);

        System.Windows.Media.Brush GreenBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGreen);

        /// <summary>
        /// Receives the new selected key after each change, "" included.
        /// </summary>
        public System.Action<string>? ImageSelectionChanged;

        /// <summary>
        /// Key into curPlan.imageResources.resources; "" means no selection.
        /// </summary>
        public string selectedID = "";

        PlanView curPlan;


        public UCImageResources()
        {
            InitializeComponent();
        }

        public void Laden(PlanView p)
        {
            curPlan = p;
            selectedID = "";
            Reload();
        }

        void selectionChanged()
        {
            if(ImageSelectionChanged != null)
            {
                ImageSelectionChanged(selectedID);
            }
        }

        void clicked(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Controls.Border clicked = (System.Windows.Controls.Border)sender;

            // Each border's Tag holds its resource key; a missing Tag selects "".
            setSelectedID(clicked.Tag?.ToString() ?? string.Empty);
        }

        public void setSelectedID(string s)
        {
            selectedID = s;

            selectionChanged();

            Reload();
        }

        public void Reload()
        {
            wrappanel.Children.Clear();

            // Half the panel width, at least 100, minus 8. A width of 500 gives 242, and with the
            // 4-unit margin on each side that makes 250, so two thumbnails fill a row. Before
            // layout the width is 0, which gives 42.
            float this_height = (float)System.Math.Max(100, wrappanel.ActualWidth) / 2 - 8;

            foreach (var r in curPlan.imageResources.resources)
            {
                // Resources whose uniqueID contains "-" are not shown and so cannot be selected
                // here.
                if (!r.Value.uniqueID.Contains("-"))
                {
                    System.Windows.Controls.Border border = new System.Windows.Controls.Border();
                    border.Width = this_height;
                    border.Height = this_height;

                    // Compared against the dictionary key, not the resource's uniqueID.
                    if (selectedID == r.Key)
                    {
                        border.BorderBrush = GreenBrush;
                    }
                    else
                    {
                        border.BorderBrush = BlackBrush;
                    }
                    border.BorderThickness = new System.Windows.Thickness(4);
                    border.Margin = new System.Windows.Thickness(4);
                    border.Cursor = System.Windows.Input.Cursors.Hand;
                    border.Tag = r.Key;
                    border.AddHandler(System.Windows.UIElement.MouseDownEvent, new System.Windows.RoutedEventHandler(clicked));

                    System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                    img.Source = r.Value.thumb;
                    img.Stretch = System.Windows.Media.Stretch.Uniform;

                    border.Child = img;
                    wrappanel.Children.Add(border);
                }
            }
        }

        void Verwijderen_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Does nothing without a selection. When the plan still uses the image, a No answer
            // leaves everything as it was.
            if (selectedID != "")
            {
                ImageResource resource = curPlan.imageResources.GetResource(selectedID);
                var used = curPlan.GetAllUsedImages();
                bool doRemove = false;

                if (used.Contains(selectedID))
                {
                    if (System.Windows.MessageBox.Show("Afbeelding bestaat nog in de tekening. Verwijderen?", "Verwijderen", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
                    {
                        doRemove = true;
                    }                        
                }
                else
                {
                    doRemove = true;
                }

                if (doRemove)
                {
                    curPlan.imageResources.RemoveResource(selectedID);
                    // After removal the selection is cleared and listeners get "" before the panel
                    // is rebuilt.
                    selectedID = "";
                    selectionChanged();
                    Reload();
                }
            }
        }


        void Add_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog();

            string filterAll = "Alle ondersteunde formaten (*.pdf;*.jpg;*.png)|*.pdf;*.jpg;*.png";
            string filterImg = "Afbeeldingen (*.jpg;*.png)|*.jpg;*.png";
            string filterPdf = "PDF (*.pdf)|*.pdf";
            string filterJpg = "JPEG (*.jpg)|*.jpg";
            string filterPng = "PNG file (*.png)|*.png";

            // Description|pattern pairs joined by "|"; the first pair, all supported formats, is
            // the one shown by default.
            openFileDialog.Filter = filterAll + "|" + filterPdf + "|" + filterImg + "|" + filterJpg + "|" + filterPng;
            openFileDialog.RestoreDirectory = true;


            if (openFileDialog.ShowDialog() == true)
            {
                string path = openFileDialog.FileName;
                var (error, newid) = curPlan.imageResources.AddResourceFromPath(path);


                // -1 is the duplicate case. The message is informational only, and whatever id is
                // returned still gets selected below.
                if (error == -1)
                {
                    System.Windows.MessageBox.Show("Deze afbeelding bestaat reeds.");
                }
                setSelectedID(newid);
                Reload();
            }
        }
    }
}
