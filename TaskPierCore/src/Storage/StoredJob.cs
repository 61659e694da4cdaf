using System;
using System.Collections.Generic;
using TaskPier.Core.Rules;
using TaskPier.Shared;

namespace TaskPier.Core.Storage {

    /// <summary>One row of the repository: the latest snapshot plus its status, problems and tracking.</summary>
    public sealed class StoredJob {
        public required JobSnapshot          Job      { get; init; }
        public JobStatus                      Status   { get; init; }
        /// <summary>
        /// Time of the latest read that included this job; it is set separately from the snapshot's
        /// own run times.
        /// </summary>
        public DateTime                       LastSeenUtc { get; init; }
        public List<JobProblem>               Problems { get; init; } = new();
        public JobTracking                    Tracking { get; init; } = JobTracking.Empty;
    }
}
