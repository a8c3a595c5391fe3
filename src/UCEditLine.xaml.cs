/*
 * Edits a LineObject through WPF bindings: Setup copies color, width, arrow flags and scale into
 * this control's properties, whose setters write each value back into obj, raise PropertyChanged
 * and redraw. LineOption applies a named arrow preset with a method chosen by the line's type.
 * Setup must run before the bindings touch obj.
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
    /// Interaction logic for UCEditLine.xaml
    /// </summary>
    public partial class UCEditLine : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Optional repaint callback, called after each change to obj when set.
        /// </summary>
        public Action doRedraw;
        /// <summary>
        /// The line being edited; null until Setup.
        /// </summary>
        public LineObject obj;

        // Constructor
        public UCEditLine()
        {
            InitializeComponent();
            DataContext = this;

            // Selected value is the preset name string, the same form obj.option holds.
            CBOptions.ItemsSource = ObjectSettings.allArrowOptionsCombobox;
            CBOptions.DisplayMemberPath = "description";
            CBOptions.SelectedValuePath = "name";
        }

        /// <summary>
        /// Each assignment below also writes back into obj and triggers a redraw.
        /// </summary>
        public void Setup(LineObject o)
        {
            obj = o;
            // Converts the SKColor parts to a WPF Color, alpha first.
            LineColor = Color.FromArgb(obj.LineColor.Alpha, obj.LineColor.Red, obj.LineColor.Green, obj.LineColor.Blue);
            LineWidth = obj.width;
            PijlLinks = obj.arrowL;
            PijlRechts = obj.arrowR;
            // Null becomes "" for display; the setter maps "" back to null.
            this.ScaleStr = obj.scaleStr ?? "";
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

                // An empty box is stored as null.
                if (value == "") obj.scaleStr = null;
                else obj.scaleStr = value;

                if (doRedraw != null) doRedraw();
            }
        }

        /// <summary>
        /// The setter stores the name, then applies it by type: leiding uses SetAsLeiding, line
        /// uses SetAsArrow, afvoergeul uses SetAsAfvoergeul; other types only keep the name. The
        /// backing fields here (width, color, arrows) are not re-read afterwards.
        /// </summary>
        public string LineOption
        {
            get
            {
                return obj.option;
            }
            set
            {
                obj.option = value;

                if (obj.lineType == LineType.leiding) obj.SetAsLeiding(obj.option);
                else if (obj.lineType == LineType.line) obj.SetAsArrow(obj.option);
                else if (obj.lineType == LineType.afvoergeul) obj.SetAsAfvoergeul(obj.option);

                RaisePropertyChanged("LineOption");
                RaisePropertyChanged("CustomLineOptionsVisibility");

                if (doRedraw != null) doRedraw();
            }
        }

        // Declare the event
        public event PropertyChangedEventHandler ? PropertyChanged;

        private double linewidth;

        /// <summary>
        /// Size
        /// </summary>
        public double LineWidth
        {
            get { return linewidth; }
            set
            {
                linewidth = value;

                RaisePropertyChanged("LineWidth");
                // obj.width is a float, so the double is narrowed.
                obj.width = (float)value;
                if (doRedraw != null) doRedraw();
            }
        }

        private Color color;

        /// <summary>
        /// Color
        /// </summary>
        public Color LineColor
        {
            get { return color; }
            set
            {
                color = value;

                RaisePropertyChanged("LineColor");
                // SKColor takes alpha last.
                obj.LineColor = new SkiaSharp.SKColor(value.R, value.G, value.B, value.A);
                if (doRedraw != null) doRedraw();
            }
        }

        private bool _PijlLinks;
        /// <summary>
        /// Pijl Links
        /// </summary>
        public bool PijlLinks
        {
            get { return _PijlLinks; }
            set
            {
                _PijlLinks = value;
                RaisePropertyChanged("PijlLinks");

                // Left arrow flag is mirrored straight into obj.arrowL.
                obj.arrowL = value;
                if (doRedraw != null) doRedraw();
            }
        }

        private bool _PijlRechts;
        /// <summary>
        /// Pijl Rechts
        /// </summary>
        public bool PijlRechts
        {
            get { return _PijlRechts; }
            set
            {
                _PijlRechts = value;
                RaisePropertyChanged("PijlRechts");

                // Right arrow flag is mirrored straight into obj.arrowR.
                obj.arrowR = value;
                if (doRedraw != null) doRedraw();
            }
        }

        /// <summary>
        /// Custom fields show only when the option is exactly ""; null hides them. The setter
        /// ignores its value.
        /// </summary>
        public Visibility CustomLineOptionsVisibility
        {
            get
            {
                if (obj.option != "") return Visibility.Collapsed;
                else return Visibility.Visible;
            }
            set
            {
                RaisePropertyChanged("CustomLineOptionsVisibility");
            }
        }

        protected void RaisePropertyChanged(string property)
        {
            // Local copy so the handler cannot become null between the check and the call.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler.Invoke(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// On Enter, commits the text box's value to its bound source right away.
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
    }
}
