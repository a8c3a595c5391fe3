/*
 * Edits one CurveObject through bound properties, with the control as its own DataContext. Setup
 * must run before any binding writes, because every setter writes straight through to obj. Each
 * setter updates its field, raises PropertyChanged, copies the value into obj and calls doRedraw
 * when it is set. CurveOption can also overwrite width and colour from a named preset, and
 * pressing Enter in a TextBox pushes its text into the binding.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCEditCurve.xaml
    /// </summary>
    public partial class UCEditCurve : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Called after every change written to obj; when null, no redraw happens.
        /// </summary>
        public Action doRedraw;

        /// <summary>
        /// Curve being edited; the setters and CustomCurveOptionsVisibility use it without a null
        /// check.
        /// </summary>
        public CurveObject obj;

        string scaleStr;
        double curvewidth;
        Color color;

        public UCEditCurve()
        {
            InitializeComponent();
            this.DataContext = this;

            // The combobox shows each option's description and binds its selected value to the
            // option's name.
            CBOptions.ItemsSource = ObjectSettings.allCurveOptionsCombobox;
            CBOptions.DisplayMemberPath = "description";
            CBOptions.SelectedValuePath = "name";
        }
        
        public void Setup(CurveObject o)
        {
            this.obj = o;

            // A null option is normalised to "", which CurveOption and
            // CustomCurveOptionsVisibility treat as no preset.
            if (this.obj.option == null)
                this.obj.option = "";

            // linecolor
            this.CurveColor =
                Color.FromArgb(obj.LineColor.Alpha,
                               obj.LineColor.Red,
                               obj.LineColor.Green,
                               obj.LineColor.Blue);
            this.CurveWidth = obj.width;

            this.IsSmooth = obj.isSmooth;
            this.IsClosed = obj.isClosed;

            this.ScaleStr = obj.scaleStr ?? "";

            // CurveOption has no field of its own and reads obj directly, so its change is raised
            // by hand.
            RaisePropertyChanged("CurveOption");
            RaisePropertyChanged("CustomCurveOptionsVisibility");
        }

        public string ScaleStr
        {
            get
            {
                return scaleStr;
            }
            set
            {
                scaleStr = value;
                RaisePropertyChanged("ScaleStr");

                // An empty string is stored on obj as null; Setup turns null back into "".
                if (value == "")
                    obj.scaleStr = null;
                else
                    obj.scaleStr = value;

                if (doRedraw != null)
                    doRedraw(); // redrawraster
            }
        }

        public string CurveOption
        {
            get
            {
                return obj.option ?? "";
            }
            set
            {
                obj.option = value ?? "";
                // An empty or null value only clears the option and leaves width and colour
                // unchanged, which makes the custom options visible.
                if (!string.IsNullOrEmpty(value))
                {
                    // "verharding" is handled before the line type is checked. Leiding lines pass
                    // the option to SetAsLeiding. All others copy the preset's width and colour
                    // unless the lookup returns null or ObjectSettings.empty.
                    if (value == "verharding")
                    {
                        obj.SetAsVerharding();
                    }
                    else if (obj.lineType == LineType.leiding)
                    {
                        obj.SetAsLeiding(obj.option);
                    }
                    else
                    {
                        var co = ObjectSettings.GetCurveOptionByName(value);
                        if (co != null && co != ObjectSettings.empty)
                        {
                            obj.width = co.LineWidth;
                            obj.LineColor = co.lineColor;
                        }
                    }

                }
                RaisePropertyChanged("CurveOption");
                RaisePropertyChanged("CustomCurveOptionsVisibility");

                if (doRedraw != null)
                    doRedraw();
            }
        }

        public double CurveWidth
        {
            get
            {
                return curvewidth;
            }
            set
            {
                curvewidth = value;
                RaisePropertyChanged("CurveWidth");
                // The curve stores its width as a float, so the double from the binding is
                // narrowed.
                obj.width = (float)value;

                if (doRedraw != null)
                    doRedraw();
            }
        }

        public Color CurveColor
        {
            get
            {
                return color;
            }
            set
            {
                color = value;
                RaisePropertyChanged("CurveColor");
                // The WPF colour is converted back to SkiaSharp, whose constructor takes red,
                // green, blue, then alpha.
                obj.LineColor = new SkiaSharp.SKColor(value.R, value.G, value.B, value.A);

                if (doRedraw != null)
                    doRedraw();
            }
        }

        bool _IsSmooth;
        bool _IsClosed;

        public bool IsSmooth
        {
            get
            {
                return _IsSmooth;
            }
            set
            {
                _IsSmooth = value;
                RaisePropertyChanged("IsSmooth");
                obj.isSmooth = value;

                if (doRedraw != null)
                    doRedraw();
            }
        }

        public bool IsClosed
        {
            get
            {
                return _IsClosed;
            }
            set
            {
                _IsClosed = value;
                RaisePropertyChanged("IsClosed");
                obj.isClosed = value;

                if (doRedraw != null)
                    doRedraw();
            }
        }

        public System.Windows.Visibility CustomCurveOptionsVisibility
        {
            get
            {
                // The custom controls are shown only when no named option is set.
                if (obj.option == "") 
                    return System.Windows.Visibility.Visible;
                else
                    return System.Windows.Visibility.Hidden;
            }
            set
            {
                // The value is ignored; assigning only raises a change so bindings read the getter
                // again.
                RaisePropertyChanged("CustomCurveOptionsVisibility");
            }
        }

        protected void RaisePropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        private void TextBox_KeyEnterUpdate(object sender, KeyEventArgs e)
        {
            // A TextBox Text binding normally updates on lost focus; calling UpdateSource here
            // applies the value and triggers a redraw as soon as Enter is pressed.
            if (e.Key == Key.Enter) // Checks if the key is enter otherwise it will return
            {
                // Updates Textbox's Source
                TextBox tBox = (TextBox)sender;
                DependencyProperty prop = TextBox.TextProperty;

                BindingExpression binding = BindingOperations.GetBindingExpression(tBox, prop);
                if (binding != null) binding.UpdateSource();
            }
        }
    }
}
