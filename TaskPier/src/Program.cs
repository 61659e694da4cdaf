/*
 * Starts a Windows service that serves a dashboard on loopback and runs a polling worker. The data
 * folder is checked first, and an unusable folder ends the process with exit code 1. Otherwise
 * Serilog file logging is set up, settings are loaded, the store is initialized and one shared
 * poll engine and alert dispatcher are built. These are registered as singletons, so the hosted
 * workers and the endpoints use the same objects. Requests pass the guard, then Negotiate
 * authentication and policy authorization; a startup or run failure is logged as fatal and sets
 * exit code 1.
 */
using System.Net;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;
using Serilog.Events;
using TaskPier;
using TaskPier.Api;
using TaskPier.Core;
using TaskPier.Core.Alerting;
using TaskPier.Core.Collector;
using TaskPier.Core.Security;
using TaskPier.Core.Settings;
using TaskPier.Core.SqlAgent;
using TaskPier.Core.Storage;
using TaskPier.Core.WindowsTasks;
using TaskPier.Shared;

var dataFolder = DataFolderSecurity.Prepare(DataPaths.Root, DataPaths.LogFolder);
if (!dataFolder.Usable)
{
    // Serilog is not configured yet, so the failure goes through StartupFailure; returning here
    // skips the try/finally, which has nothing to flush.
    StartupFailure.Report(dataFolder.Problem ?? "The data folder cannot be used.");
    Environment.ExitCode = 1;
    return;
}

