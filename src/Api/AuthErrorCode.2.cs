/*
 * Login outcomes, where zero means success and each negative value names a failure.
 */
namespace ObriZa.Api;

public enum AuthErrorCode
{
    NoError = 0,
    ApiError = -1,
    InvalidCredentials = -2,
    AccountDeactivated = -3,
    OfflineExpired = -4
}
