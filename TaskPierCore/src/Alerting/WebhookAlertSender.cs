using System.Net;
using System.Net.Http.Json;
using TaskPier.Core.Settings;
using TaskPier.Shared;

namespace TaskPier.Core.Alerting;

/// <summary>Posts alerts to a Teams workflow, a Slack incoming webhook or any webhook taking JSON.</summary>
public sealed class WebhookAlertSender : IAlertSender
{
    private readonly SecretProtector _protector;
    private readonly HttpClient _http;

    public WebhookAlertSender(AlertChannel channel, SecretProtector protector, HttpClient http)
    {
        Channel = channel;
        _protector = protector;
        _http = http;
    }

    public AlertChannel Channel { get; }

    public async Task SendAsync(AlertMessage message, AlertSettings settings, CancellationToken ct)
    {
        // Every channel other than Teams and Slack reads the generic webhook URL.
        var field = Channel switch
        {
            AlertChannel.Teams => settings.Teams.Url,
            AlertChannel.Slack => settings.Slack.Url,
            _ => settings.Webhook.Url,
        };
        // The URL is kept protected like a secret. A value that cannot be revealed fails as not
        // transient, so retrying with the same settings is not expected to help.
        var url = _protector.Reveal(field)
            ?? throw new AlertSendException(Channel, "the saved webhook URL cannot be read on this computer; enter it again.", false);

        using var response = await _http.PostAsJsonAsync(url, Body(message), TaskPierJson.Options, ct);
        // Any 2xx answer counts as delivered. The response body is not read.
        if (response.IsSuccessStatusCode) return;
        var code = (int)response.StatusCode;
        // Only 408, 429 and 5xx answers are marked transient. Any other status, such as 400 or
        // 404, is treated as lasting.
        throw new AlertSendException(Channel, $"the receiver answered HTTP {code} ({response.ReasonPhrase}).",
            transient: response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || code >= 500);
    }

    /// <summary>
    /// Each channel gets the JSON shape its receiver takes. Slack gets one text field with the
    /// subject in bold markup. Teams gets a message carrying one Adaptive Card. Anything else gets
    /// the whole message with its items.
    /// </summary>
    private object Body(AlertMessage m) => Channel switch
    {
        AlertChannel.Slack => new { text = $"*{m.Subject}*\n{m.Text}" },
        AlertChannel.Teams => new
        {
            type = "message",
            attachments = new[]
            {
                new
                {
                    contentType = "application/vnd.microsoft.card.adaptive",
                    content = new Dictionary<string, object>
                    {
                        ["$schema"] = "http://adaptivecards.io/schemas/adaptive-card.json",
                        ["type"] = "AdaptiveCard",
                        ["version"] = "1.4",
                        ["body"] = new object[]
                        {
                            new { type = "TextBlock", text = m.Subject, weight = "Bolder", wrap = true },
                            new { type = "TextBlock", text = m.Text, wrap = true },
                        },
                    },
                },
            },
        },
        _ => new
        {
            subject = m.Subject,
            text = m.Text,
            createdUtc = m.CreatedUtc,
            machine = m.Machine,
            isTest = m.IsTest,
            items = m.Items.Select(i => new
            {
                kind = i.Kind.ToString(),
                key = i.Subject.Key,
                server = i.Subject.Server,
                source = i.Subject.SourceName,
                name = i.Subject.Name,
                problems = i.Subject.Problems,
            }),
        },
    };
}

/// <summary>Which newly typed webhook addresses can be used.</summary>
public static class WebhookUrls
{
    public static bool IsAllowed(AlertChannel channel, string url, out string? reason)
    {
        reason = null;
        // The input is trimmed before parsing. Only absolute http or https addresses with a host
        // pass.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) || uri.Host.Length == 0)
            reason = $"The {channel} webhook URL must be a full web address starting with https:// or http:// (copy it from {channel}).";
        else if (uri.UserInfo.Length > 0)
            reason = $"The {channel} webhook URL must not carry a user name or password.";
        // reason stays null exactly when the address is allowed, so the result and reason always
        // agree.
        return reason is null;
    }
}
