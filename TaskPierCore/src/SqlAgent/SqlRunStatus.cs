namespace TaskPier.Core.SqlAgent;

/// <summary>sysjobhistory.run_status as Agent writes it; Unknown stands for a row without one.</summary>
public enum SqlRunStatus
{
    Unknown = -1,
    Failed = 0,
    Succeeded = 1,
    Retry = 2,
    Canceled = 3,
    InProgress = 4,
}
