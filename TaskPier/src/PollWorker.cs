using Serilog;
using TaskPier.Core.Collector;
using TaskPier.Core.Settings;

namespace TaskPier;

/// <summary>Runs a check every poll interval of the current settings, and as soon as one is requested.
/// A failed check is logged; it never ends the worker.</summary>
internal sealed class PollWorker(PollEngine engine, SettingsStore settings, PollTrigger trigger) : BackgroundService
{
    /// <summary>When the next scheduled check starts; null while one runs.</summary>
    public DateTime? NextPollUtc { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        while (!stoppingToken.IsCancellationRequested)
        {
            var interval = TimeSpan.FromSeconds(Math.Max(1, settings.Snapshot().Poll.IntervalSeconds));
            NextPollUtc = DateTime.UtcNow + interval;
            bool requested;
            try { requested = await trigger.WaitAsync(interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
            NextPollUtc = null;
            try
            {
                var report = await engine.PollOnceAsync(stoppingToken);
                Log.Information("Check ({Why}): {Report}", requested ? "requested" : "interval", report?.ToString() ?? "skipped, a check is already running");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                Log.Error(ex, "TaskPier's check failed");
            }
        }
    }
}
