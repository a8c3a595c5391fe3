/*
 * A WPF user control that browses pictogram folders and shows the current folder's pictograms as a
 * grid of selectable thumbnails. ReloadData pulls all folders and pictograms from the providers
 * into in-memory lists, and LoadFolder then filters those lists by the current folder id, where
 * null means the root level. Laden must run first, because it sets curPlan, whose imageResources
 * supply the thumbnails and receive the selection. Button handlers change data through the
 * providers, then reload everything and redraw the current folder. Selection and cut state are
 * kept only as pictogram ids and shown through border colour and opacity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModernWpf.Controls;
using Microsoft.Win32; // OpenFileDialog
using System.IO; // Path
using System.Windows.Controls;
using System.Windows.Media.Imaging; // BitmapImage
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Input;
using static System.Net.WebRequestMethods;
using System.Windows;
using SystemIOFile = System.IO.File;
using ObriZa.Api;
using ObriZa.Entities;
using XAct.Diagnostics;
using System.Runtime.InteropServices.ComTypes;
using static System.Net.Mime.MediaTypeNames;
using Dapper;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCPictogrammen.xaml
    /// </summary>
    public partial class UCPictogrammen : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// Null means the root level; LoadFolder sets it even when the id matches no folder.
        /// </summary>
        public string curFolderID = null;
        public PlanView curPlan;
        public string selectedPictogramID = null;
        /// <summary>
        /// Set by cut and cleared by paste; the matching tile is drawn half-transparent.
        /// </summary>
        public string CutPictogramID = null;

        protected void RaisePropertyChanged(string property)
        {
            // Copying the handler to a local first means an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(property));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// In-memory copies replaced by each ReloadData; every lookup below scans them linearly.
        /// </summary>
        List<PictogramFolder> alleFolders = new List<PictogramFolder>();
        List<Pictogram> allePictogrammen = new List<Pictogram>();
        /// <summary>
        /// Unselected tiles get a gray border, the selected tile a light green one.
        /// </summary>
        Brush BlackBrush = new SolidColorBrush(Colors.Gray);
        Brush GreenBrush = new SolidColorBrush(Colors.LightGreen);

        public UCPictogrammen()
        {
            InitializeComponent();
            // Lets XAML bindings resolve against this control's own members.
            DataContext = this; // Set DataContext for binding
        }

        // Fetch data
        public async Task ReloadData()
        {
            alleFolders = new List<PictogramFolder>();
            // Both lists are fetched one after another, and callers await this before LoadFolder
            // so the filters run on fresh data.
            alleFolders = await PictogramFolderProvider.GetAll();
            allePictogrammen = await PictogramProvider.GetAll();
        }

        // Get getPictogrammen for folder
        public List<Pictogram> getPictogramsForFolder(string i)
        {

            List<Pictogram> list = new List<Pictogram>();

            foreach (Pictogram d in allePictogrammen)
            {
                if (d.FolderId == i)
                {
                    // Side effect: each matching pictogram is registered in curPlan's image
                    // resources, which ReloadPictogrammen later looks up by "Pictogram-" plus id,
                    // so curPlan must already be set.
                    curPlan.imageResources.AddResourceFromPictogram(d);
                    list.Add(d);
                }
            }

            return list;
        }

        // Get pictogram info
        public Pictogram getPictogramID(string i)
        {

            // Returns the first pictogram with this id, or null if the cached list has none.
            foreach (Pictogram d in allePictogrammen)
            {
                if (d.Id == i)
                {
                    return d;
                }
            }

            return null;
        }

        // Get folder info
        public PictogramFolder getFolderID(string i)
        {

            // Returns the first folder with this id, or null if the cached list has none.
            foreach (PictogramFolder d in alleFolders)
            {
                if (d.Id == i)
                {
                    return d;
                }
            }

            return null;
        }

        // Get Map voor Folder Id
        public List<PictogramFolder> getChildrenFoldersForID(string i)
        {

            List<PictogramFolder> list = new List<PictogramFolder>();

            // For a non-root folder, a ".." entry whose Id is the parent id goes first, so
            // clicking it navigates up; for a top-level folder that Id is null and leads to the
            // root. Here i must be a known folder id.
            if (i != null)
            {
                string curParentID = getFolderID(i).ParentFolderId;

                PictogramFolder extraFolder = new PictogramFolder();
                extraFolder.Id = curParentID;
                extraFolder.Name = "..";
                list.Add(extraFolder);
            }

            foreach (PictogramFolder f in alleFolders)
            {
                // With i null this collects the top-level folders.
                if (f.ParentFolderId == i)
                {
                    list.Add(f);
                }
            }


            return list;
        }

        public void LoadFolder(string id)
        {
            curFolderID = id;
            PictogramFolder cur = getFolderID(id); // Huidige Folder

            // Example: LoadFolder(null) finds no folder, so the else branch lists root folders and
            // an empty pictogram area.
            if (cur != null)
            {

                TCurFolder.Text = cur.Name;

                List<PictogramFolder> children = getChildrenFoldersForID(id);

                // Load Folders
                lbFolders.ItemsSource = children;
               

                // Load Pictogrammen
                List<Pictogram> alle = getPictogramsForFolder(id);

                // Load Pictogrammen
                ReloadPictogrammen(alle);

            }
            else
            {
                // The root view has no ".." entry and shows no pictograms.
                lbFolders.ItemsSource = alleFolders.Where(f => f.ParentFolderId == null);




                ReloadPictogrammen(new List<Pictogram> { });

            }
        }

        /// <summary>
        /// Entry point: curPlan is set before loading because getPictogramsForFolder needs its
        /// image resources; the view then starts at the root.
        /// </summary>
        public async void Laden(PlanView p)
        {
            curPlan = p;
            await ReloadData();
            LoadFolder(null);
        }

        // Buttons Clicked
        private void BBack_Clicked(object sender, RoutedEventArgs e)
        {
            if (curFolderID != null)
            {
                // At a top-level folder the parent is null, which leads back to the root.
                string curParentID = getFolderID(curFolderID).ParentFolderId;
                LoadFolder(curParentID);
            }
        }

        private void BHome_Clicked(object sender, RoutedEventArgs e)
        {
            LoadFolder(null);
        }


        private async void BDelete_Clicked(object sender, RoutedEventArgs e)
        {
            // The root level itself cannot be deleted.
            if (curFolderID == null)
            {
                return;
            }

            // Kept before deleting so the parent id is still available after the reload drops this
            // folder from the cache.
            PictogramFolder curFolder = getFolderID(curFolderID);

            if (MessageBox.Show(curFolder.Name + " verwijderen?", "Verwijderen", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
               
                await PictogramFolderProvider.DeletePictogramFolder(curFolderID); // Delete
                await ReloadData(); // Reload Data
                LoadFolder(curFolder.ParentFolderId); // Go back to parent
            }
        }

        private async void BFolderNew_Clicked(object sender, RoutedEventArgs e)
        {

            WInputDialog s = new WInputDialog("Naam", "", false);
            if (s.ShowDialog() == true)
            {
               
                // A new GUID is used as the id, and the folder is placed in the current folder; at
                // the root its parent is null, making it top-level.
                await PictogramFolderProvider.CreateOrUpdate(new PictogramFolder() { Id = Guid.NewGuid().ToString(), Name =  s.Answer, ParentFolderId = curFolderID }); // Create
                await ReloadData(); // Reload Data
                LoadFolder(curFolderID); // Reload Folder
            }
        }

        private async void BRefresh_Clicked(object sender, RoutedEventArgs e)
        {
            await ReloadData(); // Reload Data
            LoadFolder(curFolderID); // Reload Folder
        }

        private void Folder_Clicked(object sender, MouseButtonEventArgs e)
        {
            // Each folder item's Grid carries its PictogramFolder in Tag, including the synthetic
            // ".." entry.
            PictogramFolder tagCtx = ((sender as Grid).Tag as PictogramFolder);
            LoadFolder(tagCtx.Id);
        }

        private void clicked(object sender, RoutedEventArgs e)
        {
            // The Tag holds the pictogram id string set in ReloadPictogrammen.
            var tagCntx = (sender as System.Windows.Controls.Border).Tag;
            setSelectedID(tagCntx.ToString());
        }


        // Selected
        private void selectionChanged()
        {
            // Uses the same "Pictogram-" key prefix that ReloadPictogrammen uses for resource
            // lookups.
            curPlan.SetCurrentPictogramID("Pictogram-" + selectedPictogramID.ToString());
        }

        public void setSelectedID(string i)
        {

            // The grid is rebuilt so that only the newly selected tile gets the green border.
            selectedPictogramID = i;

            // Change
            selectionChanged();

            // Load Pictos
            ReloadPictogrammen(getPictogramsForFolder(curFolderID));
        }


        public void ReloadPictogrammen(List<Pictogram> lijst)
        {
            wrappanel.Children.Clear();

            // Dynamically adjust based on panel width
            float widthBeschikbaar = (float)Math.Max(220, wrappanel.ActualWidth);
            // Two square tiles per row, each with a 4-pixel margin on every side: a 500-wide panel
            // gives 242 + 8 = 250 per tile, two per row. A width below 220, such as 0 before
            // layout, is treated as 220, giving 102.
            float breedte = widthBeschikbaar / 2f - 8;

            // An empty folder shows a placeholder text instead of tiles.
            if (lijst.Count == 0)
            {
                TextBlock tekst = new TextBlock();
                tekst.Text = " - Geen pictogrammen - ";
                tekst.Margin = new Thickness(60, 50, 0, 0);
                tekst.Width = widthBeschikbaar;
                wrappanel.Children.Add(tekst);

            }

            foreach (Pictogram p in lijst)
            {

                Border border = new Border();
                border.Width = breedte;
                border.Height = breedte;
                if (selectedPictogramID == p.Id)
                {
                    border.BorderBrush = GreenBrush;
                }
                else
                {
                    border.BorderBrush = BlackBrush;
                }
                border.BorderThickness = new Thickness(4);
                border.Margin = new Thickness(4);
                border.Cursor = Cursors.Hand;
                border.Tag = p.Id.ToString();
                // Clicks reach the clicked handler, which reads the id back from Tag.
                border.AddHandler(MouseDownEvent, new RoutedEventHandler(clicked));
             



                // The key must already have been registered by getPictogramsForFolder for this
                // pictogram.
                ImageResource r = curPlan.imageResources.GetResource("Pictogram-" + p.Id.ToString());
                if (r == null)
                {
                    MessageBox.Show("not found");
                }

                // Image
                System.Windows.Controls.Image imageP = new System.Windows.Controls.Image();
                // The grid shows the small thumbnail rather than the full image data.
                imageP.Source = r.thumb;
                imageP.Stretch = Stretch.Uniform;
                // Leaves room under the image for the name line inside the square border.
                imageP.MaxHeight = breedte - 15;


                // Naam
                TextBlock naam = new TextBlock();
                naam.Text = p.Name;
                naam.Margin = new Thickness(0, 0, 0, 0);
                naam.Width = breedte - 10;
                naam.FontSize = 15f;
                naam.Height = 20;

                // DockPanel
                DockPanel panel = new DockPanel();
                panel.Children.Add(imageP);
                panel.Children.Add(naam);
                // The image docks to the top; the name, added last, fills the remaining space
                // under the DockPanel default.
                DockPanel.SetDock(imageP, Dock.Top);
                border.Child = panel;

                // Als cut dan semitransparant
                if (CutPictogramID == p.Id)
                {
                    // WPF opacity compounds through parents, so the image ends up at a quarter of
                    // full opacity.
                    imageP.Opacity = 0.5;
                    border.Opacity = 0.5;
                }

                // Add
                wrappanel.Children.Add(border);
            }

        }

       

        private void BCutPic_Clicked(object sender, RoutedEventArgs e)
        {
            if (selectedPictogramID == null)
            {
                return;
            }
            // Cutting only records the id and redraws to fade that tile.
            CutPictogramID = selectedPictogramID;
            ReloadPictogrammen(getPictogramsForFolder(curFolderID));
        }

        private async void BPastePic_Clicked(object sender, RoutedEventArgs e)
        {

            if (CutPictogramID == null)
            {
                return;
            }

            // If the cut pictogram is no longer in the loaded list, the method returns and the cut
            // mark stays.
            if (getPictogramID(CutPictogramID) == null)
            {
                return;
            }

            // Cleared before the reload so the redrawn grid no longer fades any tile.
            CutPictogramID = null;

            await ReloadData();
            LoadFolder(curFolderID);
        }

        private async void BPicDelete_Clicked(object sender, RoutedEventArgs e)
        {

            if (selectedPictogramID == null)
            {
                return;
            }

            // Deletion needs a Yes in the confirmation box; after it the data is reloaded and the
            // current folder redrawn.
            if (MessageBox.Show("Pictogram verwijderen?", "Verwijderen", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Delete
                await PictogramProvider.DeletePictogram(selectedPictogramID);
                await ReloadData(); // Reload Data
                LoadFolder(curFolderID); // Reload Folder
            }
        }

        private async Task TryInsertImage(string path, string name, string folderID)
        {
            // The same file is loaded twice, with limits 2048 and 64; the first becomes Data and
            // the second becomes the Thumb that the grid displays.
            ImageResource resHQ = new ImageResource();
            resHQ.LoadFromFile(path, 2048);
            byte[] hqData = ImageResource.imageToByteArray(resHQ.image, resHQ.imgform);

            ImageResource resLQ = new ImageResource();
            resLQ.LoadFromFile(path, 64);
            byte[] lqData = ImageResource.imageToByteArray(resLQ.image, resLQ.imgform);


            // The pictogram gets a new GUID and is stored in the folder passed in, which is null
            // at the root.
            await PictogramProvider.CreateOrUpdate(new Pictogram() { Id = Guid.NewGuid().ToString(), Data = hqData, Thumb = lqData, Name = name, FolderId = folderID });
        }

        private async void BPicNew_Clicked(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            // The user picks either the JPEG or the PNG filter, not both at once.
            openFileDialog.Filter = "JPEG (*.jpg)|*.jpg|PNG file (*.png)|*.png";
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == true)
            {
                string path = openFileDialog.FileName;
                // Example: "C:\img\huis.png" gives "huis", which is prefilled and also used when
                // the dialog returns an empty answer.
                string nameDefault = Path.GetFileNameWithoutExtension(path);

                WInputDialog s = new WInputDialog("Naam", nameDefault, false);
                if (s.ShowDialog() == true)
                {
                    await TryInsertImage(path, string.IsNullOrEmpty(s.Answer) ? nameDefault : s.Answer, curFolderID);
                    await ReloadData();
                    LoadFolder(curFolderID);
                }

                
            }

        }

        private async void BPicEdit_Clicked(object sender, RoutedEventArgs e)
        {

            // Editing needs a selected pictogram.
            if (selectedPictogramID == null)
            {
                return;
            }

            WInputDialog s = new WInputDialog("Naam", "", false);
            if (s.ShowDialog() == true)
            {


                // Reload
                await ReloadData();
                // Redraws the current folder from the freshly reloaded lists.
                LoadFolder(curFolderID); // Reload Folder

            }

        }

       
    }
}
