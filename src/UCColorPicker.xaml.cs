/*
 * Lets the user pick a colour either from a fixed combo list of named colours or from a free
 * colour picker, and exposes the choice as the SelColor dependency property. The combo list ends
 * with an entry whose Tag is null, which stands for a custom colour; all other entries carry a
 * Color in their Tag. The colour and the combo index are linked in both directions: SelectedCColor
 * finds its index by matching SelColor against the tags, and setting it writes the tagged colour
 * back. The free picker is shown only while the custom entry applies.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PropertyTools.Wpf;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCColorPicker.xaml
    /// </summary>
    public partial class UCColorPicker : UserControl, INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string property)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(property));
            }
        }


        /// <summary>
        /// Registered without metadata, so until something sets it the value is default(Color),
        /// with all channels zero.
        /// </summary>
        public static readonly DependencyProperty SelColorProperty =
        DependencyProperty.Register("SelColor", typeof(Color), typeof(UCColorPicker));

        public System.Windows.Media.Color SelColor
        {
            get { return (Color)GetValue(SelColorProperty); }
            set { SetValue(SelColorProperty, value); }
        }

        /// <summary>
        /// Follows the combo's current selection, so it is Visible only when the last entry, the
        /// custom one, is selected.
        /// </summary>
        public Visibility PickerVisibility
        {
            get {
                if (CColor.SelectedIndex == CColorItems.Count - 1)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;            
            }
        }



        #region combo box colors
        public List<ComboBoxItem> _CColorItems;

        public List<ComboBoxItem> CColorItems
        {
            get { return _CColorItems; }
        }

        /// <summary>
        /// The order of the items matters: index 4, the last one, is the custom entry with a null
        /// Tag, and FindComboboxItem and PickerVisibility rely on it being last.
        /// </summary>
        public void PopulateCColorItems()
        {
            List<System.Windows.Controls.ComboBoxItem> lNewList = new List<ComboBoxItem>();
            
            System.Windows.Controls.ComboBoxItem l; 
            l = new ComboBoxItem();
            {
                l.Tag = GlobalStyle.blackColorC;
                l.Content = "Zwart";
            }
            lNewList.Add(l);
            l = new ComboBoxItem();
            {
                l.Tag = GlobalStyle.BTLeidingRWAC;
                l.Content = "Blauw (RWA)";
            }
            lNewList.Add(l);
            l = new ComboBoxItem();
            {
                l.Tag = GlobalStyle.BTLeidingDWAC;
                l.Content = "Rood (DWA)";
            }
            lNewList.Add(l);
            l = new ComboBoxItem();
            {
                l.Tag = GlobalStyle.BTLeidingGemengdC;
                l.Content = "Oranje (Gemengd)";
            }
            lNewList.Add(l);
            l = new ComboBoxItem();
            {
                l.Tag = null;
                l.Content = "Aangepast";
            }
            lNewList.Add(l);
            _CColorItems = lNewList;  
        }

        /// <summary>
        /// Compares only R, G and B, so colours that differ only in alpha count as the same entry.
        /// </summary>
        public bool ColorEqual(Color a, Color b)
        {
            return ((a.R == b.R) && (a.G == b.G) && (a.B == b.B));
        }

        /// <summary>
        /// Returns the index of the first entry whose tag matches the colour. If none matches, it
        /// returns the index of the custom entry, so any colour outside the list selects
        /// "Aangepast".
        /// </summary>
        public int FindComboboxItem(Color col)
        {
            int lFound = 0;
            foreach (ComboBoxItem lCombo in CColorItems)
            {
                if (lCombo.Tag != null)
                    if (ColorEqual(col, (Color)lCombo.Tag))
                        return lFound;
                lFound++;
            }
            return CColorItems.Count - 1;
        }

        public int SelectedCColor
        {
            get { return FindComboboxItem(SelColor); }
            // Choosing index 1 sets SelColor to the RWA blue and collapses the picker. Choosing
            // index 4 has a null tag, so SelColor keeps its value and the picker appears for a
            // custom choice.
            set { 
                // Casting the boxed Tag to Color? gives null for the custom entry and the colour
                // for all other entries.
                Color? lSelectedColor = (Color?)CColorItems[value].Tag; 
                if (lSelectedColor != null)
                    SelColor = ((Color)lSelectedColor);

                Picker.Visibility = (lSelectedColor != null) ? Visibility.Collapsed : Visibility.Visible;

                RaisePropertyChanged("SelColor");
                RaisePropertyChanged("PickerVisibility");
            }
        }
        #endregion


        #region colorpicker set custom color
        private Color _pickerColor;
        /// <summary>
        /// Colours from the free picker go straight into SelColor. If such a colour equals a listed
        /// one, SelectedCColor then points at that entry again.
        /// </summary>
        public Color PickerColor
        {
            get { return _pickerColor; }
            set { _pickerColor = value;
            SelColor = value;
            RaisePropertyChanged("PickerColor");
            RaisePropertyChanged("SelColor");
            }
        }
        #endregion


        public void refresh()
        {
            RaisePropertyChanged("SelColor");
            RaisePropertyChanged("SelectedCColor");
            RaisePropertyChanged("PickerVisibility");
            // Sets the picker's visibility directly from SelColor instead of from the combo
            // selection, because the combo may not have updated yet.
            Picker.Visibility = (FindComboboxItem(SelColor) == CColorItems.Count - 1) ? Visibility.Visible : Visibility.Collapsed;
        }

        public UCColorPicker()
        {
            InitializeComponent();
            // The item list has to exist before the bindings and refresh read CColorItems;
            // otherwise they would dereference a null list.
            PopulateCColorItems();
            DataContext = this;
            refresh();
        }
    }
}
