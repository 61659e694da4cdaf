namespace TaskPier.Core.WindowsTasks;

/// <summary>
///	Shifting a machine-local time to UTC given the remote machine's offset, and labelling the result
/// </summary>
public static class TaskTimes
{
	/// <summary>
	///	A converter to UTC, using the remote machine's own offset when it has one and the local zone otherwise
	/// </summary>
	public static Func<DateTime, DateTime> ToUtc(bool isLocal, TimeSpan? remoteOffset, TimeZoneInfo? localZone = null)
	{
		// A fixed remote offset applies to every value regardless of daylight saving: 10:00 at
		// +05:45 gives 04:15 UTC.
		if (!isLocal && remoteOffset is { } off)
		{
			return t =>
			{
				var unspecified = DateTime.SpecifyKind(t, DateTimeKind.Unspecified);
				return DateTime.SpecifyKind(unspecified - off, DateTimeKind.Utc);
			};
		}

		TimeZoneInfo zone = localZone ?? TimeZoneInfo.Local;
		return t =>
		{
			// The Kind is cleared so that a value tagged Utc or Local is still taken as wall-clock
			// time in the zone.
			var unspecified = DateTime.SpecifyKind(t, DateTimeKind.Unspecified);
			return DateTime.SpecifyKind(unspecified - zone.GetUtcOffset(unspecified), DateTimeKind.Utc);
		};
	}

	/// <summary>UTC+05:45, UTC-07:00, the form the edit dialogs show the offset in</summary>
	public static string Describe(TimeSpan offset)
	{
		var magnitude = offset.Duration();
		string sign = offset < TimeSpan.Zero ? "-" : "+";
		// Duration makes the minutes positive: -90 minutes gives "UTC-01:30".
		return $"UTC{sign}{(int)magnitude.TotalHours:00}:{magnitude.Minutes:00}";
	}
}
