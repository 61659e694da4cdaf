using TaskPier.Shared;

namespace TaskPier.Core.Rules;

/// <summary>
/// The inputs to evaluate one job that are not part of the job itself: our own memory of it (tracking)
/// and recent run lengths for the adaptive overrun limit.
/// Kept in Core and free of I/O so it can be unit-tested in isolation.
/// </summary>
public sealed class JobRuleInput
{
    public required JobSnapshot Job { get; init; }

    public JobOverride? Override { get; init; }

    /// <summary>Our own memory of the job from previous polls.</summary>
    public JobTracking Tracking { get; init; } = JobTracking.Empty;

    /// <summary>Durations of recent runs, used for the adaptive overrun limit.</summary>
    public IReadOnlyList<double> RecentDurations { get; init; } = [];
}

/// <summary>What TaskPier remembers about one job between polls.</summary>
public sealed record JobTracking(DateTime? ExpectedRunUtc, int? MissedRunsSeen, DateTime? MissedNoticedUtc)
{
    /// <summary>
    /// The starting memory for a job seen for the first time: nothing expected and no missed-run
    /// count known yet.
    /// </summary>
    public static readonly JobTracking Empty = new(null, null, null);
}

/// <summary>The result of evaluating one job: its status and the problems behind it.</summary>
public sealed record JobEvaluation(JobStatus Status, List<JobProblem> Problems);

/// <summary>
/// Turns one job snapshot plus rules into a status and a list of problems.
/// </summary>
public static partial class RuleEngine
{
    /// <summary>Tolerance when comparing a run time with an expected run time.</summary>
    public static readonly TimeSpan Slack = TimeSpan.FromMinutes(1);

    public static JobEvaluation Evaluate(JobRuleInput input, RuleSettings rules,
        IReadOnlySet<long> successCodes, DateTime nowUtc)
    {
        var job = input.Job;
        var problems = new List<JobProblem>();

        // Ignore is checked first, so an ignored job reports no problems even when it is disabled
        // or failing.
        if (input.Override is { Ignore: true })
        {
            return new JobEvaluation(JobStatus.Ignored, problems);
        }

        if (!job.Enabled)
        {
            return new JobEvaluation(JobStatus.Disabled, problems);
        }

        if (IsFailure(job, successCodes))
        {
            var text = job.Source == JobSource.TaskScheduler
                ? $"Last run {Fmt(job.LastRunUtc)} ended with {job.LastResultText}"
                : $"Last run {Fmt(job.LastRunUtc)} {(job.LastOutcome == RunOutcome.Canceled ? "was canceled" : "failed")}"
                  + (string.IsNullOrWhiteSpace(job.LastMessage) ? "." : $": {Shorten(job.LastMessage!, 400)}");
            problems.Add(new JobProblem(ProblemKind.Failed, text));
        }

        // A per-job grace replaces the global one, and a negative value is treated as zero.
        var grace = TimeSpan.FromMinutes(Math.Max(0, input.Override?.GraceMinutes ?? rules.MissedGraceMinutes));
        // A running job is never reported as missed, since it is running now.
        var missed = job.IsRunning ? null : MissedRun(job, input.Tracking, grace, nowUtc);
        if (missed is { } since)
        {
            problems.Add(new JobProblem(ProblemKind.Missed,
                $"Expected to run at {Fmt(since)} but has not run since {(job.LastRunUtc is null ? "it was created" : Fmt(job.LastRunUtc))}."));
        }
        else if (!job.IsRunning && input.Tracking.MissedNoticedUtc is { } noticed)
        {
            // Task Scheduler counted a missed run, and the job has not run since it was noticed.
            problems.Add(new JobProblem(ProblemKind.Missed,
                $"Task Scheduler counted {job.MissedRuns} missed run(s), the newest after {Fmt(noticed)}; it has not run since."));
        }

        // Overrun is only judged when the start time is known; a running job without one cannot
        // overrun.
        if (job.IsRunning && job.RunningSinceUtc is { } startedAt)
        {
            var limit = OverrunLimitMinutes(input.Override, rules, input.RecentDurations);
            var running = nowUtc - startedAt;
            if (running.TotalMinutes > limit)
            {
                problems.Add(new JobProblem(ProblemKind.Overrun,
                    $"Running for {Duration(running)} since {Fmt(startedAt)} (limit {Duration(TimeSpan.FromMinutes(limit))})."));
            }
        }

        if (problems.Count > 0)
        {
            return new JobEvaluation(JobStatus.Problem, problems);
        }

        // A job with no problems is Running if active, NeverRun if it has never run, otherwise Ok.
        return new JobEvaluation(job.IsRunning ? JobStatus.Running : job.LastRunUtc is null ? JobStatus.NeverRun : JobStatus.Ok,
            problems);
    }
}
