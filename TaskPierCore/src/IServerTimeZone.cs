using TaskPier.Shared;

namespace TaskPier.Core;

/// <summary>
/// Reads the fixed UTC offset configured on a monitored server. Injected so callers
/// do not couple to that implementation.
/// </summary>
public interface IServerTimeZone
{
    /// <summary>
    /// Keyed by server name, the same name the scheduler reader is given.
    /// </summary>
    ServerUtcOffset Read(string server, CancellationToken ct);
}
