// Stand-in for the ModernWpfUI package (ModernWpf.Controls), which the registry does not serve.
// Only the controls and members the ObriZa XAML and code use, built on the plain WPF controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf.Controls")]

namespace ModernWpf.Controls
{
    public enum Symbol { Add, Blocked, Calendar, Contact, Copy, Delete, Download, Edit, Filter, Folder, Import, Map, OpenFile, Print, Save, Undo, ViewAll }

    public enum CommandBarDefaultLabelPosition { Bottom, Right, Collapsed }

    /// <summary>A horizontal bar of app-bar buttons.</summary>
    public class CommandBar : ItemsControl
    {
        public CommandBar()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        }

        public CommandBarDefaultLabelPosition DefaultLabelPosition { get; set; }
    }

    /// <summary>A button that shows its label.</summary>
    public class AppBarButton : Button
    {
        public string? Label { get => Content as string; set => Content = value; }
        public Symbol Icon { get; set; }
    }

    public class AppBarToggleButton : ToggleButton
    {
        public string? Label { get => Content as string; set => Content = value; }
        public Symbol Icon { get; set; }
    }

    public class HyperlinkButton : Button
    {
    }

    /// <summary>Busy indicator: an indeterminate progress bar while active.</summary>
    public class ProgressRing : ProgressBar
    {
        public ProgressRing()
        {
            IsIndeterminate = true;
            Visibility = Visibility.Collapsed;
        }

        public bool IsActive
        {
            get => Visibility == Visibility.Visible;
            set => Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
