using System.Net.Http.Json;
using System.Text.Json;
using TaskPier.Shared;

namespace TaskPier_UI;

/// <summary>
/// The tray's conversation with TaskPier_Service's Local REST API. The client
/// never reads sources or configuration files itself - every number and every
/// settings screen comes from the service.
/// </summary>
internal sealed class ServiceClient
{
    /// <summary>
    /// Shared with the licence screen through Http, so the credentials and default headers set in
    /// CreateHttp apply to both.
    /// </summary>
    private readonly HttpClient _http;

    public ServiceClient(HttpClient http) => _http = http;

    /// <summary>
    /// The HttpClient the tray uses. Windows credentials go with every call: the
    /// service recognises the user by who they are in Windows, so there is no
    /// separate login screen and no stored password.
    /// </summary>
    public static HttpClient CreateHttp()
    {
        // Redirects are not followed, so a 3xx reaches ReadAsync as a failure status instead of
        // being chased.
        var handler = new HttpClientHandler
        {
            UseDefaultCredentials = true,
            AllowAutoRedirect = false,
        };

        // The trailing slash on BaseAddress matters: request paths have their leading '/' trimmed,
        // so "api/summary" resolves under the base path instead of replacing it.
        return new HttpClient(handler)
        {
            BaseAddress = new Uri(ServiceDefaults.ApiBaseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(100),
            DefaultRequestHeaders = { { ServiceDefaults.ClientHeader, "1" } },
        };
    }

    /// The HttpClient itself, for code that talks to the service through it directly
    /// (the licence screen's SOLMEVIO.Tools.LicensingUI.ILicenseScreenAdapter).
    public HttpClient Http => _http;

    /// The service's base URL, without a trailing slash.
    public string BaseUrl => (_http.BaseAddress?.ToString() ?? ServiceDefaults.ApiBaseUrl).TrimEnd('/');

    public Task<ApiResult<ServiceSummary>> SummaryAsync() => GetAsync<ServiceSummary>(ApiRoutes.Summary);
    public Task<ApiResult<MeInfo>> MeAsync() => GetAsync<MeInfo>(ApiRoutes.Me);
    public Task<ApiResult<TaskPierSettings>> SettingsAsync() => GetAsync<TaskPierSettings>(ApiRoutes.Settings);
    public Task<ApiResult<List<SourceStatus>>> SourcesAsync() => GetAsync<List<SourceStatus>>(ApiRoutes.ServerStatus);
    public Task<ApiResult<List<AuditEntry>>> AuditAsync(int limit = 500)
        => GetAsync<List<AuditEntry>>($"{ApiRoutes.Audit}?limit={limit}");

    /// <summary>The job list, already filtered and sorted for display.</summary>
    public Task<ApiResult<List<JobView>>> JobsAsync(bool problemsOnly, string? server, string? source, string? text)
        => GetAsync<List<JobView>>($"{ApiRoutes.Jobs}?problemsOnly={(problemsOnly ? "true" : "false")}"
            + $"&server={Uri.EscapeDataString(server ?? "")}&source={Uri.EscapeDataString(source ?? "")}"
            + $"&text={Uri.EscapeDataString(text ?? "")}");

    public Task<ApiResult<List<RunRecord>>> HistoryAsync(string jobKey, int limit = 100)
        => GetAsync<List<RunRecord>>($"{ApiRoutes.JobHistory}?key={Uri.EscapeDataString(jobKey)}&limit={limit}");

    public Task<ApiResult<TaskPierSettings>> SaveServersAsync(List<ServerConfig> servers)
        => SendAsync<TaskPierSettings>(HttpMethod.Put, ApiRoutes.SettingsServers, servers);

    public Task<ApiResult<TaskPierSettings>> SaveRulesAsync(RulesUpdate rules)
        => SendAsync<TaskPierSettings>(HttpMethod.Put, ApiRoutes.SettingsRules, rules);

    public Task<ApiResult<TaskPierSettings>> SaveAlertsAsync(AlertSettings alerts)
        => SendAsync<TaskPierSettings>(HttpMethod.Put, ApiRoutes.SettingsAlerts, alerts);

    public Task<ApiResult<JobOverride>> SaveOverrideAsync(JobOverride ov)
        => SendAsync<JobOverride>(HttpMethod.Put, ApiRoutes.JobOverride, ov);

    public Task<ApiResult<TestResult>> TestServerAsync(ServerConfig server)
        => SendAsync<TestResult>(HttpMethod.Post, ApiRoutes.ServerTest, server);

    public Task<ApiResult<TestResult>> TestAlertAsync(AlertTestRequest req)
        => SendAsync<TestResult>(HttpMethod.Post, ApiRoutes.AlertTest, req);

    /// <summary>Return an error message, or null when the service accepted the request.</summary>
    public async Task<string?> PollNowAsync()
        => (await SendAsync<object>(HttpMethod.Post, ApiRoutes.PollNow, new PollRequest())).Error;

    // ----- transport ---------------------------------------------------------

    public async Task<ApiResult<T>> GetAsync<T>(string path)
    {
        try
        {
            // Relative URIs only; a leading '/' would reset to the host root and drop any path in
            // ApiBaseUrl.
            using var response = await _http.GetAsync(path.TrimStart('/'));
            return await ReadAsync<T>(response, reading: true);
        }
        catch (Exception ex) when (IsUnreachable(ex))
        {
            // Only transport failures become an error result; other exceptions still propagate to
            // the caller.
            return new ApiResult<T>(default!, Unreachable(ex));
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return new ApiResult<T>(default!, NotSignedIn);
        }
    }

    public async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body)
    {
        try
        {
            // A null body still produces JSON content, serialized as the literal null, because the
            // type falls back to null too.
            using var request = new HttpRequestMessage(method, path.TrimStart('/'))
            {
                Content = JsonContent.Create(body, body?.GetType(), options: TaskPierJson.Options),
            };
            using var response = await _http.SendAsync(request);
            return await ReadAsync<T>(response, reading: false);
        }
        catch (Exception ex) when (IsUnreachable(ex))
        {
            return new ApiResult<T>(default!, Unreachable(ex));
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return new ApiResult<T>(default!, NotSignedIn);
        }
    }

