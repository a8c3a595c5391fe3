/*
 * Dialog for editing a Template. The constructor stores the input, registers the window's
 * placement and fills the controls through Laden. The caller then reads getResult, which copies
 * the edited controls into a Template that keeps the input's Id.
 */
using ObriZa.Entities;
using System.Windows;
using System.Windows.Controls;

namespace ObriZa
{
	public partial class WEditAfdrukTemplate : Window
	{
		public Template inputvalue;

		public Template getResult
		{
			get{
				// A new Template is built on each read, so inputvalue itself is never changed by
				// the edits.
				return new Template
					{
						Name = TNaam.Text,
						Format = CBFormaat.Text == "" ? "A4" : CBFormaat.Text, // Sta leeg bij nieuw document --> A4
						Orientation = CBOrient.SelectedIndex,
						Id = this.inputvalue.Id
					};
				}
			}

		public string formaat { get { return CBFormaat.Text; } }

		public WEditAfdrukTemplate(Template t)
		{
			// Must be set before Laden runs on the next lines, since Laden reads every field from
			// it; a null t would fail there.
			this.inputvalue = t;
			InitializeComponent();
			((App)Application.Current).WindowPlace.Register(this,"WEditAfdrukTemplate");
			Laden();
		}

		public void Laden()
		{
			TNaam.Text = inputvalue.Name;
			CBFormaat.Text = inputvalue.Format;
			// Orientation is the combo index: 0 is Liggend, 1 is Staand (as PlanPagina reads it).
			CBOrient.SelectedIndex = inputvalue.Orientation;
		}

		private void BOK_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}		
	}
}
