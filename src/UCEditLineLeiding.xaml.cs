/*
 * Edits a pipe-type LineObject within a Layer. Setup stores the layer and the line, copies color,
 * width, scale and floor into properties whose setters write back and redraw, and then builds the
 * jump list. That list holds the other leiding and afvoergeul lines that cross this one away from
 * its ends, ordered along it, and each is checked if obj.jumps already holds it. Ticking a box
 * edits obj.jumps and rebuilds the list. Flip reverses the line and swaps its arrow flags so the
 * outflow arrow setting is kept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using XAct;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCEditLineLeiding.xaml
    /// </summary>
    public partial class UCEditLineLeiding : UserControl, INotifyPropertyChanged
    {
        public Action doRedraw;
        /// <summary>
        /// Receives the edited line when the PropagateAfvoerType handler runs; left null, that
        /// handler does nothing.
        /// </summary>
        public Action<LineObject> propagateAfvoertTypeCallback;

        public LineObject obj;
        /// <summary>
        /// Layer searched for crossing lines; must be set before LoadJumpList.
        /// </summary>
        public Layer layer;

        /// <summary>
        /// Rebuilt as a new list on each LoadJumpList.
        /// </summary>
        List<JumpData> jumps { get; set;}

        /// <summary>
        /// One row per crossing line: descr shows that line's option, and isChecked tells whether
        /// obj.jumps contains it.
        /// </summary>
        public class JumpData
        {
            public string descr {get; set;}
            public LineObject line { get; set; }
            public bool isChecked { get; set; }
        }

        // Constructor
        public UCEditLineLeiding()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Layer and line must be stored first, since the setters below and LoadJumpList
        /// dereference them.
        /// </summary>
        public void Setup(Layer l, LineObject o)
        {
            layer = l;
            obj = o;

            this.LineColor = Color.FromArgb(obj.LineColor.Alpha, obj.LineColor.Red, obj.LineColor.Green, obj.LineColor.Blue);
            this.LineWidth = obj.width;
            this.ScaleStr = obj.scaleStr ?? "";
            this.Floor = obj.floor;

            LoadJumpList();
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

                // An empty box is stored as null, matching the ?? "" above.
                if (value == "") obj.scaleStr = null;
                else obj.scaleStr = value;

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

        private void LoadJumpList()
        {
            //calc intersections
            jumps = new List<JumpData>();
            List<(float, LineObject)> ints = new List<(float, LineObject)>();

            foreach (var l in layer.items.lineobjs)
            {
                if (l != obj)
                {
                    if (l.lineType == LineType.leiding || l.lineType == LineType.afvoergeul)
                    {
                        // Null means the two lines do not cross; any other value is a position
                        // along obj, compared below against the range 0 to 1.
                        float? pct = obj.GetIntersectionWithLine(l);

                        if (pct != null)
                        {
                            // Crossings within 0.001 of either end are skipped, e.g. 0.0005 is
                            // dropped and 0.5 is kept, so lines that only meet near an end are not
                            // offered.
                            if (pct > 0.001 && pct < 0.999)
                            {
                                ints.Add(((float)pct, l));
                            }
                        }
                    }
                }
            }
            // Sorting by position makes the rows follow the line from its start.
            ints = ints.OrderBy(ob => ob.Item1).ToList();

            foreach (var intr in ints)
            {
                //add
                JumpData jd = new JumpData();
                jd.descr = intr.Item2.option;
                jd.line = intr.Item2;
                // Checked state comes from obj.jumps, so the rows reflect the stored jumps after
                // each rebuild.
                jd.isChecked = obj.jumps.Contains(jd.line);
                jumps.Add(jd);
            }

            // Assigning a new list makes the list control show the new rows.
            JumpList.ItemsSource = jumps;
        }

        /// <summary>
        /// Unlike UCEditLine, this setter only stores the name and applies no preset method; it
        /// refreshes both visibility properties.
        /// </summary>
        public string LeidingOption
        {
            get
            {
                return obj.option;
            }
            set
            {
                obj.option = value;

                RaisePropertyChanged("LeidingOption");
                RaisePropertyChanged("CustomLeidingOptionsVisibility");
                RaisePropertyChanged("LeidingOptionsVisibility");

                if (doRedraw != null) doRedraw();
            }
        }

        /// <summary>
        /// Visible only when the option is exactly ""; the complement of LeidingOptionsVisibility.
        /// </summary>
        public Visibility CustomLeidingOptionsVisibility
        {
            get
            {
                if (obj.option != "") return Visibility.Collapsed;
                else return Visibility.Visible;
            }
            set
            {
                RaisePropertyChanged("CustomLeidingOptionsVisibility");
            }
        }

        /// <summary>
        /// Visible for any option other than "", null included.
        /// </summary>
        public Visibility LeidingOptionsVisibility
        {
            get
            {
                if (obj.option != "") return Visibility.Visible;
                else return Visibility.Collapsed;
            }
            set
            {
                RaisePropertyChanged("LeidingOptionsVisibility");
            }
        }

        /// <summary>
        /// No backing field; reads and writes obj.onderbroken directly.
        /// </summary>
        public bool Onderbroken
        {
            get
            {
                return obj.onderbroken;
            }
            set
            {
                obj.onderbroken = value;
                RaisePropertyChanged("Onderbroken");
                if (doRedraw != null) doRedraw();
            }
        }

        /// <summary>
        /// The outflow arrow is arrowR while not flipped and arrowL while flipped. The setter
        /// clears both flags first, so setting false also removes an arrow at the inflow end.
        /// </summary>
        public bool PijlUitstroom
        {
            get
            {
                if (!obj.flipped) return obj.arrowR;
                else return obj.arrowL;
            }
            set
            {
                obj.arrowL = false;
                obj.arrowR = false;

                if (obj.flipped && value) obj.arrowL = true;
                if (!obj.flipped && value) obj.arrowR = true;

                RaisePropertyChanged("PijlUitstroom");
                if (doRedraw != null) doRedraw();
            }
        }

        private double linewidth;

        // Declare the event
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// size
        /// </summary>
        public double LineWidth
        {
            get { return linewidth; }
            set
            {
                linewidth = value;

                RaisePropertyChanged("LineWidth");
                // Narrowed to float for obj.width.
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

        protected void RaisePropertyChanged(string property)
        {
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

        /// <summary>
        /// Example: flipped false, arrowR true, arrowL false becomes flipped true, arrowL true,
        /// arrowR false, so PijlUitstroom still reads true; it is raised so the box shows the same
        /// state.
        /// </summary>
        private void ButtonFlip_Click(object sender, RoutedEventArgs e)
        {
            obj.flipped = !obj.flipped;
            var rPijl = obj.arrowR;
            obj.arrowR = obj.arrowL;
            obj.arrowL = rPijl;

            RaisePropertyChanged("PijlUitstroom");

            if (doRedraw != null) doRedraw();
        }

        /// <summary>
        /// Expects the sender's Tag to hold its JumpData row; with no row, nothing happens. A
        /// ticked box adds the line once, and an unticked or indeterminate one removes it. The list
        /// is then rebuilt from obj.jumps.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox c = (CheckBox)sender;
            JumpData jd = (JumpData)c.Tag;

            if (jd != null)
            {
                if (c.IsChecked == true) obj.jumps.AddIfNotAlreadyAdded(jd.line);
                else obj.jumps.Remove(jd.line);

                LoadJumpList();

                if (doRedraw != null) doRedraw();
            }
        }

        private void PropagateAfvoerType(object sender, RoutedEventArgs e)
        {
            if (propagateAfvoertTypeCallback != null) propagateAfvoertTypeCallback.Invoke(obj);
        }
    }
}
