/*
 * Turns alert items into an AlertMessage, a subject line plus a plain-text body, with the same
 * wording on every channel. Build handles the per-subject items from the decider, Health and
 * PlanLimit each wrap a single item about TaskPier itself, and Test builds the test message. The
 * bodies from Build, Health and PlanLimit open with the machine name and the time in the given
 * zone (local by default) and close with the same read-only footer. Word, Title, Label and Time
 * are shared, so one subject reads the same in the subject line and the body.
 */
using System.Text;
using TaskPier.Shared;

namespace TaskPier.Core.Alerting;

/// <summary>Turns alert decisions into the exact words every channel sends.</summary>
public static class AlertFormatter
{
    public static AlertMessage Build(IReadOnlyList<AlertItem> items, DateTime nowUtc,
        TimeZoneInfo? zone = null, string? machine = null)
    {
        zone ??= TimeZoneInfo.Local;
        machine ??= Environment.MachineName;
        // These counts feed the summary subject used when there is more than one item; for
        // example, two problems, one reminder and one recovery give "TaskPier: 2 problems, 1 still
        // failing, 1 recovered".
        int problems = items.Count(i => i.Kind == AlertItemKind.Problem);
        int reminders = items.Count(i => i.Kind == AlertItemKind.Reminder);
        int recovered = items.Count(i => i.Kind == AlertItemKind.Recovered);
        var parts = new List<string>();
        if (problems > 0) parts.Add(problems == 1 ? "1 problem" : $"{problems} problems");
        if (reminders > 0) parts.Add(reminders == 1 ? "1 still failing" : $"{reminders} still failing");
        if (recovered > 0) parts.Add($"{recovered} recovered");
        // items[0] is read only when there is exactly one item. With zero items the summary branch
        // runs on an empty list and the subject is just "TaskPier: ".
        string subject = items.Count == 1
            ? "TaskPier: " + Word(items[0].Kind) + " - " + Title(items[0].Subject)
            : "TaskPier: " + string.Join(", ", parts);

        var sb = new StringBuilder();
        sb.AppendLine($"TaskPier on {machine}, {Time(nowUtc, zone)}");
        sb.AppendLine();
        // Kind sorts in enum order (Problem, Reminder, Recovered), so new problems come first.
        // Server and name are then compared case-insensitively, so the body order does not depend
        // on the order of evaluation.
        foreach (var item in items.OrderBy(i => i.Kind).ThenBy(i => i.Subject.Server, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Subject.Name, StringComparer.OrdinalIgnoreCase))
        {
            AppendItem(sb, item, zone);
            sb.AppendLine();
        }
        sb.AppendLine("Sent by TaskPier (read only: it never starts, stops or changes a job).");

        // TrimEnd drops the footer's trailing newline, and then exactly one newline is put back.
        return new AlertMessage
        {
            Subject = subject,
            Text = sb.ToString().TrimEnd() + Environment.NewLine,
            Items = items,
            CreatedUtc = nowUtc,
            Machine = machine,
        };
    }

    /// <summary>The message sent when the collector stops being able to evaluate anything (or starts again).</summary>
    public static AlertMessage Health(AlertItem item, DateTime nowUtc, TimeZoneInfo? zone = null, string? machine = null)
    {
        zone ??= TimeZoneInfo.Local;
        machine ??= Environment.MachineName;
        // Problem and Reminder both mean jobs are not being checked; only the Reminder wording
        // says "still".
        bool cantCheck = item.Kind != AlertItemKind.Recovered;
        var sb = new StringBuilder();
        sb.AppendLine($"TaskPier on {machine}, {Time(nowUtc, zone)}");
        sb.AppendLine();
        if (cantCheck)
        {
            sb.AppendLine(item.Kind == AlertItemKind.Reminder ? "TaskPier is still not checking jobs." : "TaskPier stopped checking jobs.");
            foreach (var p in item.Subject.Problems) sb.AppendLine($"  Why: {p.Text}");
            sb.AppendLine();
            sb.AppendLine("Until this is fixed, failed, missed or overrunning jobs are NOT reported. Open TaskPier from the tray on that computer to see what to do.");
        }
        else
        {
            sb.AppendLine("TaskPier is checking jobs again.");
        }
        sb.AppendLine();
        sb.AppendLine("Sent by TaskPier (read only: it never starts, stops or changes a job).");
        return new AlertMessage
        {
            Subject = cantCheck ? "TaskPier stopped checking jobs on " + machine : "TaskPier is checking jobs again on " + machine,
            Text = sb.ToString().TrimEnd() + Environment.NewLine,
            Items = [item],
            CreatedUtc = nowUtc,
            Machine = machine,
        };
    }

