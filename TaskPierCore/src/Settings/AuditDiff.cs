using TaskPier.Shared;

namespace TaskPier.Core.Settings;

/// <summary>Phrasing for the administration audit trail.</summary>
/// <remarks>
/// Every save writes a <c>settings.change</c> row. Its detail carries the
/// actual before-and-after values, in the same shape the job-override
/// changes use.
///
/// Mail and Teams URLs are credentials — a Teams webhook URL is the whole
/// authorisation for that channel. They never reach an audit row: the
/// diff says only that the value changed. The Slack <i>Bot</i> token gets
/// the same treatment. The Slack channel is not hidden — it is a
/// destination, not a credential.
/// </remarks>
public static partial class AuditDiff
{
    public const string NoChange = "no change";

    /// <summary>
    /// True when a detail string describes no real change. Two shapes
    /// qualify. A section diff — servers, rules, alerts, an override — ends
    /// <c>: no change</c>. A save with nothing to report is exactly
    /// <see cref="NoChange"/>. Blank detail is no change as well. These
    /// describe a save that changed nothing a reader would want to see, so
    /// the Administration trail can keep those rows and still hide them by
    /// default.
    /// </summary>
    public static bool IsNoChange(string? detail)
        => string.IsNullOrWhiteSpace(detail)
            || detail.EndsWith(": " + NoChange, StringComparison.Ordinal)
            || detail == NoChange;

    /// <summary>Servers, matched by name: additions, removals, and what changed on each.</summary>
    public static string Servers(IReadOnlyList<ServerConfig> before, IReadOnlyList<ServerConfig> after)
    {
        var parts = new List<string>();
        // ToDictionary throws on two servers whose names differ only by case, so the server list
        // must already be unique under a case-insensitive name.
        var old = before.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
        var now = after.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);

        // Additions come first, then removals, then per-server edits; a renamed server shows as
        // one added and one removed, not as an edit.
        foreach (var name in now.Keys.Where(n => !old.ContainsKey(n)))
            parts.Add($"added {name} ({Describe(now[name])})");
        foreach (var name in old.Keys.Where(n => !now.ContainsKey(n)))
            parts.Add($"removed {name}");

        // Only servers present on both sides reach here, and a server whose fields all match adds
        // nothing, so an untouched list yields NoChange.
        foreach (var name in now.Keys.Where(old.ContainsKey))
        {
            var changes = new List<string>();
            var o = old[name];
            var n = now[name];
            if (o.Enabled != n.Enabled) changes.Add(n.Enabled ? "enabled" : "disabled");
            if (o.ReadTaskScheduler != n.ReadTaskScheduler)
                changes.Add($"Task Scheduler {(n.ReadTaskScheduler ? "on" : "off")}");
            if (o.IncludeMicrosoftTasks != n.IncludeMicrosoftTasks)
                changes.Add($"\\Microsoft\\ tasks {(n.IncludeMicrosoftTasks ? "included" : "skipped")}");

            // SQL instances are matched by name ignoring case, and a duplicate instance name on
            // one server throws just as a duplicate server name does.
            var oldInstances = o.SqlInstances.ToDictionary(i => i.Instance, StringComparer.OrdinalIgnoreCase);
            var nowInstances = n.SqlInstances.ToDictionary(i => i.Instance, StringComparer.OrdinalIgnoreCase);
            foreach (var added in nowInstances.Keys.Where(k => !oldInstances.ContainsKey(k)))
                changes.Add($"SQL instance {added} added");
            foreach (var removed in oldInstances.Keys.Where(k => !nowInstances.ContainsKey(k)))
                changes.Add($"SQL instance {removed} removed");
            foreach (var key in nowInstances.Keys.Where(oldInstances.ContainsKey))
            {
                if (oldInstances[key].Enabled != nowInstances[key].Enabled)
                    changes.Add($"SQL instance {key} {(nowInstances[key].Enabled ? "enabled" : "disabled")}");
                if (oldInstances[key].TrustServerCertificate != nowInstances[key].TrustServerCertificate)
                    changes.Add($"{key} trust certificate {(nowInstances[key].TrustServerCertificate ? "on" : "off")}");
                if (oldInstances[key].Encrypt != nowInstances[key].Encrypt)
                    changes.Add($"{key} encrypt {(nowInstances[key].Encrypt ? "on" : "off")}");
            }

            // Null and empty notes compare equal, and only the fact of a change is recorded, not
            // the text.
            if ((o.Notes ?? "") != (n.Notes ?? "")) changes.Add("notes changed");
            if (changes.Count > 0) parts.Add($"{name}: {string.Join(", ", changes)}");
        }

