using System;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriZa.Diagnostics;
using ObriZa.Interface;
using ObriZa.LocalStorage;
using Newtonsoft.Json.Linq;
using Serilog;

namespace ObriZa.Api;

/// <summary>
/// Refreshes the JWT when a request comes back 401, so the user does not have to
/// log back in. The refresh signs in again with the credentials of the current
/// session, or with the locally stored ones when none were remembered.
/// </summary>
internal static class TokenRefresher
{
    private static string? _sessionUsername;
    private static string? _sessionPassword;

    private static DateTime _lastFailureUtc = DateTime.MinValue;
    // Short backoff against repeatedly hammering after a failure.
    private static readonly TimeSpan FailureBackoff = TimeSpan.FromSeconds(30);

    // Cushion subtracted from the token's exp when deciding the proactive window, so a
    // token on the edge of expiry is refreshed before the request is actually sent.
    private static readonly TimeSpan ProactiveRefreshWindow = TimeSpan.FromMinutes(10);

    // Raised whenever IsSessionExpired flips. Subscribers marshal
    // UI work to the dispatcher themselves.
    public static event EventHandler? SessionStateChanged;

    /// <summary>
    /// True once a refresh has failed hard (no credentials, credentials rejected,
    /// account deactivated) – the user has to sign in again. Cleared by
    /// <see cref="ResetSessionState"/> and by any later successful refresh.
    /// </summary>
    public static bool IsSessionExpired { get; private set; }

