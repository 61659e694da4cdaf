/*
 * Unit tests pin down the tray UI's user-facing wording and input rules. They call static helpers
 * on the service client and panels with hand-built inputs, then check the exact strings, text
 * roles and parsed values returned. Only the update test has setup: it points the update checker
 * at a temporary feed file through an environment variable. It then reuses one checker across
 * three TaskPierUpdates instances, so a skipped version carries over.
 */
using System.Net;
using SOLMEVIO.Tools;
using SOLMEVIO.Tools.WinFormsKit;
using TaskPier.Shared;
using TaskPier_UI;
using TaskPier_UI.Panels;
using TaskPier_UI.Updates;
using Xunit;

namespace TaskPier.UI.Tests;

public class TrayRuleTests
{
    [Fact]
    public void Service_errors_are_worded_for_the_user()
    {
        Assert.Equal("Windows did not sign you in to the TaskPier service.", ServiceClient.ErrorText(HttpStatusCode.Unauthorized, "", reading: true));
        // For a 403, the reading flag chooses which group the message names: the users group when
        // reading, the admins group when writing.
        Assert.Contains("\"TaskPier Users\"", ServiceClient.ErrorText(HttpStatusCode.Forbidden, "", reading: true));
        Assert.Contains("\"TaskPier Admins\"", ServiceClient.ErrorText(HttpStatusCode.Forbidden, "", reading: false));
        // A 400 with a JSON body is expected to show the error field's text unchanged, not the raw
        // body.
        Assert.Equal("Overrun minutes must be between 1 and 10080 (or empty).",
            ServiceClient.ErrorText(HttpStatusCode.BadRequest, "{\"error\":\"Overrun minutes must be between 1 and 10080 (or empty).\"}", reading: false));
        Assert.Equal("The service answered HTTP 500: boom", ServiceClient.ErrorText(HttpStatusCode.InternalServerError, "boom", reading: true));
    }

    [Fact]
    public void Override_minutes_accept_blank_and_numbers_in_range_only()
    {
        // Blank input counts as valid and yields null, meaning no override. Numbers are trimmed
        // before parsing, and 0 fails because it is below the minimum of 1.
        Assert.True(JobsPanel.TryMinutes("  ", 1, 10080, out var blank));
        Assert.Null(blank);
        Assert.True(JobsPanel.TryMinutes(" 45 ", 1, 10080, out var n));
        Assert.Equal(45, n);
        Assert.False(JobsPanel.TryMinutes("0", 1, 10080, out _));
        Assert.False(JobsPanel.TryMinutes("ten", 1, 10080, out _));
    }

    [Fact]
    public void The_header_says_when_and_why_jobs_are_not_checked()
    {
        // A null result means there is no header text. Otherwise the note sits between a fixed
        // prefix and a fixed sentence pointing to the License tab.
        Assert.Null(MainForm.NotCheckingText(new ServiceSummary { MonitoringAllowed = true }));
        Assert.Equal("TaskPier is not checking jobs: the key was refused. Click here to open the License tab.",
            MainForm.NotCheckingText(new ServiceSummary { MonitoringAllowed = false, MonitoringNote = "the key was refused." }));
        Assert.StartsWith("Checks are off (no license or trial)", JobsPanel.LastPollText(new ServiceSummary { MonitoringAllowed = false }));
        Assert.Contains("(checking now...)", JobsPanel.LastPollText(new ServiceSummary { MonitoringAllowed = true, PollRunning = true }));
    }

    [Fact]
    public void The_mail_password_is_kept_replaced_or_cleared_as_the_form_says()
    {
        // Whitespace without clear gives null, so the saved password is kept. Clear gives an empty
        // string whatever was typed, and otherwise the typed text is trimmed.
        Assert.Null(AlertsPanel.Secret("   ", clear: false).NewValue);
        Assert.Equal("", AlertsPanel.Secret("typed", clear: true).NewValue);
        Assert.Equal("s3cret", AlertsPanel.Secret(" s3cret ", clear: false).NewValue);

        var saved = new EmailChannelSettings { Host = "mail.corp", Password = new SecretField { IsSet = true } };
        var moved = new EmailChannelSettings { Host = "mail2.corp" };
        // Only the Host differs between the saved and edited settings, and that alone is expected
        // to turn the hint into a warning.
        Assert.Equal(TextRole.Warning, AlertsPanel.PasswordHint(saved, moved, typed: false, clear: false).Role);
        Assert.Equal("a password is saved (leave blank to keep it)", AlertsPanel.PasswordHint(saved, saved, false, false).Text);
        Assert.Equal("the saved password is removed when you save", AlertsPanel.PasswordHint(saved, saved, true, true).Text);
    }

    [Fact]
    public void A_source_line_tells_ok_failed_and_not_checked()
    {
        Assert.StartsWith("Task Scheduler: OK, 3 job(s), read ", ServersPanel.SourceLine(new SourceStatus { Ok = true, JobCount = 3, LastAttemptUtc = DateTime.UtcNow }));
        Assert.EndsWith(": RPC unavailable", ServersPanel.SourceLine(new SourceStatus { Ok = false, ConsecutiveFailures = 2, Error = "RPC unavailable" }));
        Assert.StartsWith("SQL Agent (): Not checked: your plan covers 5 servers. Only the first",
            ServersPanel.SourceLine(new SourceStatus { Source = JobSource.SqlAgent, NotChecked = "Not checked: your plan covers 5 servers" }));
    }

    [Fact]
    public async Task A_new_version_is_noticed_until_skipped_and_an_equal_one_never()
    {
        var feed = Path.GetTempFileName();
        // The test relies on the checker reading its feed from the file named by this variable.
        // The GUID makes the app name unique to this run.
        Environment.SetEnvironmentVariable(RatchetUpdateChecker.FeedVariable, feed);
        var checker = new RatchetUpdateChecker(new RatchetUpdateCheckerConfig { AppName = "TaskPierTest-" + Guid.NewGuid().ToString("N") });

        File.WriteAllText(feed, "latest = 1.3.0\nnotes = https://www.vendor.example/taskpier/1.3.0");
        var updates = new TaskPierUpdates(checker, "1.2.0");
        await updates.CheckAsync();
        Assert.True(updates.NewVersionDue);
        Assert.Equal("TaskPier 1.3.0 is available (you have 1.2.0).", updates.NewVersionText);
        Assert.Equal("https://www.vendor.example/taskpier/1.3.0", updates.ReleaseNotesUrl);

        // Skipping is expected to last beyond this instance, so a new TaskPierUpdates on the same
        // checker also reports nothing due.
        updates.SkipThisVersion();
        Assert.False(updates.NewVersionDue);
        var again = new TaskPierUpdates(checker, "1.2.0");
        await again.CheckAsync();
        Assert.False(again.NewVersionDue);

        // A feed version equal to the installed 1.2.0 must never count as due.
        File.WriteAllText(feed, "latest = 1.2.0");
        var equal = new TaskPierUpdates(checker, "1.2.0");
        await equal.CheckAsync();
        Assert.False(equal.NewVersionDue);
        Assert.Equal("1.2.0 (you have the latest version)", equal.LatestVersionLine);
    }
}
