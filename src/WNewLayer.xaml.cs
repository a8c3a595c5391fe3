using System;
using System.Windows;

namespace ObriZa
{
    /// <summary>
    /// Asks the name and type of a layer; with an existing layer its values are shown to edit.
    /// </summary>
    public partial class WNewLayer : Window
    {
        public WNewLayer(Layer? layer)
        {
            InitializeComponent();

            CBType.ItemsSource = Enum.GetValues(typeof(LayerType));
            CBType.SelectedItem = layer != null ? layer.layerType : LayerType.other;
            TBTitel.Text = layer != null ? layer.titel : "Nieuwe laag";

            Loaded += (s, e) => { TBTitel.SelectAll(); TBTitel.Focus(); };
        }

        public (string, LayerType) getData => (TBTitel.Text, (LayerType)CBType.SelectedItem);

        private void BOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
