using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaskPier.Shared;

/// <summary>How many servers this computer's license lets it watch.</summary>
public enum PlanKind { NotLicensed, Trial, Limited, Unlimited }

/// <summary>What the app is allowed to do right now on THIS computer.</summary>
public sealed class ServerPlanInfo
{
    public PlanKind Kind { get; set; }
    /// <summary>null = unlimited.</summary>
    public int? MaxServers { get; set; }
    /// <summary>Distinct servers across every scheduler service.</summary>
    public int ServersInUse { get; set; }
    /// <summary>How many services reported. A service that never answered is not counted: its
    /// servers are invisible here, so an unchecked count under-reports by that much.</summary>
    public int ServersChecked { get; set; }
    /// <summary>
    /// Computed by the service, which is the one place that compares ServersInUse with MaxServers.
    /// </summary>
    public bool OverLimit { get; set; }
    /// <summary>Everything the UI and the log say, so neither decides.</summary>
    public string Text { get; set; } = "";
}

public sealed class ServiceSummary
{
    public bool MonitoringAllowed { get; set; }
    public string? MonitoringNote { get; set; }
    public string ServiceVersion { get; set; } = "";
    public DateTime? LastPollUtc { get; set; }
    public DateTime? NextPollUtc { get; set; }
    public bool PollRunning { get; set; }
    public int JobCount { get; set; }
    public int ProblemCount { get; set; }
    public int RunningCount { get; set; }
    public int SourcesDown { get; set; }
    public string Machine { get; set; } = "";
    /// <summary>Service-level notes: partial enumeration (e.g. not elevated), job cap reached.</summary>
    public List<string> Problems { get; set; } = new();
    /// <summary>Null when licensing is not wired.</summary>
    public ServerPlanInfo? Plan { get; set; }
}

public sealed class MeInfo
{
    public string Account { get; set; } = "";
    public bool CanRead { get; set; }
    public bool CanChange { get; set; }
    public bool CanChangeServers { get; set; }
    public string Explanation { get; set; } = "";
}

public sealed class AuditEntry
{
    public long Id { get; set; }
    public DateTime AtUtc { get; set; }
    public string Account { get; set; } = "";
    public string Action { get; set; } = "";
    public string Detail { get; set; } = "";
}

public sealed class TestResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public List<string> Lines { get; set; } = new();
}

public sealed record ApiError(string Error);

/// <summary>Fixed names and the local API address shared by the service and its clients.</summary>
public static class ServiceDefaults
{
    /// <summary>Windows service name (install, SCM, event log, web root path).</summary>
    public const string ServiceName = "TaskPier";
    /// <summary>Must match the port the service listens on.</summary>
    public const int ApiPort = 56010;
    /// <summary>
    /// Built from ApiPort, so changing the port moves every client with it. It binds to loopback
    /// only.
    /// </summary>
    public static string ApiBaseUrl => $"http://127.0.0.1:{ApiPort}";
    /// <summary>Identifying header the service requires (CSRF guard).</summary>
    public const string ClientHeader = "X-TaskPier";
    public const string UsersGroup = "TaskPier Users";
    public const string AdminsGroup = "TaskPier Admins";
}

/// <summary>Everything the operator configures; lives in ProgramData, shared by service and admin UI.</summary>
public sealed class TaskPierSettings
{
    /// <summary>
    /// Version of the settings file layout, starting at 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public PollSettings Poll { get; set; } = new();
    public RuleSettings Rules { get; set; } = new();
    public List<ServerConfig> Servers { get; set; } = new();
    /// <summary>
    /// Matched to jobs through JobOverride.JobKey.
    /// </summary>
    public List<JobOverride> Overrides { get; set; } = new();
    public AlertSettings Alerts { get; set; } = new();
    /// <summary>Written by the installer, read once into the store, then cleared from here.</summary>
    public UnattendedLicense? License { get; set; }
}

public sealed class PollSettings
{
    /// <summary>
    /// At 120 seconds a poll cycle starts every two minutes.
    /// </summary>
    public int IntervalSeconds { get; set; } = 120;
    public int MaxParallelServers { get; set; } = 4;
    /// <summary>
    /// Must exceed SqlConnectTimeoutSeconds (default 10) so a dead SQL host fails inside the
    /// per-server budget.
    /// </summary>
    public int ServerTimeoutSeconds { get; set; } = 90;
    /// <summary>SQL Agent login timeout. sqlserver(1433) opens in ms when reachable, so this only
    /// bounds a genuinely unreachable host — and must leave room inside ServerTimeoutSeconds.</summary>
    public int SqlConnectTimeoutSeconds { get; set; } = 10;
    /// <summary>Per-query timeout for the SQL Agent msdb queries.</summary>
    public int SqlCommandTimeoutSeconds { get; set; } = 30;
    public int RetentionDays { get; set; } = 90;
}

