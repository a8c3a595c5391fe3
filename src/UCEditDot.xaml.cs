/*
 * Edits one DotObject through WPF bindings: Setup copies the dot's values into this control's
 * properties, and most property setters write the new value back into the dot, raise
 * PropertyChanged and then call doRedraw if it is set. The control is its own DataContext, so the
 * XAML reads and writes through these properties. Setup must run before any setter or the
 * visibility getter, since they all dereference obj. Choosing a preset option also replaces the
 * dot's text and hides the custom fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCEditDot.xaml
    /// </summary>
    public partial class UCEditDot : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Optional repaint callback, invoked after each change written to obj; every call site
        /// checks it for null first.
        /// </summary>
        public Action doRedraw;
        /// <summary>
        /// Receives the edited dot when the PropagateAfvoerType handler runs; left null, that
        /// handler does nothing.
        /// </summary>
        public Action<DotObject> propagateAfvoertTypeCallback;

        /// <summary>
        /// The dot being edited; null until Setup assigns it.
        /// </summary>
        public DotObject obj;
        /// <summary>
        /// One shape entry: with SelectedValuePath "id", selecting an entry yields the DotShape
        /// value itself.
        /// </summary>
        public class ComboData
        {
            public DotShape id { get; set; }
            public string name { get; set; }
        }

        // Constructor
        public UCEditDot()
        {
            InitializeComponent();

            List<ComboData> cbs = new List<ComboData>();
            cbs.Add(new ComboData { id = DotShape.circle, name = "cirkel" });
            cbs.Add(new ComboData { id = DotShape.square, name = "vierkant" });

            CBShape.ItemsSource = cbs;
            CBShape.DisplayMemberPath = "name";
            CBShape.SelectedValuePath = "id";

            // Display the option description but select by name, so the selected value is the same
            // string that obj.option holds.
            CBOptions.ItemsSource = ObjectSettings.allPutOptionsCombobox;
            CBOptions.DisplayMemberPath = "description";
            CBOptions.SelectedValuePath = "name";

            // Bindings in the XAML resolve against the properties of this control.
            DataContext = this;
        }

        /// <summary>
        /// Going through the properties raises a change for each field, but it also writes each
        /// value back into obj and redraws once per property. Text takes GetInnerText(), so after
        /// Setup innerTextOverride holds that text.
        /// </summary>
        public void Setup(DotObject o)
        {
            obj = o;

            // FromArgb takes alpha first; the SKColor parts are read one by one.
            Color = Color.FromArgb(obj.color.Alpha, obj.color.Red, obj.color.Green, obj.color.Blue);
            Size = obj.size;
            Shape = obj.shape;
            Text = obj.GetInnerText();
            IsDecommissioned = obj.isDecommissioned;
            Floor = obj.floor;
            // A null scale is shown as "", and the ScaleStr setter turns "" back into null, so a
            // missing scale stays null.
            this.ScaleStr = obj.scaleStr ?? "";
            this.ColorOverrideStr = obj.colorOverrideStr ?? "";

            // These two have no backing field and read obj directly, so they must be raised by
            // hand to refresh the bindings.
            RaisePropertyChanged("DotOption");
            RaisePropertyChanged("CustomDotOptionsVisibility");
        }

        /// <summary>
        /// Setter stores the name, looks it up with GetPutOptionByName, and if a preset is found
        /// copies its innerText through Text, which sets innerTextOverride and redraws. An unknown
        /// name keeps the current text.
        /// </summary>
        public string DotOption
        {
            get
            {
                return obj.option;
            }
            set
            {
                obj.option = value;
                ObjectSettings? o = ObjectSettings.GetPutOptionByName(obj.option, false);
                if (o != null)
                {
                    Text = o.innerText;
                }

                RaisePropertyChanged("DotOption");
                RaisePropertyChanged("CustomDotOptionsVisibility");

                if (doRedraw != null) doRedraw();
            }
        }

        /// <summary>
        /// Custom fields show only when the option is exactly ""; a null option counts as non-empty
        /// and hides them. The setter ignores its value and only re-raises the change.
        /// </summary>
        public Visibility CustomDotOptionsVisibility
        {
            get
            {
                if (obj.option != "") return Visibility.Collapsed;
                else return Visibility.Visible;
            }
            set
            {
                RaisePropertyChanged("CustomDotOptionsVisibility");
            }
        }

        private DotShape shape;

        /// <summary>
        /// Shape
        /// </summary>
        public DotShape Shape
        {
            get { return shape; }
            set
            {
                shape = value;
                RaisePropertyChanged("Shape");
                obj.shape = value;
                if (doRedraw != null) doRedraw();
            }
        }

        // Declare the event
        public event PropertyChangedEventHandler PropertyChanged;

        private double size;

        /// <summary>
        /// Size
        /// </summary>
        public double Size
        {
            get { return size; }
            set
            {
                size = value;

                RaisePropertyChanged("Size");
                // obj.size is a float, so the bound double is narrowed here.
                obj.size = (float)value;
                if (doRedraw != null) doRedraw();
            }
        }

        private string text;

        /// <summary>
        /// Text
        /// </summary>
        public string Text
        {
            get { return text; }
            set
            {
                text = value;

                RaisePropertyChanged("Text");
                // Writes the override, not the computed inner text.
                obj.innerTextOverride = value;
                if (doRedraw != null) doRedraw();
            }
        }

        private string scaleStr;

        /// <summary>
        /// Scale
        /// </summary>
        public string ScaleStr
        {
            get { return scaleStr; }
            set
            {
                scaleStr = value;
                RaisePropertyChanged("ScaleStr");

                // An empty box is stored as null, matching the ?? "" in Setup.
                if (value == "") obj.scaleStr = null;
                else obj.scaleStr = value;

                if (doRedraw != null) doRedraw();
            }
        }

        private string colorOverrideStr;

        /// <summary>
        /// Color override
        /// </summary>
        public string ColorOverrideStr
        {
            get { return colorOverrideStr; }
            set
            {
                colorOverrideStr = value;
                RaisePropertyChanged("ColorOverrideStr");

                // Same empty-to-null rule as ScaleStr.
                if (value == "") obj.colorOverrideStr = null;
                else obj.colorOverrideStr = value;

                if (doRedraw != null) doRedraw();
            }
        }

        private bool isDecommissioned;

        /// <summary>
        /// Decommissioned
        /// </summary>
        public bool IsDecommissioned
        {
            get { return isDecommissioned; }
            set
            {
                isDecommissioned = value;
                RaisePropertyChanged("IsDecommissioned");

                obj.isDecommissioned = value;

                if (doRedraw != null) doRedraw();
            }
        }

        private string floor;

        /// <summary>
        /// Floor
        /// </summary>
        public string Floor
        {
            get { return floor; }
            set
            {
                floor = value;
                RaisePropertyChanged("Floor");
                obj.floor = value;
                if (doRedraw != null) doRedraw();
            }
        }

        private Color color;

        /// <summary>
        /// Color
        /// </summary>
        public Color Color
        {
            get { return color; }
            set
            {
                color = value;

                RaisePropertyChanged("Color");
                // SKColor takes red, green, blue, then alpha, unlike FromArgb.
                obj.color = new SkiaSharp.SKColor(value.R, value.G, value.B, value.A);
                if (doRedraw != null) doRedraw();
            }
        }

        /// <summary>
        /// On Enter, pushes the box's current text to its bound property so it applies without
        /// losing focus; other keys, and boxes with no Text binding, are left alone.
        /// </summary>
        private void TextBox_KeyEnterUpdate(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                TextBox tBox = (TextBox)sender;
                DependencyProperty prop = TextBox.TextProperty;

                BindingExpression binding = BindingOperations.GetBindingExpression(tBox, prop);
                if (binding != null) { binding.UpdateSource(); }
            }
        }

        protected void RaisePropertyChanged(string property)
        {
            // Copying the handler first keeps an unsubscribe between the check and the call from
            // causing a null call.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler.Invoke(this, new PropertyChangedEventArgs(property));
            }
        }

        private void PropagateAfvoerType(object sender, RoutedEventArgs e)
        {
            if (propagateAfvoertTypeCallback != null) propagateAfvoertTypeCallback.Invoke(obj);
        }
    }
}
