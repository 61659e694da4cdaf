namespace TaskPier.Core;

/// <summary>
///	One row of SqlAgentHistory, a step of a job run
/// </summary>
public sealed class SqlAgentHistoryRow
{
	/// <summary>sysjobhistory.instance_id, the cursor the next sync reads from</summary>
	public long InstanceId { get; set; }

	/// <summary>sysjobhistory.job_id, the job the step ran under</summary>
	public Guid JobId { get; set; }

	/// <summary>sysjobhistory.run_status</summary>
	public int RunStatus { get; set; }

	/// <summary>sysjobhistory.run_date as yyyymmdd, read in the agent's local time</summary>
	public int RunDate { get; set; }

	/// <summary>sysjobhistory.run_time as hhmmss, read in the agent's local time</summary>
	public int RunTime { get; set; }

	/// <summary>sysjobhistory.run_duration</summary>
	public int RunDuration { get; set; }

	/// <summary>The message the agent recorded</summary>
	public string? Message { get; set; }
}
