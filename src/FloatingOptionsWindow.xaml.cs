using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ObriZa
{
    /// <summary>
    /// Small floating panel in UCObjectOptions' popup: a title and one button per sub-choice
    /// (for example the fixtures of an afvoer). Picking a choice closes the popup.
    /// </summary>
    public partial class FloatingOptionsWindow : UserControl
    {
        public event EventHandler<string> OptionSelected;
        public event EventHandler Closed;

        public Popup ParentPopup { get; set; }

        public FloatingOptionsWindow()
        {
            InitializeComponent();
        }

        public string Title
        {
            get => TTitle.Text;
            set => TTitle.Text = value;
        }

        public void SetOptions(List<OptionMenuItem> options)
        {
            optionsList.ItemsSource = options;
        }

        private void Option_Click(object sender, RoutedEventArgs e)
        {
            OptionSelected?.Invoke(this, (string)((Button)sender).Tag);
            Close();
        }

        private void BClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Close()
        {
            if (ParentPopup != null) ParentPopup.IsOpen = false;
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
