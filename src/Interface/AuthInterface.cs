using ObriZa.Api;
using ObriZa.Entities;
using ObriZa.LocalStorage;
using XAct;

namespace ObriZa.Interface
{
    public static class AuthInterface
    {
        public static void LogOut()
        {
            ConfigService.SetByKey("lastPassword", "string", "");
            TokenRefresher.ForgetSessionCredentials();
            Global.Config.CurrentUser = null;
            Global.Config.BearerToken = null;
        }

        /// <summary>
        /// Tries the server first and uses the offline user mirror only when the server could not
        /// be reached; a wrong password reported by the server is returned as is.
        /// </summary>
        public static async Task<AuthErrorCode> TryLogin(string email, string password)
        {
            (string bearerToken, User? currentUser, AuthErrorCode loginCode) = await AuthProvider.GetJwtToken(email, password);

            // Server unreachable (or returned an unexpected error) — fall back to local
            // login against the offline mirror.
            if (bearerToken is null)
            {
                // Only ApiError allows offline login; any other code means the server answered and
                // rejected the login.
                if (loginCode == AuthErrorCode.ApiError)
                {
                    var (offlineBearerToken, offlineUser, offlineCode) = UserService.Login(email, password);
                    if (offlineCode == AuthErrorCode.NoError && !offlineBearerToken.IsNullOrEmpty())
                    {
                        Global.Config.CurrentUser = offlineUser;
                        Global.Config.BearerToken = offlineBearerToken;
                        TokenRefresher.RememberSessionCredentials(email, password);
                        return AuthErrorCode.NoError;
                    }
                    return offlineCode;
                }
                return loginCode;
            }

            Global.Config.CurrentUser = currentUser;
            Global.Config.BearerToken = bearerToken;
            // Keep the credentials in memory for the token refresher.
            TokenRefresher.RememberSessionCredentials(email, password);

            // Refresh the local user mirror with what the server just told us.
            UserService.UpdateUser(
                email,
                password,
                currentUser!.SignatureImage,
                currentUser.Id,
                bearerToken,
                currentUser.Roles,
                currentUser.CanAccessAllProjects,
                currentUser.AllowedProjectIds);

            // Record that the server was just reached.
            UserService.StampOnlineActivity();

            // A deactivated account still gets a final sync while its token is valid; the sync
            // failing does not stop the lockout below.
            if (currentUser.IsDeactivated)
            {
                // Final sync before the door closes: upload any pending local changes
                // while the token is still valid, and pull a last snapshot.
                Serilog.Log.Warning("User {Username} is deactivated. Performing final sync before lockout.", email);
                try
                {
                    await SyncManager.ExecuteSynchronization(new Progress<int>());
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Final sync failed for deactivated user {Username}", email);
                }

                // Locked out: nothing must re-enter offline mode afterwards.
                ConfigService.SetByKey("lastPassword", "string", "");
                // Clearing the stored password and session credentials keeps the offline login and
                // the token refresher from signing the user back in.
                TokenRefresher.ForgetSessionCredentials();

                Global.Config.CurrentUser = null;
                Global.Config.BearerToken = null;
                return AuthErrorCode.AccountDeactivated;
            }

            return AuthErrorCode.NoError;
        }
    }
}
