using TaskPier.Core.WindowsTasks;
using TaskPier.Shared;

namespace TaskPier.Core.Rules;

public static partial class RuleEngine
{
    /// <summary>
    /// Whether the job's last run counts as a failure. For a scheduled task this uses the raw result
    /// code Task Scheduler reports.
    /// </summary>
    public static bool IsFailure(JobSnapshot job, IReadOnlySet<long> successCodes)
    {
        // A job that has never run cannot have failed.
        if (job.LastRunUtc is null)
        {
            return false;
        }

        if (job.Source == JobSource.SqlAgent)
        {
            // SQL Agent reports its own outcome.
            return job.LastOutcome is RunOutcome.Failed or RunOutcome.Canceled;
        }

        // A running task's last result is not final, and a task with no result code is not called
        // a failure.
        if (job.IsRunning || job.LastResultCode is not { } code)
        {
            return false;
        }

        // The code is compared as unsigned, so a negative HRESULT matches its hex form, e.g.
        // -2147024894 matches 0x80070002.
        return !successCodes.Contains((uint)code) && !TaskResultCodes.NeverFailure.Contains((uint)code);
    }

    /// <summary>
    /// The run time a job missed, or null if nothing is overdue. Considers both what TaskPier expected
    /// last poll and the scheduler's <c>NextRunTime</c>, and returns the earliest one whose grace has
    /// run out without the job having run since.
    /// </summary>
    public static DateTime? MissedRun(JobSnapshot job, JobTracking tracking, TimeSpan grace, DateTime nowUtc)
    {
        if (!job.Enabled)
        {
            return null;
        }

        DateTime? earliestOverdue = null;
        foreach (var expected in new[] { tracking.ExpectedRunUtc, job.NextRunUtc })
        {
            if (expected is not { } at)
            {
                continue;
            }

            // Grace is inclusive: with a 10:00 expected run and 5 min grace, 10:05 exactly is
            // still in grace and 10:05:01 is overdue.
            if (at + grace >= nowUtc)
            {
                continue; // Still within grace.
            }

            // The job ran at or after this expected time.
            if (job.LastRunUtc is { } ranAt && ranAt >= at - Slack)
            {
                continue;
            }

            if (earliestOverdue is null || at < earliestOverdue)
            {
                earliestOverdue = at;
            }
        }

        return earliestOverdue;
    }

    /// <summary>
    /// Rolls our own memory of a job forward one poll: what should run next, and whether the scheduler
    /// has counted a missed run since the last poll.
    /// </summary>
    public static JobTracking Track(JobTracking previous, JobSnapshot job, DateTime nowUtc,
        DateTime? previousReadUtc = null)
    {
        previous ??= JobTracking.Empty;
        var expected = AdvanceExpected(previous.ExpectedRunUtc, job, nowUtc);

        int? missedNow = job.Source == JobSource.TaskScheduler ? job.MissedRuns : null;
        var missedNoticed = previous.MissedNoticedUtc;
        // A miss is noticed only when the counter rises between two reads; the first read only
        // records a baseline.
        if (missedNow is not null && previous.MissedRunsSeen is { } before && missedNow > before)
        {
            // The counter went up: date the miss at the previous read, unless that lies in the future.
            missedNoticed = previousReadUtc is { } observed && observed <= nowUtc
                ? observed
                : nowUtc;
        }

        // The strict ">" keeps the miss while the last run is no later than when it was noticed.
        if (missedNoticed is { } noticed && job.LastRunUtc is { } ranAt && ranAt > noticed)
        {
            // The job has run since the miss was noticed.
            missedNoticed = null;
        }

        if (!job.Enabled)
        {
            missedNoticed = null;
        }

        return new JobTracking(expected, missedNow, missedNoticed);
    }

    public static DateTime? AdvanceExpected(DateTime? previousExpected, JobSnapshot job, DateTime nowUtc)
    {
        if (!job.Enabled)
        {
            return null;
        }

        if (previousExpected is not { } expected)
        {
            return job.NextRunUtc;
        }

        if (job.IsRunning)
        {
            return job.NextRunUtc;
        }

        if (job.LastRunUtc is { } ranAt && ranAt >= expected - Slack)
        {
            return job.NextRunUtc;
        }

        // An expected run still unmet and already past is kept so that MissedRun can report it;
        // one still in the future is replaced by the scheduler's next run.
        return expected <= nowUtc ? expected : job.NextRunUtc;
    }

    /// <summary>
    /// Effective overrun limit for one job, in minutes. Precedence: per-job override ->
    /// adaptive median (opt-in) -> global fixed default. The adaptive limit is floored so a
    /// normally-fast job cannot get a tiny limit from a lucky run.
    /// </summary>
    public static double OverrunLimitMinutes(JobOverride? ov, RuleSettings rules, IReadOnlyList<double> recentDurations)
    {
        // A per-job override of zero or less is ignored and falls through.
        if (ov?.OverrunMinutes is { } perJob && perJob > 0)
        {
            return perJob;
        }

        // At least one duration is always required even if the configured minimum is zero or
        // negative.
        if (rules.OverrunUseMedian && recentDurations.Count >= Math.Max(1, rules.OverrunMedianMinRuns))
        {
            if (Median(recentDurations) is { } median)
            {
                // Durations are in seconds. For example, with a median of 600 s and a factor of 3,
                // the limit is 30 min unless the floor is higher.
                return Math.Max(rules.OverrunMedianFloorMinutes, rules.OverrunMedianFactor * median / 60.0);
            }
        }

        // The fixed limit is never below one minute.
        return Math.Max(1, rules.OverrunMinutes);
    }

    public static double? Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return null;
        }

        var sorted = values.OrderBy(v => v).ToArray();
        var mid = sorted.Length / 2;
        // For an even count the two middle values are averaged, e.g. [2, 4, 6, 8] gives 5.
        return sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    /// <summary>The configured success codes as integers, falling back to 0 if nothing parses.</summary>
    public static IReadOnlySet<long> SuccessCodes(RuleSettings rules)
    {
        var codes = new HashSet<long>();
        foreach (var text in rules.SuccessCodes ?? [])
        {
            if (TaskResultCodes.TryParse(text, out var value))
            {
                codes.Add(value);
            }
        }

        if (codes.Count == 0)
        {
            // With no codes configured, or none that parse, only 0 counts as success.
            codes.Add(0);
        }

        return codes;
    }

    /// <summary>Whether a source should be treated as down rather than having just glitched.</summary>
    public static bool IsSourceDown(int consecutiveFailures, RuleSettings rules) =>
        consecutiveFailures >= Math.Max(1, rules.UnreachableAfterPolls);

    internal static string Fmt(DateTime? utc) =>
        utc is not { } t ? "never"
        : DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm",
            System.Globalization.CultureInfo.InvariantCulture);

    public static string Duration(TimeSpan t)
    {
        if (t.TotalMinutes < 1)
        {
            return $"{Math.Max(0, (int)t.TotalSeconds)} s";
        }

        if (t.TotalHours < 1)
        {
            return $"{(int)t.TotalMinutes} min";
        }

        // The hour part is truncated and minutes are shown only when non-zero, e.g. 125 minutes
        // gives "2 h 5 min".
        return t.Minutes == 0 ? $"{(int)t.TotalHours} h" : $"{(int)t.TotalHours} h {t.Minutes} min";
    }

    private static string Shorten(string s, int max)
    {
        s = s.Replace("\r", " ").Replace("\n", " ").Trim();
        // Line breaks become spaces so the message stays on one line; longer text is cut to max
        // characters plus "...".
        return s.Length <= max ? s : s[..max] + "...";
    }
}
