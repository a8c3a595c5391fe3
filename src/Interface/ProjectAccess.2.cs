/*
 * Decides project visibility: admins and all-project users see every project, other users only
 * listed ids, null users none.
 */
using System.Linq;
using ObriZa.Entities;

namespace ObriZa.Interface;

public static class ProjectAccess
{
    public static bool IsVisibleTo(Project project, User user)
    {
        if (user == null) return false;
        if (user.isAdmin() || user.CanAccessAllProjects) return true;
        return (user.AllowedProjectIds ?? new System.Collections.Generic.List<string>()).Contains(project.Id);
    }
}
