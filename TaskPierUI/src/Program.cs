/*
 * Starts the tray application. It sets up a daily rolling log file, lets only one instance run per
 * session through a named mutex, and then runs the tray context with a service client and the
 * update checker until it exits. Any unhandled exception is logged as fatal.
 */
using Serilog;
using SOLMEVIO.Tools.WinFormsKit;
using TaskPier_UI.Updates;

namespace TaskPier_UI;

/// <summary>
/// Entry point for the TaskPier tray application.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var logDir = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", "TaskPier", "Logs");
        Directory.CreateDirectory(logDir);
        // Files roll daily, each is capped at 1 GiB (1L << 30 bytes), and the newest 14 are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(logDir, "TaskPier_UI-.log"),
                rollingInterval: Serilog.RollingInterval.Day, fileSizeLimitBytes: 1L << 30,
                retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // The Local\ prefix scopes the mutex to the current session; createdNew is false when
        // another instance already holds it.
        using var singleton = new Mutex(true, @"Local\SOLMEVIO.TaskPier.UI", out var createdNew);
        if (!createdNew)
        {
            return; // already running in the tray; the existing instance owns the UI
        }

        try
        {
            // Either --open or --configure, in any letter case, sets openConfiguration to true.
            var openConfiguration = args.Any(a =>
                a.Equals("--open", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--configure", StringComparison.OrdinalIgnoreCase));

            ApplicationConfiguration.Initialize();
            ThemeManager.Initialize(UiSettingsStore.PathFor("TaskPier"), ThemeChoice.FollowSystem);
            ThemeManager.FollowSystem();
            Application.Run(new TrayApplicationContext(
                new ServiceClient(ServiceClient.CreateHttp()),
                TaskPierUpdates.ForProduct(), openConfiguration));
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "TaskPier UI terminated unexpectedly");
        }
        finally
        {
            // Flushes buffered log events whether Run returned or threw.
            Log.CloseAndFlush();
        }
    }
}