public sealed class RuleSettings
{
    /// <summary>Scheduler success codes.</summary>
    public List<string> SuccessCodes { get; set; } = new();
    /// <summary>Grace past the scheduled next-run time before "missed".</summary>
    public int MissedGraceMinutes { get; set; }
    /// <summary>Running job over this many minutes = "overrun"; never below 1. Most real nightly
    /// jobs run for hours, so a flat floor would be noise.</summary>
    public int OverrunMinutes { get; set; }
    /// <summary>Measure each job against its OWN recent expected duration (completed-run median ×
    /// factor). OverrunMinutes stays the ceiling; the median is a floor under the trigger.</summary>
    public bool OverrunUseMedian { get; set; }
    /// <summary>Median multiple that counts as an overrun.</summary>
    public double OverrunMedianFactor { get; set; }
    /// <summary>Fewer completed runs than this = no median floor (OverrunMinutes alone decides).</summary>
    public int OverrunMedianMinRuns { get; set; }
    /// <summary>The median floor's absolute minimum, in minutes — a median is relative, so a
    /// short job's median is short.</summary>
    public int OverrunMedianFloorMinutes { get; set; }
    /// <summary>Consecutive failed/stale polls before a server's jobs are called "down".</summary>
    public int UnreachableAfterPolls { get; set; }
}

/// <summary>One monitored server, its name kept as typed.</summary>
public sealed class ServerConfig
{
    public string Name { get; set; } = "";
    /// <summary>This computer.</summary>
    public static ServerConfig Local() => new() { Name = "localhost" };

