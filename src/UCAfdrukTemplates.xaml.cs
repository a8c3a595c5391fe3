/*
 * Shows the print templates fetched from the API in the DG grid and lets the user add, edit, copy,
 * delete or open them. Every button handler works on the grid's selected item, saves or deletes it
 * through Api.TemplateProvider, and then calls Laden to fetch the whole list again. The grid
 * therefore never changes locally; it always shows the server's list after a change. Laden is not
 * awaited by the handlers, so each handler returns before the refreshed list arrives.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCAfdrukTemplates.xaml
    /// </summary>
    public partial class UCAfdrukTemplates : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public UCAfdrukTemplates()
        {
            InitializeComponent();
            // The control is its own binding source, so bindings to templates work once Laden
            // assigns the property.
            DataContext = this;
            // In the designer the API call is skipped and the grid stays empty.
            if (Global.InDesignMode()) return;
            Laden();
        }

        private ObservableCollection<Entities.Template> _templates;
        public ObservableCollection<Entities.Template> templates {
            get{
                return _templates;
            }
            set{
                _templates = value; 
                RaisePropertyChanged("templates");
            }
        }

        /// <summary>
        /// Replaces the whole collection instead of editing it, so the property notification and
        /// the new ItemsSource both point the grid at the fresh list.
        /// </summary>
        public async void Laden()
        {
            var _LStemplates = await Api.TemplateProvider.GetAll();
            templates = new ObservableCollection<Entities.Template>(_LStemplates);
            DG.ItemsSource = templates;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #region Buttons

        /// <summary>
        /// Builds an empty A4 template with a new Guid as Id, so CreateOrUpdate stores it as a new
        /// record once the dialog is confirmed.
        /// </summary>
        private async void BAdd_Click(object sender, RoutedEventArgs e)
        {
            // new template
            Entities.Template t = new Entities.Template()
            {
                Name = "",
                Format = "A4",
                Orientation = 0,
                Data = new byte[] { },
                Id = Guid.NewGuid().ToString()
            };

            var lEditTemplate = new WEditAfdrukTemplate(t);
            // Only a true dialog result saves; cancelling leaves the server and the grid
            // untouched.
            if ((bool)lEditTemplate.ShowDialog())
            {
                await Api.TemplateProvider.CreateOrUpdate(lEditTemplate.getResult);

                Laden();
            }
        }

        private async void BEdit_Click(object sender, RoutedEventArgs e)
        {
            if (DG.SelectedIndex >= 0)
            {
                Entities.Template t = (Entities.Template)DG.SelectedItem;
                var lEditTemplate = new WEditAfdrukTemplate(t);
                if ((bool)lEditTemplate.ShowDialog())
                {
                    Entities.Template tNew = lEditTemplate.getResult;

                    // The dialog's result gets the selected template's byte data back, so saving
                    // keeps the stored layout whatever the result carries.
                    tNew.Data = t.Data; // no editing in this window

                    await Api.TemplateProvider.CreateOrUpdate(tNew);


                    Laden();
                }
            }
        }

        /// <summary>
        /// Asks for a Yes/No confirmation that shows the template's description, then deletes by
        /// Id.
        /// </summary>
        private async void BDelete_Click(object sender, RoutedEventArgs e)
        {
            if (DG.SelectedIndex >= 0)
            {
                Entities.Template o = (Entities.Template)DG.SelectedItem;
                if (MessageBox.Show("Template '"+o.GetDescription()+"' verwijderen?", "Verwijderen", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    await Api.TemplateProvider.DeleteTemplate(o.Id);


                    Laden();
                }
            }
        }

        private void BOpen_Click(object sender, RoutedEventArgs e)
        {
            if (DG.SelectedIndex >= 0)
            {
                // The plan window receives the selected template itself, and Initialize runs
                // before it is shown.
                var planTemplate = new WPlanTemplate((Entities.Template)DG.SelectedItem);
                planTemplate.Initialize();
                planTemplate.ShowDialog();
                // The dialog result is not checked, so the list reloads after every close.
                Laden();
            }
        }

        /// <summary>
        /// Gives the selected object a new Guid and a " (kopie)" suffix, so CreateOrUpdate stores
        /// it as a separate record; for example "Riool" is saved as "Riool (kopie)". The grid's
        /// object itself is changed until Laden replaces the list.
        /// </summary>
        private async void BCopy_Click(object sender, RoutedEventArgs e)
        {
            if (DG.SelectedIndex >= 0)
            {
                var src = (Entities.Template)DG.SelectedItem;
                src.Id = Guid.NewGuid().ToString();
                src.Name += " (kopie)";

                await Api.TemplateProvider.CreateOrUpdate(src);

                Laden();
            }
        }
        #endregion

        private void DG_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
