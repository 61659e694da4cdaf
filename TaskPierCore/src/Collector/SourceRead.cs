using TaskPier.Shared;

namespace TaskPier.Core.Collector;

/// <summary>What one read of a job source gave back. <see cref="Runs" /> is only what was
/// read fresh this time.</summary>
public sealed class SourceRead
{
    /// <summary>
    /// Server, Source and Instance together make Key, so they must match the values used by JobKeys
    /// for the same source.
    /// </summary>
    public required string Server { get; init; }
    /// <summary>Which of the places the job runs from this read belongs to — Task
    /// Scheduler, or one SQL Server instance. Defaults to Task Scheduler.</summary>
    public JobSource Source { get; init; } = JobSource.TaskScheduler;
    /// <summary>The SQL Server instance read from, or null for Task Scheduler.</summary>
    public string? Instance { get; init; }
    /// <summary>The place's stored-state key, <see cref="JobKeys.ForSource" />.</summary>
    public string Key => JobKeys.ForSource(Server, Source, Instance);
    /// <summary>
    /// Error is expected only when Ok is false; Jobs may be null on a failed read.
    /// </summary>
    public bool Ok { get; init; }
    public string? Error { get; init; }
    /// <summary>Something true about the read that is worth saying without failing it, or
    /// null when there is nothing to say.</summary>
    public string? Warning { get; init; }
    public List<JobSnapshot>? Jobs { get; init; }
    /// <summary>
    /// Empty rather than null when nothing new was read, so callers can add to it directly.
    /// </summary>
    public List<RunRecord> Runs { get; init; } = new();
    /// <summary>Where the next read of this source should start, or null when there is
    /// no such point.</summary>
    public long? Cursor { get; init; }
    /// <summary>A note on how to read the run times, so they are not mistaken for a bug,
    /// or null when there is nothing to say.</summary>
    public string? ZoneNote { get; init; }
}

/// <summary>What one poll of the sources came to.</summary>
public sealed record PollReport(int Sources, int SourcesFailed, int Jobs, int Problems, int AlertItems, TimeSpan Took, string? Skipped = null)
{
    /// <summary>
    /// Set apart from the constructor so existing callers still compile; defaults to zero.
    /// </summary>
    public int SourcesNotChecked { get; init; }
}