// Microsoft categories log only warnings, except host lifetime messages. Each day gets its own
// file, capped at 1024³ = 1,073,741,824 bytes, and 30 files are kept.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
    .MinimumLevel.Override("Microsoft.Hosting.Lifetime", LogEventLevel.Information)
    .WriteTo.File(
        Path.Combine(DataPaths.LogFolder, "TaskPier-.log"),
        rollingInterval: RollingInterval.Day,
        fileSizeLimitBytes: 1024L * 1024 * 1024,
        retainedFileCountLimit: 30,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
    .CreateLogger();

try
{
    Log.Information("TaskPier {Version} starting on {Machine} as {Account}",
        Endpoints.Version, Environment.MachineName, Environment.UserName);

    // A folder can be usable but not locked; that case is only logged here and startup continues.
    if (!dataFolder.Locked)
        Log.Error("{Problem}", dataFolder.Problem);

    // When the folder is not locked, the protector is given the same problem text; a locked folder
    // gives it null.
    var protector = new SecretProtector { StoreRefusal = dataFolder.Locked ? null : dataFolder.Problem };
    var settings = new SettingsStore(DataPaths.SettingsFile, protector);
    // Settings and store are ready before the engine below, which is constructed with them.
    settings.Load();

    var store = new TaskPierStore(DataPaths.Database);
    store.Initialize();

    // The service only has the persisted licence from the settings.
    Licensing.Unattended = () => settings.Snapshot().License;

    // A Windows service starts with a working directory outside the install folder, so the content
    // root is pinned to the executable's folder; null keeps the default when run interactively.
    var options = new WebApplicationOptions
    {
        Args = args,
        ContentRootPath = WindowsServiceHelpers.IsWindowsService()
            ? AppContext.BaseDirectory
            : null,
    };

    var builder = WebApplication.CreateBuilder(options);

    builder.Host.UseWindowsService(o => o.ServiceName = ServiceDefaults.ServiceName);
    builder.Host.UseSerilog();

    // Loopback only: the dashboard is reached on this machine.
    builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, ServiceDefaults.ApiPort));

    builder.Services.ConfigureHttpJsonOptions(o =>
        o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

    builder.Services.AddAuthentication(NegotiateDefaults.AuthenticationScheme).AddNegotiate();
    builder.Services.AddAuthorization(o =>
    {
        // Any endpoint without its own policy still needs an authenticated caller.
        o.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build();
        // Read and Change differ only in the AccessLevel passed to AccessRequirement, which
        // AccessHandler evaluates.
        o.AddPolicy(Policies.Read, p => p.RequireAuthenticatedUser().AddRequirements(new AccessRequirement(AccessLevel.Read)));
        o.AddPolicy(Policies.Change, p => p.RequireAuthenticatedUser().AddRequirements(new AccessRequirement(AccessLevel.Change)));
        o.AddPolicy(Policies.Servers, p => p.RequireAuthenticatedUser().AddRequirements(new ServersRequirement()));
    });
    builder.Services.AddSingleton<LocalGroups>();
    builder.Services.AddSingleton<IAuthorizationHandler, AccessHandler>();
    builder.Services.AddSingleton<IAuthorizationHandler, ServersHandler>();

    // One HttpClient, shared by every channel — Teams and Slack get the same
    // client webhooks get, not a client of their own.
    var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    http.DefaultRequestHeaders.UserAgent.ParseAdd($"TaskPier/{Endpoints.Version}");
    var dispatcher = new AlertDispatcher(new IAlertSender[]
    {
        new EmailAlertSender(protector),
        new WebhookAlertSender(AlertChannel.Webhook, protector, http),
        new WebhookAlertSender(AlertChannel.Teams, protector, http),
        new WebhookAlertSender(AlertChannel.Slack, protector, http),
    });

    // The collector is shared: the poll worker and the dashboard use the
    // same instance, and the licensing state reaches it through callbacks.
    var healthAlerter = new HealthAlerter(store, dispatcher, SystemClock.Instance);
    // Licensing reaches the engine as delegates and values, so the engine holds no licensing type
    // of its own.
    var engine = new PollEngine(settings, store,
        new TaskSchedulerReader(), new SqlAgentReader(), new ServerTimeZoneReader(),
        new AlertManager(store, dispatcher), SystemClock.Instance,
        Licensing.MonitoringAllowed)
    {
        Health = healthAlerter,
        NotLicensedText = Licensing.StatusText,
        LicenseChecked = () => Licensing.StartupCheckDone,
        ServerLimit = Licensing.ServerLimit,
    };

    builder.Services.AddSingleton(settings);
    builder.Services.AddSingleton(store);
    builder.Services.AddSingleton(dispatcher);
    builder.Services.AddSingleton(engine);
    builder.Services.AddSingleton(healthAlerter);
    builder.Services.AddSingleton(dataFolder);
    builder.Services.AddSingleton<ServiceProblems>();
    builder.Services.AddSingleton<PollTrigger>();
    builder.Services.AddSingleton<PollWorker>();
    // The hosted service resolves the PollWorker singleton instead of creating a second one, so
    // anything injecting PollWorker gets the running instance.
    builder.Services.AddHostedService(sp => sp.GetRequiredService<PollWorker>());
    builder.Services.AddHostedService<LicenseWorker>();

    var app = builder.Build();

    // Before authentication and routing: every request passes the guard first.
    app.Use(RequestGuard.InvokeAsync);

    // Authentication must come before authorization so the policies see the Negotiate identity.
    app.UseAuthentication();
    app.UseAuthorization();

    Endpoints.Map(app);

    await app.RunAsync();
}
catch (Exception ex)
{
    Log.Fatal(ex, "TaskPier terminated unexpectedly");
    // A non-zero exit code lets the service controller see the stop as a failure.
    Environment.ExitCode = 1;
}
finally
{
    // Anything logged during shutdown reaches the file instead of being lost
    // with the process.
    await Log.CloseAndFlushAsync();
}

namespace TaskPier
{
    // What the service learned about the data folder before the builder ran.
    internal sealed record DataFolderState(bool Usable, bool Locked, string? Problem)
    {
        /// <summary>
        /// Usable, locked and no problem: the state of a folder that needs no warning.
        /// </summary>
        public static readonly DataFolderState Fine = new(true, true, null);
    }
}
