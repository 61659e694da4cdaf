/*
 * Runs the service-side pieces. These are the web host on Kestrel with its health, client-header,
 * host and sign-in checks; the user poll trigger's cool-down; data folder preparation; and
 * licensing. They also include the poll engine without a licence and the job list and summary
 * queries. Tests in the "service" collection run one at a time, because DataPaths.Root and
 * licensing state are static. Each test makes its own temporary folder.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using TaskPier.Api;
using TaskPier.Core;
using TaskPier.Core.Alerting;
using TaskPier.Core.Collector;
using TaskPier.Core.Plans;
using TaskPier.Core.Rules;
using TaskPier.Core.Storage;
using TaskPier.Shared;
using Xunit;

namespace TaskPier.Tests;

/// <summary>Tests that touch the static licence and data paths run one at a time.</summary>
[CollectionDefinition("service", DisableParallelization = true)]
public sealed class ServiceCollection;

/// <summary>
/// Joins the non-parallel collection defined above.
/// </summary>
[Collection("service")]
public class ServiceTests
{
    [Fact]
    public async Task The_service_answers_health_guards_its_host_and_challenges_for_sign_in()
    {
        var root = Directory.CreateTempSubdirectory("taskpier-svc-").FullName;
        // Root is set before the host starts, so the database the host creates lands in this
        // folder.
        DataPaths.Root = root;
        // On Kestrel, as Program.cs binds it: Negotiate needs a real connection.
        await using var factory = new WebApplicationFactory<Program>();
        factory.UseKestrel();
        factory.StartServer();
        // A plain HttpClient at ApiBaseUrl, so the host must be listening at that address.
        using var client = new HttpClient { BaseAddress = new Uri(ServiceDefaults.ApiBaseUrl) };

        var health = new HttpRequestMessage(HttpMethod.Get, ApiRoutes.Health);
        // Every request carries the client header. Without it, the host answers 400 and names the
        // missing header.
        health.Headers.Add(ServiceDefaults.ClientHeader, "1");
        var ok = await client.SendAsync(health);
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Contains(Environment.MachineName, await ok.Content.ReadAsStringAsync());

        var bare = await client.GetAsync(ApiRoutes.Health);
        Assert.Equal(HttpStatusCode.BadRequest, bare.StatusCode);
        Assert.Contains("The X-TaskPier header is missing.", await bare.Content.ReadAsStringAsync());

        var wrongHost = new HttpRequestMessage(HttpMethod.Get, ApiRoutes.Health);
        // A Host header other than the expected one is refused with 400, even when the client
        // header is present.
        wrongHost.Headers.Host = "taskpier.example:56010";
        wrongHost.Headers.Add(ServiceDefaults.ClientHeader, "1");
        Assert.Equal(HttpStatusCode.BadRequest, (await client.SendAsync(wrongHost)).StatusCode);

        var summary = new HttpRequestMessage(HttpMethod.Get, ApiRoutes.Summary);
        summary.Headers.Add(ServiceDefaults.ClientHeader, "1");
        // Health answered without sign-in, but the summary needs it. The answer is 401 with a
        // single Negotiate challenge.
        var denied = await client.SendAsync(summary);
        Assert.Equal(HttpStatusCode.Unauthorized, denied.StatusCode);
        Assert.Equal("Negotiate", denied.Headers.WwwAuthenticate.Single().Scheme);
        // The host created its database under the Root set above.
        Assert.True(File.Exists(DataPaths.Database));
    }

    [Fact]
    public void A_user_check_is_refused_within_the_cool_down()
    {
        var trigger = new PollTrigger();
        var t0 = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
        // The first request at t0 is accepted. At plus 4 s it is refused, and the wait is the
        // cool-down minus 4 s. At exactly t0 plus the cool-down it is accepted again.
        Assert.True(trigger.TryRequestByUser(t0, out _));
        Assert.False(trigger.TryRequestByUser(t0.AddSeconds(4), out var wait));
        Assert.Equal(PollTrigger.UserCooldown - TimeSpan.FromSeconds(4), wait);
        Assert.True(trigger.TryRequestByUser(t0 + PollTrigger.UserCooldown, out _));
        // Two accepted requests leave one pending signal. A zero-timeout wait takes it, and the
        // next wait finds none.
        Assert.True(trigger.WaitAsync(TimeSpan.Zero, CancellationToken.None).Result);
        Assert.False(trigger.WaitAsync(TimeSpan.Zero, CancellationToken.None).Result);
    }

    [Fact]
    public void The_data_folder_is_created_and_restricted_or_reported_unusable()
    {
        var root = Path.Combine(Directory.CreateTempSubdirectory("taskpier-dir-").FullName, "data");
        // Creates the root and its Log folder. On non-Windows systems the root is left readable,
        // writable and searchable by its owner only.
        var state = DataFolderSecurity.Prepare(root, Path.Combine(root, "Log"));
        Assert.Equal(DataFolderState.Fine, state);
        Assert.True(Directory.Exists(Path.Combine(root, "Log")));
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(root));

        var file = Path.Combine(root, "taken");
        File.WriteAllText(file, "");
        // An existing file as the root is unusable, and the problem text names that path.
        var unusable = DataFolderSecurity.Prepare(file, Path.Combine(file, "Log"));
        Assert.False(unusable.Usable);
        Assert.Contains(file, unusable.Problem);
    }

    [Fact]
    public async Task A_refused_activation_says_why_and_keeps_a_licence_in_force_until_the_recheck()
    {
        DataPaths.Root = Directory.CreateTempSubdirectory("taskpier-key-").FullName;
        // A refused activation leaves no licence. The status text and the snapshot text are the
        // refusal's error, and the plan falls to NotLicensed with the smallest plan.
        var (ok, error) = await Licensing.ActivateAsync("AAAA-BBBB-CCCC", "ann@corp.example");
        Assert.False(ok);
        Assert.False(Licensing.IsAllowed);
        Assert.Equal(error, Licensing.StatusText());
        var snapshot = Licensing.Snapshot();
        Assert.Equal(error, snapshot.Text);
        Assert.Equal("NotLicensed", snapshot.State);
        Assert.Equal((PlanKind.NotLicensed, ServerPlan.SmallestPlan), Licensing.Plan());

        // As after an accepted answer; the stand-in server accepts nothing.
        var license = new SOLMEVIO.Tools.AppLicense("Ann", null, "Standard", false, DateTime.UtcNow, null,
            Environment.MachineName, new Dictionary<string, string>());
        // A licence for this computer's name, applied as an accepted, signed answer.
        Assert.True(Licensing.Apply(new SOLMEVIO.Tools.LicenseAnswer(true, null, license, "signed")).ok);
        // A licence text that cannot be imported fails without removing the licence already
        // applied.
        var (_, importError) = await Licensing.ImportLicenseAsync("not a licence");
        Assert.NotNull(importError);
        Assert.True(Licensing.IsAllowed);
        Assert.Equal("Licensed", Licensing.Snapshot().State);

        // The recheck does not confirm the licence, so it is dropped back to NotLicensed.
        Assert.False(await Licensing.EnsureLicensedAsync());
        Assert.Equal("NotLicensed", Licensing.Snapshot().State);
    }

    [Fact]
    public async Task An_unlicensed_check_reports_the_health_problem_once_the_startup_check_is_done()
    {
        var root = Directory.CreateTempSubdirectory("taskpier-lic-").FullName;
        var settings = new Core.Settings.SettingsStore(Path.Combine(root, "TaskPier.json"), new Core.Settings.SecretProtector());
        settings.Load();
        var store = new TaskPierStore(Path.Combine(root, "t.db"));
        store.Initialize();
        var dispatcher = new AlertDispatcher([]);
        var health = new HealthAlerter(store, dispatcher, SystemClock.Instance);
        // Captured by LicenseChecked, so the test can mark the startup check done between polls.
        bool startupDone = false;
        var engine = new PollEngine(settings, store, new Core.WindowsTasks.TaskSchedulerReader(), new Core.SqlAgent.SqlAgentReader(),
            new Core.WindowsTasks.ServerTimeZoneReader(), new AlertManager(store, dispatcher), SystemClock.Instance, Licensing.MonitoringAllowed)
        {
            Health = health, NotLicensedText = Licensing.StatusText, LicenseChecked = () => startupDone, ServerLimit = Licensing.ServerLimit,
        };

        // Until the startup check is done, an unlicensed poll is skipped and raises no health
        // problem. Once it is done, the health problem starts with the licence status text.
        Assert.Equal("not licensed", (await engine.PollOnceAsync(CancellationToken.None))!.Skipped);
        Assert.Null(health.CurrentProblem);
        startupDone = true;
        await engine.PollOnceAsync(CancellationToken.None);
        Assert.StartsWith("No license or trial is active (", health.CurrentProblem);
    }

    /// <summary>
    /// ActionPrograms is the part of Actions before the first space. A Problem job gets one Failed
    /// problem.
    /// </summary>
    static StoredJob Stored(string server, string name, JobStatus status, string? actions = null) => new()
    {
        Job = new JobSnapshot { Server = server, Source = JobSource.TaskScheduler, JobId = @"\" + name, Name = name, Enabled = true,
            Actions = actions, ActionPrograms = actions?.Split(' ')[0] },
        Status = status,
        Problems = status == JobStatus.Problem ? [new JobProblem(ProblemKind.Failed, "exit 1")] : [],
    };

    [Fact]
    public void Job_views_filter_order_hide_arguments_and_mark_what_is_not_checked()
    {
        var jobs = new[]
        {
            Stored("b", "Nightly backup", JobStatus.Ok, @"C:\backup.exe /password:secret"),
            Stored("a", "Export", JobStatus.Problem),
            Stored("c", "Cleanup", JobStatus.Ok),
        };
        // Problems come first, then servers in order, b before c. Sorting by name would have put
        // Cleanup ahead of Nightly backup.
        Assert.Equal(["Export", "Nightly backup", "Cleanup"], JobQuery.Views(jobs, [], false, null, null, null).Select(v => v.Job.Name));
        Assert.Equal(["Export"], JobQuery.Views(jobs, [], true, null, null, null).Select(v => v.Job.Name));
        // Server "B" matches "b" regardless of case, the source filter names Task Scheduler, and
        // the search words match in a different order.
        Assert.Equal(["Nightly backup"], JobQuery.Views(jobs, [], false, "B", "TaskScheduler", "backup nightly").Select(v => v.Job.Name));
        // Without full detail, arguments are hidden and not searched. "secret" finds nothing, and
        // Actions shows the program followed by the hidden-arguments text.
        Assert.Empty(JobQuery.Views(jobs, [], false, null, null, "secret", fullDetail: false));
        Assert.Equal(@"C:\backup.exe " + JobQuery.ArgumentsHidden,
            JobQuery.Views(jobs, [], false, "b", null, null, fullDetail: false).Single().Job.Actions);

        // A limit of 2 over a, b and c leaves c out. Cleanup on c shows as Stale with the
        // not-checked note, though it is stored as Ok.
        var plan = ServerPlan.Evaluate(new[] { "a", "b", "c" }.Select(n => new ServerConfig { Name = n }), 2);
        var views = JobQuery.Views(jobs, [], false, null, null, null, plan: plan);
        var cleanup = views.Single(v => v.Job.Name == "Cleanup");
        Assert.Equal(JobStatus.Stale, cleanup.Status);
        Assert.Equal("Not checked: your plan covers 2 servers", cleanup.NotChecked);

        // The summary counts the three jobs and the one source marked down, and passes the
        // monitoring note through unchanged.
        var summary = JobQuery.Summary(jobs, [new SourceStatus { Server = "a", Down = true }], false, "no licence", null, null, false, "1.0",
            ["folder"], coverage: plan);
        Assert.Equal((3, 2, 1, "no licence"), (summary.JobCount, summary.ProblemCount, summary.SourcesDown, summary.MonitoringNote));
    }
}
