using TaskPier.Shared;

namespace TaskPier.Core;

/// <summary>
/// Reads the tasks on a monitored Windows server. Injected so callers do not
/// couple to that implementation.
/// </summary>
public interface ITaskSchedulerReader
{
    /// <summary>
    /// The flag decides whether Microsoft's own tasks are included in the result.
    /// </summary>
    IReadOnlyList<RawTask> ReadTasks(string server, bool includeMicrosoft, CancellationToken ct);
}
