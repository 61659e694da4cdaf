using System.Net.Sockets;
using Polly;
using Polly.Retry;
using Polly.Timeout;
using TaskPier.Shared;

namespace TaskPier.Core.Alerting;

/// <summary>
/// Sends a message on every channel the operator switched on, each with up to three
/// retries (2 s, 4 s, 8 s). The whole group shares one cap of two minutes:
/// a slow server must not stop the cycle that goes on to collect other servers, and a
/// hung daemon (MailKit does not honor cancellation) must not hold the dispatcher.
/// </summary>
public sealed class AlertDispatcher
{
    private readonly IReadOnlyDictionary<AlertChannel, IAlertSender> _senders;
    private readonly ResiliencePipeline _pipeline;

    public AlertDispatcher(IEnumerable<IAlertSender> senders, TimeSpan? retryDelay = null, TimeSpan? overallCap = null)
    {
        // ToDictionary throws on two senders for the same channel, so each channel has exactly one
        // sender.
        _senders = senders.ToDictionary(s => s.Channel);
        // The cap applies per call to the whole group of channels, not per channel.
        OverallCap = overallCap ?? TimeSpan.FromMinutes(2);
        // Retry wraps the timeout, so each of up to four attempts gets its own 30 s limit, and a
        // timed-out attempt is retried.
        _pipeline = new ResiliencePipelineBuilder()
            .AddRetry(new RetryStrategyOptions
            {
                MaxRetryAttempts = 3,
                Delay = retryDelay ?? TimeSpan.FromSeconds(2),
                BackoffType = DelayBackoffType.Exponential,
                ShouldHandle = new PredicateBuilder()
                    .Handle<AlertSendException>(e => e.Transient)
                    .Handle<HttpRequestException>().Handle<TimeoutRejectedException>()
                    .Handle<SocketException>().Handle<IOException>()
                    .Handle<MailKit.Net.Smtp.SmtpProtocolException>().Handle<MailKit.ServiceNotConnectedException>(),
            })
            // per attempt, below the overall cap, and it aborts the send itself
            .AddTimeout(TimeSpan.FromSeconds(30))
            .Build();
    }

    /// <summary>Cap for the whole group of sends in one call.</summary>
    public TimeSpan OverallCap { get; }

    public static IEnumerable<AlertChannel> Enabled(AlertSettings s)
    {
        if (s.Email.Enabled) yield return AlertChannel.Email;
        if (s.Teams.Enabled) yield return AlertChannel.Teams;
        if (s.Slack.Enabled) yield return AlertChannel.Slack;
        if (s.Webhook.Enabled) yield return AlertChannel.Webhook;
    }

    /// <summary>Send to every enabled channel.</summary>
    public async Task<DispatchResult> SendAsync(AlertMessage message, AlertSettings settings, CancellationToken ct)
    {
        var channels = Enabled(settings).ToList();
        var errors = await SendCappedAsync(channels, message, settings, ct);
        var result = new DispatchResult();
        // Errors come back in channel order, so index i pairs each error with its channel; null
        // means delivered.
        for (var i = 0; i < channels.Count; i++) result.Channels[channels[i]] = errors[i];
        return result;
    }

    /// <summary>Send the test message to one channel and describe what happened.</summary>
    public async Task<TestResult> TestAsync(AlertChannel channel, AlertSettings settings, string? account, CancellationToken ct)
    {
        var error = (await SendCappedAsync([channel], AlertFormatter.Test(DateTime.UtcNow, account), settings, ct))[0];
        return error is null
            ? new TestResult { Ok = true, Message = $"{channel}: the test alert was sent." }
            : new TestResult { Ok = false, Message = error };
    }

    /// <summary>
    /// Run one send per channel in parallel under one overall cap. Also a hard stop: a
    /// MailKit send already holding the connection lock ignores cancellation, and the
    /// resilience timeout would then wait behind it until SmtpClient.Timeout, so the
    /// cap can expire first and this returns without the senders.
    /// </summary>
    private async Task<string?[]> SendCappedAsync(IReadOnlyList<AlertChannel> channels, AlertMessage message, AlertSettings settings, CancellationToken ct)
    {
        // No enabled channel means nothing to send and an empty error list.
        if (channels.Count == 0) return [];
        using var capped = CancellationTokenSource.CreateLinkedTokenSource(ct);
        capped.CancelAfter(OverallCap);
        // Sends get the capped token, but the caller's own token is passed separately so a
        // cancellation by the caller can be told apart from the cap.
        var tasks = channels.Select(ch => SendOneAsync(ch, message, settings, capped.Token, ct)).ToArray();
        var all = Task.WhenAll(tasks);
        using var hard = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Waits five seconds past the cap because a send ignoring cancellation may never finish;
        // this stops the wait regardless.
        var finished = await Task.WhenAny(all, Task.Delay(OverallCap + TimeSpan.FromSeconds(5), hard.Token));
        // Stops the delay timer once the sends have finished first.
        hard.Cancel();
        ct.ThrowIfCancellationRequested();
        if (finished == all) return await all;

        var outcome = new string?[tasks.Length];
        for (var i = 0; i < tasks.Length; i++)
        {
            if (tasks[i].IsCompletedSuccessfully) outcome[i] = tasks[i].Result;
            else
            {
                outcome[i] = $"{channels[i]}: no answer within {OverallCap.TotalSeconds:0} s; TaskPier stopped waiting.";
                // Observes a late fault so a send that fails after being abandoned does not leave
                // an unobserved exception.
                _ = tasks[i].ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        return outcome;
    }

    private async Task<string?> SendOneAsync(AlertChannel channel, AlertMessage message, AlertSettings settings, CancellationToken cap, CancellationToken ct)
    {
        if (!_senders.TryGetValue(channel, out var sender)) return $"{channel}: no sender.";
        try
        {
            await _pipeline.ExecuteAsync(async token => await sender.SendAsync(message, settings, token), cap);
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException)
        {
            Serilog.Log.Warning("Alert to {Channel} did not finish within {Cap}: {Subject}", channel, OverallCap, message.Subject);
            return $"{channel}: no answer within {OverallCap.TotalSeconds:0} s; TaskPier stopped waiting.";
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Alert to {Channel} failed: {Subject}", channel, message.Subject);
            // AlertSendException messages already name the channel, so only other exceptions get
            // the channel prefix.
            return ex is AlertSendException ? ex.Message : $"{channel}: {ex.Message}";
        }
    }
}
