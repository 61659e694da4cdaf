namespace TaskPier.Core;

/// <summary>
///	One Task Scheduler task as it was read, every time value in the machine's local time
/// </summary>
public sealed record RawTask(
	string Path,
	string Name,
	string Folder,
	bool Enabled,
	string State,
	DateTime? LastRunLocal,
	int LastResult,
	DateTime? NextRunLocal,
	int MissedRuns,
	string RunAs,
	string Triggers,
	string Actions,
	string Description,
	string? Programs = null);
