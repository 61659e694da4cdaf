namespace TaskPier.Core;

/// <summary>
///	What one read of a server returned, jobs and history only when the configured login reads msdb
/// </summary>
public sealed class SqlAgentRead
{
	/// <summary>The agent service state as the server reported it, null when it could not be read</summary>
	public string? AgentStatus { get; set; }

	/// <summary>SERVERPROPERTY('EngineEdition'), 4 is Express where there is no agent</summary>
	public int EngineEdition { get; set; }

	/// <summary>SERVERPROPERTY('Edition')</summary>
	public string? Edition { get; set; }

	/// <summary>The instance's offset from UTC in minutes at the moment of the read</summary>
	public int UtcOffsetMinutes { get; set; }

	/// <summary>The login the instance says the connection arrived as</summary>
	public string? LoginName { get; set; }

	/// <summary>The agent's stored procedures were read rather than its tables</summary>
	public bool UsedProcedures { get; set; }

	/// <summary>Express has no agent at all</summary>
	public bool IsExpress => EngineEdition == 4;

	/// <summary>The agent service state was read and it is not running</summary>
	public bool AgentStopped => AgentStatus is not null &&
		!AgentStatus.Equals("Running", StringComparison.OrdinalIgnoreCase);

	/// <summary>The jobs to upsert</summary>
	public List<SqlAgentJobRow> Jobs { get; set; } = new();

	/// <summary>The new history rows</summary>
	public List<SqlAgentHistoryRow> History { get; set; } = new();
}
