using TaskPier.Core.WindowsTasks;
using TaskPier.Shared;

namespace TaskPier.Core.Collector;

/// <summary>
/// Works out what happened between the previous seen state and the current one.
///
/// Run-history entries come from what TaskPier passes over, not from totals on the
/// Task Scheduler COM object, because those totals keep climbing until the computer
/// restarts. That would invent runs that never happened.
/// </summary>
public static class RunObserver
{
    /// <summary>
    /// Returns at most one record per call: a new start time, or the same start seen stopping after
    /// it was seen running. Any other transition yields an empty list.
    /// </summary>
    public static List<RunRecord> Observe(JobSnapshot? previous, JobSnapshot current, IReadOnlySet<long> successCodes, DateTime nowUtc)
    {
        var runs = new List<RunRecord>();
        // Only Task Scheduler jobs carry a last-run time here; other sources, or a task that has
        // never run, produce no records.
        if (current.Source != JobSource.TaskScheduler || current.LastRunUtc is not { } started) return runs;

        // A job seen for the first time has no previous snapshot, so its last run counts as new.
        bool sameRunAsBefore = previous?.LastRunUtc is { } prev && prev == started;
        if (!sameRunAsBefore)
        {
            runs.Add(new RunRecord
            {
                JobKey = current.Key,
                StartUtc = started,
                Outcome = current.IsRunning ? RunOutcome.Running : TaskSnapshotMapper.Outcome(true, false, current.LastResultCode ?? 0, successCodes),
                ResultCode = current.IsRunning ? null : current.LastResultCode,
                ResultText = current.IsRunning ? "Running" : current.LastResultText,
            });
        }
        else if (previous!.IsRunning && !current.IsRunning)
        {
            // It was running and now it has stopped, and we did not see the result. The end
            // times below are when we came back and noticed, so say so.
            var noticed = nowUtc;
            // The duration is clamped at zero so a clock that moved back between cycles cannot
            // store a negative run time.
            runs.Add(new RunRecord
            {
                JobKey = current.Key,
                StartUtc = started,
                EndUtc = noticed,
                DurationSeconds = Math.Max(0, (noticed - started).TotalSeconds),
                EndApprox = true,
                Outcome = TaskSnapshotMapper.Outcome(true, false, current.LastResultCode ?? 0, successCodes),
                ResultCode = current.LastResultCode,
                ResultText = current.LastResultText,
            });
        }
        return runs;
    }
}
