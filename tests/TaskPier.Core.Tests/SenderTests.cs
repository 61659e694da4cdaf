/*
 * Sends a formatted problem alert through the dispatcher to local receivers: an in-process SMTP
 * server for email and the loopback HTTP receiver for the webhook kinds. Each test builds a
 * dispatcher around one sender with a 1 ms retry delay. Each checks one delivery and the error
 * text a failing channel reports. The last test checks sign-in and webhook address refusals, alone
 * and through settings validation.
 */
using netDumbster.smtp;
using TaskPier.Core.Alerting;
using TaskPier.Core.Settings;
using TaskPier.Shared;
using Xunit;

namespace TaskPier.Core.Tests;

public class SenderTests
{
    static SecretProtector Protector()
    {
        // The protector is built after the key path is set. CollectorTests uses the same path.
        Environment.SetEnvironmentVariable("TASKPIER_DPAPI_KEY", Path.Combine(Path.GetTempPath(), "taskpier-test-dpapi.key"));
        return new SecretProtector();
    }

    /// <summary>
    /// One Problem item for Backup on srv1, formatted at the current time. The subject lines and
    /// body text expected below come from it.
    /// </summary>
    static AlertMessage Problem() => AlertFormatter.Build(
        [new AlertItem { Kind = AlertItemKind.Problem, Subject = new AlertSubject { Key = "k", Server = "srv1", SourceName = "Task Scheduler", Name = "Backup", Problems = [new(ProblemKind.Failed, "ended with 0x1")] } }],
        DateTime.UtcNow);

    [Fact]
    public async Task Email_reaches_the_mail_server_and_a_dead_one_is_the_channels_error()
    {
        var port = HookListener.FreePort();
        using var smtp = SimpleSmtpServer.Start(port);
        var settings = new AlertSettings { Email = { Enabled = true, Host = "127.0.0.1", Port = port, Security = EmailSecurity.None, From = "taskpier@corp.example", To = ["ops@corp.example"] } };
        var dispatcher = new AlertDispatcher([new EmailAlertSender(Protector())], retryDelay: TimeSpan.FromMilliseconds(1));

        var result = await dispatcher.SendAsync(Problem(), settings, CancellationToken.None);
        Assert.True(result.AnyDelivered);
        var mail = Assert.Single(smtp.ReceivedEmail);
        Assert.Equal("TaskPier: Problem - Backup on srv1", mail.Headers["Subject"]);
        Assert.Contains("Failed: ended with 0x1", mail.MessageParts[0].BodyData);

        // A fresh free port has no mail server, so the test send fails. The channel's message
        // starts with the channel name.
        settings.Email.Port = HookListener.FreePort();
        var test = await dispatcher.TestAsync(AlertChannel.Email, settings, null, CancellationToken.None);
        Assert.False(test.Ok);
        Assert.StartsWith("Email: ", test.Message);
    }

    [Theory]
    [InlineData(AlertChannel.Teams, "AdaptiveCard")]
    [InlineData(AlertChannel.Slack, "\"text\":\"*TaskPier: Problem - Backup on srv1*")]
    [InlineData(AlertChannel.Webhook, "\"subject\":\"TaskPier: Problem - Backup on srv1\"")]
    public async Task A_webhook_gets_its_receivers_json_and_a_refusal_is_retried_then_named(AlertChannel channel, string expected)
    {
        using var hook = new HookListener();
        var protector = Protector();
        var url = new SecretField();
        // The URL reaches the sender the way settings hold it: merged through the protector into
        // an empty field, not set as plain text.
        protector.Merge(url, new SecretField { NewValue = hook.Url }, isUrl: true);
        var settings = new AlertSettings();
        // The default arm serves the plain Webhook channel.
        var field = channel switch { AlertChannel.Teams => settings.Teams, AlertChannel.Slack => settings.Slack, _ => settings.Webhook };
        field.Enabled = true;
        field.Url = url;
        using var http = new HttpClient();
        var dispatcher = new AlertDispatcher([new WebhookAlertSender(channel, protector, http)], retryDelay: TimeSpan.FromMilliseconds(1));

        Assert.True((await dispatcher.SendAsync(Problem(), settings, CancellationToken.None)).AnyDelivered);
        Assert.Contains(expected, Assert.Single(hook.Bodies));

        hook.Status = 500;
        var failed = await dispatcher.SendAsync(Problem(), settings, CancellationToken.None);
        // The first body is already recorded. The error names the HTTP status and its reason
        // phrase.
        Assert.Equal($"{channel}: the receiver answered HTTP 500 (Internal Server Error).", failed.Channels[channel]);
        Assert.Equal(5, hook.Bodies.Count);   // the first try and three retries
    }

    [Fact]
    public void Sign_in_details_and_webhook_addresses_that_cannot_work_are_refused()
    {
        // Without a user name or a password, no sign-in is attempted, so there is nothing to
        // refuse.
        Assert.Null(EmailAlertSender.SignInRefusal(new EmailChannelSettings()));
        Assert.Contains("no password is saved", EmailAlertSender.SignInRefusal(new EmailChannelSettings { UserName = "ann" }));
        Assert.Contains("no user name is set", EmailAlertSender.SignInRefusal(new EmailChannelSettings { Password = { Protected = "AAAA" } }));

        // An https Slack address passes. An address without a scheme is refused with a reason
        // naming Teams. An ftp address and one with credentials in it are both refused.
        Assert.True(WebhookUrls.IsAllowed(AlertChannel.Slack, "https://hooks.slack.example/services/T0/B0/x", out _));
        Assert.False(WebhookUrls.IsAllowed(AlertChannel.Teams, "teams.example/hook", out var reason));
        Assert.Contains("Teams", reason);
        Assert.False(WebhookUrls.IsAllowed(AlertChannel.Webhook, "ftp://files.example/x", out _));
        Assert.False(WebhookUrls.IsAllowed(AlertChannel.Webhook, "https://ann:pw@hooks.example/x", out _));

        // Validation reports the same refusal for an enabled email channel that has a user name
        // but no saved password.
        var refused = SettingsValidator.Validate(new TaskPierSettings
        {
            Alerts = { Email = { Enabled = true, Host = "mail.corp", From = "a@corp.example", To = ["b@corp.example"], UserName = "ann" } },
        });
        Assert.Contains("no password is saved", refused);
    }
}
