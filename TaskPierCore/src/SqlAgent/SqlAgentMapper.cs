using TaskPier.Shared;

namespace TaskPier.Core.SqlAgent;

/// <summary>
/// Turns Agent's raw rows into the cross-provider contract types. Kept free of SQL access
/// so the interpretation — and the state precedence above all — is unit-testable from
/// literal rows.
/// </summary>
public static class SqlAgentMapper
{
    /// <summary>
    /// Produces one snapshot per job row, in the same order as read.Jobs.
    /// </summary>
    public static List<JobSnapshot> ToSnapshots(string server, string instance, SqlAgentRead read)
    {
        var jobs = new List<JobSnapshot>(read.Jobs.Count);

        foreach (SqlAgentJobRow row in read.Jobs)
        {
            // All times from Agent are server-local; they are converted with read.UtcOffsetMinutes
            // before leaving this method.
            DateTime? lastStartLocal = SqlAgentFormats.ToDateTime(row.LastRunDate, row.LastRunTime);
            DateTime? lastStart = lastStartLocal is null
                ? null
                : SqlAgentFormats.ToUtc(lastStartLocal.Value, read.UtcOffsetMinutes);

            // Only a real recorded run has a duration. A negative value or a missing start
            // instant means there is nothing to add a duration to, so it stays null.
            TimeSpan? lastDuration = row.LastRunDuration < 0 || lastStart is null
                ? null
                : SqlAgentFormats.Duration(row.LastRunDuration);

            // The stored next-run instant wins; otherwise it is decoded from the next-run key.
            // A job without enabled schedules, or a disabled job, has no next run.
            DateTime? nextRun = row.NextScheduledLocal ?? SqlAgentFormats.FromKey(row.NextRunKey);
            // Both checks run after decoding, so a stored next-run value is discarded for jobs
            // that cannot fire.
            if (row.EnabledSchedules == 0) nextRun = null;
            if (!row.Enabled) nextRun = null;

            // IsRunning outranks ExecutionStatus for State, so a running job reads "Executing"
            // even if its status says otherwise.
            bool executing = row.IsRunning;
            // Without a valid last start the status is forced to null, which makes the result read
            // as never run rather than reusing a stale status.
            int? outcome = lastStart is null ? null : row.LastRunStatus;

            jobs.Add(new JobSnapshot
            {
                Server = server,
                Source = JobSource.SqlAgent,
                Instance = instance,
                JobId = row.JobId.ToString("D"),
                Name = row.Name,
                Folder = row.Category,
                Enabled = row.Enabled,

                // "Executing" while running; otherwise the execution status text, or "Idle"
                // when no status is known.
                State = executing ? "Executing" : (row.ExecutionStatus is { } execStatus ? SqlAgentFormats.ExecutionStatusText(execStatus) : "Idle"),

                LastRunUtc = lastStart,
                LastDurationSeconds = lastDuration?.TotalSeconds,
                LastEndUtc = lastStart is { } start && lastDuration is { } length ? start + length : null,
                LastResultCode = outcome,
                LastResultText = SqlAgentFormats.OutcomeText(outcome),
                LastMessage = row.LastMessage,
                LastOutcome = SqlAgentFormats.Outcome(outcome),

                NextRunUtc = nextRun is null
                    ? null
                    : SqlAgentFormats.ToUtc(nextRun.Value, read.UtcOffsetMinutes),

                IsRunning = executing,

                // The running-since instant is in the server's local zone; the shared
                // contract is UTC, so convert here rather than in every caller.
                RunningSinceUtc = row.RunningSinceLocal is { } since
                    ? SqlAgentFormats.ToUtc(since, read.UtcOffsetMinutes)
                    : null,

                RunAs = row.Owner is null ? null : $"owner {row.Owner}",
                Description = row.Description
            });
        }

        return jobs;
    }

    /// <summary>
    /// Job history rows as run records: one <see cref="RunRecord"/> per history row that
    /// has a valid start instant.
    /// </summary>
    public static List<RunRecord> ToRuns(string server, string instance, SqlAgentRead read)
    {
        // Capacity is an upper bound; rows without a valid start are skipped, so the list may be
        // shorter than read.History.
        var runs = new List<RunRecord>(read.History.Count);

        foreach (SqlAgentHistoryRow row in read.History)
        {
            DateTime? startLocal = SqlAgentFormats.ToDateTime(row.RunDate, row.RunTime);
            if (startLocal is null)
            {
                // A row with no start instant is dropped rather than given an invented time.
                continue;
            }

            DateTime startUtc = SqlAgentFormats.ToUtc(startLocal.Value, read.UtcOffsetMinutes);
            // Unlike the snapshot path, the duration here is not gated on anything beyond a
            // non-negative value, so EndUtc is null only for negative durations.
            TimeSpan? length = SqlAgentFormats.Duration(row.RunDuration);

            runs.Add(new RunRecord
            {
                JobKey = JobKeys.For(server, JobSource.SqlAgent, instance, row.JobId.ToString("D")),
                StartUtc = startUtc,
                EndUtc = length is null ? null : startUtc + length.Value,
                DurationSeconds = length?.TotalSeconds,
                Outcome = SqlAgentFormats.Outcome(row.RunStatus),
                ResultCode = row.RunStatus,
                ResultText = SqlAgentFormats.OutcomeText(row.RunStatus),
                Message = row.Message
            });
        }

        return runs;
    }

}
