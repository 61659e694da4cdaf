using TaskPier.Core.Storage;
using TaskPier.Shared;

namespace TaskPier.Core.Alerting;

/// <summary>
/// Decides and delivers alerts without making the tick wait for the network.
///
/// A slow or failing sender must never stop a cycle or delay the next evaluation.
/// <see cref="ProcessAsync"/> first waits (a short, bounded wait) for the previous tick's
/// delivery once, then makes the decision itself and starts the new delivery in the
/// background. Delivery stores the result on its own.
/// </summary>
public sealed class AlertManager
{
    private readonly TaskPierStore _store;
    private readonly AlertDispatcher _dispatcher;
    private readonly object _gate = new();
    private Task _delivery = Task.CompletedTask;

    public AlertManager(TaskPierStore store, AlertDispatcher dispatcher) { _store = store; _dispatcher = dispatcher; }

    /// <summary>
    /// Wait for the previous tick's delivery, bounded by the dispatcher cap plus a
    /// few seconds (the dispatcher already gives up after its own cap). ProcessAsync
    /// calls it first.
    /// </summary>
    public async Task WaitForDeliveryAsync(CancellationToken ct)
    {
        Task pending;
        // _delivery is replaced by ProcessAsync, so it is read under the lock.
        lock (_gate) pending = _delivery;
        if (pending.IsCompleted) return;
        // Gives up after the cap plus ten seconds, five more than the dispatcher's own hard stop,
        // so a stuck delivery cannot block the tick forever.
        await Task.WhenAny(pending, Task.Delay(_dispatcher.OverallCap + TimeSpan.FromSeconds(10), ct));
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Decide what changed and start delivering it in the background. The decision is
    /// made against a state that includes the previous tick's delivery outcome, so a
    /// stored <c>Notified</c> flag always means the mail actually went out.
    /// </summary>
    public async Task<AlertDecision> ProcessAsync(IReadOnlyList<AlertSubject> evaluated,
        AlertSettings settings, DateTime nowUtc, CancellationToken ct)
    {
        // Waiting first lets the previous delivery commit its states before they are read, so
        // Decide sees whether the last mail went out.
        await WaitForDeliveryAsync(ct);

        var decision = AlertDecider.Decide(_store.GetAlertStates(), evaluated, settings, nowUtc);
        // States are still saved when nothing is sent, with delivered false, so Notified stays
        // unset and the problem is retried once alerting works.
        if (decision.Items.Count == 0 || !settings.Enabled || !AlertDispatcher.Enabled(settings).Any())
        {
            _store.SaveAlertStates(AlertDecider.Commit(decision, false, nowUtc));
            return decision;
        }

        var message = AlertFormatter.Build(decision.Items, nowUtc);
        // Not awaited: the tick returns while delivery runs in the background.
        var delivery = DeliverAsync(decision, message, settings, nowUtc);
        lock (_gate) _delivery = delivery;
        return decision;
    }

    private async Task DeliverAsync(AlertDecision decision, AlertMessage message, AlertSettings settings, DateTime nowUtc)
    {
        bool delivered = false;
        try
        {
            // Runs without the tick's token, so a cancelled tick does not abandon a delivery
            // already started; the dispatcher cap still bounds it.
            var result = await _dispatcher.SendAsync(message, settings, CancellationToken.None);
            // One channel getting through is enough to count the alert as delivered.
            delivered = result.AnyDelivered;
            _store.AddAlertLog(nowUtc, message.Subject, result.Describe());
            if (!delivered)
            {
                Serilog.Log.Error("TaskPier could not deliver the alert \"{Subject}\": {Result}", message.Subject, result.Describe());
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "TaskPier alert delivery failed: {Subject}", message.Subject);
        }

        // Runs even after an exception so the decided states are kept; delivered stays false, so
        // nothing is marked as sent.
        try { _store.SaveAlertStates(AlertDecider.Commit(decision, delivered, nowUtc)); }
        catch (Exception ex) { Serilog.Log.Error(ex, "TaskPier could not store the alert state after \"{Subject}\"", message.Subject); }
    }
}
