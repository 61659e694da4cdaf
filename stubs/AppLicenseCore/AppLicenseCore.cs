// Stand-in for the maker's licensing client (SOLMEVIO.Tools.AppLicenseCore) and the licence server
// behind it, which cannot be had here. Only the members TaskPier calls. The server it stands for
// always refuses: no key, licence file, setting, date or environment makes it accept.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SOLMEVIO.Tools;

/// <summary>A licence as the licence server grants it.</summary>
public sealed record AppLicense(string LicensedTo, string? Customer, string Type, bool IsTrial,
    DateTime Issued, DateTime? Expires, string Computer, IReadOnlyDictionary<string, string> Features);

/// <summary>The licence server's answer: the licence and the file text to keep, or the reason it refused.</summary>
public sealed record LicenseAnswer(bool Accepted, string? Reason, AppLicense? License = null, string? FileContent = null)
{
    internal static LicenseAnswer Refused(string reason) => new(false, reason);
}

public static class AppLicenseCore
{
    const string Unavailable = "the licensing server cannot be reached from this build, so it accepts no key, licence file or trial";

    public static Task<LicenseAnswer> ActivateAsync(string productKey, string licenseKey, string email, string computer)
        => Task.FromResult(LicenseAnswer.Refused($"The license key was not accepted: {Unavailable}."));

    public static Task<LicenseAnswer> StartTrialAsync(string productKey, string email, string computer, int days)
        => Task.FromResult(LicenseAnswer.Refused($"The {days}-day trial could not be started: {Unavailable}."));

    /// <summary>Checks a licence file's text; its signature can only be verified by the licence server.</summary>
    public static LicenseAnswer CheckLicenseFile(string productKey, string content, string computer)
        => LicenseAnswer.Refused(string.IsNullOrWhiteSpace(content)
            ? "The license file is empty."
            : $"The license file could not be verified: {Unavailable}.");

    /// <summary>Re-checks the licence this computer holds.</summary>
    public static Task<LicenseAnswer> RecheckAsync(string productKey, string content, string computer)
        => Task.FromResult(LicenseAnswer.Refused($"The license on this computer could not be confirmed: {Unavailable}."));

    public static bool IsValidEmail(string? email)
    {
        var e = (email ?? "").Trim();
        int at = e.IndexOf('@');
        return at > 0 && at == e.LastIndexOf('@') && !e.Any(char.IsWhiteSpace)
            && e.IndexOf('.', at) is int dot && dot > at + 1 && dot < e.Length - 1;
    }

    /// <summary>A server's raw answer as one readable line: markup dropped, spaces collapsed, kept short.</summary>
    public static string CleanError(string? text)
    {
        var plain = Regex.Replace(Regex.Replace(text ?? "", "<[^>]*>", " "), @"\s+", " ").Trim();
        if (plain.Length == 0) return "The licensing server gave no reason.";
        return plain.Length > 300 ? plain.Substring(0, 300) + "..." : plain;
    }
}
