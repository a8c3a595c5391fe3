/*
 * Shows a palette of drawing options for a plan view and turns a click on one of them into tool
 * settings on that plan. Laden stores the PlanView and UCPlan, builds the option lists through
 * ReloadItems and binds the items control to whichever list the optionsSet property selects. A
 * click on an option border reads its tag, writes it into the matching tool option on the
 * PlanView, toggles a toolbar button on the UCPlan and, for some tags, opens a popup or context
 * menu for a sub-choice. The chosen sub-choice ends up in toolDotOptionInnerText on the same
 * PlanView, so Laden must run before any click arrives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ObriZa
{
    public partial class UCObjectOptions : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set only by Laden; the click handlers and SetObjectOptionsPlan dereference it, so both
        /// stay null until Laden has run.
        /// </summary>
        public PlanView curPlan;
        public UCPlan curUCPlan;

        /// <summary>
        /// Each list below is replaced by a new instance in ReloadItems, so a binding that captured
        /// an old list keeps showing it until ItemsSource is assigned again.
        /// </summary>
        public List<ObjectOption> leidingItems { get; set; } = new List<ObjectOption>();

        public List<ObjectOption> putItems { get; set; } = new List<ObjectOption>();

        public List<ObjectOption> putExtraItems { get; set; } = new List<ObjectOption>();

        public List<ObjectOption> arrowItems { get; set; } = new List<ObjectOption>();

        public List<ObjectOption> soilItems { get; set; } = new List<ObjectOption>();

        public List<ObjectOption> curvePresetItems { get; set; } = new List<ObjectOption>();

        /// <summary>
        /// Holds the tag of the last handled click; it is cleared whenever the arrow context menu
        /// takes over the choice.
        /// </summary>
        private string lastClickedTag = "";

        public UCObjectOptions()
        {
            InitializeComponent();

            // Binding to itself lets the XAML reach items, PanelOrientation and the option lists
            // directly.
            DataContext = this;
            OptionTemplateSelector = (OptionTemplateSelector)FindResource("OptionTemplateSelector");
            // The lambda reads optionsSet at the moment the selector asks, so templates follow
            // later changes to the property without re-registering the provider.
            OptionTemplateSelector.OptionsSetProvider = () => optionsSet;
        }

        public OptionTemplateSelector OptionTemplateSelector { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string property)
        {
            // Copying the handler into a local is not done here, so the null check and the call
            // read the event field twice.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, 
                    new System.ComponentModel.PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// initialize all items on the page that are represented by this object
        /// </summary>
        /// <param name="p"></param>
        /// <param name="ucp"></param>
        public void Laden(PlanView p, UCPlan ucp)
        {
            // store the current PlanView and UCPlan
            curPlan = p;
            // Both fields must be assigned before ReloadItems, because SetObjectOptionsPlan copies
            // curPlan into every new option; in the reverse order each option would keep a null
            // plan.
            curUCPlan = ucp;

            // reload the items, needed once to get things started
            ReloadItems();

            // refresh the items control, bit tricky in WPF
            itemscontrol.ItemsSource = null;
            // Clearing ItemsSource first forces the control to rebuild its items even when items
            // returns the same list instance it already holds.
            itemscontrol.ItemsSource = items;

            // Called here as well as from the property callback, because the callback may have run
            // before the control was loaded.
            ApplyLayoutForOptionsSet();
        }

        /// <summary>
        /// Rebuilds every option list from scratch and attaches the current plan to each entry; it
        /// does not touch the items control, so a caller that needs the new lists on screen must
        /// reset ItemsSource as Laden does.
        /// </summary>
        public void ReloadItems()
        {
            // first create a fresh instance of all the lists
            leidingItems = new List<ObjectOption>();
            arrowItems = new List<ObjectOption>();
            putItems = new List<ObjectOption>();
            putExtraItems = new List<ObjectOption>();
            soilItems = new List<ObjectOption>();
            curvePresetItems = new List<ObjectOption>();

            // now add the cable types
            leidingItems.Add(new ObjectOption("leiding", "RWA", "gemengd", "DWA"));
            leidingItems.Add(new ObjectOption("afvoergeul", "afvoergeulRWA", "afvoergeulgemengd", "afvoergeulDWA"));

            // arrows
            arrowItems.Add(new ObjectOption("afvoer met vrije uitloop", "afvoerVrijeUitloopRWA", "afvoerVrijeUitloopGemengd",
                "afvoerVrijeUitloopDWA"));

            // puts
            putItems.Add(new ObjectOption("put","sPutRWA", "sPutGemengd", "sPutDWA"));
            putItems.Add(new ObjectOption("huisaansluitput", "sPutHuisputRWA", "sPutHuisputGemengd", "sPutHuisputDWA"));
            putItems.Add(new ObjectOption("afvoer","afvoerRWA", "afvoerGemengd", "afvoerDWA"));
            putItems.Add(new ObjectOption("lozingspunt", "lozingspuntRWA", "lozingspuntGemengd", "lozingspuntDWA"));
            // Empty strings leave the second and third tag slots unused for entries that have only
            // one variant.
            putItems.Add(new ObjectOption("regenwaterton", "rPutRegenwatertonRWA", "", ""));
            putItems.Add(new ObjectOption("regenwaterput", "rPutRegenwaterputRWA", "rPutRegenwaterputGemengd", "rPutRegenwaterputDWA"));
            putItems.Add(new ObjectOption("Septische put", "rPutSeptischeputRWA", "rPutSeptischeputGemengd","rPutSeptischeputDWA"));
            putItems.Add(new ObjectOption("Zinkput", "rPutZinkputRWA", "rPutZinkputGemengd","rPutZinkputDWA"));
            putItems.Add(new ObjectOption("grondwaterput", "rPutGrondwaterputRWA", "rPutGrondwaterputGemengd",
                "rPutGrondwaterputDWA"));
            putItems.Add(new ObjectOption("klokput", "sPutOtherKlokputRWA", "sPutOtherKlokputGemengd", "sPutOtherKlokputDWA"));
            putItems.Add(new ObjectOption("pompput", "sPutOtherPompputRWA", "sPutOtherPompputGemengd", "sPutOtherPompputDWA"));
            putItems.Add(new ObjectOption("foto-aanduiding", "imPutOtherFotoAanduiding", "", ""));
            putItems.Add(new ObjectOption("hergebruik", "imPutOtherHergebruik", "", ""));
            putItems.Add(new ObjectOption("ref verslag", "rPutOtherRefVerslag", "", ""));

            putExtraItems.Add(new ObjectOption("Voorbezinktank", "rPutVoorbezinktankRWA",  "rPutVoorbezinktankGemengd","rPutVoorbezinktankDWA"));
            putExtraItems.Add(new ObjectOption("Ondergrondse bufferput", "rPutOndergrondseBufferputRWA","rPutOndergrondseBufferputGemengd", "rPutOndergrondseBufferputDWA"));
            putExtraItems.Add(new ObjectOption("Vetvangput", "rPutVetvangputRWA", "rPutVetvangputGemengd","rPutVetvangputDWA"));
            putExtraItems.Add(new ObjectOption("Gesloten opvangsysteem", "rPutGeslotenOpvangsysteemRWA", "rPutGeslotenOpvangsysteemGemengd",
                "rPutGeslotenOpvangsysteemDWA"));
            putExtraItems.Add(new ObjectOption("Koolwaterstofafscheider", "rPutKoolwaterstofafscheiderRWA", "rPutKoolwaterstofafscheiderGemengd",
                "rPutKoolwaterstofafscheiderDWA"));
            putExtraItems.Add(new ObjectOption("Indiv. behand. DWA", "rPutIndivBehandRWA",  "rPutIndivBehandGemengd","rPutIndivBehandDWA"));
            putExtraItems.Add(new ObjectOption("overstort", "sPutOtherOverstortRWA", "sPutOtherOverstortGemengd", "sPutOtherOverstortDWA"));
            putExtraItems.Add(new ObjectOption("filter", "sPutOtherFilterRWA", "sPutOtherFilterGemengd", "sPutOtherFilterDWA"));
            putExtraItems.Add(new ObjectOption("sifonput", "sPutOtherSifonRWA", "sPutOtherSifonGemengd", "sPutOtherSifonDWA"));
            putExtraItems.Add(new ObjectOption("terugslagklep", "sPutOtherTerugslagklepRWA", "sPutOtherTerugslagklepGemengd", "sPutOtherTerugslagklepDWA"));

            // soils
            soilItems.Add(new ObjectOption("natuursteen", "imPutOtherNatuursteen", "", ""));
            soilItems.Add(new ObjectOption("asfalt", "imPutOtherAsfalt", "", ""));
            soilItems.Add(new ObjectOption("steenslag", "imPutOtherSteenslag", "", ""));
            soilItems.Add(new ObjectOption("cementbeton", "imPutOtherCementbeton", "", ""));
            soilItems.Add(new ObjectOption("kasseien", "imPutOtherKasseien", "", ""));
            soilItems.Add(new ObjectOption("bodembedekkers", "imPutOtherBodembedekkers", "", ""));
            soilItems.Add(new ObjectOption("grasdallen", "imPutOtherGrasdallen", "", ""));
            soilItems.Add(new ObjectOption("tegels", "imPutOtherTegels", "", ""));
            soilItems.Add(new ObjectOption("boom", "imPutOtherBoom", "", ""));
            soilItems.Add(new ObjectOption("betonstraatstenen", "imPutOtherBetonstraatstenen", "", ""));
            soilItems.Add(new ObjectOption("afsluiting", "imPutOtherAfsluiting", "", ""));
            soilItems.Add(new ObjectOption("haag", "imPutOtherHaag", "", ""));
            // adjust some of the sizes of the items since they show text and not icons
            foreach (var o in soilItems)
            {
                o.itemSize = 35; // overrule default size
            }

            // for snelle keuzes
            curvePresetItems.Add(new ObjectOption("Gracht", "gracht", "", "") { itemSize = 35 });
            curvePresetItems.Add(new ObjectOption("Wadi", "wadi", "", "") { itemSize = 35 });

            // the lists have just been created
            // link these to the plan object
            // so that lookups can be done
            SetObjectOptionsPlan(leidingItems);
            SetObjectOptionsPlan(arrowItems);
            SetObjectOptionsPlan(putItems);
            SetObjectOptionsPlan(putExtraItems);
            SetObjectOptionsPlan(soilItems);
            SetObjectOptionsPlan(curvePresetItems);
        }

        // based spmething that wants to get the options for this object
        public List<ObjectOption> items
        {
            get
            {
                if (optionsSet == null)
                {
                    // default if not set is the put items
                    return putItems;
                }

                if (optionsSet == "put")
                {
                    return putItems;
                }
                else if (optionsSet == "arrow")
                {
                    return arrowItems;
                }
                else if (optionsSet == "soil")
                {
                    return soilItems;
                }
                else if (optionsSet == "putExtra")
                {
                    return putExtraItems;
                }
                else if (optionsSet == "curvePreset")
                {
                    return curvePresetItems;
                }
                else
                {
                    return leidingItems;
                }
            }
        }
    
        /// <summary>
        /// The wrapper raises PropertyChanged itself, but WPF bindings write through SetValue
        /// directly, so an assignment made by a binding skips that notification.
        /// </summary>
        public string curOption
        {
            get { return (string)GetValue(curOptionProperty); }
            set
            {
                SetValue(curOptionProperty, value);
                RaisePropertyChanged("curOption");
            }
        }

        /// <summary>
        /// Registered without a change callback, so unlike optionsSet nothing reacts to a new value
        /// apart from the wrapper's notification.
        /// </summary>
        public static readonly DependencyProperty curOptionProperty =
    DependencyProperty.Register("curOption", typeof(string), typeof(UCObjectOptions), new UIPropertyMetadata(null));

        /// <summary>
        /// used to adjust stack vs grid in xaml
        /// </summary>
        public Orientation PanelOrientation
        {
            get
            {
                if (optionsSet == "soil")
                {
                    return Orientation.Horizontal;
                }

                return Orientation.Vertical;
            }
            set { }
        }

        /// <summary>
        /// for this page - which set of options should be shown
        /// </summary>
        public string optionsSet
        {
            get { return (string)GetValue(optionsSetProperty); }
            set
            {
                // Assigning through this wrapper notifies twice, once here and once from
                // OnOptionsSetChanged; the callback covers values set through bindings or XAML,
                // which bypass the wrapper.
                SetValue(optionsSetProperty, value);
                RaisePropertyChanged("optionsSet");
            }
        }

        public static readonly DependencyProperty optionsSetProperty =
            DependencyProperty.Register("optionsSet", typeof(string), typeof(UCObjectOptions),
                new UIPropertyMetadata(null, OnOptionsSetChanged));

        /// <summary>
        /// Runs for every value change of optionsSet on any instance; it swaps the items panel and
        /// then announces the change.
        /// </summary>
        private static void OnOptionsSetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as UCObjectOptions;
            var user = ctrl as UCObjectOptions;
            if (!(d is UCObjectOptions))
            {
                return;
            }
            user.ApplyLayoutForOptionsSet();

            if (ctrl != null)
            {
                ctrl.RaisePropertyChanged("optionsSet");
            }
        }

        /// <summary>
        /// Picks the panel template from optionsSet: "curvePreset" gets the uniform grid and every
        /// other value the stack panel; FindResource throws if either key is missing from the
        /// resources.
        /// </summary>
        private void ApplyLayoutForOptionsSet()
        {
            // The named items control is not assigned until InitializeComponent has run, so an
            // early property change only returns here and Laden applies the layout later.
            if (itemscontrol == null)
            {
                return;
            }

            if (optionsSet == "curvePreset")
            {
                itemscontrol.ItemsPanel = (ItemsPanelTemplate)FindResource("UniformGridItemsPanel");
                return;
            }

            itemscontrol.ItemsPanel = (ItemsPanelTemplate)FindResource("StackItemsPanel");
        }

        /// <summary>
        /// Gives each option a reference to the current plan so it can do its lookups; options
        /// created while curPlan is null keep a null reference until ReloadItems runs again.
        /// </summary>
        private void SetObjectOptionsPlan(List<ObjectOption> options)
        {
            foreach (var o in options)
            {
                o.curPlan = curPlan;
            }
        }

        // this is all a bit hard to follow because it uses data binding
        private void OptionBorder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any open layer popup or child-option popup is closed first, so a new pick never
            // leaves the previous sub-choice on screen.
            curUCPlan.LayerPopup.IsOpen = false;
            FloatingOptionsPopup.IsOpen = false;
            var border = (Border)sender;
            // The Border's Tag carries one of the tag strings passed to the ObjectOption
            // constructor, for example "afvoerGemengd".
            string opt = (string)border.Tag;
            this.curOption = opt; // Still updating the property
            
            // Resetting the inner text and curve option clears leftovers from an earlier pick; the
            // branches below then set only what their tool needs.
            curPlan.toolDotOptionInnerText = null;
            curPlan.toolCurveOption = "";

            // Curve presets switch the plan to the curve tool and clear the leiding option so the
            // preset alone shapes the preview; the early return skips the focus step at the end.
            if (optionsSet == "curvePreset")
            {
                curPlan.toolCurveOption = opt;
                curPlan.toolLeidingOption = "";
                curPlan.ApplyCurvePresetToPreview();
                curPlan.SetTool(PlanTool.curve, true);
                curUCPlan.ToolbarSetToggleButton("curve", true);
                lastClickedTag = opt;
                e.Handled = true;
                return;
            }
            else if (optionsSet == "put" || optionsSet == "soil" || optionsSet == "putExtra")
            {
                curPlan.toolDotOption = opt;
                curPlan.toolCurveOption = "";
                curUCPlan.ToolbarSetToggleButton("dot", true);

                // Among the put, soil and putExtra tags, only the three "afvoer" variants contain
                // that text, and each of them gets its own list of child options.
                if (opt.Contains("afvoer"))
                {
                    // show children options below the button
                    var children = new List<OptionMenuItem>();

                    if (opt == "afvoerRWA")
                    {
                        children.Add(new OptionMenuItem { Header = "RW", Tag = "rw" });
                        children.Add(new OptionMenuItem { Header = "B", Tag = "b" });
                    }
                    else if (opt == "afvoerGemengd")
                    {
                        
                        children.Add(new OptionMenuItem { Header = "B", Tag = "b" });
                        children.Add(new OptionMenuItem { Header = "BK", Tag = "bk" });
                        children.Add(new OptionMenuItem { Header = "K", Tag = "k" });
                        children.Add(new OptionMenuItem { Header = "WM", Tag = "wm" });
                        children.Add(new OptionMenuItem { Header = "LAV", Tag = "lav" });
                        children.Add(new OptionMenuItem { Header = "WC", Tag = "wc" });
                        children.Add(new OptionMenuItem { Header = "D", Tag = "d" });
                        children.Add(new OptionMenuItem { Header = "CV", Tag = "cv" });
                        children.Add(new OptionMenuItem { Header = "WV", Tag = "wv" });
                        children.Add(new OptionMenuItem { Header = "URINOIR", Tag = "urinoir" });
                        children.Add(new OptionMenuItem { Header = "KP", Tag = "kp" });
                    }
                    else if (opt == "afvoerDWA")
                    {
                        children.Add(new OptionMenuItem { Header = "BK", Tag = "bk" });
                        children.Add(new OptionMenuItem { Header = "K", Tag = "k" });
                        children.Add(new OptionMenuItem { Header = "WM", Tag = "wm" });
                        children.Add(new OptionMenuItem { Header = "LAV", Tag = "lav" });
                        children.Add(new OptionMenuItem { Header = "WC", Tag = "wc" });
                        children.Add(new OptionMenuItem { Header = "D", Tag = "d" });
                        children.Add(new OptionMenuItem { Header = "CV", Tag = "cv" });
                        children.Add(new OptionMenuItem { Header = "WV", Tag = "wv" });
                        children.Add(new OptionMenuItem { Header = "URINOIR", Tag = "urinoir" });
                        children.Add(new OptionMenuItem { Header = "KP", Tag = "kp" });

                    }

                    // An empty child list means no popup, which keeps the focus step at the end
                    // active.
                    if (children.Any())
                    {
                        floatingOptionsWindow.Title = opt;
                        // The title starts as the raw tag and is then narrowed by the first match
                        // in this order; for example "afvoerGemengd" lowers to "afvoergemengd",
                        // has no "rwa" and becomes "Gemengd".
                        string e_ = opt.ToLower();
                        if (e_.Contains("rwa"))
                        {
                            floatingOptionsWindow.Title = "RWA";
                        }
                        else if (e_.Contains("gemengd"))
                        {
                            floatingOptionsWindow.Title = "Gemengd";
                        }
                        else if (e_.Contains("dwa"))
                        {
                            floatingOptionsWindow.Title = "DWA";
                        }

                        floatingOptionsWindow.SetOptions(children);

                        // The popup is placed relative to this control, 130 units to the right and
                        // 180 units up.
                        FloatingOptionsPopup.PlacementTarget = this;
                        FloatingOptionsPopup.Placement = PlacementMode.Relative;
                        FloatingOptionsPopup.HorizontalOffset = 130;
                        FloatingOptionsPopup.VerticalOffset = -180;
                        // Giving the window its popup lets it close the popup itself once a child
                        // option is picked.
                        floatingOptionsWindow.ParentPopup = FloatingOptionsPopup;
                        FloatingOptionsPopup.IsOpen = true;
                    }
                }
            }
            else if (optionsSet == "arrow")
            {
                curPlan.toolArrowOption = opt;
                curPlan.toolCurveOption = "";
                curUCPlan.ToolbarSetToggleButton("arrow", true);

                // All three arrow tags contain "afvoer", so every arrow pick goes through this
                // branch.
                if (opt.Contains("afvoer"))
                {
                    // afvoers are special - give it a default value
                    curPlan.toolDotOptionInnerText = "inf";

                    // show context menu so that the user can decide the direction of the arrow
                    ContextMenu contextMenu = FindResource("uitloopMenu") as ContextMenu;
                    contextMenu.PlacementTarget = sender as Button;
                    contextMenu.IsOpen = true;

                    // When the menu closes, focus goes back to the plan canvas, taking the place
                    // of the focus step that the early return skips.
                    contextMenu.Closed += (o, args) =>
                    {
                        this.curUCPlan.FocusCanvasOrSelf();
                    };

                    lastClickedTag = "";
                    e.Handled = true;
                    return;
                }
            }
            else
            {
                // leiding
                curPlan.toolLeidingOption = opt;
                curPlan.toolCurveOption = "";
                // The "afvoergeul" tags contain that word, so they toggle their own toolbar button
                // and every other leiding tag toggles "leiding".
                if (opt.Contains("afvoergeul"))
                {
                    curUCPlan.ToolbarSetToggleButton("afvoergeul", true);
                }
                else
                {
                    curUCPlan.ToolbarSetToggleButton("leiding", true);
                }
            }

            lastClickedTag = opt;

            // Focus moves to the canvas only when no child-option popup is open, so an open popup
            // keeps the keyboard focus.
            if (!FloatingOptionsPopup.IsOpen)
            {
                this.curUCPlan.FocusCanvasOrSelf();
            }
            // Marking the preview event handled stops the mouse-down from reaching the Border's
            // children and the bubbling handlers.
            e.Handled = true;

        }



        /// <summary>
        /// The chosen child tag, for example "wc", replaces the inner text that the click handler
        /// reset to null.
        /// </summary>
        private void FloatingOptionsWindow_OptionSelected(object sender, string tag)
        {
            curPlan.toolDotOptionInnerText = tag;
        }

        /// <summary>
        /// Replaces the default "inf" with the menu item's tag; a menu item without a string tag
        /// leaves "inf" in place, and lastClickedTag is cleared in both cases.
        /// </summary>
        private void uitloopMenuClick(object sender, RoutedEventArgs e)
        {
            var menuItem = (MenuItem)sender;
            if (menuItem != null)
            {
                var tag = menuItem.Tag as string;
                if (tag != null)
                {
                    // set the options for uitloopdirection on the plan
                    curPlan.toolDotOptionInnerText = tag;
                }
            }

            lastClickedTag = "";
        }
        

        /// <summary>
        /// Escape is marked handled even when no popup is open, so the key never reaches the
        /// controls inside this one or any KeyDown handlers.
        /// </summary>
        private void UCObjectOptions_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (FloatingOptionsPopup.IsOpen)
                {
                    FloatingOptionsPopup.IsOpen = false;   
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Lets the floating window close its host popup; the IsOpen check keeps it from setting a
        /// popup that is already closed.
        /// </summary>
        private void FloatingOptionsWindow_Closed(object sender, EventArgs e)
        {
            if (FloatingOptionsPopup.IsOpen)
            {
                FloatingOptionsPopup.IsOpen = false;
            }
        }

        // called from plan UI
        public void ClosePopup()
        {
            if (FloatingOptionsPopup.IsOpen)
            {
                FloatingOptionsPopup.IsOpen = false;
            }
        }
    }
}
