/*
 * Shows a plan's layers as a tree of bindable MenuItem nodes and turns the user's clicks into
 * layer changes on the plan. Laden must run first, because every other method reads curPlan.
 * Selecting, moving, adding, editing and deleting a layer all change the plan, then call DoRefresh
 * to redraw it, then call ReloadHierarchy to rebuild the whole tree from scratch. The tree is
 * never patched in place. A node's Visible setter also redraws the plan through its callback, but
 * it does not rebuild the tree.
 */
using ObriZa.Entities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for uclayers.xaml
    /// </summary>
    public partial class UCLayers : UserControl
    {
        /// <summary>
        /// One tree node. The root node has no layer, so every getter below falls back for it: the
        /// site icon, no checkbox, no delete button and black text.
        /// </summary>
        public class MenuItem
        {
            public Layer layer { get; set; }

            public string Titel { get; set; }

            public bool Selected { get; set; }

            /// <summary>
            /// Reads and writes the wrapped layer's visible flag. Setting it on a node with no
            /// layer does nothing. After a change, the callback redraws the plan only if a callback
            /// was assigned.
            /// </summary>
            public bool Visible
            {
                get => (layer != null) ? layer.visible : false;
                set
                {
                    if (layer != null)
                    {
                        layer.visible = value;

                        if (callback != null)
                            callback();
                    }
                }
            }

            /// <summary>
            /// Picks the icon path from the layer type. A layer whose type is none of the four
            /// checked types gets an empty path.
            /// </summary>
            public string afbeelding
            {
                get
                {
                    if (layer == null)
                        return "/icons/LayerSite.png";

                    if (layer.layerType == LayerType.building)
                        return "/icons/LayerGebouw.png";

                    if (layer.layerType == LayerType.floor)
                        return "/icons/LayerVerdiep.png";

                    if (layer.layerType == LayerType.background)
                        return "/icons/LayerBackground.png";

                    if (layer.layerType == LayerType.other)
                        return "/icons/Layers.png";

                    return "";
                }
            }

            /// <summary>
            /// MakeItem sets this to DoRefresh. The root node built in ReloadHierarchy has none,
            /// which is harmless because its Visible setter returns before using it.
            /// </summary>
            public System.Action callback;


            public Visibility CheckboxVisible
            {
                get
                {
                    if (layer == null)
                    {
                        return Visibility.Collapsed;
                    }

                    return Visibility.Visible;
                }
            }

            /// <summary>
            /// Shown only for layers of type other. BItemDelete_Clicked repeats this check before
            /// it deletes.
            /// </summary>
            public Visibility DeleteVisible
            {
                get
                {
                    if (layer == null)
                    {
                        return Visibility.Collapsed;
                    }

                    if (layer.layerType != LayerType.other)
                    {
                        return Visibility.Collapsed;
                    }

                    return Visibility.Visible;
                }
            }

            /// <summary>
            /// Child nodes, filled recursively by MakeItem.
            /// </summary>
            public System.Collections.ObjectModel.ObservableCollection<MenuItem> Items { get; set; }

            public MenuItem()
            {
                Items = new System.Collections.ObjectModel.ObservableCollection<MenuItem>();
            }

            /// <summary>
            /// Selected is fixed when the node is built, and the class raises no change
            /// notifications. The highlight therefore moves only when ReloadHierarchy rebuilds the
            /// tree.
            /// </summary>
            public Brush backgroundCol
            {
                get
                {
                    if (!Selected)
                        return Brushes.White;

                    return Brushes.LightGreen;
                }
            }

            public Brush foregroundCol
            {
                get
                {
                    if (layer == null)
                        return Brushes.Black;


                    // The three overview layers are recognised by comparing their title with the
                    // PlanView constants, and are drawn in gray.
                    if (layer.titel == PlanView.totaalOverzichtStr ||
                        layer.titel == PlanView.totaalOverzichtBTStr ||
                        layer.titel == PlanView.totaalOverzichtOTStr)
                    {
                        return Brushes.Gray;
                    }

                    return Brushes.Black;
                }
            }
        }

        /// <summary>
        /// Null until Laden runs.
        /// </summary>
        PlanView curPlan;

        public UCPlan curUCPlan;

        /// <summary>
        /// Local copy of the selection, which MakeItem uses to mark nodes. The toolbar handlers act
        /// on curPlan.selectedLayer instead.
        /// </summary>
        Layer selectedLayer;

        public UCLayers()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the node for one layer and then, depth first, for its whole subtree. The
        /// replacement title is used only for display, and the layer's titel is left unchanged.
        /// Selection is matched by reference.
        /// </summary>
        public MenuItem MakeItem(Layer l)
        {
            MenuItem m = new MenuItem();
            m.Titel = l.titel;

            if (l.titel == "Achtergrond")
            {
                m.Titel = "Achtergrond (GRB)";
            }

            m.layer = l;
            m.Selected = l == selectedLayer;

            m.callback = DoRefresh;

            foreach (Layer c in l.children)
            {
                m.Items.Add(MakeItem(c));
            }

            return m;
        }

        /// <summary>
        /// Rebuilds the tree: one root node without a layer, then one branch per child of the
        /// plan's root layer. The root layer itself is never shown.
        /// </summary>
        public void ReloadHierarchy()
        {
            trvMenu.Items.Clear();

            // The print template mode is checked first, then the total plan mode. Otherwise the
            // address is formatted as street, number, comma, postcode and municipality.
            string title = "Adres";

            // Check of de template een afdruktemplate is en haal dan het adres op
            if (curPlan.afdrukTemplateMode)
            {
                title = curPlan.afdrukTemplate.GetDescription();
            }
            // Als het overzichtsplan actief is, dan is het titelveld overzichtsplan
            else if (curPlan.totaalPlanMode)
            {
                title = "Overzichtsplan";
            }
            else
            {
                Address curA = curPlan.addressData;
                title = $"{curA.Street} {curA.Number}, {curA.PostCode} {curA.Municipality}";
            }

            MenuItem root = new MenuItem() { Titel = title };

            foreach(Layer l in curPlan.rootLayer.children)
            {
                root.Items.Add(MakeItem(l));
            }

            trvMenu.Items.Add(root);
        }

        public void DoRefresh()
        {
            curPlan.ForceRedraw();
        }

        /// <summary>
        /// Both fields are set before ReloadHierarchy, because it reads curPlan.
        /// </summary>
        public void Laden(PlanView p, UCPlan ucplan)
        {
            curPlan = p;
            curUCPlan = ucplan;
            selectedLayer = curPlan.selectedLayer;

            ReloadHierarchy();
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Each row's DockPanel carries its MenuItem in Tag. Clicking the root node changes
            // nothing.
            MenuItem data = (MenuItem) ((DockPanel)sender).Tag;

            if (data.layer != null)
            {
                // Updates the plan selection, closes the popup, redraws, refreshes the toolbox,
                // and then rebuilds the tree so that the highlight follows the new selection.
                selectedLayer = data.layer;
                curPlan.SetSelectedLayer(data.layer);
                curUCPlan.LayerPopup.IsOpen = false;
                DoRefresh();
                curUCPlan.RefreshToolbox();
                ReloadHierarchy();
            }
        }

        private void BUp_Clicked(object sender, RoutedEventArgs e)
        {
            // Moves the plan's selected layer among its siblings, not a clicked row. BUp passes
            // true and BDown passes false.
            curPlan.LayerMoveInParent(curPlan.selectedLayer, true);
            DoRefresh();
            ReloadHierarchy();
        }

        private void BDown_Clicked(object sender, RoutedEventArgs e)
        {
            curPlan.LayerMoveInParent(curPlan.selectedLayer, false);
            DoRefresh();
            ReloadHierarchy();
        }

        private void BDelete_Clicked(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Laag verwijderen?", "Verwijderen", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Removes the plan's selected layer after the user confirms, whatever its type.
                curPlan.RemoveLayer(curPlan.selectedLayer);
                DoRefresh();
                ReloadHierarchy();
            }
        }

        private void BEdit_Clicked(object sender, RoutedEventArgs e)
        {
            // The dialog opens prefilled with the selected layer. getData returns the title and
            // the type as a tuple.
            WNewLayer w = new WNewLayer(curPlan.selectedLayer);

            if (w.ShowDialog() == true)
            {
                var t = w.getData;
                curPlan.selectedLayer.titel = t.Item1;
                curPlan.selectedLayer.layerType = t.Item2;
            }

            // The redraw and rebuild also run when the dialog is cancelled.
            DoRefresh();
            ReloadHierarchy();
        }

        private void BAdd_Clicked(object sender, RoutedEventArgs e)
        {
            WNewLayer w = new WNewLayer(null);

            if (w.ShowDialog() == true)
            {
                Layer nlayer = new Layer();
                var t = w.getData;
                nlayer.titel = t.Item1;
                nlayer.layerType = t.Item2;

                // The new layer is added as the last child of the currently selected layer.
                curPlan.selectedLayer.children.Add(nlayer);
            }

            DoRefresh();
            ReloadHierarchy();
        }

        private void BItemDelete_Clicked(object sender, RoutedEventArgs e)
        {
            // Handles the delete button inside a tree row, whose Tag holds that row's MenuItem.
            Button btn = sender as Button; // Verkrijg de klik button
            if (btn == null) return; // Als het geen button is, stop de functie

            MenuItem data = btn.Tag as MenuItem; // Probeer de MenuItem te verkrijgen die gekoppeld is aan de button
            if (data == null || data.layer == null) return; // Als er geen MenuItem is of de laag is null, stop dan de functie

            if (data.layer.layerType != LayerType.other) return; // Als het type niet "other" is, stop dan de functie

            // Vraag aan de gebruiker of de laag verwijderd moet worden
            if (MessageBox.Show("Laag verwijderen?", "Verwijderen", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            // Verwijder de geselecteerde laag
            curPlan.RemoveLayer(data.layer);

            // Ververs de weergave en herlaad de boomstructuur in de UI
            DoRefresh();
            ReloadHierarchy();

            // Any early return above leaves the event unhandled, so it is marked handled only
            // after a confirmed delete.
            e.Handled = true; // Markeer de event als afgehandeld om te voorkomen dat het nog verder wordt doorgegeven
        }
    }
}
