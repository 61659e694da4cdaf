using SOLMEVIO.Tools;
using TaskPier.Core;
using TaskPier.Core.Plans;
using TaskPier.Shared;

namespace TaskPier;

/// <summary>
/// The one licence of this computer, held by the service. Everything that may check jobs asks here;
/// the licence server decides, through the maker's licensing client.
/// </summary>
internal static class Licensing
{
    private static readonly object Gate = new();
    private static AppLicense? _license;
    private static string _status = "The license has not been checked yet.";
    private static bool _unattendedRead;

    /// <summary>The installer's key from the settings.</summary>
    public static Func<UnattendedLicense?> Unattended { get; set; } = () => null;

    private static string Computer => Environment.MachineName;

    /// <summary>A licence or trial is active and not expired.</summary>
    public static bool IsAllowed
    {
        get { lock (Gate) return _license is { } l && (l.Expires is not { } end || end > DateTime.UtcNow); }
    }

    public static bool MonitoringAllowed() => IsAllowed;

    public static string StatusText() { lock (Gate) return _status; }

    /// <summary>The licence worker's first pass has finished, whatever its outcome.</summary>
    public static bool StartupCheckDone { get; private set; }

    public static void MarkStartupCheckDone() => StartupCheckDone = true;

    public static int? ServerLimit() => Plan().Limit;

    /// <summary>The plan and its server limit (null: no limit). Without a licence, the smallest plan's
    /// limit still bounds the server list.</summary>
    public static (PlanKind Kind, int? Limit) Plan()
    {
        AppLicense? license;
        lock (Gate) license = _license;
        if (license is null || !IsAllowed) return (PlanKind.NotLicensed, ServerPlan.SmallestPlan);
        var limit = ServerPlan.ParseLimit(license.Features.TryGetValue(LicenseInfo.MaxServersFeature, out var f) ? f : null, out _);
        return (license.IsTrial ? PlanKind.Trial : limit is null ? PlanKind.Unlimited : PlanKind.Limited, limit);
    }

    /// <summary>What /api/license/status answers, in the licence screen's terms.</summary>
    public static LicenseSnapshot Snapshot()
    {
        AppLicense? l;
        lock (Gate) l = _license;
        var allowed = IsAllowed;
        var state = l is null ? "NotLicensed"
            : l.IsTrial ? (allowed ? "Trial" : "TrialExpired")
            : allowed ? "Licensed" : "Expired";
        string? warning = allowed && l?.Expires is { } end && end - DateTime.UtcNow < TimeSpan.FromDays(14)
            ? $"The {(l.IsTrial ? "trial" : "license")} ends on {end.ToLocalTime():yyyy-MM-dd}."
            : null;
        return new LicenseSnapshot(StatusText(), state, warning, Computer,
            l is null ? null : new LicenseDetails(LicenseInfo.DisplayName, l.LicensedTo, l.Customer, l.Type,
                l.Issued, l.Expires, l.Computer, Api.Endpoints.Version),
            CanStartTrial: l is null, HasPurchasedLicense: l is { IsTrial: false });
    }

    /// <summary>Resolves the licence: the installer's key once, else the licence file this computer holds.</summary>
    public static async Task<bool> EnsureLicensedAsync()
    {
        if (!_unattendedRead)
        {
            _unattendedRead = true;
            if (Unattended() is { Key: { Length: > 0 } key } unattended)
            {
                var (ok, _) = await ActivateAsync(key.Trim(), unattended.Email);
                if (ok) return true;
            }
        }
        if (!File.Exists(DataPaths.LicenseFile))
        {
            lock (Gate) { if (_license is null) _status = "No license is installed on this computer."; }
            return IsAllowed;
        }
        var content = await File.ReadAllTextAsync(DataPaths.LicenseFile);
        Apply(await AppLicenseCore.RecheckAsync(LicenseInfo.ProductKey, content, Computer), recheck: true);
        return IsAllowed;
    }

    public static async Task<(bool ok, string? error)> ActivateAsync(string key, string? email)
        => Apply(await AppLicenseCore.ActivateAsync(LicenseInfo.ProductKey, key, email ?? "", Computer));

    public static Task<(bool ok, string? error)> ImportLicenseAsync(string content)
        => Task.FromResult(Apply(AppLicenseCore.CheckLicenseFile(LicenseInfo.ProductKey, content, Computer)));

    public static async Task<(bool ok, string? error)> StartTrialAsync(string? email)
        => Apply(await AppLicenseCore.StartTrialAsync(LicenseInfo.ProductKey, email ?? "", Computer, LicenseInfo.TrialDays));

    /// <summary>Takes the licence server's answer: an accepted licence is kept in the licence file. A
    /// refused re-check leaves no licence; a refused user action leaves a licence in force as it was.
    /// Either way the refusal says why.</summary>
    internal static (bool ok, string? error) Apply(LicenseAnswer answer, bool recheck = false)
    {
        if (answer.Accepted && answer.License is { } license)
        {
            if (answer.FileContent is { } content) File.WriteAllText(DataPaths.LicenseFile, content);
            lock (Gate)
            {
                _license = license;
                _status = $"Licensed to {license.LicensedTo}" + (license.Expires is { } end ? $" until {end.ToLocalTime():yyyy-MM-dd}." : ".");
            }
            return (true, null);
        }
        var reason = answer.Reason ?? "The licensing server refused.";
        lock (Gate)
        {
            if (recheck) _license = null;
            if (!IsAllowed) _status = reason;
        }
        return (false, reason);
    }
}

internal sealed record LicenseDetails(string Application, string LicensedTo, string? Customer, string Type,
    DateTime Issued, DateTime? Expires, string Computer, string AppVersion);

internal sealed record LicenseSnapshot(string Text, string State, string? ExpiryWarning, string Computer,
    LicenseDetails? Details, bool CanStartTrial, bool HasPurchasedLicense);
