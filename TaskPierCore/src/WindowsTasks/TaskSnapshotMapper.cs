using System;
using System.Collections.Generic;
using TaskPier.Core.Rules;
using TaskPier.Shared;

namespace TaskPier.Core.WindowsTasks {

    /// <summary>
    /// Computes the verdict on the shared contract. Split from <see cref="TaskSchedulerReader"/> so the semantics (267011 as "not run", running-now detection, the "disabled is never a failure" rule) can be pinned without a Task Scheduler underneath.
    /// </summary>
    public static class TaskSnapshotMapper {

        /// <summary>
        /// Times before the year 2000 are the scheduler's "never" placeholder and become null; everything else is kept as read.
        /// </summary>
        public static DateTime? CleanTime(DateTime? local) => local is { Year: >= 2000 } d ? d : null;

        /// <param name="raw">What the node read (local times, numeric status).</param>
        /// <param name="toUtc">The node's task-time -> UTC conversion.</param>
        /// <param name="successCodes">The result codes this job regards as success.</param>
        public static JobSnapshot Map(string server, RawTask raw, Func<DateTime, DateTime> toUtc, IReadOnlySet<long> successCodes) {
            DateTime? lastLocal = CleanTime(raw.LastRunLocal);
            DateTime? nextLocal = CleanTime(raw.NextRunLocal);
            // Same unsigned form as the keys in TaskResultCodes and the success set.
            long code = (uint)raw.LastResult;
            bool running = string.Equals(raw.State, "Running", StringComparison.OrdinalIgnoreCase);  //Task Scheduler keeps the last finished code in LastTaskResult while a new instance is running, so the live state decides, not the result value alone
            DateTime? lastUtc = lastLocal is { } l ? toUtc(l) : null;
            return new JobSnapshot {
                Server          = server,
                Source          = JobSource.TaskScheduler,
                JobId           = raw.Path,
                Name            = raw.Name,
                Folder          = raw.Folder,
                Enabled         = raw.Enabled,
                State           = raw.State,
                LastRunUtc      = lastUtc,
                LastResultCode  = lastUtc is not null ? code : null,
                LastResultText  = lastUtc is null ? TaskResultCodes.Describe(TaskResultCodes.NotYetRun) : TaskResultCodes.Hex(code) + ": " + TaskResultCodes.Describe(code),
                LastOutcome     = Outcome(lastUtc is not null, running, code, successCodes),
                NextRunUtc      = raw.Enabled && nextLocal is { } n ? toUtc(n) : null,
                MissedRuns      = Math.Max(0, raw.MissedRuns),
                IsRunning       = running,
                RunningSinceUtc = !running ? null : lastUtc,
                RunAs           = raw.RunAs,
                Triggers        = raw.Triggers,
                Actions         = raw.Actions,
                ActionPrograms  = raw.Programs,
                Description     = raw.Description
            };
        }

        public static RunOutcome Outcome(bool hasRun, bool running, long code, IReadOnlySet<long> successCodes) {
            // Running is checked first, so a stale failure code from the previous run never shows
            // while a new one runs.
            if (running || code == TaskResultCodes.Running) return RunOutcome.Running;           //267009: "Currently running" whether or not the task state agrees
            if (!hasRun || code == TaskResultCodes.NotYetRun) return RunOutcome.NeverRun;          //267011: the scheduler says "has not yet run"
            // The job's own success codes are checked before NeverFailure, so a job can count one
            // of those codes as success.
            if (successCodes.Contains(code)) return RunOutcome.Succeeded;
            if (TaskResultCodes.NeverFailure.Contains(code)) return RunOutcome.NeverRun;        //ready/queued/disabled/no triggers/event trigger/no further runs: never a failure
            if (code == 267014) return RunOutcome.Canceled;                                    //terminated by the user
            // Anything not recognised, including unknown exit codes, counts as a failure.
            return RunOutcome.Failed;
        }
    }
}
