/*
 * Modal text prompt that shows the question and pre-fills the answer, then selects the text once
 * rendered so typing replaces it. OK sets DialogResult to true, which closes a dialog opened with
 * ShowDialog, and Answer reads the box.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Printing;

namespace ObriZa {
    public partial class WInputDialog : Window {
        public WInputDialog(string question, string defaultAnswer = "", bool isPassword = false) {
            InitializeComponent();
            lblQuestion.Content = question;
            txtAnswer.Text = defaultAnswer;
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = true;
        }

        private void Window_ContentRendered(object sender, EventArgs e) {
            txtAnswer.SelectAll();
            txtAnswer.Focus();
        }

        public string Answer {
            get { return txtAnswer.Text; }
        }
    }
}
