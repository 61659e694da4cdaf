using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TaskPier.Core.Collector;
using TaskPier.Core.Plans;
using TaskPier.Core.Security;
using TaskPier.Core.Settings;
using TaskPier.Core.Storage;
using TaskPier.Shared;

namespace TaskPier.Api;

/// <summary>API-Endpunkte auf Minimal-API-Basis. Jede Route entspricht einer
/// API-Methode; die Webanwendung nutzt dieselben Methoden.</summary>
static class Endpoints
{
    /// <summary>Die Produkt-Version für API und Oberfläche.</summary>
    public static string Version { get; } = typeof(Endpoints).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion.Split('+')[0]
        ?? typeof(Endpoints).Assembly.GetName().Version?.ToString() ?? "";

    /// <summary>
    /// Every route except /api/health and /api/me requires a named policy: Read for viewing, Change
    /// for rules, alerts, jobs and licences, and Servers for the server list and connection tests.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Gesundheit: absichtlich ohne Authentifizierung — für Uptime- und
        // Blackbox-Prüfungen.
        app.MapGet(ApiRoutes.Health, () => Results.Ok(new { service = Environment.MachineName, version = Version })).AllowAnonymous();

        // Wer bin ich? Konto und besessene Stufe des angemeldeten Benutzers.
        app.MapGet(ApiRoutes.Me, (HttpContext ctx, LocalGroups groups) =>
        {
            // The server-change right depends only on the user's SIDs, not on the level from the
            // local groups, so an account can hold it without being an operator.
            var sids = AccessPolicy.SidsOf(ctx.User);
            var level = AccessPolicy.Evaluate(sids, groups.Users, groups.Admins);
            var servers = AccessPolicy.CanChangeServers(sids);
            return Results.Ok(new MeInfo
            {
                Account = AccessPolicy.AccountOf(ctx.User),
                CanRead = level >= AccessLevel.Read,
                CanChange = level >= AccessLevel.Change,
                CanChangeServers = servers,
                Explanation = AccessPolicy.Explain(level, servers),
            });
        });

        // Zusammenfassung: die Gesamtlage, die Oberseite, Symbolleiste und Tray teilen.
        app.MapGet(ApiRoutes.Summary, (TaskPierStore store, SettingsStore settings,
            PollEngine engine, PollWorker worker, ServiceProblems problems) =>
        {
            // The licence state and settings are each read once here so that every figure in the
            // summary comes from the same state.
            var licensed = Licensing.IsAllowed;
            var snapshot = settings.Snapshot();
            var (plan, coverage) = PlanFor(snapshot);
            var issues = problems.Current();
            // Servers beyond the licence limit are reported as an extra issue alongside the
            // service's own problems; this assumes Current() returns a list the caller may extend.
            var overLimit = ServerPlan.OverLimitProblem(coverage);
            if (overLimit is not null) issues.Add(overLimit);

            // Die Gesamtlage verrät dieselben Stände an jeden angemeldeten
            // Benutzer wie die Server- und Lizenzseite selbst — nach dem Muster
            // von /api/servers/status, nicht von /api/health: Wer die Summary
            // aufruft, bekommt mehr als das Lebenszeichen eines Dienstes.
            return Results.Ok(JobQuery.Summary(
                store.GetJobs(), ServerPlan.WithNotChecked(store.GetSources(snapshot.Rules), coverage),
                licensed, Licensing.StatusText(),
                engine.LastPollUtc, worker.NextPollUtc, engine.IsPolling, Version, issues, plan, coverage));
        }).RequireAuthorization(Policies.Read);

        // Bestand mit Filtern und Freitext.
        app.MapGet(ApiRoutes.Jobs, (HttpContext ctx, LocalGroups groups, TaskPierStore store, SettingsStore settings,
            bool? problemsOnly, string? server, string? source, string? text) =>
        {
            // The level is evaluated per request because command lines are shown only to levels
            // that SeesCommandLines allows.
            var level = AccessPolicy.Evaluate(AccessPolicy.SidsOf(ctx.User), groups.Users, groups.Admins);
            var snapshot = settings.Snapshot();
            return Results.Ok(JobQuery.Views(store.GetJobs(), snapshot.Overrides,
                problemsOnly == true, server, source, text, AccessPolicy.SeesCommandLines(level), Licensing.IsAllowed, PlanFor(snapshot).Coverage));
        }).RequireAuthorization(Policies.Read);

