namespace TaskPier.Core;

/// <summary>The wall clock</summary>
public sealed class SystemClock : IClock
{
	/// <summary>The process wide instance</summary>
	public static readonly SystemClock Instance = new();

	/// <summary>The current time, always UTC</summary>
	public DateTime UtcNow => DateTime.UtcNow;
}
