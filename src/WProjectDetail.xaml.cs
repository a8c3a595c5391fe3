/*
 * A window for creating or editing a project. Setup fills the number and name, loads the agent
 * list, selects the project's agent and sets up the address control. The save handler copies the
 * fields into the existing project, or into a new one with a fresh GUID Id, stores it through
 * ProjectProvider and closes the window.
 */
using ObriZa.Entities;
using ObriZa.Interface;
using System.Collections.Generic;
using System.Windows;

namespace ObriZa
{
	public partial class WProjectDetail : Window
    {
		private Project project;
        List<Agent> agents = new List<Agent>();

        public WProjectDetail()
		{
			InitializeComponent();
            ((App)Application.Current).WindowPlace.Register(this, "WProjectDetail");
        }

		/// <summary>
		/// Meant to be called after construction. Without a project the fields stay empty and the
		/// address control is not set up.
		/// </summary>
		public async void Setup(Project p = null)
		{
			if (p != null)
			{
				project = p;
				TNummer.Text = p.Number;
				TNaam.Text = p.Name;
			}
			agents = await AgentProvider.GetAll();
			COpdrachtgever.ItemsSource = agents;
			if (p != null)
			{
				foreach (var item in agents)
				{
					if (item.Id == p.AgentId)
					{
						COpdrachtgever.SelectedItem = item;
						break;
					}
				}
				await ucAdressen.Setup(p);
			}
		}

		private async void BOpslaan(object sender, RoutedEventArgs e)
		{
			if (COpdrachtgever.SelectedItem == null)
			{
				MessageBox.Show("Gelieve opdrachtgever aan te duiden.");
				return;
			}
			if (project != null)
			{
				project.Number = TNummer.Text;
				project.Name = TNaam.Text;
				// The cleared value is always overwritten below, because saving already requires a
				// selected agent.
				project.AgentId = "";
			}
			else
			{
				// Only a new project gets an Id here; an edited project keeps its own.
				project = new()
				{
					Id = System.Guid.NewGuid().ToString(),
					Number = TNummer.Text,
					Name = TNaam.Text,
				};
			}
			if (COpdrachtgever.SelectedItem != null)
			{
				project.AgentId = (COpdrachtgever.SelectedItem as Agent).Id;
			}
			await ProjectProvider.CreateOrUpdate(project);
			// Closes only after the store call completes; if it throws, the window stays open.
			Close();
		}
	}
}
