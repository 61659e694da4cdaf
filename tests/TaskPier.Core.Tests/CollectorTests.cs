/*
 * Runs the full poll path as the service assembles it. Settings and a database file sit in a
 * temporary folder, the Task Scheduler reader is pointed at a sample folder through an environment
 * variable, and a dispatcher holds an email sender and three webhook senders. A poll reads, judges
 * and stores jobs and hands alerts to the manager. The test awaits delivery before reading what
 * the loopback receiver got. A second poll after a settings change checks pruning and that
 * problems already told stay quiet. Connection testing is checked to word each source and store
 * nothing.
 */
using TaskPier.Core.Alerting;
using TaskPier.Core.Collector;
using TaskPier.Core.Settings;
using TaskPier.Core.SqlAgent;
using TaskPier.Core.Storage;
using TaskPier.Core.WindowsTasks;
using TaskPier.Shared;
using Xunit;

namespace TaskPier.Core.Tests;

/// <summary>The collector as the service joins it, on the Task Scheduler stand-in's sample for localhost.</summary>
public class CollectorTests
{
    /// <summary>
    /// Walks up from the test output folder until an ancestor holds a folder named stubs, then
    /// returns the sample task tree under it.
    /// </summary>
    static string Sample()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "stubs", "TaskScheduler", "sample");
    }

    static (PollEngine Engine, TaskPierStore Store, SettingsStore Settings, AlertManager Alerts) Build(TempFolder dir, int? limit = null)
    {
        // Set before anything is constructed. These variables are process-wide, so later tests in
        // the same process see them too; SenderTests uses the same key path.
        Environment.SetEnvironmentVariable("TASKPIER_TASKS_ROOT", Sample());
        Environment.SetEnvironmentVariable("TASKPIER_DPAPI_KEY", Path.Combine(Path.GetTempPath(), "taskpier-test-dpapi.key"));
        var protector = new SecretProtector();
        var settings = new SettingsStore(dir.File("TaskPier.json"), protector);
        settings.Load();
        var store = new TaskPierStore(dir.File("taskpier.db"));
        store.Initialize();
        var http = new HttpClient();
        // One sender per channel. The three webhook senders share one HttpClient.
        var dispatcher = new AlertDispatcher(new IAlertSender[]
        {
            new EmailAlertSender(protector),
            new WebhookAlertSender(AlertChannel.Webhook, protector, http),
            new WebhookAlertSender(AlertChannel.Teams, protector, http),
            new WebhookAlertSender(AlertChannel.Slack, protector, http),
        });
        var alerts = new AlertManager(store, dispatcher);
        // ServerLimit returns the limit given to Build. The always-true delegate sits where the
        // service test passes Licensing.MonitoringAllowed.
        var engine = new PollEngine(settings, store, new TaskSchedulerReader(), new SqlAgentReader(), new ServerTimeZoneReader(),
            alerts, SystemClock.Instance, () => true) { Health = new HealthAlerter(store, dispatcher, SystemClock.Instance), ZoneWait = TimeSpan.FromSeconds(1), ServerLimit = () => limit };
        return (engine, store, settings, alerts);
    }

    [Fact]
    public async Task A_check_stores_and_judges_the_sample_and_alerts_an_enabled_channel()
    {
        using var dir = new TempFolder();
        using var hook = new HookListener();
        // A limit of 2 against three servers leaves "extra", the third, unread on the first poll.
        var (engine, store, settings, alerts) = Build(dir, limit: 2);
        settings.Update(s =>
        {
            // localhost reads the sample tree and includes its \Microsoft\ tasks. "gone" cannot be
            // reached.
            s.Servers = [new ServerConfig { Name = "localhost", IncludeMicrosoftTasks = true }, new ServerConfig { Name = "gone" }, new ServerConfig { Name = "extra" }];
            // With UnreachableAfterPolls at 1, a single failed poll is enough to mark "gone" down.
            s.Rules = new RuleSettings { SuccessCodes = ["0"], MissedGraceMinutes = 15, OverrunMinutes = 60, UnreachableAfterPolls = 1 };
            // The override sets Ignore on the Defrag task. That task is read at all only because
            // localhost includes Microsoft tasks.
            s.Overrides = [new JobOverride { JobKey = JobKeys.For("localhost", JobSource.TaskScheduler, null, @"\Microsoft\Windows\Defrag"), Ignore = true }];
            return null;
        });
        // UpdateAlerts reports a refusal in Error, so null here means the webhook channel was
        // accepted.
        Assert.Null(settings.UpdateAlerts(new AlertSettings { Webhook = { Enabled = true, Url = { NewValue = hook.Url } } }).Error);

        var report = await engine.PollOnceAsync(CancellationToken.None);
        await alerts.WaitForDeliveryAsync(CancellationToken.None);

        // Two sources are read: Task Scheduler on localhost and on gone, and gone fails. Six jobs
        // come from the sample: the five plus Defrag. The one source not checked is extra.
        Assert.Equal((2, 1, 6, 1), (report!.Sources, report.SourcesFailed, report.Jobs, report.SourcesNotChecked));
        var status = store.GetJobs().ToDictionary(j => j.Job.JobId, j => (j.Status, Kinds: string.Join(",", j.Problems.Select(p => p.Kind))));
        Assert.Equal((JobStatus.Ok, ""), status[@"\Backup"]);
        Assert.Equal((JobStatus.Problem, "Failed"), status[@"\Export"]);
        Assert.Equal((JobStatus.Problem, "Missed"), status[@"\Reports\Monthly"]);
        Assert.Equal((JobStatus.Problem, "Overrun"), status[@"\Reports\Rebuild"]);
        Assert.Equal((JobStatus.Disabled, ""), status[@"\Cleanup"]);
        Assert.Equal((JobStatus.Ignored, ""), status[@"\Microsoft\Windows\Defrag"]);
        // Rebuild is still running, so its only stored run is open with outcome Running. This is
        // the run the Overrun problem is about.
        Assert.Equal(RunOutcome.Running, Assert.Single(store.GetRuns(JobKeys.For("localhost", JobSource.TaskScheduler, null, @"\Reports\Rebuild"), 10)).Outcome);
        Assert.True(store.GetSources(settings.Snapshot().Rules).Single(s => s.Server == "gone").Down);

        // The job problems in one message, and the plan that leaves "extra" out in another.
        Assert.Equal(2, hook.Bodies.Count);
        // Three of the four problems are the job problems above. Down after its one failed poll,
        // gone is the only other problem in this poll.
        Assert.Contains(hook.Bodies, b => b.Contains("TaskPier: 4 problems"));
        Assert.Contains(hook.Bodies, b => b.Contains("TaskPier is watching only 2 of 3 servers: plan limit"));
        // Alert states are keyed by job key. Notified is set because delivery succeeded, and it
        // keeps Export quiet on the next poll.
        Assert.True(store.GetAlertStates()[JobKeys.For("localhost", JobSource.TaskScheduler, null, @"\Export")].Notified);

        // A removed server is pruned with its jobs and the plan fits again and says so; the job
        // problems already told are not told again, only "extra", now read and not answering.
        settings.Update(s => { s.Servers.RemoveAll(x => x.Name == "gone"); return null; });
        // With gone removed, the list holds two servers. That fits the limit of 2, so extra is
        // read this time.
        var second = await engine.PollOnceAsync(CancellationToken.None);
        await alerts.WaitForDeliveryAsync(CancellationToken.None);
        // The single item is extra's source problem. Nothing is left unchecked now.
        Assert.Equal((1, 0), (second!.AlertItems, second.SourcesNotChecked));
        Assert.DoesNotContain(store.GetSources(), s => s.Server == "gone");
        Assert.Contains(hook.Bodies, b => b.Contains("TaskPier is watching all servers again"));
        Assert.Contains(hook.Bodies, b => b.Contains("TaskPier: Problem - Task Scheduler on extra"));
    }

    [Fact]
    public async Task Test_connection_words_each_source_and_stores_nothing()
    {
        using var dir = new TempFolder();
        var (engine, store, settings, _) = Build(dir);
        // A 3-second SQL connect timeout keeps the failing SQL connection below short.
        settings.Update(s => { s.Poll.SqlConnectTimeoutSeconds = 3; return null; });

        var local = await engine.TestServerAsync(new ServerConfig { Name = "localhost" }, CancellationToken.None);
        Assert.True(local.Ok);
        // This ServerConfig leaves Microsoft tasks out, so 5 jobs are read where the poll test
        // read 6.
        Assert.Equal(@"Task Scheduler: OK, 5 job(s) read (\Microsoft\ skipped); times in this computer's time zone.", Assert.Single(local.Lines));

        // The port was just released by FreePort, so the connection to it is refused.
        var closedPort = HookListener.FreePort();
        var gone = await engine.TestServerAsync(new ServerConfig
        {
            Name = "gone", SqlInstances = [new SqlInstanceConfig { Instance = $"127.0.0.1,{closedPort}" }],
        }, CancellationToken.None);
        // Lines holds one line per source: the Task Scheduler line first, then the line for each
        // SQL instance.
        Assert.False(gone.Ok);
        Assert.Equal("gone: something could not be read.", gone.Message);
        Assert.StartsWith("Task Scheduler: Could not reach Task Scheduler on gone over RPC", gone.Lines[0]);
        // The SQL client's own words follow the instance: a failed source, not a crash.
        Assert.StartsWith($"SQL Agent (127.0.0.1,{closedPort}): 127.0.0.1,{closedPort}: ", gone.Lines[1]);
        // Even the successful localhost read above left nothing in the store.
        Assert.Empty(store.GetJobs());
    }
}
