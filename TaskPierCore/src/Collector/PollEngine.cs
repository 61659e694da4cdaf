using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Serilog;
using TaskPier.Core.Alerting;
using TaskPier.Core.Plans;
using TaskPier.Core.Rules;
using TaskPier.Core.Settings;
using TaskPier.Core.SqlAgent;
using TaskPier.Core.Storage;
using TaskPier.Core.WindowsTasks;
using TaskPier.Shared;

namespace TaskPier.Core.Collector;

/// <summary>
/// One full check of every enabled server: read its Task Scheduler and SQL Agent jobs,
/// store them, judge them and alert. Also reads a single server on demand for Test connection.
///
/// A server that does not answer in time ends in a failure, never in a hang: all reads of
/// one server share one time budget. A full check asks several servers at a time.
/// </summary>
public sealed class PollEngine(
    SettingsStore settings,
    TaskPierStore store,
    ITaskSchedulerReader ts,
    ISqlAgentReader sql,
    IServerTimeZone zones,
    AlertManager alerts,
    IClock clock,
    Func<bool> monitoringAllowed)
{
    /// <summary>How long a server that could not tell its time zone right away gets before it is asked again.</summary>
    public static readonly TimeSpan ZoneFailureMemory = TimeSpan.FromHours(1);

    /// <summary>Sends the engine's own status and plan-limit alerts, when set.</summary>
    public HealthAlerter? Health { get; init; }

    /// <summary>Only one check runs at a time.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTime _lastCleanupUtc = DateTime.MinValue;
    private string? _lastPlanNote;

    /// <summary>Whether a license was checked, why none is active, and how many servers are allowed.</summary>
    public Func<string> NotLicensedText { get; init; } = () => "no license or trial is active";
    public Func<bool> LicenseChecked { get; init; } = () => true;
    public Func<int?> ServerLimit { get; init; } = () => null;

    /// <summary>The plan coverage of the last completed check.</summary>
    public PlanCoverage? LastPlan { get; private set; }

    /// <summary>Memory: when a server could not tell its time zone, do not ask it again straight away.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime RetryAfter, ServerUtcOffset Reading)> _zoneFailures
        = new(StringComparer.OrdinalIgnoreCase);

    public string ServiceAccount { get; init; } = SafeAccount();
    public DateTime? LastPollUtc { get; private set; }
    public PollReport? LastReport { get; private set; }
    public bool IsPolling => _gate.CurrentCount == 0;

    /// <summary>How long a remote server's time zone is still waited for once its task list has been read.</summary>
    public TimeSpan ZoneWait { get; init; } = TimeSpan.FromSeconds(20);

    public async Task<PollReport?> PollOnceAsync(CancellationToken ct)
    {
        // A zero wait means a check that is already running makes this call return null at once,
        // rather than queueing a second check behind it.
        if (!await _gate.WaitAsync(0, ct)) return null;
        var sw = Stopwatch.StartNew();
        // Time zone rules may have changed since the last check: read them fresh.
        TimeZoneInfo.ClearCachedData();
        try
        {
            if (!monitoringAllowed())
            {
                if (LicenseChecked()) await ReportHealthAsync($"No license or trial is active ({NotLicensedText().Trim().TrimEnd('.')}). Start the trial or activate a license on the License tab.", ct);
                return LastReport = new PollReport(0, 0, 0, 0, 0, sw.Elapsed, "not licensed");
            }

            var s = settings.Snapshot();
            var now = clock.UtcNow;
            var plan = ServerPlan.Evaluate(s.Servers, ServerLimit());
            LogPlan(plan);
            var eligible = s.Servers.Where(x => x.Enabled).Select(plan.Restrict).ToList();

            // The zone is read once per server per poll, by whichever source asks first.
            var zones = new System.Collections.Concurrent.ConcurrentDictionary<string, Task<ServerUtcOffset>>(StringComparer.OrdinalIgnoreCase);

            // Phase 1: ask the servers in parallel, a few at a time. Nothing here touches the
            // database, so a slow server never holds up the rest.
            using var slots = new SemaphoreSlim(Math.Clamp(s.Poll.MaxParallelServers, 1, 32));
            var reads = await Task.WhenAll(eligible.Select(async server =>
            {
                // slots caps how many servers are read at the same time, at 1 to 32. A setting of
                // 0 or a negative number still lets one server run at a time.
                await slots.WaitAsync(ct);
                try { return await ReadServerAsync(server, s, forTest: false, zones, ct); }
                finally { slots.Release(); }
            }));

            var subjects = new List<AlertSubject>();
            var success = RuleEngine.SuccessCodes(s.Rules);
            var overridesByKey = s.Overrides
                .GroupBy(o => o.JobKey, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
            int jobs = 0, problems = 0, failed = 0, storeFailures = 0, total = 0;
            Exception? storeCause = null;

            // Phase 2: store and judge every server in turn. SQLite permits one writer, and several
            // writers fail with "database is locked" even under WAL.
            foreach (var read in reads.SelectMany(r => r))
            {
                total++;
                try
                {
                    var (j, p) = StoreAndJudge(read, s, success, overridesByKey, now, subjects);
                    jobs += j;
                    problems += p;
                    if (!read.Ok) failed++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One database problem must not leave every neighbouring source unjudged.
                    // Remember the first database cause in case the whole pass found nothing.
                    Log.Error(ex, "TaskPier could not store what it read from {Source} on {Server}", read.Source, read.Server);
                    failed++;
                    storeFailures++;
                    storeCause ??= ex;
                }
            }
            // The check fails as a whole only when every source failed to store. When nothing was
            // read at all, total is 0 and the check goes on.
            if (total > 0 && storeFailures == total)
                throw new InvalidOperationException("Nothing TaskPier read could be stored in its database: " + storeCause!.Message, storeCause);

            // Sources the plan does not cover are marked stale, so no job or run from them is left
            // looking healthy.
            int notChecked = 0;
            foreach (var key in plan.NotCheckedSourceKeys)
            {
                notChecked++;
                try { store.MarkSourceStale(key); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Warning(ex, "TaskPier could not mark the jobs of {Source} as not checked", key);
                }
            }

            // Earlier alert deliveries are awaited before pruning and processing, so alert work
            // does not overlap with this check's database changes.
            await alerts.WaitForDeliveryAsync(ct);
            store.PruneUnconfigured(ConfiguredSourceKeys(s));
            // Cleanup runs at most once a day. MinValue makes the first check after start-up
            // always clean up.
            if (now - _lastCleanupUtc > TimeSpan.FromDays(1))
            {
                store.Cleanup(s.Poll.RetentionDays, now); _lastCleanupUtc = now;
            }

            var decision = await alerts.ProcessAsync(subjects, s.Alerts, now, ct);
            LastPollUtc = now;
            LastPlan = plan;

            // A configuration that could not be loaded is reported; otherwise the status alert is cleared.
            var configProblem = settings.LoadError;
            await ReportHealthAsync(configProblem is null ? null : $"TaskPier is not checking as configured: {configProblem}", ct);
            await ReportPlanAsync(plan, ct);

            return LastReport = new PollReport(total, failed, jobs, problems, decision.Items.Count, sw.Elapsed)
            {
                SourcesNotChecked = notChecked,
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Store one server's result, judge its jobs, and decide which of them alert.</summary>
    (int Jobs, int Problems) StoreAndJudge(SourceRead read, TaskPierSettings s, IReadOnlySet<long> successCodes,
        Dictionary<string, JobOverride> overrides, DateTime now, List<AlertSubject> subjects)
    {
        // Jobs is null when the read failed. The count -1 then marks "no job list" as distinct
        // from an empty list, which is 0.
        var sourceStatus = store.RecordSource(read.Server, read.Source, read.Instance,
            read.Ok, read.Error, read.Warning, read.Jobs?.Count ?? -1, read.Cursor, s.Rules, now);

        // Stored jobs are loaded only when there are fresh jobs to compare against. A failed read
        // never observes runs.
        var before = read.Jobs is null ? [] : store.GetJobs(read.Key);
        var byKey = before.ToDictionary(j => j.Job.Key, StringComparer.Ordinal);
        var runs = new List<RunRecord>(read.Runs);
        int jobs = 0, problems = 0;

        foreach (var job in read.Jobs ?? [])
        {
            // Runs are worked out from the change between the stored job and the newly read one. A
            // job seen for the first time has old as null.
            byKey.TryGetValue(job.Key, out var old);
            runs.AddRange(RunObserver.Observe(old?.Job, job, successCodes, now));
        }

        if (read.Jobs is not null)
        {
            // Save this source's jobs and runs before evaluating them.
            store.SaveSourceJobs(read.Key, read.Jobs, now);
            // Jobs and runs are saved before evaluation because RecentDurations, further down,
            // reads the stored runs.
            store.SaveRuns(runs);

            foreach (var job in read.Jobs)
            {
                byKey.TryGetValue(job.Key, out var old);
                var tracking = RuleEngine.Track(old?.Tracking, job, now, old?.LastSeenUtc);
                overrides.TryGetValue(job.Key, out var ov);
                // Durations are queried only for running jobs with median overrun turned on. That
                // saves one database query for each idle job.
                var durations = s.Rules.OverrunUseMedian && job.IsRunning
                    ? store.RecentDurations(job.Key, 20) : [];
                var evaluation = RuleEngine.Evaluate(
                    new JobRuleInput { Job = job, Tracking = tracking, RecentDurations = durations, Override = ov },
                    s.Rules, successCodes, now);
                store.SaveEvaluation(job.Key, evaluation, tracking);
                jobs++;
                if (evaluation.Problems.Count > 0) problems++;
                subjects.Add(new AlertSubject
                {
                    Key = job.Key, Server = job.Server, SourceName = job.SourceName, Name = job.Name,
                    Problems = evaluation.Problems, Job = job,
                });
            }
        }
        else
        {
            // Keep last known jobs and mark them stale. The unreachable source alert below is the alarm.
            store.MarkSourceStale(read.Key);
        }

        // Every source also gets a subject of its own, with no problems when it is up. An empty
        // list is what lets an earlier unreachable alert clear.
        subjects.Add(new AlertSubject
        {
            Key = read.Key, Server = read.Server, SourceName = sourceStatus.Name,
            Problems = sourceStatus.Down
                ? [new JobProblem(ProblemKind.SourceDown,
                    $"Could not be read for {sourceStatus.ConsecutiveFailures} poll(s) in a row: {sourceStatus.Error}")]
                : [],
        });
        return (jobs, problems);
    }

    async Task ReportHealthAsync(string? problem, CancellationToken ct)
    {
        if (Health is null) return;
        try { await Health.ReportAsync(problem, settings.Snapshot().Alerts, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { Log.Error(ex, "TaskPier could not send its own status alert"); }
    }

    async Task ReportPlanAsync(PlanCoverage plan, CancellationToken ct)
    {
        if (Health is null) return;
        try
        {
            await Health.ReportPlanLimitAsync(plan.OverLimit
                    ? ServerPlan.WatchingOnlyText(plan.Checked, plan.InUse) : null,
                settings.Snapshot().Alerts, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { Log.Error(ex, "TaskPier could not send its plan-limit alert"); }
    }

    /// <summary>Say exactly once when jobs start or stop coming over the plan limit, not every check.</summary>
    void LogPlan(PlanCoverage plan)
    {
        var note = ServerPlan.OverLimitProblem(plan);
        // The note is compared with the previous one so the log shows only changes. The first
        // check always logs a warning when over the limit, because _lastPlanNote starts out null.
        if (note == _lastPlanNote) return;
        if (note is not null) Log.Warning("{PlanLimit}", note);
        else if (_lastPlanNote is not null)
            Log.Information("TaskPier watches every enabled server again ({Servers} in use).", plan.InUse);
        _lastPlanNote = note;
    }

    /// <summary>
    /// Test on demand: read one server (Task Scheduler on it and its SQL instances) with its own full
    /// time budget, the same asking a normal check makes, but read only: nothing is stored and
    /// nothing is alerted.
    /// </summary>
    public async Task<TestResult> TestServerAsync(ServerConfig server, CancellationToken ct)
    {
        var s = settings.Snapshot();
        var reads = await ReadServerAsync(server, s, forTest: true,
            new(StringComparer.OrdinalIgnoreCase), ct);
        // A server with no sources to read is reported as not OK, never as a pass.
        var result = new TestResult { Ok = reads.Count > 0 && reads.All(r => r.Ok) };
        if (reads.Count == 0) result.Lines.Add("Nothing to read: turn on Task Scheduler or add a SQL instance.");
        foreach (var read in reads)
        {
            var source = read.Source == JobSource.TaskScheduler ? "Task Scheduler" : $"SQL Agent ({read.Instance})";
            result.Lines.Add(!read.Ok ? $"{source}: {read.Error}"
                : $"{source}: OK, {read.Jobs?.Count ?? 0} job(s) read{(read.Source == JobSource.TaskScheduler && !server.IncludeMicrosoftTasks ? " (\\Microsoft\\ skipped)" : "")}{(read.ZoneNote is null ? "" : $"; {read.ZoneNote}")}.");
            if (read.Warning is not null) result.Lines.Add($"{source}: {read.Warning}");
        }
        result.Message = result.Ok ? $"{server.Name}: everything could be read." : $"{server.Name}: something could not be read.";
        return result;
    }

    /// <summary>Every source key of the current configuration, for pruning servers and instances that were removed.</summary>
    public static HashSet<string> ConfiguredSourceKeys(TaskPierSettings s)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var server in s.Servers.Where(x => x.Enabled))
        {
            if (server.ReadTaskScheduler) keys.Add(JobKeys.ForSource(server.Name, JobSource.TaskScheduler, null));
            foreach (var i in server.SqlInstances.Where(i => i.Enabled))
                keys.Add(JobKeys.ForSource(server.Name, JobSource.SqlAgent, i.Instance));
        }
        return keys;
    }

    async Task<List<SourceRead>> ReadServerAsync(ServerConfig server, TaskPierSettings s, bool forTest,
        System.Collections.Concurrent.ConcurrentDictionary<string, Task<ServerUtcOffset>> zones, CancellationToken ct)
    {
        var results = new List<SourceRead>();
        // The whole server, Task Scheduler and every SQL instance together, may use this time and no more.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The configured timeout is held between 10 and 900 seconds. The message, however, shows
        // the raw setting.
        budget.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(s.Poll.ServerTimeoutSeconds, 10, 900)));
        if (server.ReadTaskScheduler)
            results.Add(await ReadTaskSchedulerAsync(server, s, forTest, zones, budget.Token, ct));
        foreach (var instance in server.SqlInstances.Where(i => i.Enabled))
            results.Add(await ReadSqlAgentAsync(server, instance, s, forTest, budget.Token, ct));
        return results;
    }

    async Task<SourceRead> ReadTaskSchedulerAsync(ServerConfig server, TaskPierSettings s, bool forTest,
        System.Collections.Concurrent.ConcurrentDictionary<string, Task<ServerUtcOffset>> zones,
        CancellationToken budget, CancellationToken ct)
    {
        try
        {
            bool isLocal = ServerConfig.IsLocalName(server.Name);
            // A remote server's time zone is read beside its task list; this computer's own is known.
            Task<ServerUtcOffset>? zone = isLocal ? null
                : zones.GetOrAdd(server.Name, name => ZoneAsync(name, retryNow: forTest, budget));

            // A dead or unreachable target can make the COM proxy ignore cancellation for half a minute.
            // The budget therefore waits beside the read: whichever finishes first decides.
            var work = Task.Run(() => ts.ReadTasks(server.Name, server.IncludeMicrosoftTasks, budget), CancellationToken.None);
            // Task.Delay with an infinite time is a wait that ends only when the budget is
            // cancelled. Whichever task wins decides: a read that finishes keeps its result, and a
            // budget that runs out ends the wait even when the COM read ignores the token.
            if (await Task.WhenAny(work, Task.Delay(Timeout.Infinite, budget)) != work)
            {
                // The abandoned read keeps running and may fault later. Reading its exception in
                // this continuation keeps that fault from going unobserved.
                _ = work.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                // The budget is linked to ct, so a lapsed budget can also mean the caller stopped
                // the check. That case is rethrown as cancellation rather than turned into a
                // timeout failure.
                ct.ThrowIfCancellationRequested();   // cancellation stays cancellation
                return Fail(server, JobSource.TaskScheduler, null,
                    $"Task Scheduler on {server.Name} did not answer within {s.Poll.ServerTimeoutSeconds} s.");
            }
            var raw = await work;

            // The zone read usually ended while the task list was being read; a slower one is
            // only waited for briefly, and then the server's times are read in this computer's zone.
            ServerUtcOffset? reading = null;
            if (zone is not null)
            {
                // This extra wait is linked to the server budget, so it never goes past the
                // server's overall time even if ZoneWait is longer.
                using var extra = CancellationTokenSource.CreateLinkedTokenSource(budget);
                extra.CancelAfter(ZoneWait);
                var read = await Task.WhenAny(zone, Task.Delay(Timeout.Infinite, extra.Token));
                ct.ThrowIfCancellationRequested();
                // A zone read that runs out of time is remembered as a failure, so the next hour
                // of checks skip it. The zone task itself keeps running and may still clear that
                // memory when it succeeds.
                reading = read == zone ? await zone : RememberZoneFailure(server.Name, ServerUtcOffset.Failed("no answer in time"));
            }

            string? warning = null;
            string? zoneNote;
            if (isLocal) zoneNote = "times in this computer's time zone";
            else if (reading?.Offset is { } offset)
                zoneNote = $"times in {TaskTimes.Describe(offset)} (read from the server)";
            else
            {
                var localOffset = TaskTimes.Describe(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow));
                zoneNote = $"times read in this computer's time zone ({localOffset})";
                warning = $"Could not read the time zone of {server.Name} ({reading?.Error}), so its Task Scheduler times are read in this computer's time zone ({localOffset}). "
                        + "If the two differ, run times are shifted and missed or overrun alerts can be wrong: allow File and Printer Sharing (TCP 445) or WMI from this computer to the server.";
            }

            var toUtc = TaskTimes.ToUtc(isLocal, reading?.Offset);
            var success = RuleEngine.SuccessCodes(s.Rules);
            var jobs = raw.Select(r => TaskSnapshotMapper.Map(server.Name, r, toUtc, success)).ToList();
            return new SourceRead { Server = server.Name, Source = JobSource.TaskScheduler, Ok = true, Jobs = jobs, Warning = warning, ZoneNote = zoneNote };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException)
        {
            return Fail(server, JobSource.TaskScheduler, null,
                $"Task Scheduler on {server.Name} did not answer within {s.Poll.ServerTimeoutSeconds} s.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Task Scheduler read failed on {Server}", server.Name);
            return Fail(server, JobSource.TaskScheduler, null,
                TaskSchedulerErrors.Describe(ex.HResult, ex.Message, server.Name, ServiceAccount));
        }
    }

    /// <summary>
    /// The time zone of a server. A failed read is remembered for <see cref="ZoneFailureMemory"/>,
    /// so the following checks do not ask again straight away.
    /// </summary>
    Task<ServerUtcOffset> ZoneAsync(string server, bool retryNow, CancellationToken budget)
    {
        // A test connection asks again at once instead of waiting out a remembered failure.
        if (!retryNow && _zoneFailures.TryGetValue(server, out var cached) && cached.RetryAfter > clock.UtcNow)
            return Task.FromResult(cached.Reading);

        // A slow answer must not hold up the other Task Scheduler servers or the SQL Server instances.
        return Task.Run(() =>
        {
            ServerUtcOffset read;
            try { read = zones.Read(server, budget); }
            catch (Exception ex) { Log.Warning(ex, "Could not read the time zone of {Server}", server); read = ServerUtcOffset.Failed(ex.Message); }

            // Only a failure is remembered; a successful read clears it.
            if (read.Offset is null) RememberZoneFailure(server, read);
            else _zoneFailures.TryRemove(server, out _);
            return read;
        }, CancellationToken.None);   // the slow leg deliberately outlives the budget that caused it
    }

    ServerUtcOffset RememberZoneFailure(string server, ServerUtcOffset failure)
    {
        _zoneFailures[server] = (clock.UtcNow + ZoneFailureMemory, failure);
        return failure;
    }

    async Task<SourceRead> ReadSqlAgentAsync(ServerConfig server, SqlInstanceConfig instance, TaskPierSettings s, bool forTest,
        CancellationToken budget, CancellationToken ct)
    {
        var key = JobKeys.ForSource(server.Name, JobSource.SqlAgent, instance.Instance);
        try
        {
            // A test gives int.MaxValue as the cursor and does not read the stored cursor. For a
            // normal check, a cursor of 0 or less means nothing is stored yet.
            var cursor = forTest ? int.MaxValue : store.GetCursor(key);
            // How far back history is read is decided by HistoryFrom.
            var from = HistoryFrom(key, cursor, s, forTest);

            var agent = await sql.ReadAsync(instance, cursor, from, s.Poll, forTest, budget);
            string? warning = agent.IsExpress
                ? "SQL Server Express has no SQL Server Agent: there are no Agent jobs to read."
                : agent.UsedProcedures
                    ? $"Read through sp_help_job because {agent.LoginName ?? ServiceAccount} may not read msdb's job tables: running jobs show no start time, so overruns cannot be measured. "
                      + "For full detail grant it SELECT on msdb.dbo.sysjobs, sysjobhistory, sysjobactivity, sysjobschedules, sysschedules, syscategories and syssessions (TaskPier tries the tables again about every hour and at every Test connection)."
                    : null;

            var jobs = SqlAgentMapper.ToSnapshots(server.Name, instance.Instance, agent);
            // A test stores nothing, so it builds no runs.
            var runs = forTest ? [] : SqlAgentMapper.ToRuns(server.Name, instance.Instance, agent);

            // An agent that is not running is a finding: the reads succeeded, every job correctly
            // has no next run, and SQL Server Agent failures must still be seen.
            long? newCursor = agent.History.Count > 0 ? agent.History.Max(h => h.InstanceId) : null;
            // Jobs and runs are still returned with Ok = false, so stopped-agent jobs are stored
            // and judged instead of marked stale.
            if (agent.AgentStopped)
                return new SourceRead { Server = server.Name, Source = JobSource.SqlAgent, Instance = instance.Instance,
                    Ok = false, Jobs = jobs, Runs = runs, Cursor = newCursor, Warning = warning,
                    Error = $"SQL Server Agent is not running on {instance.Instance} ({agent.AgentStatus}): no Agent job runs until it is started." };

            return new SourceRead { Server = server.Name, Source = JobSource.SqlAgent, Instance = instance.Instance,
                Ok = true, Jobs = jobs, Runs = runs, Cursor = newCursor, Warning = warning };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException)
        {
            return Fail(server, JobSource.SqlAgent, instance.Instance,
                $"{instance.Instance}: no answer within the server's {s.Poll.ServerTimeoutSeconds} s.");
        }
        catch (SqlException ex)
        {
            Log.Warning(ex, "SQL Agent read failed on {Instance}", instance.Instance);
            return Fail(server, JobSource.SqlAgent, instance.Instance,
                SqlAgentErrors.Describe(ex.Number, ex.Message, instance.Instance, ServiceAccount));
        }
        catch (Exception ex)
        {
            // A configuration or mapping bug must have a diagnosable cause, not disappear as a generic
            // unreachable source. Expected network and SQL failures still use the branches above.
            Log.Warning(ex, "SQL Agent read failed on {Instance}", instance.Instance);
            return Fail(server, JobSource.SqlAgent, instance.Instance, $"{instance.Instance}: {ex.Message}");
        }
    }

    /// <summary>
    /// Where to start reading SQL Agent history. A test reads from today's local midnight; a first
    /// read goes back the retention period (one to thirty days); later reads start a day before
    /// the newest run already stored, or two days back when none is stored.
    /// </summary>
    DateTime HistoryFrom(string sourceKey, long cursor, TaskPierSettings s, bool forTest)
    {
        // Midnight here is this computer's local date. Its Kind stays Local after .Date, although
        // the other branches return dates from UTC values.
        var midnight = clock.UtcNow.ToLocalTime().Date;
        if (forTest) return midnight;

        if (cursor <= 0)
            return midnight.AddDays(-Math.Min(Math.Max(1, s.Poll.RetentionDays), 30));

        // A day of overlap with the newest run already stored, so a slow check misses nothing.
        var newest = store.NewestRunStartUtc(sourceKey);
        // Example: if the newest stored start is 2:00 UTC on the 10th, reading starts at midnight
        // UTC on the 9th.
        return newest is { } utc ? utc.Date.AddDays(-1) : midnight.AddDays(-2);
    }

    static SourceRead Fail(ServerConfig server, JobSource source, string? instance, string error) =>
        new() { Server = server.Name, Source = source, Instance = instance, Ok = false, Error = error };

    static string SafeAccount()
    {
        // WindowsIdentity exists only on Windows. Elsewhere it throws, and the plain user name is
        // used for the error text instead.
        try { return System.Security.Principal.WindowsIdentity.GetCurrent().Name; }
        catch (Exception) { return Environment.UserName; }
    }
}
