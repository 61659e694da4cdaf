using TaskPier.Shared;

namespace TaskPier.Core;

/// <summary>
///	Reads SQL Server Agent from a server, jobs, steps and the history
///	restricted to what the configured login may see
/// </summary>
public interface ISqlAgentReader
{
	/// <param name="instance">The server and the credential to read it with</param>
	/// <param name="sinceInstanceId">Read only history newer than this, 0 takes what <paramref name="historyFromLocal"/> allows</param>
	/// <param name="historyFromLocal">Earliest history to take when the cursor reads from the beginning</param>
	/// <param name="poll">The retry and timeout values</param>
	Task<SqlAgentRead> ReadAsync(
		SqlInstanceConfig instance, long sinceInstanceId,
		DateTime historyFromLocal, PollSettings poll,
		CancellationToken ct);

	/// <summary>
	/// This overload ignores retryTables and forwards to the other ReadAsync, so an implementation
	/// that does not override it treats both calls the same.
	/// </summary>
	Task<SqlAgentRead> ReadAsync(
		SqlInstanceConfig instance, long sinceInstanceId,
		DateTime historyFromLocal, PollSettings poll,
		bool retryTables, CancellationToken ct)
		=> ReadAsync(instance, sinceInstanceId, historyFromLocal, poll, ct);
}