    /// <summary>True for anywhere this computer answers as — "." "(local)" 127.0.0.1 ::1
    /// "localhost" its machine name or its own dns name. Contextual like ".": the same
    /// characters aim somewhere else on another computer.</summary>
    public static bool IsLocalName(string? name)
    {
        // Null and whitespace-only names count as not local.
        var n = (name ?? "").Trim();
        if (n.Length == 0) return false;
        // Literal forms are matched ordinally and case-sensitively. Only "localhost", the machine
        // name and the dns name ignore case.
        if (n is "." or "(local)" or "127.0.0.1" or "::1"
            || n.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || n.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
        // Checked last because the first read of LocalFqdn queries the network configuration.
        return n.Equals(LocalFqdn.Value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>This computer's own dns name, read once.</summary>
    static readonly Lazy<string> LocalFqdn = new(() => {
        try {
            var p = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            // Without a domain suffix the bare host name is used, so this may equal MachineName
            // and add no new match.
            return string.IsNullOrEmpty(p.DomainName) ? p.HostName : p.HostName + "." + p.DomainName;
        } catch (System.Net.NetworkInformation.NetworkInformationException) {
            return Environment.MachineName;   // no network metadata: the machine name is the truth
        }
    });

    /// <summary>How a server is SHOWN. "localhost" reads like a foreign box — it is this
    /// computer, so the name is the machine's own, named its way. Display only: the
    /// saved name is untouched, because it decides what is asked and how.</summary>
    public static string DisplayName(string? server)
        => string.Equals(server?.Trim(), "localhost", StringComparison.OrdinalIgnoreCase)
            ? Environment.MachineName + " (this computer)" : server ?? "";
    /// <summary>
    /// New servers start enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Task Scheduler via RPC. Ships on; the operator turns it off here.</summary>
    public bool ReadTaskScheduler { get; set; } = true;
    public bool IncludeMicrosoftTasks { get; set; }
    public string? Notes { get; set; }
    public List<SqlInstanceConfig> SqlInstances { get; set; } = new();
}

public sealed class SqlInstanceConfig
{
    public string Instance { get; set; } = "";          // "" = default instance
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Encrypt and TrustServerCertificate both default on, so encrypted connections succeed against
    /// self-signed certificates.
    /// </summary>
    public bool TrustServerCertificate { get; set; } = true;
    public bool Encrypt { get; set; } = true;
}

public sealed class JobOverride
{
    /// <summary>
    /// Must be the exact JobKeys.For output, because keys are lower-cased and an ordinal match with
    /// mixed case would miss.
    /// </summary>
    public string JobKey { get; set; } = "";            // host|source|instance|jobId, lower-case
    public string? JobName { get; set; }                // for display
    public bool Ignore { get; set; }
    public int? OverrunMinutes { get; set; }
    public int? GraceMinutes { get; set; }
    /// <summary>
    /// True when the override changes nothing, since neither Ignore nor any number is set.
    /// </summary>
    public bool IsEmpty => !Ignore && OverrunMinutes is null && GraceMinutes is null;
}

public sealed class AlertSettings
{
    public bool Enabled { get; set; } = true;
    public EmailChannelSettings Email { get; set; } = new();
    public WebhookChannelSettings Teams { get; set; } = new();
    public WebhookChannelSettings Slack { get; set; } = new();
    public WebhookChannelSettings Webhook { get; set; } = new();
    /// <summary>Re-alert cadence for a still-open problem. 0 = notify once, the moment it opens.</summary>
    public int ReminderHours { get; set; }
    /// <summary>
    /// When on, a closing problem also sends a notice.
    /// </summary>
    public bool SendRecovered { get; set; } = true;
}

public sealed class EmailChannelSettings
{
    public string Host { get; set; } = "";
    /// <summary>
    /// Port 587 pairs with the StartTls default.
    /// </summary>
    public int Port { get; set; } = 587;
    public EmailSecurity Security { get; set; } = EmailSecurity.StartTls;
    public string UserName { get; set; } = "";
    public SecretField Password { get; set; } = new();
    public string From { get; set; } = "";
    public List<string> To { get; set; } = new();
    /// <summary>
    /// Email starts disabled even though AlertSettings.Enabled defaults true, so nothing is sent
    /// until a channel is turned on.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>True when the edited settings point at a DIFFERENT mail server or login than the
    /// saved ones, so a saved password must not be carried over. Host and user name are compared
    /// trimmed and case-insensitively.</summary>
    public static bool ServerChanged(EmailChannelSettings saved, EmailChannelSettings edited)
        => !string.Equals((saved.Host ?? "").Trim(), (edited.Host ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
        || saved.Port != edited.Port
        || saved.Security != edited.Security
        || !string.Equals((saved.UserName ?? "").Trim(), (edited.UserName ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
}

public sealed class WebhookChannelSettings
{
    public SecretField Url { get; set; } = new();
    public bool Enabled { get; set; }
}

/// <summary>
/// Write-only on the wire: Get returns Hint/IsSet, Put sends NewValue. The service layer converts
/// Protected ⇄ NewValue. Deliberately no implicit string conversion — a web URL embeds its key in
/// the path.
/// </summary>
public sealed class SecretField
{
    /// <summary>
    /// Holds the stored protected bytes. The wire uses Hint, IsSet and NewValue instead.
    /// </summary>
    public string? Protected { get; set; }   // base64 — string for JSON friendliness
    public string? Hint { get; set; }        // display-only, e.g. "…done"
    public bool IsSet { get; set; }
    /// <summary>
    /// Null means keep what is saved. A non-null value replaces it.
    /// </summary>
    public string? NewValue { get; set; }    // set = change it; null = leave alone
}

/// <summary>Unattended license key handoff from the installer.</summary>
public sealed class UnattendedLicense
{
    public string? Email { get; set; }
    public string? Key { get; set; }
}

public sealed class RulesUpdate
{
    public PollSettings Poll { get; set; } = new();
    public RuleSettings Rules { get; set; } = new();
}

/// <summary>License requests the UI and CLI send.</summary>
public sealed record LicenseActivateRequest(string LicenseKey, string? Email = null);
public sealed record LicenseTrialRequest(string? Email = null);
/// <summary>Raw license file text.</summary>
public sealed record LicenseImportRequest(string Content);

/// <summary>
/// When Settings is null, only the channel is given.
/// </summary>
public sealed class AlertTestRequest
{
    public AlertChannel Channel { get; set; }
    /// <summary>Test the values being edited, not what's saved.</summary>
    public AlertSettings? Settings { get; set; }
}

public enum AlertChannel { Email, Teams, Slack, Webhook }

public enum EmailSecurity { None, StartTls, SslOnConnect }
public enum JobSource { TaskScheduler, SqlAgent }
public enum RunOutcome { Unknown, NeverRun, Running, Succeeded, Failed, Canceled, Retry }

/// <summary>Shared JSON serializer settings: enums as strings, camelCase.</summary>
public static class TaskPierJson
{
    /// <summary>
    /// The Web defaults give camelCase names and case-insensitive reads. The enum converter writes
    /// names rather than numbers, so renaming an enum member changes the JSON.
    /// </summary>
    private static JsonSerializerOptions Create(bool indented) => new(JsonSerializerDefaults.Web)
    {
        WriteIndented = indented,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Both instances are shared and reused. System.Text.Json locks options after first use, so
    /// they must not be modified.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = Create(false);
    public static JsonSerializerOptions Indented { get; } = Create(true);

    /// <summary>Clone through this wire's own shape.</summary>
    public static T Clone<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Options), Options)!;
}

/// <summary>Shared route constants so the clients and the service can't drift apart.</summary>
public static class ApiRoutes
{
    public const string Health = "/api/health";
    public const string Me = "/api/me";
    public const string Summary = "/api/summary";
    public const string PollNow = "/api/poll";
    public const string Jobs = "/api/jobs";
    public const string JobHistory = "/api/jobs/history";
    public const string JobOverride = "/api/jobs/override";
    public const string Settings = "/api/settings";
    public const string SettingsServers = "/api/settings/servers";
    public const string SettingsRules = "/api/settings/rules";
    public const string SettingsAlerts = "/api/settings/alerts";
    public const string ServerStatus = "/api/servers/status";
    public const string ServerTest = "/api/servers/test";
    public const string AlertTest = "/api/alerts/test";
    public const string Audit = "/api/audit";
    public const string LicenseStatus = "/api/license/status";
    public const string LicenseActivate = "/api/license/activate";
    public const string LicenseImport = "/api/license/import";
    public const string LicenseTrial = "/api/license/trial";
}
