// Stand-in for the PropertyTools.Wpf package, which the registry does not serve.
// Only ColorPicker with a bindable SelectedColor: a combo box of the named WPF colours.
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PropertyTools.Wpf
{
    public class ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color), typeof(ColorPicker),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        public ColorPicker()
        {
            foreach (PropertyInfo p in typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static))
                Items.Add(new ComboBoxItem { Content = p.Name, Tag = p.GetValue(null), Background = new SolidColorBrush((Color)p.GetValue(null)!) });
            SelectionChanged += (s, e) => { if (SelectedItem is ComboBoxItem item) SelectedColor = (Color)item.Tag; };
        }

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPicker)d;
            picker.SelectedItem = picker.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, e.NewValue));
        }
    }
}
