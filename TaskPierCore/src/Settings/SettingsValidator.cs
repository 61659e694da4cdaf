/*
 * Checks settings before they are saved and returns the first reason they cannot work as plain
 * text, or null. Validate runs over settings the store has already normalized. It checks server
 * and SQL instance names, the success codes, the email channel when it is on, and that each
 * enabled webhook channel has a stored URL. ValidateIncomingUrls checks only URLs newly typed in
 * the alert editor. IsEmail backs the address checks.
 */
using MimeKit;
using TaskPier.Core.Alerting;
using TaskPier.Core.WindowsTasks;
using TaskPier.Shared;

namespace TaskPier.Core.Settings;

/// <summary>
/// Rejects a settings edit that could not work, so the administrator finds out at save time rather than when
/// the first alert fails to send.
/// </summary>
public static class SettingsValidator
{
    /// <summary>Returns a plain-language reason an edit cannot be saved, or null when it can.</summary>
    public static string? Validate(TaskPierSettings s)
    {
        // Case-insensitive, so "sql01" after "SQL01" counts as the same server and is refused as
        // listed twice.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var server in s.Servers)
        {
            // Name is non-null and trimmed only because Normalize ran first and dropped blank
            // names, so only an inner space is left to catch here.
            if (server.Name.Any(char.IsWhiteSpace))
                return $"The server name \"{server.Name}\" contains a space. Use its DNS name, for example SQL01.corp.local.";
            if (server.Name.Contains('\\') || server.Name.Contains('/'))
                return $"\"{server.Name}\" is not a computer name. Put SQL Server instances (SERVER\\INSTANCE) in the server's SQL instance list.";
            if (!names.Add(server.Name))
                return $"The server \"{server.Name}\" is listed twice.";

            var instances = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var instance in server.SqlInstances)
            {
                // These characters belong to connection-string syntax, so a value such as
                // "SQL01;Database=x" is refused.
                if (instance.Instance.Contains(';') || instance.Instance.Contains('='))
                    return $"\"{instance.Instance}\" is not an instance name (give only SERVER, SERVER\\INSTANCE or SERVER,PORT).";
                if (!instances.Add(instance.Instance))
                    return $"The SQL instance \"{instance.Instance}\" is listed twice on {server.Name}.";
            }
        }

        // Each check returns at once, so a save reports only the first problem found.
        foreach (var code in s.Rules.SuccessCodes)
            if (!TaskResultCodes.TryParse(code, out _))
                return $"\"{code}\" is not a result code. Write it as hex (0x0, 0x1) or as a decimal number.";

        // Alerts.
        var email = s.Alerts.Email;
        if (email.Enabled)
        {
            if (string.IsNullOrWhiteSpace(email.Host))
                return "Email alerts are on but no mail server is set.";
            // Both ends are inclusive: 0 and 70000 fail, 25 and 65535 pass.
            if (!(email.Port is > 0 and <= 65535))
                return "The mail server port must be between 1 and 65535.";
            if (!IsEmail(email.From))
                return "Email alerts need a valid From address.";
            if (email.To.Count == 0)
                return "Email alerts need at least one recipient.";
            foreach (var to in email.To)
                if (!IsEmail(to))
                    return $"\"{to}\" is not a valid email address.";

            // Sign-in details that cannot work are refused at save time.
            if (EmailAlertSender.SignInRefusal(email) is { } signInProblem)
                return signInProblem;
        }

        foreach (var (kind, channel) in new[]
                 {
                     (AlertChannel.Teams, s.Alerts.Teams),
                     (AlertChannel.Slack, s.Alerts.Slack),
                     (AlertChannel.Webhook, s.Alerts.Webhook),
                 })
        {
            // Checks the protected value, so an enabled channel passes when its URL was kept from
            // an earlier save; an empty protected value means no URL.
            if (channel.Enabled && string.IsNullOrEmpty(channel.Url.Protected))
                return $"{kind} alerts are on but no webhook URL is set.";
        }
        return null;
    }

    /// <summary>Validates only what the administrator just typed; a stored URL was vetted when it was saved.</summary>
    public static string? ValidateIncomingUrls(AlertSettings incoming)
    {
        foreach (var (channel, value) in new[]
                 {
                     (AlertChannel.Teams, incoming.Teams),
                     (AlertChannel.Slack, incoming.Slack),
                     (AlertChannel.Webhook, incoming.Webhook),
                 })
        {
            // A null or blank NewValue means the URL was not retyped, so it is skipped.
            var url = value?.Url?.NewValue?.Trim();
            if (string.IsNullOrEmpty(url))
                continue;

            if (!WebhookUrls.IsAllowed(channel, url, out var invalidReason))
                return invalidReason;
        }
        return null;
    }

    public static bool IsEmail(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return false;
        try
        {
            return MailboxAddress.TryParse(s.Trim(), out var address) && address.Address.Contains('@') &&
                   address.Address.Split('@')[1].Contains('.');
        }
        catch (Exception)
        {
            // Any exception from parsing counts as an invalid address instead of failing the save.
            return false;
        }
    }
}