        return parts.Count == 0 ? NoChange : string.Join("; ", parts);
    }

    /// <summary>
    /// Takes old and new poll and rule settings as separate pairs, so argument order matters: the
    /// old pair first, then the new one.
    /// </summary>
    public static string Rules(PollSettings oldPoll, RuleSettings oldRules, PollSettings newPoll, RuleSettings newRules)
    {
        var parts = new List<string>();
        // Default equality per type: a double factor of 1.5 against 1.50 is no change, while 1.5
        // against 1.6 reads "median factor 1.5 -> 1.6".
        void diff<T>(string name, T o, T n)
        {
            if (!EqualityComparer<T>.Default.Equals(o, n)) parts.Add($"{name} {Str(o)} -> {Str(n)}");
        }

        diff("poll interval (s)", oldPoll.IntervalSeconds, newPoll.IntervalSeconds);
        diff("parallel servers", oldPoll.MaxParallelServers, newPoll.MaxParallelServers);
        diff("server timeout (s)", oldPoll.ServerTimeoutSeconds, newPoll.ServerTimeoutSeconds);
        diff("SQL connect timeout (s)", oldPoll.SqlConnectTimeoutSeconds, newPoll.SqlConnectTimeoutSeconds);
        diff("SQL command timeout (s)", oldPoll.SqlCommandTimeoutSeconds, newPoll.SqlCommandTimeoutSeconds);
        diff("retention (days)", oldPoll.RetentionDays, newPoll.RetentionDays);
        // Codes are compared as one space-joined string, so the same codes in another order count
        // as a change: "0 1" -> "1 0".
        diff("success codes", string.Join(" ", oldRules.SuccessCodes), string.Join(" ", newRules.SuccessCodes));
        diff("missed grace (min)", oldRules.MissedGraceMinutes, newRules.MissedGraceMinutes);
        diff("overrun (min)", oldRules.OverrunMinutes, newRules.OverrunMinutes);
        diff("median rule", oldRules.OverrunUseMedian, newRules.OverrunUseMedian);
        diff("median factor", oldRules.OverrunMedianFactor, newRules.OverrunMedianFactor);
        diff("median min runs", oldRules.OverrunMedianMinRuns, newRules.OverrunMedianMinRuns);
        diff("median floor (min)", oldRules.OverrunMedianFloorMinutes, newRules.OverrunMedianFloorMinutes);
        diff("unreachable after polls", oldRules.UnreachableAfterPolls, newRules.UnreachableAfterPolls);

        return parts.Count == 0 ? NoChange : string.Join("; ", parts);
    }

    /// <summary>
    /// Secret values never reach this diff; the caller passes only labels of secrets that changed,
    /// and each label becomes "label changed".
    /// </summary>
    public static string Alerts(AlertSettings o, AlertSettings n, IReadOnlyList<string> secretsChanged)
    {
        var parts = new List<string>();
        if (o.Enabled != n.Enabled) parts.Add($"alerts {(n.Enabled ? "on" : "off")}");
        if (o.SendRecovered != n.SendRecovered) parts.Add($"recovered messages {(n.SendRecovered ? "on" : "off")}");
        if (o.ReminderHours != n.ReminderHours) parts.Add($"reminder hours {o.ReminderHours} -> {n.ReminderHours}");

        if (o.Email.Enabled != n.Email.Enabled) parts.Add($"email {(n.Email.Enabled ? "on" : "off")}");
        // Host, port and security are reported together as the new endpoint whenever any one of
        // them differs.
        if (o.Email.Host != n.Email.Host || o.Email.Port != n.Email.Port || o.Email.Security != n.Email.Security)
            parts.Add($"mail server {n.Email.Host}:{n.Email.Port} ({n.Email.Security})");
        if (o.Email.UserName != n.Email.UserName) parts.Add($"mail user {Str(n.Email.UserName)}");
        if (o.Email.From != n.Email.From) parts.Add($"from {n.Email.From}");
        // Recipients compare case-insensitively and in order, so reordering the same addresses is
        // reported as a change.
        if (!o.Email.To.SequenceEqual(n.Email.To, StringComparer.OrdinalIgnoreCase))
            parts.Add($"recipients {string.Join(", ", n.Email.To)}");

        // Only the enabled flag of Teams, Slack and webhook is diffed here; their URLs and token
        // are reported only through secretsChanged.
        if (o.Teams.Enabled != n.Teams.Enabled) parts.Add($"Teams {(n.Teams.Enabled ? "on" : "off")}");
        if (o.Slack.Enabled != n.Slack.Enabled) parts.Add($"Slack {(n.Slack.Enabled ? "on" : "off")}");
        if (o.Webhook.Enabled != n.Webhook.Enabled) parts.Add($"webhook {(n.Webhook.Enabled ? "on" : "off")}");

        foreach (var label in secretsChanged) parts.Add($"{label} changed");

        return parts.Count == 0 ? NoChange : string.Join("; ", parts);
    }

    /// <summary>
    /// Compares rendered descriptions, not fields, so a null before and an empty override both read
    /// "none" and count as equal.
    /// </summary>
    public static string Override(JobOverride? before, JobOverride after)
    {
        static string describe(JobOverride? o)
        {
            if (o is null || o.IsEmpty) return "none";
            return string.Join(", ", new[]
            {
                o.Ignore ? "ignored" : null,
                o.OverrunMinutes is int r ? $"overrun {r} min" : null,
                o.GraceMinutes is int g ? $"grace {g} min" : null,
            }.Where(x => x is not null));
        }

        var b = describe(before);
        var a = describe(after);
        // The job is labelled by name when present, falling back to its key, and a no-change
        // result ends ": no change" so IsNoChange picks it up.
        return a == b ? $"{after.JobName ?? after.JobKey}: {NoChange}" : $"{after.JobName ?? after.JobKey}: {b} -> {a}";
    }

    private static string Describe(ServerConfig s)
    {
        var bits = new List<string>();
        if (s.ReadTaskScheduler) bits.Add("Task Scheduler");
        if (s.SqlInstances.Count > 0) bits.Add("SQL " + string.Join(", ", s.SqlInstances.Select(i => i.Instance)));
        if (!s.Enabled) bits.Add("disabled");
        // A server with neither Task Scheduler nor SQL instances and still enabled is shown as
        // "nothing to read".
        return bits.Count == 0 ? "nothing to read" : string.Join(", ", bits);
    }
}