    /// <summary>Sent once when more servers are enabled than the license plan allows, and again when that changes.</summary>
    public static AlertMessage PlanLimit(AlertItem item, DateTime nowUtc, TimeZoneInfo? zone = null, string? machine = null)
    {
        zone ??= TimeZoneInfo.Local;
        machine ??= Environment.MachineName;
        bool limited = item.Kind != AlertItemKind.Recovered;
        // This fixed text is used for the body and subject when the item carries no problem text.
        string summary = item.Subject.Problems.FirstOrDefault()?.Text ?? "TaskPier is watching only some of the servers: plan limit";
        var sb = new StringBuilder();
        sb.AppendLine($"TaskPier on {machine}, {Time(nowUtc, zone)}");
        sb.AppendLine();
        if (limited)
        {
            sb.AppendLine(item.Kind == AlertItemKind.Reminder ? $"Still: {summary}." : $"{summary}.");
            sb.AppendLine();
            sb.AppendLine("More servers are enabled than the TaskPier license plan covers. Only the first servers in the list are checked; failed, missed or overrunning jobs on the others are NOT reported.");
            sb.AppendLine("Disable a server on the Servers tab, or upgrade at https://www.vendor.example/taskpier");
        }
        else
        {
            sb.AppendLine("TaskPier is watching all enabled servers again.");
        }
        sb.AppendLine();
        sb.AppendLine("Sent by TaskPier (read only: it never starts, stops or changes a job).");
        return new AlertMessage
        {
            Subject = limited ? $"{summary} ({machine})" : $"TaskPier is watching all servers again ({machine})",
            Text = sb.ToString().TrimEnd() + Environment.NewLine,
            Items = [item],
            CreatedUtc = nowUtc,
            Machine = machine,
        };
    }

    /// <summary>The message the "send test alert" command sends.</summary>
    public static AlertMessage Test(DateTime nowUtc, string? account = null, string? machine = null)
    {
        machine ??= Environment.MachineName;
        // A null, empty or whitespace account leaves out the " by ..." part. The test time always
        // uses the local zone.
        string by = string.IsNullOrWhiteSpace(account) ? "" : " by " + account;
        return new AlertMessage
        {
            Subject = "TaskPier: test alert",
            Text = $"This is a test alert from TaskPier on {machine}, sent{by} at {Time(nowUtc, TimeZoneInfo.Local)}. If you can read this, the channel works.",
            CreatedUtc = nowUtc,
            Machine = machine,
            IsTest = true,
        };
    }

    private static void AppendItem(StringBuilder sb, AlertItem item, TimeZoneInfo zone)
    {
        var s = item.Subject;
        sb.AppendLine($"{Word(item.Kind).ToUpperInvariant()}: {Title(s)}");
        sb.AppendLine($"  Server: {ServerConfig.DisplayName(s.Server)}");
        sb.AppendLine($"  Source: {s.SourceName}");
        // Only Task Scheduler jobs add their JobId in parentheses after the name.
        if (s.Job is { } job) sb.AppendLine($"  Job: {job.Name}{(job.Source == JobSource.TaskScheduler ? " (" + job.JobId + ")" : "")}");
        if (item.Kind == AlertItemKind.Recovered)
        {
            sb.AppendLine("  It is fine again.");
        }
        else
        {
            // The problem lines are skipped for a recovery, which has its own line; otherwise each
            // problem gets one line labelled by its kind.
            foreach (var p in s.Problems) sb.AppendLine($"  {Label(p.Kind)}: {p.Text}");
        }
        if (s.Job is { } j)
        {
            if (!string.IsNullOrWhiteSpace(j.LastResultText)) sb.AppendLine($"  Last result: {j.LastResultText}");
            // A multi-line job message is flattened and cut to 1000 characters, so the body stays
            // readable.
            if (!string.IsNullOrWhiteSpace(j.LastMessage)) sb.AppendLine($"  Message: {OneLine(j.LastMessage!, 1000)}");
            sb.AppendLine($"  Last run: {Time(j.LastRunUtc, zone)}   Next run: {Time(j.NextRunUtc, zone)}");
        }
    }

    private static string Title(AlertSubject s) => (s.Name.Length > 0 ? s.Name : s.SourceName) + " on " + ServerConfig.DisplayName(s.Server);

    private static string Word(AlertItemKind k) => k switch { AlertItemKind.Problem => "Problem", AlertItemKind.Reminder => "Still failing", _ => "Recovered" };

    /// <summary>
    /// Any ProblemKind not listed here, including future values, is labelled "Unreachable".
    /// </summary>
    private static string Label(ProblemKind k) => k switch
    {
        ProblemKind.Failed => "Failed",
        ProblemKind.Missed => "Missed",
        ProblemKind.Overrun => "Overrun",
        ProblemKind.NotChecking => "Not checking",
        ProblemKind.PlanLimit => "Plan limit",
        _ => "Unreachable",
    };

    internal static string Time(DateTime? utc, TimeZoneInfo zone)
    {
        // A missing time prints as "none", for example a job with no next run.
        if (utc is not { } u) return "none";
        // Forcing the UTC kind makes every input count as UTC, whatever its Kind.
        // ConvertTimeFromUtc throws on a Local-kind value.
        var asUtc = DateTime.SpecifyKind(u, DateTimeKind.Utc);
        var local = TimeZoneInfo.ConvertTimeFromUtc(asUtc, zone);
        // The offset is taken for that instant, so daylight saving is shown correctly. For
        // example, 14:30 UTC in a UTC-05:00 zone prints as "09:30 (UTC-05:00)" after the date.
        var off = zone.GetUtcOffset(asUtc);
        string sign = off < TimeSpan.Zero ? "-" : "+";
        // The TimeSpan format does not print a sign, so the sign is added separately and
        // Duration() supplies the absolute value.
        return $"{local.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)} (UTC{sign}{off.Duration():hh\\:mm})";
    }

    private static string OneLine(string s, int max)
    {
        // CR and LF each become a space before trimming, so "a\r\nb" becomes "a  b".
        s = s.Replace("\r", " ").Replace("\n", " ").Trim();
        // The cut text is max characters plus "...", so the result can be up to max + 3 characters
        // long.
        return s.Length > max ? s[..max] + "..." : s;
    }
}
