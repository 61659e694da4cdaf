using TaskPier.Shared;
using TaskPier_UI.Updates;

namespace TaskPier_UI;

/// <summary>
/// The tray icon and its menu. The main window opens from here on any of its tabs; closing it hides it
/// again, and Exit ends the app.
/// </summary>
internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly ServiceClient _client;
    private readonly TaskPierUpdates _updates;
    private readonly NotifyIcon _icon;
    private readonly System.Windows.Forms.Timer _summaryTimer = new() { Interval = 30000 };
    private MainForm? _window;
    private bool _newVersionTold;

    public TrayApplicationContext(ServiceClient client, TaskPierUpdates updates, bool openConfiguration)
    {
        _client = client;
        _updates = updates;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open TaskPier", null, (_, _) => Open("jobs"));
        menu.Items.Add("Servers", null, (_, _) => Open("servers"));
        menu.Items.Add("License", null, (_, _) => Open("license"));
        menu.Items.Add("About", null, (_, _) => Open("about"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Exit());
        _icon = new NotifyIcon { Icon = LoadAppIcon(), Text = "TaskPier", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => Open("jobs");

        _summaryTimer.Tick += async (_, _) => await RefreshTextAsync();
        _summaryTimer.Start();
        _ = RefreshTextAsync();
        _ = CheckUpdatesAsync();
        if (openConfiguration) Open("jobs");
    }

    /// <summary>The app's icon, shipped in the assembly; the stock one if it cannot be read.</summary>
    public static Icon LoadAppIcon()
    {
        using var stream = typeof(TrayApplicationContext).Assembly.GetManifestResourceStream("TaskPier.ico");
        return stream is null ? (Icon)SystemIcons.Application.Clone() : new Icon(stream);
    }

    private void Open(string tab)
    {
        if (_window is null || _window.IsDisposed) _window = new MainForm(_client, _updates);
        _window.Show();
        _window.ShowTab(tab);
        if (_window.WindowState == FormWindowState.Minimized) _window.WindowState = FormWindowState.Normal;
        _window.Activate();
    }

    /// <summary>The overall state that top, toolbar and tray share, as the icon's text.</summary>
    private async Task RefreshTextAsync()
    {
        var summary = await _client.SummaryAsync();
        var text = !summary.Ok ? "TaskPier: " + summary.Error
            : summary.Value is not { } s ? "TaskPier"
            : !s.MonitoringAllowed ? "TaskPier is not checking jobs"
            : s.ProblemCount > 0 ? $"TaskPier: {s.ProblemCount} problem(s)"
            : $"TaskPier: {s.JobCount} job(s), no problems";
        // The tray allows 63 characters.
        _icon.Text = text.Length > 63 ? text.Substring(0, 60) + "..." : text;
    }

    /// <summary>Once at start; a new version is told once as a tray notification.</summary>
    private async Task CheckUpdatesAsync()
    {
        await _updates.CheckAsync();
        if (_updates.NewVersionDue && !_newVersionTold)
        {
            _newVersionTold = true;
            _icon.ShowBalloonTip(10000, "TaskPier", _updates.NewVersionText, ToolTipIcon.Info);
        }
    }

    private void Exit()
    {
        _summaryTimer.Stop();
        _icon.Visible = false;
        _window?.Dispose();
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _summaryTimer.Dispose();
            _icon.Dispose();
        }
        base.Dispose(disposing);
    }
}
