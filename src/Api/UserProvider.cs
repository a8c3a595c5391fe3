/*
 * Thin wrappers over the users API with no local cache or fallback. The write calls build
 * anonymous JSON bodies and turn failures into new exceptions carrying only a fixed message. The
 * exceptions are Delete, which rethrows the original, and ReportSyncConfirmation, which only logs.
 */
using ObriZa.Entities;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObriZa.Api;

public class UserProvider
{
    public static async Task<List<User>> GetAll()
    {
        // Exceptions from the API call propagate unchanged.
        return await ApiClient.GetAsync<List<User>>("users");
    }

    /// <summary>
    /// Updates a user; the password is only sent when one is given.
    /// </summary>
    public static async Task<User> Update(string Id, string username, string? password, byte[]? signatureImage,
        string roles, bool canAccessAllProjects, List<string>? allowedProjectIds)
    {
        try
        {
            // In both body shapes a null project list is sent as an empty list.
            object body;
            // Two body shapes keep the password key out of the request when it is null; an empty
            // string is still sent as a password.
            if (password != null)
            {
                body = new
                {
                    username,
                    password,
                    signatureImage,
                    roles,
                    canAccessAllProjects,
                    allowedProjectIds = allowedProjectIds ?? new List<string>()
                };
            }
            else
            {
                body = new
                {
                    username,
                    signatureImage,
                    roles,
                    canAccessAllProjects,
                    allowedProjectIds = allowedProjectIds ?? new List<string>()
                };
            }
            return await ApiClient.PutAsync<User>($"users/{Id}", body);
        }
        catch
        {
            // The original exception is not attached, so callers see only this message.
            throw new Exception("Failed to update the user");
        }
    }

    // The caller passes the user it already has, so no extra fetch is needed.
    public static async Task<User> SetDeactivated(User user, bool isDeactivated)
    {
        try
        {
            // Every field comes from the caller's User object, so whatever values it holds are
            // written back as they are; no password is sent.
            var body = new
            {
                username = user.Username,
                signatureImage = user.SignatureImage,
                roles = user.Roles,
                canAccessAllProjects = user.CanAccessAllProjects,
                allowedProjectIds = user.AllowedProjectIds ?? new List<string>(),
                isDeactivated
            };
            return await ApiClient.PutAsync<User>($"users/{user.Id}", body);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error updating deactivation status: {ex}");
            throw new Exception("Failed to update deactivation status");
        }
    }

    public static async Task<User> UpdateProjectAccess(string userId, bool canAccessAllProjects, List<string>? allowedProjectIds)
    {
        // The body is built before the try, so only a failure of the PUT is converted below.
        var body = new
        {
            canAccessAllProjects,
            allowedProjectIds = allowedProjectIds ?? new List<string>()
        };
        try
        {
            return await ApiClient.PutAsync<User>($"users/{userId}/project-access", body);
        }
        catch
        {
            throw new Exception("Failed to update project access");
        }
    }

    /// <summary>
    /// Reports a finished sync to the server; every error is swallowed and only logged.
    /// </summary>
    public static async Task ReportSyncConfirmation(string userId)
    {
        try
        {
            await ApiClient.PostAsync<object>($"users/{userId}/sync-confirmation", new
            {
                timestamp = DateTime.UtcNow.ToString("o"),
                appVersion = Global.Config.AppVersionString
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to report sync confirmation for user {UserId}", userId);
        }
    }

    public static async Task Delete(string userId)
    {
        try
        {
            await ApiClient.DeleteAsync($"users/{userId}");
            Console.WriteLine($"User {userId} deleted successfully.");
        }
        catch
        {
            // Failures are written to the console and passed on to the caller.
            Console.WriteLine($"Error deleting user {userId}");
            // A bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }
    }
}
