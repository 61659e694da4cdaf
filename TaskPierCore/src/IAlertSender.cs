using TaskPier.Core.Alerting;
using TaskPier.Shared;

namespace TaskPier.Core;

/// <summary>One channel's way of sending an alert. New channels add an implementation; <see cref="Alerting.AlertDispatcher"/> never changes.</summary>
public interface IAlertSender
{
    /// <summary>The channel this sender handles.</summary>
    AlertChannel Channel { get; }

    /// <summary>
    /// Failures are expected to surface as exceptions; the dispatcher reports whether any channel
    /// delivered.
    /// </summary>
    Task SendAsync(AlertMessage message, AlertSettings settings, CancellationToken ct);
}
