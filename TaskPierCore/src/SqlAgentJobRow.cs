using TaskPier.Core.SqlAgent;

namespace TaskPier.Core;

/// <summary>
///	One row of SqlAgentJobs, a job as the configured login reads it
/// </summary>
public sealed class SqlAgentJobRow
{
	/// <summary>msdb.dbo.sysjobs.job_id, the identity the rows share across syncs</summary>
	public Guid JobId { get; set; }

	/// <summary>The job's name</summary>
	public string Name { get; set; } = "";

	/// <summary>The enabled flag, sysjobs.enabled</summary>
	public bool Enabled { get; set; }

	/// <summary>The category name</summary>
	public string? Category { get; set; }

	/// <summary>The owning login</summary>
	public string? Owner { get; set; }

	/// <summary>The description the owner wrote, sysjobs.description</summary>
	public string? Description { get; set; }

	/// <summary>sysjobservers.last_run_outcome, null when the job was never run</summary>
	public int? LastRunStatus { get; set; }

	/// <summary>sysjobservers.last_run_date, yyyymmdd in the instance's local time</summary>
	public int LastRunDate { get; set; }

	/// <summary>sysjobservers.last_run_time, hhmmss in the instance's local time</summary>
	public int LastRunTime { get; set; }

	/// <summary>The last run's duration, -1 when there is none</summary>
	public int LastRunDuration { get; set; } = -1;

	/// <summary>sysjobservers.last_outcome_message</summary>
	public string? LastMessage { get; set; }

	/// <summary>Set when a started, unfinished history row says the job is running right now, the agent's local time</summary>
	public DateTime? RunningSinceLocal { get; set; }

	/// <summary>The agent's current execution status for the job, null when unknown</summary>
	public int? ExecutionStatus { get; set; }

	/// <summary>sysschedules.next_run_date and next_run_time combined, 0 when no schedule has a run</summary>
	public long NextRunKey { get; set; }

	/// <summary>NextRunKey in the agent's local time, the Next Run column; null when nothing is due</summary>
	public DateTime? NextScheduledLocal { get; set; }

	/// <summary>Schedules with enabled = 1 attached to the job through sysjobschedules</summary>
	public int EnabledSchedules { get; set; }

	/// <summary>Running when a start time is known or the agent reports the job executing</summary>
	public bool IsRunning => RunningSinceLocal is not null
		|| SqlAgentFormats.IsExecuting(ExecutionStatus);
}