        // Verlauf eines Jobs — für das Detailfenster.
        app.MapGet(ApiRoutes.JobHistory, (TaskPierStore store, string key, int? limit) =>
            Results.Ok(store.GetRuns(key, limit ?? 100)))
            .RequireAuthorization(Policies.Read);

        // Einstellungen ohne Geheimnisse.
        app.MapGet(ApiRoutes.Settings, (SettingsStore settings) => Results.Ok(settings.ForApi()))
            .RequireAuthorization(Policies.Read);

        // Server und ihr Ergebnis aus der letzten Abfrage, zum Aufklappen.
        app.MapGet(ApiRoutes.ServerStatus, (TaskPierStore store, SettingsStore settings) =>
        {
            var snapshot = settings.Snapshot();
            return Results.Ok(ServerPlan.WithNotChecked(store.GetSources(snapshot.Rules), PlanFor(snapshot).Coverage));
        }).RequireAuthorization(Policies.Read);

        // Wer hat was wann verändert — die Herkunft für Revision.
        app.MapGet(ApiRoutes.Audit, (TaskPierStore store, int? limit) =>
            Results.Ok(store.GetAudit(limit ?? 200)))
            .RequireAuthorization(Policies.Read);

        // Aktualisieren: holt sofort erneut, nimmt den Rhythmus nicht aus der Hand.
        app.MapPost(ApiRoutes.PollNow, (PollTrigger trigger) =>
        {
            // TryRequestByUser refuses a check that comes too soon after the last one started by a
            // user; the wait is rounded up and never shown below 1 s, so 0.2 s left reads "try
            // again in 1 s" rather than 0.
            if (!trigger.TryRequestByUser(DateTime.UtcNow, out var wait))
                return Results.Json(new ApiError($"A check was started a moment ago; try again in {Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds))} s."), statusCode: 429);
            return Results.Accepted();
        })
            .RequireAuthorization(Policies.Change);

        // Serverliste — über dem Lizenzumfang abgelehnt; eine echte Änderung stößt eine Prüfung an.
        app.MapPut(ApiRoutes.SettingsServers, (HttpContext ctx, List<ServerConfig> servers,
            SettingsStore settings, TaskPierStore store, PollTrigger trigger) =>
        {
            var before = settings.Snapshot().Servers;
            var result = settings.UpdateServers(servers, Licensing.ServerLimit());
            if (result.Saved is null)
                return result.OverPlan
                    ? Results.Json(new ApiError(result.Error), statusCode: 409)
                    : Results.BadRequest(new ApiError(result.Error));
            // Validation failures give 409 when the list is over the licensed server limit and 400
            // otherwise; a check starts only when the diff shows a real change, so saving the same
            // list again does nothing.
            if (Audit(ctx, store, "Servers changed", AuditDiff.Servers(before, result.Saved.Servers)))
                trigger.Request();
            return Results.Ok(settings.ForApi());
        }).RequireAuthorization(Policies.Servers);

        // Prüfzeiten und Betriebsfenster.
        app.MapPut(ApiRoutes.SettingsRules, (HttpContext ctx, RulesUpdate update,
            SettingsStore settings, TaskPierStore store, PollTrigger trigger) =>
        {
            var current = settings.Snapshot();
            // Missing parts of the body fall back to defaults, so a request without "rules" resets
            // the rules instead of leaving them as they were.
            var (result, error) = settings.Update(s => { s.Poll = update.Poll ?? new PollSettings(); s.Rules = update.Rules ?? new RuleSettings(); return null; });
            if (result is null) return Results.BadRequest(new ApiError(error));
            // Verglichen wird mit dem gespeicherten Ergebnis, nicht mit der Eingabe.
            if (Audit(ctx, store, "Rules changed", AuditDiff.Rules(current.Poll, current.Rules, result.Poll, result.Rules)))
                trigger.Request();
            return Results.Ok(settings.ForApi());
        }).RequireAuthorization(Policies.Change);

