using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace ObriZa.Api;

/// <summary>
/// A server call that did not succeed. StatusCode is null when no answer came back; a 4xx answer is permanent
/// (retrying the same request gets the same refusal), except an expired session, a timeout or too many requests.
/// </summary>
public class ApiException : Exception
{
    public HttpStatusCode? StatusCode { get; }
    public bool IsPermanent => StatusCode is { } code && (int)code >= 400 && (int)code < 500
        && code is not (HttpStatusCode.Unauthorized or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests);

    public ApiException(string message, HttpStatusCode? statusCode) : base(message)
    {
        StatusCode = statusCode;
    }
}

/// <summary>
/// All calls to the backend. Paths are relative to Global.Config.ApiBasePath (appsettings.json); every call
/// carries the bearer token, is retried once after a 401 that TokenRefresher could mend, and feeds the sync
/// cursor headers of its answer to SyncCursorHeaders.
/// </summary>
public static class ApiClient
{
    private static HttpClient client;

    public static void Setup()
    {
        client = Global.httpClientFactory.CreateClient(nameof(ApiClient));
        client.BaseAddress = new Uri(Global.Config.ApiBasePath);
        client.Timeout = Timeout.InfiniteTimeSpan;
        Log.Information("ApiClient set up for {BasePath}", Global.Config.ApiBasePath);
    }

    /// <summary>Unauthenticated health check: true when the server answers.</summary>
    public static async Task<bool> CheckApiConnection()
    {
        try
        {
            using var response = await SendOnceAsync(HttpMethod.Get, "health", null, null, Global.DefaultTimeout);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Log.Information("API not reachable: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>True when an authenticated call goes through within the timeout.</summary>
    public static async Task<bool> ProbeAuthenticatedAsync(TimeSpan timeout)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "auth/me", null, timeout).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            Log.Information("Authenticated probe failed: {Message}", ex.Message);
            return false;
        }
    }

    public static Task<T> GetAsync<T>(string path) => GetAsync<T>(path, null);

    public static async Task<T> GetAsync<T>(string path, TimeSpan? timeout)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, timeout);
        return await ReadAsync<T>(response);
    }

    public static async Task<T> PutAsync<T>(string path, object body)
    {
        using var response = await SendAsync(HttpMethod.Put, path, body, null);
        return await ReadAsync<T>(response);
    }

    public static async Task<T> PostAsync<T>(string path, object body)
    {
        using var response = await SendAsync(HttpMethod.Post, path, body, null);
        return await ReadAsync<T>(response);
    }

    public static async Task DeleteAsync(string path)
    {
        using var response = await SendAsync(HttpMethod.Delete, path, null, null);
    }

    /// <summary>Deletes several rows of one collection at once: DELETE {basePath} with the ids as a JSON array.</summary>
    public static async Task DeleteIdsAsync(string basePath, List<string> ids)
    {
        using var response = await SendAsync(HttpMethod.Delete, basePath, ids, null);
    }

    /// <summary>POST without the bearer token and without refresh, for the sign-in itself.</summary>
    internal static Task<HttpResponseMessage> PostAnonymousAsync(string path, object body) =>
        SendOnceAsync(HttpMethod.Post, path, body, null, Global.DefaultTimeout);

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        string json = await response.Content.ReadAsStringAsync();
        return string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json);
    }

    private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, TimeSpan? timeout)
    {
        await TokenRefresher.EnsureFreshAsync().ConfigureAwait(false);
        string? token = Global.Config.BearerToken;
        var response = await SendOnceAsync(method, path, body, token, timeout ?? Global.DefaultTimeout).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.Unauthorized && await TokenRefresher.TryRefreshAsync(token).ConfigureAwait(false))
        {
            response.Dispose();
            response = await SendOnceAsync(method, path, body, Global.Config.BearerToken, timeout ?? Global.DefaultTimeout).ConfigureAwait(false);
        }

        if (!response.IsSuccessStatusCode)
        {
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var status = response.StatusCode;
            response.Dispose();
            SyncCursorHeaders.MarkRequestFailed();
            Log.Warning("{Method} {Path} failed: {Status} {Body}", method, path, (int)status, text);
            throw new ApiException($"{method} {path}: {(int)status} {status} {text}", status);
        }
        return response;
    }

    private static async Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string path, object? body, string? token, TimeSpan timeout)
    {
        using var request = new HttpRequestMessage(method, path);
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        using var cts = new CancellationTokenSource(timeout);
        try
        {
            var response = await client.SendAsync(request, cts.Token).ConfigureAwait(false);
            SyncCursorHeaders.Capture(response);
            return response;
        }
        catch (Exception ex)
        {
            SyncCursorHeaders.MarkRequestFailed();
            Log.Warning("{Method} {Path} got no answer: {Message}", method, path, ex.Message);
            throw;
        }
    }
}
