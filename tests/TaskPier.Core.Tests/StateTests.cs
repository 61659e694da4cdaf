/*
 * Checks storage, settings, plan and audit pieces directly. Each test works in its own temporary
 * folder, which TempFolder deletes afterwards. The store test writes one record of each kind for a
 * single job and reads it back. The settings tests cover falling back to the backup file and
 * refusing a server list over a plan limit. The plan test covers which servers a limit leaves out
 * and how that is worded, and the last test checks the audit diff wording.
 */
using TaskPier.Core.Alerting;
using TaskPier.Core.Plans;
using TaskPier.Core.Rules;
using TaskPier.Core.Settings;
using TaskPier.Core.Storage;
using TaskPier.Shared;
using Xunit;

namespace TaskPier.Core.Tests;

/// <summary>A temporary folder, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("taskpier-test-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Pooled SQLite connections are cleared first. Otherwise the database file could still be held
    /// open and the folder delete would fail on Windows.
    /// </summary>
    public void Dispose() { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); Directory.Delete(Path, true); }
}

public class StateTests
{
    static readonly DateTime Now = new(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void The_store_round_trips_jobs_runs_sources_alert_states_and_audit()
    {
        using var dir = new TempFolder();
        var store = new TaskPierStore(dir.File("t.db"));
        store.Initialize();
        var job = new JobSnapshot { Server = "srv1", Source = JobSource.TaskScheduler, JobId = @"\Backup", Name = "Backup", Enabled = true, LastRunUtc = Now };

        // With UnreachableAfterPolls at 1, this first failed record already marks the source down.
        var source = store.RecordSource("srv1", JobSource.TaskScheduler, null, false, "unreachable", null, -1, null, new RuleSettings { UnreachableAfterPolls = 1 }, Now);
        Assert.True(source.Down);
        store.SaveSourceJobs(job.SourceKey, [job], Now);
        // The tracking's second value, 2, is what comes back below as MissedRunsSeen.
        store.SaveEvaluation(job.Key, new JobEvaluation(JobStatus.Problem, [new(ProblemKind.Failed, "exit 1")]), new JobTracking(Now, 2, null));
        // This 300-second run is the only duration RecentDurations returns, with a cap of 20.
        store.SaveRuns([new RunRecord { JobKey = job.Key, StartUtc = Now.AddMinutes(-5), EndUtc = Now, DurationSeconds = 300, Outcome = RunOutcome.Succeeded }]);
        store.SaveAlertStates([new AlertSubjectState { SubjectKey = job.Key, Bad = true, Kinds = [ProblemKind.Failed, ProblemKind.Overrun], Notified = true, FirstBadUtc = Now, LastSeenUtc = Now }]);
        store.AddAudit(Now, @"CORP\ann", "Rules changed", "overrun (min) 30 -> 45");

        var stored = Assert.Single(store.GetJobs(job.SourceKey));
        Assert.Equal(JobStatus.Problem, stored.Status);
        Assert.Equal(2, stored.Tracking.MissedRunsSeen);
        Assert.Equal([300.0], store.RecentDurations(job.Key, 20));
        Assert.Equal("unreachable", Assert.Single(store.GetSources()).Error);
        var state = store.GetAlertStates()[job.Key];
        Assert.Equal(new HashSet<ProblemKind> { ProblemKind.Failed, ProblemKind.Overrun }, state.Kinds);
        Assert.True(state.Notified);
        Assert.Equal(Now, state.FirstBadUtc);
        Assert.Equal(@"CORP\ann", Assert.Single(store.GetAudit(10)).Account);
    }

    [Fact]
    public void A_broken_settings_file_falls_back_to_its_backup()
    {
        using var dir = new TempFolder();
        var path = dir.File("TaskPier.json");
        var settings = new SettingsStore(path, new SecretProtector());
        settings.Load();
        // Two saves in turn. The second keeps the first file, which holds only srv1, as the backup
        // before writing srv1 and srv2. After the file is broken, loading yields just srv1, and
        // the broken file is kept beside it with a .broken suffix.
        settings.Update(s => { s.Servers = [new ServerConfig { Name = "srv1" }]; return null; });
        settings.Update(s => { s.Servers.Add(new ServerConfig { Name = "srv2" }); return null; });
        File.WriteAllText(path, "{ broken");

        var reloaded = new SettingsStore(path, new SecretProtector());
        var loaded = reloaded.Load();
        Assert.Equal(["srv1"], loaded.Servers.Select(s => s.Name));
        Assert.Contains("TaskPier.json.bak", reloaded.LoadError);
        Assert.True(File.Exists(path + ".broken"));

        // Without a readable backup: the defaults, only this computer.
        File.Delete(reloaded.BackupPath);
        // With the backup deleted, loading falls back to the defaults, which hold only localhost.
        var fresh = new SettingsStore(path, new SecretProtector());
        Assert.Equal(["localhost"], fresh.Load().Servers.Select(s => s.Name));
        Assert.Contains("default settings", fresh.LoadError);
    }

    [Fact]
    public void The_plan_covers_the_first_servers_and_marks_the_rest_not_checked()
    {
        var servers = new[] { "a", "b", "c" }.Select(n => new ServerConfig { Name = n }).ToList();
        // A limit of 2 over three servers checks a and b. For c, its Task Scheduler source is not
        // checked, and Restrict turns off reading it.
        var plan = ServerPlan.Evaluate(servers, 2);
        Assert.True(plan.OverLimit);
        Assert.Equal(2, plan.Checked);
        Assert.False(plan.IsChecked(JobKeys.ForSource("c", JobSource.TaskScheduler, null)));
        Assert.False(plan.Restrict(servers[2]).ReadTaskScheduler);

        // Even with no stored rows, a not-checked row appears for the server over the limit.
        var rows = ServerPlan.WithNotChecked([], plan);
        Assert.Equal("Not checked: your plan covers 2 servers", Assert.Single(rows).NotChecked);
        var info = ServerPlan.Describe(PlanKind.Limited, plan);
        Assert.Equal("TaskPier is watching only 2 of 3 servers: plan limit", info.Text);
    }

    [Fact]
    public void The_server_list_over_the_plan_is_refused()
    {
        using var dir = new TempFolder();
        var settings = new SettingsStore(dir.File("TaskPier.json"), new SecretProtector());
        settings.Load();
        // Three servers over a limit of 2 are refused: nothing is saved and OverPlan is set. A
        // single server fits and is saved.
        var result = settings.UpdateServers(new[] { "a", "b", "c" }.Select(n => new ServerConfig { Name = n }).ToList(), 2);
        Assert.Null(result.Saved);
        Assert.True(result.OverPlan);
        Assert.NotNull(settings.UpdateServers([new ServerConfig { Name = "a" }], 2).Saved);
    }

    [Fact]
    public void An_audit_diff_names_each_change_and_says_no_change_for_an_unchanged_save()
    {
        var poll = new PollSettings();
        var rules = new RuleSettings { OverrunMinutes = 30, OverrunMedianFactor = 1.5 };
        // Identical before and after values give the NoChange text.
        Assert.Equal(AuditDiff.NoChange, AuditDiff.Rules(poll, rules, poll, rules));
        var changed = new RuleSettings { OverrunMinutes = 45, OverrunMedianFactor = 2.25, OverrunUseMedian = true };
        // Each changed field is named in turn and joined with "; ". Doubles are shown as entered,
        // so 1.5 and 2.25.
        Assert.Equal("overrun (min) 30 -> 45; median rule off -> on; median factor 1.5 -> 2.25", AuditDiff.Rules(poll, rules, poll, changed));
        var alerts = new AlertSettings();
        // The old settings come first. A user name going from set to unset reads as (none), and
        // the old name itself is not written.
        Assert.Equal("mail user (none)", AuditDiff.Alerts(new AlertSettings { Email = { UserName = "ann" } }, alerts, []));
        // Two identical local-only server lists diff to no change.
        Assert.True(AuditDiff.IsNoChange(AuditDiff.Servers([ServerConfig.Local()], [ServerConfig.Local()])));
    }
}
