namespace TaskPier.Core;

/// <summary>Wall-clock time, abstracted so the alerting and polling logic can be tested deterministically.</summary>
public interface IClock
{
    /// <summary>
    /// Always UTC, so stored alert times do not depend on the host's time zone.
    /// </summary>
    DateTime UtcNow { get; }
}
