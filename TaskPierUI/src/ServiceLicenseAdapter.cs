/*
 * Holds the service's last licence status as a JSON snapshot and answers every licence-screen
 * property from it. UpdateAsync replaces the snapshot from the status route, or, on any failure,
 * clears it and records a message in _unreachable, which StatusText shows instead of the
 * snapshot's own text. Activate, import and trial check their input locally before calling
 * PostAsync. PostAsync stores the status the service returns, or re-reads it with UpdateAsync, and
 * raises LicenseChanged only when the service accepts the change. Until the first UpdateAsync
 * succeeds, properties fall back to defaults and the status shows the initial checking message.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SOLMEVIO.Tools;
using SOLMEVIO.Tools.LicensingUI;
using TaskPier.Shared;

namespace TaskPier_UI;

/// <summary>
/// The SOLMEVIO.Tools.LicensingUI license screen's look at TaskPier, over the service.
///
/// TaskPier's one licence is held by TaskPier_Service, not in this tray
/// process. This adapter reads the licence over <c>/api/license/status</c>,
/// and asks the service to change it through <c>/api/license/activate</c>,
/// <c>/api/license/import</c> and <c>/api/license/trial</c>.
/// </summary>
internal sealed class ServiceLicenseAdapter : ILicenseScreenAdapter
{
    private readonly HttpClient _http;
    private readonly Func<string> _baseUrl;
    /// <summary>
    /// Null whenever no readable status is held. Str, Bool and Details all turn a null snapshot
    /// into null, so each property falls back to its default.
    /// </summary>
    private JsonObject? _snapshot;
    /// <summary>
    /// Set whenever the snapshot is not current, and cleared only by Store. Its starting value lets
    /// the screen show a checking message before the first UpdateAsync has finished.
    /// </summary>
    private string? _unreachable = "Checking the license with the TaskPier service...";

    public ServiceLicenseAdapter(HttpClient http, Func<string> baseUrl, LicenseScreenOptions? screen)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
        Screen = screen ?? new LicenseScreenOptions();
    }

    public LicenseScreenOptions Screen { get; }

    public event EventHandler? LicenseChanged;

    public string ProductDisplayName => "TaskPier";

    /// Nothing to do here - <see cref="UpdateAsync"/> re-reads the service.
    public void Refresh() { }

    /// <summary>
    /// Every outcome leaves exactly one of _snapshot and _unreachable set. A status body that is
    /// not a JSON object raises a JsonException, which is reported the same way as an unreachable
    /// service.
    /// </summary>
    public async Task UpdateAsync()
    {
        try
        {
            using var response = await _http.GetAsync(BaseUrl + "/api/license/status");
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _snapshot = null;
                // Worded as a read, so a 403 points the user to the viewers' group rather than the
                // admins' group.
                _unreachable = ServiceClient.ErrorText(response.StatusCode, text, reading: true);
                return;
            }

            Store(ParseSnapshot(text));
        }
        catch (Exception ex) when (IsUnreachable(ex) || ex is JsonException)
        {
            _snapshot = null;
            _unreachable = $"Could not reach the TaskPier service at {BaseUrl} - is it running?";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            _snapshot = null;
            _unreachable = ServiceClient.NotSignedIn;
        }
    }

    public string StatusText => _unreachable ?? Str("text") ?? "unknown";

    /// <summary>
    /// A missing or unrecognised "state" gives the enum's default value. Enum.TryParse also accepts
    /// a numeric string such as "2".
    /// </summary>
    public LicenseScreenState State =>
        System.Enum.TryParse<LicenseScreenState>(Str("state"), out var s) ? s : default;

    public string? ExpiryWarning => Str("expiryWarning");

    /// <summary>
    /// A missing or empty "computer" field falls back to this machine's name.
    /// </summary>
    public string ComputerName => Str("computer") is { Length: > 0 } c ? c : Environment.MachineName;

    public AppLicenseDetails? Details
    {
        get
        {
            // With no snapshot, or a "details" value that is not an object, there are no details
            // to show.
            if (_snapshot?["details"] is not JsonObject d)
            {
                return null;
            }

            return new AppLicenseDetails(
                Str(d, "application") ?? ProductDisplayName,
                Str(d, "licensedTo"),
                Str(d, "customer"),
                Str(d, "type"),
                Date(d, "issued"),
                Date(d, "expires"),
                Str(d, "computer") ?? ComputerName,
                Str(d, "appVersion") ?? "",
                StatusText);
        }
    }

    public bool TrialOffered => true;

    /// <summary>
    /// Bool returns null when the field is missing or is not a JSON boolean, so those cases read as
    /// false.
    /// </summary>
    public bool CanStartTrial => Bool("canStartTrial") == true;

    public int TrialDays => 7;

    public bool FreeTier => false;

    public bool HasPurchasedLicense => Bool("hasPurchasedLicense") == true;

    public string PurchaseUrl => "https://www.vendor.example/taskpier";
    public string PrivacyUrl => "https://www.vendor.example/privacy";
    public string SupportUrl => "https://support.vendor.example";

    public bool IsValidEmail(string email) => AppLicenseCore.IsValidEmail(email);

    public Task<(bool ok, string? error)> ActivateAsync(string licenseKey, string email, Action<string>? progress)
    {
        // Null and surrounding whitespace are removed first, so a key made only of spaces counts
        // as empty.
        licenseKey = (licenseKey ?? "").Trim();
        email = (email ?? "").Trim();
        if (licenseKey.Length == 0 || email.Length == 0)
        {
            return Task.FromResult<(bool, string?)>(
                (false, "Enter both the license key and the email address you purchased with."));
        }
        return PostAsync(
            "/api/license/activate",
            new LicenseActivateRequest(licenseKey, email));
    }

    public async Task<(bool ok, string? error)> ImportAsync(string? path)
    {
        string json;
        try
        {
            // A null path makes this throw ArgumentNullException. That is an ArgumentException, so
            // the catch below turns it into a message.
            json = await File.ReadAllTextAsync(path!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return (false, "Could not read the file: " + ex.Message);
        }

        if (string.IsNullOrWhiteSpace(json))
        {
            return (false, "The license file is empty.");
        }

        return await PostAsync("/api/license/import", new LicenseImportRequest(json));
    }

    public Task<(bool ok, string? error)> StartTrialAsync(string? email, Action<string>? progress)
    {
        if (!IsValidEmail(email!))
        {
            return Task.FromResult<(bool, string?)>((false, "Enter a valid email address to start your free trial."));
        }

        // The email is trimmed only after validation, so IsValidEmail sees the text as the user
        // typed it.
        return PostAsync("/api/license/trial", new LicenseTrialRequest(email!.Trim()));
    }

    // ----- internals ---------------------------------------------------------

    private string BaseUrl => _baseUrl().TrimEnd('/');

    private string? Str(string name) => _snapshot is null ? null : Str(_snapshot, name);

    private bool? Bool(string name)
    {
        // TryGetValue<bool> succeeds only for JSON true or false. A string such as "true" gives
        // null.
        return _snapshot?[name] is JsonValue v && v.TryGetValue(out bool b) ? b : null;
    }

    private static string? Str(JsonObject o, string name)
    {
        return o[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    }

    private static DateTimeOffset? Date(JsonObject o, string name)
    {
        var s = Str(o, name);
        // Dates are parsed with the invariant culture. Text that does not parse gives null instead
        // of an exception.
        return s is not null && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;
    }

    private static JsonObject ParseSnapshot(string json)
    {
        // The literal null and JSON arrays both fail the cast and throw. Malformed text throws
        // from Parse itself, so every bad body reaches the caller as a JsonException.
        return JsonNode.Parse(json) as JsonObject ?? throw new JsonException("Empty license status.");
    }

    private void Store(JsonObject snapshot)
    {
        _snapshot = snapshot;
        _unreachable = null;
    }

    private async Task<(bool ok, string? error)> PostAsync(string path, object body)
    {
        try
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(body, body.GetType(), TaskPierJson.Options),
                Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(BaseUrl + path, content);
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    Store(ParseSnapshot(text));
                }
                catch (JsonException)
                {
                    await UpdateAsync();   // the service answered, but without a readable status
                }
                // Raised only after the snapshot has been refreshed, either from the response or
                // from the re-read, so listeners see the new state.
                LicenseChanged?.Invoke(this, EventArgs.Empty);
                return (true, "");
            }

            // Worded as a change, so a 403 names the admins' group.
            var error = ServiceClient.ErrorText(response.StatusCode, text, reading: false);
            await UpdateAsync();   // a refused activation still leaves the computer unlicensed
            return (false, string.IsNullOrWhiteSpace(error) ? AppLicenseCore.CleanError(text) : error);
        }
        catch (Exception ex) when (IsUnreachable(ex))
        {
            // Re-reads the status so that StatusText shows the failure message, not a stale
            // licence.
            await UpdateAsync();
            return (false, $"Could not reach the TaskPier service at {BaseUrl}: {ex.Message}");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            await UpdateAsync();
            return (false, ServiceClient.NotSignedIn);
        }
    }

    /// <summary>
    /// Broader than ServiceClient's check. UriFormatException and ArgumentException also cover a
    /// base URL from _baseUrl that cannot form a valid request URI.
    /// </summary>
    private static bool IsUnreachable(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or UriFormatException
            or InvalidOperationException or ArgumentException;
}
