/*
 * Exercises the rule engine's per-job judgement, the run observer and SQL Agent mapping on
 * hand-built snapshots. Every judgement uses the same rule settings, the single success code 0 and
 * one fixed instant. Each test therefore varies only the snapshot, an override, recent durations
 * or tracking. The default snapshot is an enabled Task Scheduler job that succeeded two hours
 * before Now and is next due one hour after.
 */
using TaskPier.Core.Collector;
using TaskPier.Core.Rules;
using TaskPier.Core.SqlAgent;
using TaskPier.Core.WindowsTasks;
using TaskPier.Shared;
using Xunit;

namespace TaskPier.Core.Tests;

public class RuleTests
{
    static readonly DateTime Now = new(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Only 0 is a success code, so result code 1 below counts as a failure.
    /// </summary>
    static readonly IReadOnlySet<long> Success = new HashSet<long> { 0 };

    static RuleSettings Rules() => new()
    {
        MissedGraceMinutes = 15, OverrunMinutes = 120, OverrunUseMedian = true, OverrunMedianFactor = 3,
        OverrunMedianMinRuns = 3, OverrunMedianFloorMinutes = 10, UnreachableAfterPolls = 3,
    };

    /// <summary>
    /// The change runs after the defaults are set, so each test alters only the fields it cares
    /// about.
    /// </summary>
    static JobSnapshot Task(Action<JobSnapshot>? change = null)
    {
        var j = new JobSnapshot
        {
            Server = "srv1", Source = JobSource.TaskScheduler, JobId = @"\Backup", Name = "Backup", Enabled = true,
            LastRunUtc = Now.AddHours(-2), LastResultCode = 0, LastOutcome = RunOutcome.Succeeded, NextRunUtc = Now.AddHours(1),
        };
        change?.Invoke(j);
        return j;
    }

    static JobEvaluation Judge(JobSnapshot job, JobOverride? ov = null, IReadOnlyList<double>? durations = null, JobTracking? tracking = null)
        => RuleEngine.Evaluate(new JobRuleInput { Job = job, Override = ov, RecentDurations = durations ?? [], Tracking = tracking ?? JobTracking.Empty },
            Rules(), Success, Now);

    [Fact]
    public void A_non_zero_result_code_and_a_canceled_agent_run_are_failures()
    {
        // Result code 1 outside the success set gives one Failed problem and Problem status.
        var failed = Judge(Task(j => { j.LastResultCode = 1; j.LastResultText = "0x1"; }));
        Assert.Equal(JobStatus.Problem, failed.Status);
        Assert.Equal(ProblemKind.Failed, Assert.Single(failed.Problems).Kind);

        // On a SQL Agent job, a Canceled outcome is a failure, and its text says so.
        var canceled = Judge(Task(j => { j.Source = JobSource.SqlAgent; j.LastOutcome = RunOutcome.Canceled; j.LastResultCode = 3; }));
        Assert.Contains("was canceled", Assert.Single(canceled.Problems).Text);

        // A code the scheduler uses for "has not run yet" is never a failure.
        Assert.Equal(JobStatus.Ok, Judge(Task(j => j.LastResultCode = TaskResultCodes.NotYetRun)).Status);
        // A run the scheduler attempted but held back by the task's own conditions is worded as such.
        Assert.Contains("conditions", TaskResultCodes.Describe(0x80041324));
    }

    [Fact]
    public void A_run_is_missed_only_after_its_grace()
    {
        // The global grace is 15 minutes. A run due 10 minutes ago is still Ok, and one due 16
        // minutes ago is Missed. The override's 30-minute grace brings that 16-minute run back
        // within grace.
        var due = Now.AddMinutes(-10);
        Assert.Equal(JobStatus.Ok, Judge(Task(j => j.NextRunUtc = due)).Status);
        var late = Judge(Task(j => j.NextRunUtc = Now.AddMinutes(-16)));
        Assert.Equal(ProblemKind.Missed, Assert.Single(late.Problems).Kind);
        // A per-job grace replaces the global one.
        Assert.Empty(Judge(Task(j => j.NextRunUtc = Now.AddMinutes(-16)), new JobOverride { GraceMinutes = 30 }).Problems);
    }

    [Fact]
    public void Overrun_is_judged_against_the_fixed_limit_and_against_the_median_floor()
    {
        JobSnapshot running(int minutes) => Task(j => { j.IsRunning = true; j.RunningSinceUtc = Now.AddMinutes(-minutes); });
        // Too few runs for a median: the fixed 120 minutes decide.
        Assert.Empty(Judge(running(100), durations: [60, 60]).Problems);
        // Two durations are fewer than OverrunMedianMinRuns (3), so the fixed 120-minute limit
        // applies: 100 minutes passes and 121 overruns.
        Assert.Equal(ProblemKind.Overrun, Assert.Single(Judge(running(121), durations: [60, 60]).Problems).Kind);
        // Median of 60 s times 3 is 3 minutes, under the 10-minute floor.
        Assert.Empty(Judge(running(9), durations: [60, 60, 60]).Problems);
        // With three runs, the median rule takes over. The 10-minute floor is the limit, so 9
        // minutes passes and 11 overruns, far below the fixed 120.
        Assert.Equal(ProblemKind.Overrun, Assert.Single(Judge(running(11), durations: [60, 60, 60]).Problems).Kind);
    }

    [Fact]
    public void Ignored_and_disabled_jobs_report_no_problem()
    {
        // The Ignore override wins over the failing code.
        var failing = Task(j => j.LastResultCode = 1);
        Assert.Equal(JobStatus.Ignored, Judge(failing, new JobOverride { Ignore = true }).Status);
        // The same failing snapshot, now disabled, is Disabled with no problems at all.
        failing.Enabled = false;
        var disabled = Judge(failing);
        Assert.Equal(JobStatus.Disabled, disabled.Status);
        Assert.Empty(disabled.Problems);
    }

    [Fact]
    public void RunObserver_records_a_new_start_and_a_run_seen_stopping()
    {
        // There is no earlier snapshot, and the job is running since its last start. The observer
        // records one open run with outcome Running.
        var before = Task(j => { j.IsRunning = true; j.RunningSinceUtc = j.LastRunUtc; });
        var started = Assert.Single(RunObserver.Observe(null, before, Success, Now));
        Assert.Equal(RunOutcome.Running, started.Outcome);

        var after = Task(j => j.LastResultCode = 1);
        // The job was running, and now it is not and carries code 1, so one Failed run is
        // recorded. Its end is approximate, taken as Now. The duration runs from the start two
        // hours before Now to Now: 7200 s.
        var stopped = Assert.Single(RunObserver.Observe(before, after, Success, Now));
        Assert.Equal(RunOutcome.Failed, stopped.Outcome);
        Assert.True(stopped.EndApprox);
        Assert.Equal(7200, stopped.DurationSeconds);
        // Two identical snapshots record nothing.
        Assert.Empty(RunObserver.Observe(after, after, Success, Now));
    }

    [Fact]
    public void An_agent_row_is_mapped_to_utc_with_its_outcome()
    {
        // Server time is 60 minutes ahead of UTC. Last run time 230000 is 23:00:00 server time,
        // which is 22:00 UTC the same day. LastRunStatus 0 maps to Failed.
        var read = new SqlAgentRead
        {
            UtcOffsetMinutes = 60,
            Jobs = { new SqlAgentJobRow { JobId = Guid.NewGuid(), Name = "Nightly", Enabled = true, LastRunStatus = 0, LastRunDate = 20261212, LastRunTime = 230000, LastRunDuration = 130 } },
            History = { new SqlAgentHistoryRow { JobId = Guid.NewGuid(), RunStatus = (int)SqlRunStatus.Canceled, RunDate = 20261213, RunTime = 10500, RunDuration = 5 } },
        };
        var job = Assert.Single(SqlAgentMapper.ToSnapshots("srv1", "", read));
        Assert.Equal(new DateTime(2026, 12, 12, 22, 0, 0, DateTimeKind.Utc), job.LastRunUtc);
        Assert.Equal(RunOutcome.Failed, job.LastOutcome);
        Assert.Equal(job.LastRunUtc!.Value.AddSeconds(90), job.LastEndUtc);   // 130 is 1 min 30 s

        // History time 10500 is 01:05:00 server time, or 00:05 UTC. The history row's job id
        // differs from the job row's, and ToRuns still returns the run.
        var run = Assert.Single(SqlAgentMapper.ToRuns("srv1", "", read));
        Assert.Equal(new DateTime(2026, 12, 13, 0, 5, 0, DateTimeKind.Utc), run.StartUtc);
        Assert.Equal(RunOutcome.Canceled, run.Outcome);
        Assert.Equal(RunOutcome.Unknown, SqlAgentFormats.Outcome((int)SqlRunStatus.Unknown));
    }
}
