using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using SOLMEVIO.Tools.WinFormsKit;
using SOLMEVIO.Tools.LicensingUI;
using TaskPier.Shared;
using TaskPier_UI.Panels;
using TaskPier_UI.Updates;

namespace TaskPier_UI;

/// <summary>
/// The management window: Jobs, Servers, Alerts, Rules, Audit, License and About tabs under a header row
/// holding the service status with the versions, a message line and the Close button.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// One client is shared by every panel and the license adapter.
    /// </summary>
    private readonly ServiceClient _client;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly TabPage _jobsPage, _licensePage, _aboutPage, _auditPage, _serversPage, _alertsPage, _rulesPage;
    private readonly Label _notLicensed = new()
    {
        Dock = DockStyle.Top, AutoSize = false, Height = 30,
        TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 10, 0), Visible = false,
    };
    private readonly Label _access = new()
    {
        Dock = DockStyle.Top, AutoSize = false, Height = 24, TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(10, 0, 10, 0), Visible = false,
    };
    private readonly WrapLabel _problems = new()
    {
        Dock = DockStyle.Top, Padding = new Padding(10, 6, 10, 6), Visible = false,
    };
    private readonly Label _service = new() { AutoSize = true, Margin = new Padding(8, 9, 16, 3) };
    private readonly JobsPanel _jobs;
    private readonly ServersPanel _servers;
    private readonly AlertsPanel _alerts;
    private readonly RulesPanel _rules;
    private readonly AuditPanel _audit;
    private readonly ServiceLicenseAdapter _licenseAdapter;
    private readonly LicensePanel _licensePanel;
    private readonly UpdateBanner? _banner;
    private readonly AboutPanel? _about;
    private readonly TaskPierUpdates? _updates;
    private readonly Label _message = new() { AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolTip _tip = new();

    /// <summary>
    /// The status line is refreshed every 5 seconds; the jobs list every 30 seconds, and only while
    /// the Jobs tab is showing.
    /// </summary>
    private readonly System.Windows.Forms.Timer _statusTimer = new() { Interval = 5000 };
    private readonly System.Windows.Forms.Timer _jobsTimer = new() { Interval = 30000 };

    public MainForm(ServiceClient client, TaskPierUpdates? updates)
    {
        // Runs before the size is set.
        ScreenFit.Init(this, false);
        _client = client;
        _updates = updates;
        Text = "TaskPier";
        Icon = TrayApplicationContext.LoadAppIcon();
        ClientSize = new Size(1180, 760);
        MinimumSize = new Size(900, 560);
        StartPosition = FormStartPosition.CenterScreen;

        _jobs = new JobsPanel(client);
        _servers = new ServersPanel(client);
        _alerts = new AlertsPanel(client);
        _rules = new RulesPanel(client);
        _audit = new AuditPanel(client);
        _licenseAdapter = LicenseScreen.CreateAdapter(client.Http, () => client.BaseUrl);
        _licensePanel = new LicensePanel(_licenseAdapter) { Dock = DockStyle.Fill };
        _jobsPage = Page("Jobs", _jobs);
        _serversPage = Page("Servers", _servers);
        _alertsPage = Page("Alerts", _alerts);
        _rulesPage = Page("Rules", _rules);
        _auditPage = Page("Audit log", _audit);
        _licensePage = Page("License", _licensePanel);
        // The About page is added last, after the update objects are known.
        _tabs.TabPages.AddRange([_jobsPage, _serversPage, _alertsPage, _rulesPage, _auditPage, _licensePage]);
        if (updates != null)
        {
            _about = new AboutPanel(updates, ExeVersion("TaskPier.exe"), ExeVersion("TaskPier_UI.exe"));
            _banner = new UpdateBanner(updates);
        }
        // Without an update source the About tab still exists but holds an empty panel.
        _aboutPage = Page("About", _about ?? (Control)new Panel());
        _tabs.TabPages.Add(_aboutPage);

        // top of the window: the service status (with the versions), the message line and the Close button
        var header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 38, ColumnCount = 3, Padding = new Padding(0, 2, 8, 2) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _service.Font = new Font(Font, FontStyle.Bold);
        header.Controls.Add(_service, 0, 0);
        header.Controls.Add(_message, 1, 0);
        header.Controls.Add(Ui.Button("Close", (_, _) => Close(), 90), 2, 0);
        _notLicensed.SetRole(TextRole.Danger);
        _access.SetRole(TextRole.Notice);
        _problems.SetRole(TextRole.Danger);
        _notLicensed.Cursor = Cursors.Hand;
        _notLicensed.Click += (_, _) => _tabs.SelectedTab = _licensePage;
        // Docked controls added later are laid out first, so the header ends on top, then the
        // banner, problems, license and access lines, with the tabs filling the rest.
        Controls.Add(_tabs);
        Controls.Add(_access);
        Controls.Add(_notLicensed);
        Controls.Add(_problems);
        if (_banner != null)
        {
            Controls.Add(_banner);
        }
        Controls.Add(header);

        _jobs.Status += SetMessage;
        _servers.Status += SetMessage;
        _alerts.Status += SetMessage;
        _rules.Status += SetMessage;
        _audit.Status += SetMessage;
        _servers.Saved += OnSettingsSaved;
        // A server save also reloads the sources list and the status, beyond what the other panels
        // trigger.
        _servers.Saved += async _ => await RefreshServersAsync();
        _alerts.Saved += OnSettingsSaved;
        _rules.Saved += OnSettingsSaved;

        _tabs.SelectedIndexChanged += async (_, _) => await OnTabChangedAsync();
        _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
        _jobsTimer.Tick += async (_, _) =>
        {
            // A hidden window or another tab skips the jobs call.
            if (Visible && _tabs.SelectedTab == _jobsPage)
            {
                await _jobs.RefreshAsync();
            }
        };
        _licenseAdapter.LicenseChanged += async (_, _) => await RefreshStatusAsync();
        if (updates != null)
        {
            updates.Changed += OnUpdatesChanged;
            // Unhooks the handler so the longer-lived update source no longer calls into a
            // disposed form.
            Disposed += (_, _) => updates.Changed -= OnUpdatesChanged;
            OnUpdatesChanged();
        }
        Disposed += (_, _) =>
        {
            _statusTimer.Dispose();
            _jobsTimer.Dispose();
            _tip.Dispose();
        };
        ThemeManager.Attach(this);
    }

    private static TabPage Page(string title, Control content)
    {
        var page = new TabPage(title) { Padding = Padding.Empty, UseVisualStyleBackColor = true };
        content.Dock = DockStyle.Fill;
        page.Controls.Add(content);
        return page;
    }

    /// <summary>
    /// The timers start only once the window is first shown; a load failure here is not caught.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _statusTimer.Start();
        _jobsTimer.Start();
        await ReloadAllAsync();
    }

    // closing the window hides it back into the tray; any other close reason really closes
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            // Cancelling a user close keeps the form and its state alive so the tray can show it
            // again.
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    public void ShowTab(string which)
    {
        // Any unknown name falls back to the Jobs tab.
        _tabs.SelectedTab = which switch
        {
            "about" => _aboutPage,
            "license" => _licensePage,
            "servers" => _serversPage,
            _ => _jobsPage,
        };
    }

    /// <summary>
    /// Loads everything the operator may read: the access rights, the settings, the servers, the jobs,
    /// the license and the status. The load is not gated on the access rights.
    /// </summary>
    public async Task ReloadAllAsync()
    {
        var me = await _client.MeAsync();
        // A failed access call counts as no rights, so editing stays off.
        var canChange = me.Value?.CanChange ?? false;
        var canChangeServers = me.Value?.CanChangeServers ?? false;
        _access.Text = me.Ok ? me.Value!.Explanation : me.Error;
        // The access line shows whenever the call failed or either right is missing.
        _access.Visible = !me.Ok || !canChange || !canChangeServers;
        _jobs.SetCanChange(canChange);
        _servers.SetCanChange(canChangeServers);
        _alerts.SetCanChange(canChange);
        _rules.SetCanChange(canChange);

        var settingsResult = await _client.SettingsAsync();
        if (settingsResult.Ok)
        {
            OnSettingsSaved(settingsResult.Value!);
        }
        else
        {
            SetMessage(settingsResult.Error!, true);
        }
        var sourcesResult = await _client.SourcesAsync();
        if (sourcesResult.Ok)
        {
            // A sources failure is not reported here; the list keeps its previous content.
            _servers.SetSources(sourcesResult.Value!);
        }
        await _jobs.RefreshAsync();
        await RefreshLicenseAsync();
        await RefreshStatusAsync();
        ScrollSelectedToTop();
    }

    private void OnSettingsSaved(TaskPierSettings s)
    {
        _servers.LoadSettings(s);
        _alerts.LoadSettings(s);
        _rules.LoadSettings(s);
        _jobs.SetServers(s.Servers.Select(x => x.Name));
    }

    private async Task OnTabChangedAsync()
    {
        ScrollSelectedToTop();
        if (_tabs.SelectedTab == _licensePage)
        {
            await RefreshLicenseAsync();
        }
        else if (_tabs.SelectedTab == _auditPage)
        {
            await _audit.RefreshAsync();
        }
        else if (_tabs.SelectedTab == _jobsPage)
        {
            await _jobs.RefreshAsync();
        }
        else if (_tabs.SelectedTab == _serversPage)
        {
            await RefreshServersAsync();
        }
    }

    private async Task RefreshServersAsync()
    {
        var sources = await _client.SourcesAsync();
        // The window may have closed during the await.
        if (IsDisposed)
        {
            return;
        }
        if (sources.Ok)
        {
            _servers.SetSources(sources.Value!);
        }
        await RefreshStatusAsync();
    }

    // the configuration pages are shown scrolled to their top
    private void ScrollSelectedToTop()
    {
        if (_tabs.SelectedTab == _alertsPage)
        {
            _alerts.ScrollToTop();
        }
        else if (_tabs.SelectedTab == _rulesPage)
        {
            _rules.ScrollToTop();
        }
        else if (_tabs.SelectedTab == _serversPage)
        {
            _servers.ScrollToTop();
        }
    }

    private async Task RefreshLicenseAsync()
    {
        await _licenseAdapter.UpdateAsync();
        if (!_licensePanel.IsDisposed)
        {
            _licensePanel.RefreshState();
        }
    }

    private async Task RefreshStatusAsync()
    {
        // a live read on a background timer: it can land after the form has gone, so nothing is
        // read off the controls and nothing is painted once they are disposed
        if (IsDisposed)
        {
            return;
        }

        // The versions are read from disk on every tick, so a replaced exe shows its new version
        // without a restart.
        var versions = $"   (Svc {ExeVersion("TaskPier.exe")} · UI {ExeVersion("TaskPier_UI.exe")})";
        var (stateText, stateRole) = ServiceState();
        _service.Text = "TaskPier: " + stateText + versions;
        _service.SetRole(stateRole);

        // only read the service while the window is visible
        if (!Visible)
        {
            return;
        }
        var summaryResult = await _client.SummaryAsync();
        if (IsDisposed)
        {
            return;
        }
        // Passed even when the call failed, with a null summary.
        _jobs.SetLastPoll(summaryResult.Value);

        if (summaryResult.Ok)
        {
            // The plan is only updated on success, so a failed call leaves the last plan shown.
            _servers.SetPlan(summaryResult.Value?.Plan);
        }
        _notLicensed.Text = NotCheckingText(summaryResult.Value) ?? "";
        // Visibility follows the text, so an empty message hides the line.
        _notLicensed.Visible = _notLicensed.Text.Length > 0;
        _problems.Text = ProblemsText(summaryResult.Value) ?? "";
        _problems.Visible = _problems.Text.Length > 0;
    }

    /// <summary>Service reported problems shown in the header area, or null when there are none.</summary>
    internal static string? ProblemsText(ServiceSummary? s)
    {
        // Null summary, null list and empty list all yield null.
        if (s?.Problems is not { Count: > 0 })
        {
            return null;
        }
        return string.Join(Environment.NewLine, s.Problems.Select(p => "TaskPier needs attention: " + p.Trim()));
    }

    /// <summary>The message shown when the service is not allowed to check jobs, or null when it is.</summary>
    internal static string? NotCheckingText(ServiceSummary? s)
    {
        if (s is null || s.MonitoringAllowed)
        {
            return null;
        }
        // A trailing period is removed so the fixed sentence ending does not double it.
        var reason = string.IsNullOrWhiteSpace(s.MonitoringNote) ? "no license or trial is active"
            : s.MonitoringNote.Trim().TrimEnd('.');
        // The prefix is skipped when the service note already says it is not checking jobs, to
        // avoid repeating it.
        return (reason.Contains("not checking jobs", StringComparison.OrdinalIgnoreCase)
            ? reason : "TaskPier is not checking jobs: " + reason) + ". Click here to open the License tab.";
    }

    /// <summary>
    /// The Windows service state, worded for the operator. A missing service is reported as not installed.
    /// </summary>
    private static (string Text, TextRole Role) ServiceState()
    {
        try
        {
            // The ServiceController is disposed after the single status read.
            using var service = new ServiceController(ServiceDefaults.ServiceName);
            var status = service.Status;
            return (status.ToString(), status == ServiceControllerStatus.Running ? TextRole.Success : TextRole.Danger);
        }
        catch (InvalidOperationException)
        {
            // An unknown service name raises InvalidOperationException, reported as not installed
            // rather than as a failure.
            return ("Not Installed", TextRole.Info);
        }
        catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException or NotImplementedException)
        {
            // Access and system errors, and a platform without service control (Mono), show their
            // own message as the state text.
            return (ex.Message, TextRole.Info);
        }
    }

    /// <summary>
    /// Shows a status message in the header row beside the Close button: Info for hints, Danger for failures.
    /// A message stays until a later one replaces it; its tooltip holds the full text.
    /// </summary>
    private void SetMessage(string message, bool error)
    {
        if (IsDisposed)
        {
            return;
        }
        _message.Text = message;
        _tip.SetToolTip(_message, message);
        _message.SetRole(error ? TextRole.Danger : TextRole.Info);
    }

    private void OnUpdatesChanged()
    {
        if (IsDisposed)
        {
            return;
        }
        // Update notices may arrive off the UI thread; they are re-posted to it once the handle
        // exists.
        if (IsHandleCreated && InvokeRequired)
        {
            BeginInvoke(OnUpdatesChanged);
            return;
        }
        _banner?.RefreshNotices();
        _about?.RefreshState();
    }

    /// <summary>The folder that holds the tray app, on Windows and under Mono.</summary>
    private static string InstallFolder => AppContext.BaseDirectory;

    /// <summary>
    /// The file version of an exe in the install folder, for the "Svc"/"UI" versions in the header;
    /// "not found" when the file is missing and "unknown" when it can't be read.
    /// </summary>
    internal static string ExeVersion(string exeFileName)
    {
        try
        {
            var path = Path.Combine(InstallFolder, exeFileName);
            // A file with no version resource reads as "unknown".
            return File.Exists(path)
                ? FileVersionInfo.GetVersionInfo(path).FileVersion ?? "unknown"
                : "not found";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return "unknown";
        }
    }
}
