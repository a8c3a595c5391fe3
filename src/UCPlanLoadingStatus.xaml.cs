/*
 * Shows a 30-pixel banner with the current progress message while PlanLoadingManager reports
 * loading, and collapses it to zero height otherwise. Every IsLoadingChanged event runs
 * SetLoadingInfo again.
 */
using ObriZa.Interface;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObriZa
{
    /// <summary>
    /// Interaction logic for UCPlanLoadingStatus.xaml
    /// </summary>
    public partial class UCPlanLoadingStatus : UserControl
    {
        public UCPlanLoadingStatus()
        {
            InitializeComponent();
            PlanLoadingManager.Instance.IsLoadingChanged += OnLoadingStatusChanged;
            SetLoadingInfo();
        }

        private void SetLoadingInfo()
        {
            bool isLoading = PlanLoadingManager.Instance.IsLoading;
            // The UI is updated through Dispatcher.Invoke, so the event can be raised from any
            // thread; ProgressMessage is read inside the lambda, when the UI thread runs it.
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (!isLoading)
                {
                    // collapse the banner
                    this.BackgroundGrid.Height = 0;
                    this.DescriptionLabel.Text = "";
                }
                else
                {
                    // show the banner
                    this.BackgroundGrid.Height = 30;
                    this.DescriptionLabel.Text = "LADEN: " + PlanLoadingManager.Instance.ProgressMessage;
                }
            }));
        }

        private void OnLoadingStatusChanged(object sender, EventArgs e)
        {
            SetLoadingInfo();
        }
    }
}
