namespace TaskPier.Core;

/// <summary>
///	The UTC offset of the machine the tasks are read from, and how that time was obtained
/// </summary>
public sealed record ServerUtcOffset(TimeSpan? Offset, string? Source, string? Error)
{
	/// <summary>Nothing could be read, the task start times would be wrong</summary>
	public static ServerUtcOffset Failed(string error) => new(null, null, error);
}
