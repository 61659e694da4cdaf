using TaskPier.Core.Storage;
using Serilog;
using TaskPier.Shared;

namespace TaskPier.Core.Alerting;

/// <summary>
/// Whether TaskPier itself is healthy. This reports to a subject no job problem
/// can touch, because a job problem is reported against the job's server.
/// </summary>
public sealed class HealthAlerter
{
    /// <summary>The subject the service's own problems are reported against.</summary>
    public const string SubjectKey = "taskpier|service";

    private TaskPierStore _store;

    private AlertDispatcher _dispatcher;

    private IClock _clock;

    /// <summary>
    /// The last problem this process decided about, kept even when the state
    /// could not be written — the change already happened when it failed, and
    /// the next attempt must still see that it happened.
    /// </summary>
    private readonly Dictionary<string, AlertSubjectState> _memory = new(StringComparer.Ordinal);

    /// <summary>Serializes reports so two callers cannot both read and write the state at once.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public HealthAlerter(TaskPierStore store, AlertDispatcher dispatcher, IClock clock)
    {
        _store = store;
        _dispatcher = dispatcher;
        _clock = clock;
    }

    /// <summary>Reports or clears the service problem, dispatching on the transition.</summary>
    public async Task<AlertItem?> ReportAsync(string problem, AlertSettings settings, CancellationToken ct)
    {
        // Set before the gate is taken, so it shows the latest problem passed in even while an
        // earlier report is still running.
        CurrentProblem = problem;
        return await ReportSubjectAsync(SubjectKey, ProblemKind.NotChecking, problem,
            (item, now) => AlertFormatter.Health(item, now), settings, ct);
    }

    /// <summary>The service problem last reported, or null while the service is healthy.</summary>
    public string? CurrentProblem { get; private set; }

    /// <summary>The subject a plan that outgrew the licence is reported against.</summary>
    public const string PlanSubjectKey = "taskpier|plan";

    /// <summary>The limit breach, or null while the plan fits.</summary>
    public string? CurrentPlanProblem { get; private set; }

    /// <summary>Reports or clears the limit, dispatching on the transition.</summary>
    public async Task<AlertItem?> ReportPlanLimitAsync(string? problem, AlertSettings settings, CancellationToken ct)
    {
        // Null clears the breach: the subject is then sent with no problems.
        CurrentPlanProblem = problem;
        return await ReportSubjectAsync(PlanSubjectKey, ProblemKind.PlanLimit, problem,
            (item, now) => AlertFormatter.PlanLimit(item, now), settings, ct);
    }

    private async Task<AlertItem?> ReportSubjectAsync(string key, ProblemKind kind, string? problem,
        Func<AlertItem, DateTime, AlertMessage> format,
        AlertSettings settings,
        CancellationToken ct)
    {
        // Held across the whole read, decide, send and save, so a second report waits and then
        // sees the state the first one committed.
        await _gate.WaitAsync(ct);

        try
        {
            var now = _clock.UtcNow;
            var states = new Dictionary<string, AlertSubjectState>(StringComparer.Ordinal);
            // Only this one subject is loaded, so the decider sees no other subject's history.
            var stored = LoadState(key);

            if (stored != null) {
                states[key] = stored;
            }

            var subject = new AlertSubject
            {
                Key = key,
                Server = "localhost",
                SourceName = "TaskPier",
                Problems = problem == null
                    ? new List<JobProblem>(0)
                    : new List<JobProblem> { new(kind, problem) },
            };

            // The decider gets exactly one subject, so at most one item comes back and Commit
            // yields exactly one state, which Single relies on.
            var decision = AlertDecider.Decide(states, new[] { subject }, settings, now, forceRecovered: true);
            var item = decision.Items.FirstOrDefault();
            var delivered = false;
            AlertMessage? message = null;

            // With alerting off or no channel enabled, nothing is sent, but the state is still
            // committed below as undelivered.
            if (item != null && settings.Enabled && AlertDispatcher.Enabled(settings).Any())
            {
                message = format(item, now);
                var dispatch = await _dispatcher.SendAsync(message, settings, ct);
                delivered = dispatch.AnyDelivered;

                if (!delivered)
                {
                    Log.Error("TaskPier could not deliver \"{Subject}\": {Result}", message.Subject, dispatch.Describe());
                }

                // A failed log write is only warned about, so it cannot stop the state from being
                // saved after a send has happened.
                try
                {
                    _store.AddAlertLog(now, message.Subject, dispatch.Describe());
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Warning(ex, "TaskPier could not write the alert log");
                }
            }

            // Runs whether or not anything was sent, so a transition is recorded even when
            // delivery failed.
            SaveState(AlertDecider.Commit(decision, delivered, now).Single());
            return item;
        }
        finally
        {
            _gate.Release();
        }
    }

    private AlertSubjectState? LoadState(string key)
    {
        // Memory wins over storage, so a state whose write failed is still seen on the next report
        // instead of an older stored one.
        if (_memory.TryGetValue(key, out var remembered))
        {
            return remembered.Copy();
        }

        try
        {
            return _store.GetAlertStates(key).GetValueOrDefault(key);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "TaskPier could not read its own alert state; using the copy in memory");
            // Null here means the subject is treated as having no earlier state unless memory
            // already held one.
            return null;
        }
    }

    private void SaveState(AlertSubjectState state)
    {
        // Memory is updated before the store write, so a failed write still leaves the decided
        // state for the next report.
        _memory[state.SubjectKey] = state.Copy();

        try
        {
            _store.SaveAlertStates(new[] { state });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "TaskPier could not store its own alert state; keeping it in memory");
        }
    }
}