    /// <summary>
    /// Single-flights the actual refresh work, so concurrent callers do not each
    /// sign in again.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Attempts to obtain a fresh token by signing in again with the session's credentials.
    /// </summary>
    /// <param name="tokenUsedForFailedRequest">
    /// The bearer token the request that triggered this refresh had sent. If the token in
    /// Global.Config differs from it by the time the gate is taken, another caller has
    /// already refreshed and this one can retry with the new token.
    /// </param>
    public static async Task<bool> TryRefreshAsync(string? tokenUsedForFailedRequest)
    {
        // With no network there is no attempt and no failure is recorded, so the backoff is not
        // started.
        if (!NetworkInterface.GetIsNetworkAvailable()) return false;

        // Waits without a timeout; callers queue until the current refresh finishes.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Another caller's refresh may have landed while this one was queueing on the gate.
            if (!string.IsNullOrEmpty(tokenUsedForFailedRequest)
                && Global.Config.BearerToken != tokenUsedForFailedRequest
                && !string.IsNullOrEmpty(Global.Config.BearerToken))
            {
                return true;
            }

            // Within 30 seconds of a failed attempt, callers get false at once without a network
            // call.
            if (DateTime.UtcNow - _lastFailureUtc < FailureBackoff) return false;

            var credentials = ReadCredentials();
            if (credentials == null)
            {
                Log.Warning("Token refresh not possible: no credentials available for this session. The user will stay in 'Sessie verlopen' until they sign in again.");
                PerfMetrics.Count("auth.refresh.nocredentials");
                // Missing credentials end the session and do not set the backoff, so each later
                // call checks again.
                MarkSessionExpired();
                return false;
            }

            var (username, password) = credentials.Value;

            using (PerfMetrics.Measure("auth.refresh.wire"))
            {
                var (newToken, user, errorCode) = await AuthProvider.GetJwtToken(username, password).ConfigureAwait(false);

                if (errorCode == AuthErrorCode.NoError && !string.IsNullOrEmpty(newToken) && user != null)
                {
                    // The new token is set before the user record is stored, so retries go out on
                    // it at once.
                    Global.Config.BearerToken = newToken;
                    UserService.UpdateUser(username, password, user.SignatureImage, user.Id, newToken,
                        user.Roles, user.CanAccessAllProjects, user.AllowedProjectIds);
                    UserService.StampOnlineActivity();
                    SetSessionExpired(false);
                    // Success clears the backoff so a later failure is not throttled by an old
                    // timestamp.
                    _lastFailureUtc = DateTime.MinValue;
                    PerfMetrics.Count("auth.refresh.count");
                    Log.Information("Token refreshed for {Username}", username);
                    // The returned task is not awaited, so the refresh does not wait for uploads.
                    UploadQueue.TriggerAsync("token-refresh");
                    return true;
                }

                // Any other error code starts the 30-second backoff without expiring the session.
                _lastFailureUtc = DateTime.UtcNow;
                PerfMetrics.Count("auth.refresh.failed");
                Log.Warning("Token refresh failed for {Username}: {Code}", username, errorCode);

                // Only rejected credentials and a deactivated account end the session –
                // anything else is presumed transient.
                if (errorCode == AuthErrorCode.InvalidCredentials || errorCode == AuthErrorCode.AccountDeactivated)
                {
                    MarkSessionExpired();
                }
                return false;
            }
        }
        catch (Exception ex)
        {
            // Unexpected errors back off as well but never expire the session.
            _lastFailureUtc = DateTime.UtcNow;
            Log.Error(ex, "Unexpected error while refreshing token");
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Pre-flight for the initial sync: if the current token's exp claim is already
    /// within <see cref="ProactiveRefreshWindow"/> of now (or past it) a refresh is
    /// attempted up front so the first request of the sync goes out on a fresh token.
    /// </summary>
    public static async Task EnsureFreshAsync()
    {
        var expiryUtc = GetTokenExpiryUtc(Global.Config.BearerToken);
        // An unreadable token or one with more than 10 minutes left skips the refresh; an expired
        // token is refreshed.
        if (expiryUtc == null || expiryUtc.Value - DateTime.UtcNow > ProactiveRefreshWindow) return;
        await TryRefreshAsync(Global.Config.BearerToken).ConfigureAwait(false);
    }

    private static DateTime? GetTokenExpiryUtc(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            var parts = token.Split('.');
            if (parts.Length < 2) return null;
            // JWT segments use base64url; this maps them back to standard base64 alphabet.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores stripped padding: length 22 gets "==", 23 gets "="; remainder 1 is never
            // valid base64.
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
                case 1: return null;
            }
            var exp = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["exp"];
            return exp == null ? null : DateTimeOffset.FromUnixTimeSeconds((long)exp).UtcDateTime;
        }
        catch { return null; }
    }

    public static void RememberSessionCredentials(string? username, string? password)
    {
        // Either value empty leaves any earlier remembered pair in place.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)) return;
        _sessionUsername = username;
        _sessionPassword = password;
    }

    public static void ForgetSessionCredentials()
    {
        _sessionUsername = null;
        _sessionPassword = null;
    }

    /// <summary>
    /// Clears the expired-session flag and the refresh failure backoff, so a stale
    /// "session expired" verdict from a previous session cannot survive into a newly
    /// authenticated one.
    /// </summary>
    public static void ResetSessionState()
    {
        SetSessionExpired(false);
        _lastFailureUtc = DateTime.MinValue;
    }

    private static void MarkSessionExpired() => SetSessionExpired(true);

    private static void SetSessionExpired(bool expired)
    {
        // The event only fires on a real change of state.
        if (IsSessionExpired == expired) return;
        IsSessionExpired = expired;
        SessionStateChanged?.Invoke(null, EventArgs.Empty);
    }

    private static (string Username, string Password)? ReadCredentials()
    {
        // Session credentials take precedence over the stored ones.
        if (!string.IsNullOrEmpty(_sessionUsername) && !string.IsNullOrEmpty(_sessionPassword))
        {
            return (_sessionUsername!, _sessionPassword!);
        }

        try
        {
            var storedUsername = ConfigService.GetByKey("lastUsername");
            var storedPassword = ConfigService.GetByKey("lastPassword");
            if (storedUsername == null || storedPassword == null
                || string.IsNullOrEmpty(storedUsername.Value) || string.IsNullOrEmpty(storedPassword.Value))
            {
                return null;
            }
            // The stored password is kept encrypted and only decrypted here.
            return (storedUsername.Value, Encryption.Decrypt(storedPassword.Value));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not read stored credentials for token refresh");
            return null;
        }
    }
}
