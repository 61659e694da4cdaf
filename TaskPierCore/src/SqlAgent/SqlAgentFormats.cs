using TaskPier.Shared;

namespace TaskPier.Core.SqlAgent;

/// <summary>
/// Converts the integer encodings SQL Agent keeps in <c>msdb</c> into plain CLR values.
/// <para>
/// Kept free of SQL access on purpose so every conversion is unit-testable. The awkward
/// part of Agent is that it never stores a real timestamp: dates are <c>yyyymmdd</c> and
/// times are <c>hhmmss</c> as integers, with a separate integer for how long a run took.
/// </para>
/// </summary>
public static class SqlAgentFormats
{
    /// <summary>
    /// Builds a timestamp from integer date/time pairs as SQL Agent reports them, returning
    /// <c>null</c> when the date is unset (Agent uses <c>0</c> to mean "never") or the pair
    /// does not form a valid date and time.
    /// </summary>
    public static DateTime? ToDateTime(int date, int time)
    {
        // Negative dates count as unset too, so a row without a real run date always yields null
        // rather than a bogus timestamp.
        if (date <= 0) return null; // 0 is the "never" sentinel.

        // Integer division unpacks yyyymmdd, e.g. 20240315 gives year 2024, month 3, day 15.
        int year = date / 10000;
        int month = (date / 100) % 100;
        int day = date % 100;

        // time is hhmmss on a 24-hour clock; negatives are treated as unset.
        if (time < 0) return null;
        // Same unpacking for hhmmss, e.g. 93005 gives 9:30:05; a leading zero hour simply vanishes
        // from the integer.
        int hour = time / 10000;
        int minute = (time / 100) % 100;
        int second = time % 100;

        // Anything before 1900 or outside the calendar is treated as unset.
        if (year < 1900 || month is < 1 or > 12)  return null;
        // Capping at 9999 keeps DaysInMonth from throwing on a year past its range, so such a year
        // lands in the null path via the constructor's range instead of an exception here.
        if (day < 1 || day > DateTime.DaysInMonth(Math.Min(year, 9999), month)) return null;

        // A value like 246000 would otherwise wrap into the next day silently; rejecting it keeps
        // the result exact.
        if (hour > 23 || minute > 59 || second > 59) return null;

        // Unspecified on purpose: the value is server-local until ToUtc applies the offset.
        return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Decodes the <c>run_duration</c> column, which is a duration packed as <c>hhmmss</c>.
    /// </summary>
    public static TimeSpan? Duration(int runDuration)
    {
        // The parts are not normalised, so 13000 decodes as 1h30m and 9999 as 99m99s, both summed
        // as plain seconds; long avoids overflow for very large packed values.
        if (runDuration < 0) return null;
        long hours = runDuration / 10000;
        long minutes = (runDuration / 100) % 100;
        long seconds = runDuration % 100;
        return TimeSpan.FromSeconds(hours * 3600 + minutes * 60 + seconds);
    }

    /// <summary>
    /// A comparable key for a date/time pair, <c>(date * 1_000_000) + time</c>.
    /// Returns <c>0</c> for an unset date; <see cref="FromKey"/> maps 0 back to null.
    /// </summary>
    public static long Key(int date, int time) =>
        date <= 0 ? 0 : date * 1_000_000L + time;

    /// <summary>
    /// Inverse of Key: key 20240315093005 splits into date 20240315 and time 93005.
    /// </summary>
    public static DateTime? FromKey(long key) =>
        key <= 0 ? null : ToDateTime((int)(key / 1_000_000), (int)(key % 1_000_000));

    /// <summary>
    /// Converts an SQL Server local timestamp to UTC.
    /// <para>
    /// SQL Agent stores no zone, so the server's offset from UTC is passed in.
    /// </para>
    /// </summary>
    public static DateTime ToUtc(DateTime serverLocal, int utcOffsetMinutes) =>
        DateTime.SpecifyKind(serverLocal.AddMinutes(-utcOffsetMinutes), DateTimeKind.Utc);

    /// <summary>
    /// Maps Agent's run status onto the shared outcome.
    /// <list type="bullet">
    /// <item><description><c>0 = Failed, 1 = Succeeded, 2 = Retry, 3 = Canceled, 4 = In progress</c></description></item>
    /// <item><description>Null = never run; any other value is unknown.</description></item>
    /// </list>
    /// </summary>
    public static RunOutcome Outcome(int? runStatus) => runStatus switch
    {
        (int)SqlRunStatus.Succeeded => RunOutcome.Succeeded,
        (int)SqlRunStatus.Failed => RunOutcome.Failed,
        (int)SqlRunStatus.Retry => RunOutcome.Retry,
        (int)SqlRunStatus.Canceled => RunOutcome.Canceled,
        (int)SqlRunStatus.InProgress => RunOutcome.Running,
        null => RunOutcome.NeverRun,
        _ => RunOutcome.Unknown
    };

    /// <summary>
    /// Renders Agent's run status for display.
    /// </summary>
    public static string OutcomeText(int? runStatus) => runStatus switch
    {
        (int)SqlRunStatus.Succeeded => "Succeeded",
        (int)SqlRunStatus.Failed => "Failed",
        (int)SqlRunStatus.Retry => "Retry",
        (int)SqlRunStatus.Canceled => "Canceled",
        (int)SqlRunStatus.InProgress => "In progress",
        _ => runStatus is null ? "Has not run yet" : "Unknown"
    };

    /// <summary>
    /// Renders Agent's job execution status for display.
    /// </summary>
    public static string ExecutionStatusText(int? status) => status switch
    {
        1 => "Executing",
        2 => "Waiting for thread",
        3 => "Between retries",
        4 => "Idle",
        5 => "Suspended",
        7 => "Performing completion actions",
        _ => "Unknown"
    };

    /// <summary>
    /// Whether a given execution status counts as an active run: executing, waiting for a
    /// thread, between retries or performing completion actions.
    /// </summary>
    public static bool IsExecuting(int? status) => status is 1 or 2 or 3 or 7;
}