    /// <summary>
    /// Windows could not sign the user in at all (the handler's Negotiate step failed before any
    /// answer): worded as the service's own 401.
    /// </summary>
    internal static string NotSignedIn => ErrorText(System.Net.HttpStatusCode.Unauthorized, "", reading: true);

    /// <summary>
    /// reading only changes the wording of a 403: view permission versus change permission.
    /// </summary>
    private static async Task<ApiResult<T>> ReadAsync<T>(HttpResponseMessage response, bool reading)
    {
        var text = await response.Content.ReadAsStringAsync();
        if (response.IsSuccessStatusCode)
        {
            // With T = object the body is ignored, so PollNowAsync reports success on any 2xx
            // whatever the service returns.
            if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(text))
            {
                return new ApiResult<T>(default!, null);
            }

            try
            {
                // A JSON body of "null" deserializes to default, so a successful result can still
                // carry a null Value.
                return new ApiResult<T>(JsonSerializer.Deserialize<T>(text, TaskPierJson.Options)!, null);
            }
            catch (JsonException ex)
            {
                return new ApiResult<T>(default!, "The service's answer could not be read: " + ex.Message);
            }
        }

        return new ApiResult<T>(default!, ErrorText(response.StatusCode, text, reading));
    }

    /// <summary>Turn a failure response into something a person can read.</summary>
    internal static string ErrorText(System.Net.HttpStatusCode code, string body, bool reading)
    {
        // The service's own "error" text is used only for codes other than 401 and 403, which get
        // fixed wording.
        string? fromService = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var e))
            {
                fromService = e.GetString();
            }
        }
        catch (JsonException)
        {
            // Not JSON - shown below as-is.
        }

        // An empty or non-JSON body falls through to the HTTP code plus up to 200 characters of
        // the raw body, e.g. "The service answered HTTP 500: ...".
        return code switch
        {
            System.Net.HttpStatusCode.Unauthorized =>
                "Windows did not sign you in to the TaskPier service.",
            System.Net.HttpStatusCode.Forbidden => reading
                ? "You may not view TaskPier on this computer. Ask an administrator to add you to the local group \"TaskPier Users\"."
                : "You may not change TaskPier's settings. That needs a local administrator or a member of the local group \"TaskPier Admins\".",
            _ => string.IsNullOrWhiteSpace(fromService)
                ? $"The service answered HTTP {(int)code}{(string.IsNullOrWhiteSpace(body) ? "" : ": " + Shorten(body))}"
                : fromService,
        };
    }

    /// <summary>
    /// TaskCanceledException also covers the 100-second Timeout from CreateHttp, so a slow service
    /// reads as unreachable.
    /// </summary>
    private static bool IsUnreachable(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or InvalidOperationException;

    private string Unreachable(Exception ex) =>
        $"Could not reach the TaskPier service at {BaseUrl} - is it running? ({ex.Message})";

    /// <summary>
    /// Bodies of 200 characters or fewer are shown whole; longer ones become their first 200
    /// characters plus "...".
    /// </summary>
    private static string Shorten(string s) => s.Length <= 200 ? s : s[..200] + "...";
}
