/*
 * Mirrors project data between the server API and the local store, and falls back to local data
 * when a request fails. Every public method first calls SyncLocalChanges, which pushes pending
 * local deletions and edits as one batch and rewrites them locally once the server accepts it.
 * After that the method makes its own request. Reads store the server result locally and fall back
 * to the local copy. Writes update the local row on success, or store it with the true flag and
 * report a lost connection on failure.
 */
using ObriZa.Diagnostics;
using ObriZa.Api;
using ObriZa.Api.Shared;
using ObriZa.Entities;
using ObriZa.LocalStorage;

namespace ObriZa.Interface
{
    public static class ProjectProvider
    {
        private static async Task SyncLocalChanges()
        {
            using var _ = PerfMetrics.Measure("provider.project.synclocal");
            var syncService = new SyncService();
            // These lists are read before the batch call, and after a successful push the same
            // entries are rewritten without the flag.
            var modifiedProjects = ProjectService.GetAllModifiedProjects();
            var deletedProjectIds = ProjectService.GetAllDeletedProjectIds();

            // A false result leaves every row pending, so the next call retries the whole batch.
            if (await syncService.SyncEntities("projects", deletedProjectIds, modifiedProjects))
            {
                foreach (var deletedProjectId in deletedProjectIds)
                    ProjectService.DeleteProject(deletedProjectId);

                foreach (var modifiedProject in modifiedProjects)
                    ProjectService.UpdateProject(modifiedProject);
            }
        }

        public static async Task<List<Project>> GetAll()
        {
            using var _total = PerfMetrics.Measure("provider.project.getall.total");
            await SyncLocalChanges();
            try
            {
                List<Project> result;
                using (PerfMetrics.Measure("provider.project.getall.api"))
                {
                    result = await ApiClient.GetAsync<List<Project>>($"projects");
                }

                using (PerfMetrics.Measure("provider.project.getall.local.set"))
                {
                    ProjectService.SetProjects(result);
                }

                return result;
            }
            catch
            {
                ConnectionManager.Instance.HandleConnectionLost();
                Console.WriteLine("Error getting projects.");
                using (PerfMetrics.Measure("provider.project.getall.local.fallback"))
                {
                    return ProjectService.GetAllProjects();
                }
            }
        }

        public static async Task<List<ProjectExtended>> GetAllExtended()
        {
            using var _total = PerfMetrics.Measure("provider.project.getallext.total");
            await SyncLocalChanges();
            try
            {
                List<ProjectExtended> apiResult;
                using (PerfMetrics.Measure("provider.project.getallext.api"))
                {
                    // The same endpoint as GetAll, deserialized into the extended type so the
                    // address count comes with each project.
                    apiResult = await ApiClient.GetAsync<List<ProjectExtended>>($"projects");
                }

                using (PerfMetrics.Measure("provider.project.getallext.local.set"))
                {
                    // Each ProjectExtended is added as a plain Project, so the local store
                    // receives the same entity type as in GetAll.
                    var projects = new List<Project>();
                    foreach (var project in apiResult)
                    {
                        projects.Add(project);
                    }
                    ProjectService.SetProjects(projects);
                }
                
                return apiResult;
            }
            catch
            {
                // Offline, the extended list is rebuilt from local projects and local address
                // counts, because the server's extra fields are not available.
                ConnectionManager.Instance.HandleConnectionLost();
                Console.WriteLine("Error getting projects.");
                using (PerfMetrics.Measure("provider.project.getallext.local.fallback"))
                {
                    var localProjects = ProjectService.GetAllProjects();
                    var localCounts = AddressService.GetAddressCountsByProject();
                    var extended = new List<ProjectExtended>();
                    foreach (var p in localProjects)
                    {
                        // Null entries in the local list are skipped, so the result can be shorter
                        // than the stored list.
                        if (p == null) continue;
                        extended.Add(new ProjectExtended
                        {
                            Id = p.Id,
                            Name = p.Name,
                            Number = p.Number,
                            AgentId = p.AgentId,
                            IsArchived = p.IsArchived,
                            UpdatedAt = p.UpdatedAt,
                            CreatedAt = p.CreatedAt,
                            AddressCount = localCounts.TryGetValue(p.Id, out var cnt) ? cnt : 0
                        });
                    }
                    return extended;
                }
            }
        }

        public static async Task CreateOrUpdate(Project project)
        {
            await SyncLocalChanges();
            
            try
            {
                // Only name, number, agent and archive state are sent; the id travels in the URL,
                // and no other project field goes to the server here.
                var dto = new {
                    name = project.Name,
                    number = project.Number,
                    agentId = project.AgentId,
                    isArchived = project.IsArchived
                };
                await ApiClient.PutAsync<object>($"projects/{project.Id}", dto);
                // The full project object is still written locally, not only the four fields that
                // were sent.
                ProjectService.UpdateProject(project);
                Console.WriteLine($"Project {project.Id} updated successfully.");
            }
            catch
            {
                ConnectionManager.Instance.HandleConnectionLost();
                // The true flag keeps the edit pending, so the next SyncLocalChanges resends it.
                ProjectService.UpdateProject(project, true);
                Console.WriteLine($"Error updating project {project.Id}.");
            }
        }

        public static async Task DeleteProject(string projectId)
        {
            await SyncLocalChanges();
            try
            {
                await ApiClient.DeleteAsync($"projects/{projectId}");
                ProjectService.DeleteProject(projectId);
            }
            catch (Exception)
            {
                ConnectionManager.Instance.HandleConnectionLost();
                // Recorded as a pending deletion, so it reaches the server with the next batch.
                ProjectService.DeleteProject(projectId, true);
                Console.WriteLine($"Error deleting project {projectId}.");
            }
        }
    }
}
