using System;
using System.Collections.Generic;

namespace TaskPier.Shared;

/// <summary>Stable identity for a job across polls: server|source|instance|job id.</summary>
public static class JobKeys
{
    /// <summary>
    /// Trims server and job id, then lower-cases the whole key, so "SRV1 " and "srv1" name the same
    /// job across polls. Example: ("Srv1", SqlAgent, "Inst", "Abc") gives "srv1|sql:inst|abc".
    /// </summary>
    public static string For(string server, JobSource source, string? instance, string jobId)
        => $"{server.Trim()}|{SourcePart(source, instance)}|{jobId.Trim()}".ToLowerInvariant();

    /// <summary>
    /// Same prefix as For without the job id, so a job's Key starts with its SourceKey followed by
    /// "|".
    /// </summary>
    public static string ForSource(string server, JobSource source, string? instance)
        => (server.Trim() + "|" + SourcePart(source, instance)).ToLowerInvariant();

    /// <summary>
    /// Task Scheduler ignores the instance. For SQL Agent, a null instance and "" both become
    /// "sql:", so the default instance has a single key.
    /// </summary>
    private static string SourcePart(JobSource source, string? instance)
        => source == JobSource.TaskScheduler ? "ts" : "sql:" + (instance ?? "").Trim();
}

/// <summary>One scheduled job as one source reported it. Named after what it is now.</summary>
public sealed class JobSnapshot
{
    public string Server { get; set; } = "";
    public JobSource Source { get; set; }
    /// <summary>Named instance ("" = default). Meaningful for SqlAgent only.</summary>
    public string? Instance { get; set; }
    /// <summary>Scheduling id (GUID for both sources).</summary>
    public string JobId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Task Scheduler path; "" for SQL Agent.</summary>
    public string? Folder { get; set; }
    /// <summary>Ready/Running/Disabled/Queued/Idle/Suspended (source vocabulary).</summary>
    public string State { get; set; } = "";

    public bool Enabled { get; set; }
    /// <summary>
    /// This is the run's start, not its end. It stays null until the source reports a first run.
    /// </summary>
    public DateTime? LastRunUtc { get; set; }          // run start (UTC); null = never ran
    public DateTime? LastEndUtc { get; set; }          // null when unknown (e.g. TS has no end time)
    public double? LastDurationSeconds { get; set; }
    public long? LastResultCode { get; set; }          // normalized code
    public string? LastResultText { get; set; }        // e.g. "SCHED_S_TASK_HAS_NOT_RUN"
    public string? LastMessage { get; set; }
    /// <summary>
    /// Defaults to Unknown, not NeverRun, so a source that said nothing is not read as a job that
    /// never ran.
    /// </summary>
    public RunOutcome LastOutcome { get; set; } = RunOutcome.Unknown;
    public DateTime? NextRunUtc { get; set; }
    public int MissedRuns { get; set; }                // source's count of missed occurrences
    public bool IsRunning { get; set; }
    public DateTime? RunningSinceUtc { get; set; }

    /// <summary>Who the job runs as: SYSTEM / NETWORK SERVICE / LOCAL SERVICE, a group SID,
    /// or a named account. Null = not read (pre-1.1 record). This is what tells one
    /// unattended account's jobs apart from another's.</summary>
    public string? RunAs { get; set; }
    /// <summary>Compact human summary of when it runs ("Daily 02:00"; "3 triggers"; "Idle").
    /// Null = not read. Display only — the full set is in the job's own UI.</summary>
    public string? Triggers { get; set; }
    /// <summary>"program args | …" — the job's actions. Display only, no scripts.</summary>
    public string? Actions { get; set; }
    /// <summary>Just the program per action, " | "-joined. Clutter filtering matches against the
    /// program, never the args, which legitimately embed unrelated fully-qualified names.</summary>
    public string? ActionPrograms { get; set; }
    /// <summary>The job's own description.</summary>
    public string? Description { get; set; }

    /// <summary>
    /// Derived on each read from the current fields, so changing Server, Instance or JobId changes
    /// the key.
    /// </summary>
    public string Key => JobKeys.For(Server, Source, Instance, JobId);
    /// <summary>Key without job identity — for SourceStatus.</summary>
    public string SourceKey => JobKeys.ForSource(Server, Source, Instance);
    /// <summary>
    /// A null Instance concatenates as empty, which gives "SQL Agent ()" for the default instance.
    /// </summary>
    public string SourceName => Source == JobSource.TaskScheduler ? "Task Scheduler" : "SQL Agent (" + Instance + ")";
}

public enum ProblemKind
{
    Failed,
    Missed,
    Overrun,
    SourceDown,
    /// <summary>TaskPier itself is not checking jobs (no licence or trial, or its settings could not be read).</summary>
    NotChecking,
    /// <summary>This computer monitors more servers than its plan covers. Unattributed.</summary>
    PlanLimit
}

/// <summary>One observed problem, named for what it means.</summary>
public sealed record JobProblem(ProblemKind Kind, string Text);

/// <summary>Effective status after rules + overrides. Never a raw outcome.</summary>
public enum JobStatus
{
    Ok,
    Problem,
    Running,
    Disabled,
    Ignored,
    NeverRun,
    Stale
}

/// <summary>The UI's view of one scheduled job: snapshot + judgment.</summary>
public sealed class JobView
{
    /// <summary>
    /// Delegates to Job, so replacing Job changes the view's key.
    /// </summary>
    public string Key => Job.Key;
    public JobSnapshot Job { get; set; } = new();
    public JobStatus Status { get; set; }
    public List<JobProblem> Problems { get; set; } = new();
    public DateTime LastSeenUtc { get; set; }
    public JobOverride? Override { get; set; }
    /// <summary>Set when the plan leaves this job's server unchecked, to the reason that names the
    /// plan's limit — always means "old", never "broken" (the job itself is fine).</summary>
    public string? NotChecked { get; set; }
}

/// <summary>History row. <see cref="EndApprox"/> is TS-only: its "last finished time" is when TS
/// recorded it, not when the job actually ended.</summary>
public sealed class RunRecord
{
    public long Id { get; set; }
    public string JobKey { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime? EndUtc { get; set; }
    public double? DurationSeconds { get; set; }
    public bool EndApprox { get; set; }
    public RunOutcome Outcome { get; set; }
    public long? ResultCode { get; set; }
    public string? ResultText { get; set; }
    public string? Message { get; set; }
}

/// <summary>Per-source health for troubleshooting and credential testing.</summary>
public sealed class SourceStatus
{
    public string Server { get; set; } = "";
    public JobSource Source { get; set; }
    public string? Instance { get; set; }
    /// <summary>
    /// Uses the same composition as JobSnapshot.SourceKey, so a status lines up with its jobs by
    /// key.
    /// </summary>
    public string Key => JobKeys.ForSource(Server, Source, Instance);
    public string Name => Source == JobSource.TaskScheduler ? "Task Scheduler" : "SQL Agent (" + Instance + ")";
    public bool Ok { get; set; }
    public string? Error { get; set; }
    /// <summary>Partial-world notice for a source that answered most of it (set, but Ok).</summary>
    public string? Warning { get; set; }
    public DateTime? LastAttemptUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public int ConsecutiveFailures { get; set; }
    public int JobCount { get; set; }
    public bool Down { get; set; }
    public string? NotChecked { get; set; }
}
