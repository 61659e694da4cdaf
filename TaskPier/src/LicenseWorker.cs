using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace TaskPier;

/// <summary>
/// Re-runs the license check every 12 hours, and requests a job check after a
/// check succeeds while the license was not allowed before, so jobs due during
/// an outage run once the license is restored. The first pass runs right after
/// startup. A failure logs; it never stops the service.
/// </summary>
internal sealed class LicenseWorker : BackgroundService
{
    private PollTrigger trigger;

    public LicenseWorker(PollTrigger trigger)
    {
        this.trigger = trigger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Don't run the check synchronously in StartAsync - that would
        // block host startup behind the network call. ExecuteAsync already
        // runs off the startup path; the first check runs just after.
        await Task.Yield();

        // Set to false in the finally block, so only the first pass skips the delay, whatever its
        // outcome.
        var first = true;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Every pass after the first waits the 12h cadence.
            if (!first)
            {
                try
                {
                    // Cancellation while waiting ends the loop through break instead of throwing
                    // out of ExecuteAsync.
                    await Task.Delay(TimeSpan.FromHours(12), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            try
            {
                // Read before the check, because a successful check can change IsAllowed;
                // comparing against the old value is what detects a restored license.
                var before = Licensing.IsAllowed;
                // Order matters here: EnsureLicensedAsync resolves the
                // claim, so the failure branch reads StatusText() after it,
                // not before.
                bool licensed;
                bool result = await Licensing.EnsureLicensedAsync();
                licensed = result;
                if (!licensed)
                {
                    Log.Error("TaskPier is not licensed - job checks are suspended. {Status}",
                        Licensing.StatusText());
                    // Continue still runs the finally block, so a failed first pass still marks
                    // the startup check done and requests a job check.
                    continue;
                }
                // A license that becomes allowed again requests a job check,
                // so jobs due during the outage are not left until their next time.
                if (!before)
                    trigger.Request();
            }
            catch (Exception exception)
            {
                // The loop goes on after logging, so the next check comes one 12h delay later; an
                // exception never ends the worker.
                Log.Error(exception, "TaskPier license check failed");
            }
            finally
            {
                // The first pass marks the startup check done and requests
                // a job check, whatever its outcome.
                if (first)
                {
                    Licensing.MarkStartupCheckDone();
                    trigger.Request();
                }
                first = false;
            }
        }
    }
}
