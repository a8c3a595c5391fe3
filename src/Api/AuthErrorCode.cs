/*
 * Defines the login and auth outcome codes: zero means no error, and each failure case has its own
 * negative value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObriZa.Api
{
    /// <summary>
    ///  Errorcodes voor login/auth
    /// </summary>
    public enum AuthErrorCode
    {
        NoError = 0,
        ApiError = -1,
        InvalidCredentials = -2,
        AccountDeactivated = -3,
        OfflineExpired = -4,
    }
}
