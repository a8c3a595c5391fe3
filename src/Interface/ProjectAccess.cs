using ObriZa.Entities;

namespace ObriZa.Interface
{
    /// <summary>
    /// Decides which projects a user may see. Admins and users with the global
    /// grant see everything; everyone else only sees the projects attached to them.
    /// </summary>
    public static class ProjectAccess
    {
        public static bool IsVisibleTo(Project project, User? user)
        {
            if (user is null)
                return false;
            if (user.isAdmin() || user.CanAccessAllProjects)
                return true;
            // A null AllowedProjectIds is treated as empty, so such a user sees no projects.
            return (user.AllowedProjectIds ?? new List<string>()).Contains(project.Id);
        }
    }
}