        // Benachrichtigungen.
        app.MapPut(ApiRoutes.SettingsAlerts, (HttpContext ctx, AlertSettings incoming,
            SettingsStore settings, TaskPierStore store) =>
        {
            var before = settings.Snapshot().Alerts;
            var result = settings.UpdateAlerts(incoming);
            if (result.Saved is null) return Results.BadRequest(new ApiError(result.Error));
            // Vermerkt nur, ob ein Geheimnis geändert wurde; die Werte selbst
            // kommen nicht in die Prüfspur.
            Audit(ctx, store, "Alerts changed", AuditDiff.Alerts(before, result.Saved.Alerts, result.SecretsChanged));
            return Results.Ok(settings.ForApi());
        }).RequireAuthorization(Policies.Change);

        // Abweichung eines Jobs; eine echte Änderung stößt eine Prüfung an.
        app.MapPut(ApiRoutes.JobOverride, (HttpContext ctx, JobOverride ov, SettingsStore settings, TaskPierStore store, PollTrigger trigger) =>
        {
            if (string.IsNullOrWhiteSpace(ov?.JobKey)) return Results.BadRequest(new ApiError("Which job? The job key is missing."));
            // The `is < 1 or > 10080` pattern does not match null, so leaving the value empty
            // passes; 10080 minutes is seven days and 1440 is one day.
            if (ov.OverrunMinutes is < 1 or > 10080) return Results.BadRequest(new ApiError("Overrun minutes must be between 1 and 10080 (or empty)."));
            if (ov.GraceMinutes is < 0 or > 1440) return Results.BadRequest(new ApiError("Grace minutes must be between 0 and 1440 (or empty)."));
            JobOverride? before = null;
            var (saved, error) = settings.Update(s =>
            {
                // Read inside the update callback so that the audit diff compares against the
                // override as it stood when the change was applied, not against an earlier
                // snapshot.
                before = s.Overrides.FirstOrDefault(o => o.JobKey == ov.JobKey);
                // Removing every entry with this key before adding keeps at most one override per
                // job, even if duplicates were stored earlier.
                s.Overrides.RemoveAll(o => o.JobKey == ov.JobKey);
                // An empty override is not stored, so sending one with no values deletes the job's
                // override; the audit still records the removal.
                if (!ov.IsEmpty) s.Overrides.Add(ov);
                return null;
            });
            if (saved is null) return Results.BadRequest(new ApiError(error));
            // Returns the request body as sent, not the stored list; a real change (non-empty
            // diff) starts a check so the new limits take effect at once.
            if (Audit(ctx, store, "Job override", AuditDiff.Override(before, ov))) trigger.Request();
            return Results.Ok(ov);
        }).RequireAuthorization(Policies.Change);

        // Test eines nicht gespeicherten Servers: baut denselben Abruf wie die
        // Prüfung; eine unerreichbare Liste ist ein Ergebnis, kein Ausfall der Anfrage.
        app.MapPost(ApiRoutes.ServerTest, async (HttpContext ctx, ServerConfig server,
            PollEngine engine, TaskPierStore store, CancellationToken ct) =>
        {
            // The unsaved server is wrapped in its own settings so it goes through the same
            // normalisation and validation as a saved list; normalisation can drop an entry
            // without a name, hence the empty-list check.
            var candidate = new TaskPierSettings { Servers = [server] };
            SettingsStore.Normalize(candidate);
            if (candidate.Servers.Count == 0) return Results.BadRequest(new ApiError("Enter the server's name first."));
            var error = SettingsValidator.Validate(new TaskPierSettings { Servers = candidate.Servers });
            if (error is not null) return Results.BadRequest(new ApiError(error));
            // Vermerkt, welcher Server getestet wurde — nicht, ob der Test gelang.
            Audit(ctx, store, "Connection test", candidate.Servers[0].Name ?? "");
            return Results.Ok(await engine.TestServerAsync(candidate.Servers[0], ct));
        }).RequireAuthorization(Policies.Servers);

        // Alarm-Test über den AlertDispatcher des Dienstes. Mit mitgeschickten
        // Einstellungen wird ausprobiert, was noch nicht gespeichert ist.
        app.MapPost(ApiRoutes.AlertTest, async (HttpContext ctx, AlertTestRequest req,
            SettingsStore settings, Core.Alerting.AlertDispatcher dispatcher, TaskPierStore store, CancellationToken ct) =>
        {
            var (alerts, error) = settings.AlertsForTest(req.Settings);
            if (alerts is null) return Results.BadRequest(new ApiError(error));
            var recipient = AccessPolicy.AccountOf(ctx.User);
            // Only the channel name goes into the audit trail; the test is sent to the account of
            // the user who asks for it.
            Audit(ctx, store, "Test alert", req.Channel.ToString());
            return Results.Ok(await dispatcher.TestAsync(req.Channel, alerts, recipient, ct));
        }).RequireAuthorization(Policies.Change);

