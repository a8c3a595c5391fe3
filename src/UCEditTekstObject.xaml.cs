/*
 * Editing panel for one TekstObject, bound to itself through DataContext. Laden copies the
 * object's text, size, font, alignment and style flags into the controls, partly through the
 * property setters. Each setter and click handler then writes its change straight back to obj and
 * calls doRedraw. obj must be set by Laden before any of those setters or handlers run, since they
 * all dereference it. The layedOut flag makes the first layout pass after each Laden move focus
 * into the text box with all its text selected.
 */
namespace ObriZa
{
    public partial class UCEditTekstObject : System.Windows.Controls.UserControl, 
        System.ComponentModel.INotifyPropertyChanged
    {
        System.Windows.Media.FontFamily _selectedvalue;
        string _tekst;
        double fontsize;
        System.Windows.Media.Color color;

        /// <summary>
        /// Optional callback run after every change written to obj, so the caller can repaint.
        /// </summary>
        public System.Action? doRedraw;

        /// <summary>
        /// False means the next LayoutUpdated should focus and select the text box; the handler
        /// sets it to true.
        /// </summary>
        bool layedOut = false;

        public TekstObject obj;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public UCEditTekstObject()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public void Laden(TekstObject o)
        {
            obj = o;

            // Sets the backing field directly, so unlike tekst and font_size below, loading the
            // color neither writes to obj nor triggers a redraw.
            color = System.Windows.Media.Color.FromArgb(
                o.TextColor.Alpha, o.TextColor.Red, o.TextColor.Green, o.TextColor.Blue);

            // Both go through their setters, so loading already writes these values back into obj
            // and calls doRedraw twice.
            tekst = o.text;
            font_size = o.fontSize;

            // Needs an exact match on the family's Source. If no system font matches,
            // _selectedvalue keeps its earlier value, which is null on a first load. The field is
            // set directly to avoid the setter's SetFontname write-back.
            foreach (var font in System.Windows.Media.Fonts.SystemFontFamilies)
            {
                if (font.Source == o.fontName)
                {
                    _selectedvalue = font;
                    RaisePropertyChanged(nameof(selectedvalue));
                    break;
                }
            }

            // Mapping: 0 checks left, 2 checks center and 1 checks right; any other value leaves
            // all three buttons unchecked.
            int align = o.TextAlignmentToInt(o.alignment);
            ALeft.IsChecked = (align == 0);
            ACenter.IsChecked = (align == 2);
            ARight.IsChecked = (align == 1);

            BBold.IsChecked = obj.bold;
            BItalic.IsChecked = obj.italic;
            BUnderline.IsChecked = obj.underline;

            Picker.refresh();

            //after everything has been set, the user should be allowed to set focus on the ui.
            layedOut = false;
        }

        public System.Windows.Media.FontFamily selectedvalue
        {
            get
            {
                return(_selectedvalue);
            }
            set
            {
                _selectedvalue = value;
                RaisePropertyChanged(nameof(selectedvalue));
                // value.Source is read without a null check, so assigning null throws after
                // PropertyChanged has already been raised.
                obj.SetFontname(value.Source);
                doRedraw?.Invoke();
            }
        }

        public string tekst
        {
            get
            {
                return(_tekst);
            }
            set
            {
                _tekst = value;
                RaisePropertyChanged(nameof(tekst));
                // Only obj gets the normalized text. For example, "a\r\nb" stays as typed in
                // _tekst but is stored as "a\nb" on a platform whose NewLine is "\r\n".
                string updated = value.Replace(System.Environment.NewLine, "\n");
                obj.SetText(updated);
                doRedraw?.Invoke();
            }
        }


        public double font_size
        {
            get
            {
                return(fontsize);
            }
            set
            {
                fontsize = value;
                RaisePropertyChanged(nameof(font_size));
                // obj takes a float, so the double is narrowed on the way.
                obj.SetTextSize((float)value);
                doRedraw?.Invoke();
            }
        }


        public System.Windows.Media.Color TextColor
        {
            get
            {
                return(color);
            }
            set
            {
                color = value;
                RaisePropertyChanged(nameof(TextColor));
                obj.SetTextColor(value);
                doRedraw?.Invoke();
            }
        }

        protected void RaisePropertyChanged(string property)
        {
            // The delegate is copied to a local first, so a handler that unsubscribes between the
            // null check and the call cannot make the call fail.
            var Local = PropertyChanged;
            if (Local != null)
            {
                Local(this, new System.ComponentModel.PropertyChangedEventArgs(property));
            }
        }

        void TextBox_KeyEnterUpdate(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter pushes the text box's bound Text to its source at once instead of waiting for
            // the binding's own update trigger. A box without a Text binding gives a null
            // expression and is skipped.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                System.Windows.Controls.TextBox textBox = (System.Windows.Controls.TextBox)sender;

                System.Windows.DependencyProperty prop = 
                    System.Windows.Controls.TextBox.TextProperty;
                System.Windows.Data.BindingExpression binding = 
                    System.Windows.Data.BindingOperations.GetBindingExpression(textBox, prop);
                if (binding != null) { binding.UpdateSource(); }
            }
        }

        void TBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Writes to obj on every keystroke, independently of the tekst binding and without
            // touching _tekst. The same NewLine normalization as in the tekst setter applies.
            string updated = TBox.Text.Replace(System.Environment.NewLine, "\n");
            obj.SetText(updated);
            doRedraw?.Invoke();

        }


        void ALeft_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The three alignment buttons are kept mutually exclusive by hand: each handler checks
            // its own button and unchecks the other two.
            ALeft.IsChecked = true;
            ACenter.IsChecked = false;
            ARight.IsChecked = false;

            obj.SetAlignment(Topten.RichTextKit.TextAlignment.Left);
            doRedraw?.Invoke();

        }

        void ACenter_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ALeft.IsChecked = false;
            ACenter.IsChecked = true;
            ARight.IsChecked = false;

            obj.SetAlignment(Topten.RichTextKit.TextAlignment.Center);
            doRedraw?.Invoke();

        }

        void ARight_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ALeft.IsChecked = false;
            ACenter.IsChecked = false;
            ARight.IsChecked = true;

            obj.SetAlignment(Topten.RichTextKit.TextAlignment.Right);
            doRedraw?.Invoke();

        }

        void BBold_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Controls.Primitives.ToggleButton clicked = (System.Windows.Controls.Primitives.ToggleButton)sender;
            // A null (indeterminate) IsChecked counts as false.
            obj.SetBold(clicked.IsChecked.GetValueOrDefault());
            doRedraw?.Invoke();
        }

        void BItalic_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Controls.Primitives.ToggleButton clicked = (System.Windows.Controls.Primitives.ToggleButton)sender;
            obj.setItalic(clicked.IsChecked.GetValueOrDefault());
            doRedraw?.Invoke();
        }


        void BUnderline_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Controls.Primitives.ToggleButton clicked = (System.Windows.Controls.Primitives.ToggleButton)sender;
            obj.SetUnderline(clicked.IsChecked.GetValueOrDefault());
            doRedraw?.Invoke();
        }

        void UserControl_LayoutUpdated(object sender, System.EventArgs e)
        {
            // LayoutUpdated fires on many layout passes. The flag limits focus and select-all to
            // the first pass after construction or after each Laden.
            if (!layedOut)
            {
                Focus();

                TBox.Focus();
                TBox.SelectAll();

                layedOut = true;
            }
        }
    }

}
