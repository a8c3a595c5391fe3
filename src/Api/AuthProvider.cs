using System.Net;
using ObriZa.Entities;
using Newtonsoft.Json.Linq;
using Serilog;

namespace ObriZa.Api;

public static class AuthProvider
{
    /// <summary>
    /// Signs in at POST auth/login. A token and the user on success; no token with InvalidCredentials (401) or
    /// AccountDeactivated (403) when the server refuses, and with ApiError when it could not be reached or failed.
    /// </summary>
    public static async Task<(string token, User? user, AuthErrorCode code)> GetJwtToken(string username, string password)
    {
        try
        {
            using var response = await ApiClient.PostAnonymousAsync("auth/login", new { username, password }).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized) return (null, null, AuthErrorCode.InvalidCredentials);
            if (response.StatusCode == HttpStatusCode.Forbidden) return (null, null, AuthErrorCode.AccountDeactivated);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Login for {Username} failed: {Status}", username, (int)response.StatusCode);
                return (null, null, AuthErrorCode.ApiError);
            }

            var answer = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return ((string)answer["token"], answer["user"]?.ToObject<User>(), AuthErrorCode.NoError);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Login for {Username}: server not reachable", username);
            return (null, null, AuthErrorCode.ApiError);
        }
    }
}
