using ObriZa.Api;
using XAct;
using System.Threading.Tasks;
using ObriZa.LocalStorage;

namespace ObriZa.Interface
{
    /// <summary>
    /// Login entry point: the API decides first, and locally stored credentials are used only when
    /// the API cannot be reached at all.
    /// </summary>
    public static class AuthInterface
    {
        public static void LogOut()
        {
        }

        /// <summary>
        /// Returns AuthErrorCode.NoError on success, AuthErrorCode.ApiError when the API is unreachable
        /// and no usable local credentials exist, AuthErrorCode.InvalidCredentials when the password was rejected,
        /// AuthErrorCode.AccountDeactivated when the user account is marked inactive.
        /// </summary>
        public static async Task<AuthErrorCode> TryLogin(string email, string password)
        {
            // A non-null token means the server accepted the credentials; err is only consulted
            // when the token is null.
            var (jwtToken, user, err) = await AuthProvider.GetJwtToken(email, password);

            if (jwtToken != null)
            {
                // Fresh token from API — authentic login
                Global.Config.CurrentUser = user;
                // The token and user are set before the deactivation check so the final sync below
                // runs as this user.
                Global.Config.BearerToken = jwtToken;
                TokenRefresher.RememberSessionCredentials(email, password);

                // Update local user table — token is fresh from API, no flag needed.
                UserService.UpdateUser(email, password, user.SignatureImage, user.Id, jwtToken, user.Roles,
                    user.CanAccessAllProjects, user.AllowedProjectIds);
                // Marks online activity so the offline fallback has a recent successful contact to
                // rely on.
                UserService.StampOnlineActivity();

                // Server reports user deactivated — don't allow login; final sync first
                if (user.IsDeactivated)
                {
                    Serilog.Log.Warning("User {Username} is deactivated. Performing final sync before lockout.", email);
                    try
                    {
                        // A sync failure is logged and swallowed so a deactivated user is still
                        // always locked out.
                        await SyncManager.ExecuteSynchronization(new System.Progress<int>());
                    }
                    catch (System.Exception ex)
                    {
                        Serilog.Log.Error(ex, "Final sync failed for deactivated user {Username}", email);
                    }
                    // Clearing the stored password and session credentials stops a later offline
                    // login from reusing them.
                    ConfigService.SetByKey("lastPassword", "string", "");
                    TokenRefresher.ForgetSessionCredentials();
                    Global.Config.CurrentUser = null;
                    Global.Config.BearerToken = null;
                    return AuthErrorCode.AccountDeactivated;
                }

                return AuthErrorCode.NoError;
            }

            // Any answer other than ApiError is a real rejection — must NOT fall back to stored token
            if (err != AuthErrorCode.ApiError)
                return err;

            // API was unreachable (ApiError) — fall back to local credentials
            var (storedToken, cachedUser, localErr) = UserService.Login(email, password);

            // Both a NoError result and a non-empty stored token are required; either one alone is
            // not enough for an offline login.
            if (localErr == AuthErrorCode.NoError && !string.IsNullOrEmpty(storedToken))
            {
                // No network, but these credentials previously worked on this device.
                Global.Config.CurrentUser = cachedUser;
                Global.Config.BearerToken = storedToken;
                TokenRefresher.RememberSessionCredentials(email, password);

                return AuthErrorCode.NoError;
            }

            // No usable local credentials; surface the local error code
            return localErr;
        }
    }
}