        // Zustand der Lizenz.
        app.MapGet(ApiRoutes.LicenseStatus, () => Results.Ok(Licensing.Snapshot()))
            .RequireAuthorization(Policies.Read);

        // Lizenz mit Schlüssel aktivieren.
        app.MapPost(ApiRoutes.LicenseActivate, async (HttpContext ctx, LicenseActivateRequest req,
            TaskPierStore store, PollTrigger trigger) =>
        {
            if (string.IsNullOrWhiteSpace(req.LicenseKey))
                return Results.BadRequest(new { error = "LicenseKey is required." });

            // Der Schlüssel selbst kommt nicht in die Prüfspur.
            var (ok, error) = await Licensing.ActivateAsync(req.LicenseKey.Trim(), req.Email);
            // Records the outcome either way; a refusal lands in the audit trail with the reported
            // error, and only a success starts a check.
            Audit(ctx, store, "License activation", ok ? $"activated for {req.Email}" : $"refused: {error}");
            if (ok) trigger.Request();
            return ok ? Results.Ok(Licensing.Snapshot()) : Results.BadRequest(new { error });
        }).RequireAuthorization(Policies.Change);

        // Lizenzdatei hochladen.
        app.MapPost(ApiRoutes.LicenseImport, async (HttpContext ctx, LicenseImportRequest req,
            TaskPierStore store, PollTrigger trigger) =>
        {
            if (string.IsNullOrWhiteSpace(req.Content))
                return Results.BadRequest(new { error = "The license file is empty." });
            var (ok, error) = await Licensing.ImportLicenseAsync(req.Content);
            Audit(ctx, store, "License import", ok ? "imported" : $"refused: {error}");
            if (ok) trigger.Request();
            return ok ? Results.Ok(Licensing.Snapshot()) : Results.BadRequest(new { error });
        }).RequireAuthorization(Policies.Change);

        // Testlizenz starten.
        app.MapPost(ApiRoutes.LicenseTrial, async (HttpContext ctx, LicenseTrialRequest req,
            TaskPierStore store, PollTrigger trigger) =>
        {
            var (ok, error) = await Licensing.StartTrialAsync(req?.Email);
            Audit(ctx, store, "Trial", ok ? $"started for {req?.Email}" : $"refused: {error}");
            if (ok) trigger.Request();
            return ok ? Results.Ok(Licensing.Snapshot()) : Results.BadRequest(new { error });
        }).RequireAuthorization(Policies.Change);
    }

    /// <summary>Plan und Abdeckung der eingetragenen Server nach dem Lizenzumfang.</summary>
    internal static (ServerPlanInfo Info, PlanCoverage Coverage) PlanFor(TaskPierSettings s)
    {
        var (plan, limit) = Licensing.Plan();
        // Coverage is calculated from the servers as entered against the licence limit, so servers
        // over the limit can be marked as not checked without being removed from the settings.
        var coverage = ServerPlan.Evaluate(s.Servers, limit);
        return (ServerPlan.Describe(plan, coverage), coverage);
    }

    /// <summary>Schreibt eine Veränderung mit Konto und Zeit in die Prüfspur;
    /// eine wirkungslose Übernahme (nichts geändert) wird nicht geführt.</summary>
    private static bool Audit(HttpContext ctx, TaskPierStore store, string action, string detail)
    {
        // Wirkungslose Übernahme: nichts geändert, also keine Zeile.
        if (AuditDiff.IsNoChange(detail)) return false;
        var account = AccessPolicy.AccountOf(ctx.User);
        // A failed audit write is logged but does not fail the request, because the change has
        // already been saved by then; the method still returns true so the caller's follow-up
        // check runs.
        try { store.AddAudit(DateTime.UtcNow, account, action, detail); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Audit log write failed: {Account} {Action} {Detail}", account, action, detail); }
        Serilog.Log.Information("Audit: {Account} {Action}: {Detail}", account, action, detail);
        return true;
    }
}
