/*
 * Shows every monitored job in a grid that the user filters by problems only, server, source and
 * free text, and lets them inspect and adjust one job. A filter change or the Refresh button calls
 * RefreshAsync, which fetches through the client and hands the list to Show. Show rebuilds the
 * rows, tags each with its JobView, restores the selection by job key and then calls
 * ShowSelectedAsync to fill the detail text and load the run history. The _loading flag and
 * _selectedKey are shared between these steps: _loading stops the panel's own control changes from
 * starting fetches, and _selectedKey carries the selection across reloads and gates the override
 * controls. Messages and errors go to the host through Status.
 */
using SOLMEVIO.Tools.WinFormsKit;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using TaskPier.Shared;

namespace TaskPier_UI.Panels;

/// <summary>
/// The heart of the app: every job on every reporting server, one row each,
/// coloured or faded so a production outage reads without looking at the fine
/// print, click a row for the full detail and its run history.
/// </summary>
internal sealed class JobsPanel : UserControl
{
    /// <summary>
    /// Source of job lists, run history, saved overrides and on-demand checks; every fetch in the
    /// panel goes through it.
    /// </summary>
    private readonly ServiceClient _client;
    private readonly CheckBox _problemsOnly;
    private readonly ComboBox _server;
    private readonly ComboBox _source;
    private readonly TextBox _find;
    private readonly Label _lastPoll;
    private readonly DataGridView _grid;
    private readonly TextBox _detail;
    private readonly DataGridView _history;
    private readonly CheckBox _ignore;
    private readonly TextBox _overrun;
    private readonly TextBox _grace;
    private readonly Button _saveOverride;
    private readonly Button _checkNow;
    private readonly System.Windows.Forms.Timer _findDelay;

    /// <summary>
    /// The list last passed to Show; SaveOverrideAsync looks the selected job up here rather than
    /// in the grid rows.
    /// </summary>
    private List<JobView> _jobs = new();
    /// <summary>
    /// The permission last passed to SetCanChange, kept so the enabled state can be re-applied when
    /// the selection changes without the host calling in.
    /// </summary>
    private bool _canChange;
    /// <summary>
    /// True while SetServers or Show change controls themselves; the filter handlers and
    /// ShowSelectedAsync check it, so clearing and refilling the server list or the grid does not
    /// start a fetch or replace the detail.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Key of the job whose detail is shown; it survives grid rebuilds and is null when nothing is
    /// selected, which disables the override controls.
    /// </summary>
    private string? _selectedKey;

    /// <summary>
    /// The message, and true when it reports an error.
    /// </summary>
    public event Action<string, bool>? Status;

    public JobsPanel(ServiceClient client)
    {
        _client = client;
        Dock = DockStyle.Fill;

        _problemsOnly = Ui.Check("Problems only");
        _server = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Margin = new Padding(0, 3, 12, 3) };
        _source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140, Margin = new Padding(0, 3, 12, 3) };
        // RefreshAsync maps indexes 1 and 2 to the service's source names, so this order and that
        // switch must change together.
        _source.Items.AddRange(new object[]
        {
            "All sources",
            "Task Scheduler",
            "SQL Agent",
        });
        _source.SelectedIndex = 0;
        // Index 0 is the "no server filter" entry in both RefreshAsync and SetServers.
        _server.Items.Add("All servers");
        _server.SelectedIndex = 0;
        _find = Ui.Text(180);
        _findDelay = new System.Windows.Forms.Timer { Interval = 400 };
        _lastPoll = new Label { AutoSize = true, Margin = new Padding(12, 8, 0, 3) };
        _grid = Ui.ReadOnlyGrid();
        _detail = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, WordWrap = true };
        _history = Ui.ReadOnlyGrid();
        _ignore = Ui.Check("Ignore this job");
        _overrun = Ui.Text(50);
        _grace = Ui.Text(50);
        _saveOverride = Ui.Button("Save for this job", async (_, _) => await SaveOverrideAsync());
        _checkNow = Ui.Button("Check now", async (_, _) => await CheckNowAsync());

        // the list filters
        var filters = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(6, 4, 6, 2),
        };
        filters.Controls.Add(_problemsOnly);
        filters.Controls.Add(new Label { Text = "Server", AutoSize = true, Margin = new Padding(0, 8, 4, 3) });
        filters.Controls.Add(_server);
        filters.Controls.Add(new Label { Text = "Source", AutoSize = true, Margin = new Padding(0, 8, 4, 3) });
        filters.Controls.Add(_source);
        filters.Controls.Add(new Label { Text = "Find", AutoSize = true, Margin = new Padding(0, 8, 4, 3) });
        filters.Controls.Add(_find);
        filters.Controls.Add(Ui.Button("Refresh", async (_, _) => await RefreshAsync()));
        filters.Controls.Add(_checkNow);
        filters.Controls.Add(_lastPoll);
        ThemeApplier.SetRole(_lastPoll, TextRole.Muted);

        // one row per job
        _grid.Columns.AddRange(new DataGridViewColumn[]
        {
            Ui.Col("Status", "Status", 90, false, 40),
            Ui.Col("Server", "Server", 130, true, 80),
            Ui.Col("Source", "Source", 110, true, 80),
            Ui.Col("Job", "Job", 260, true, 160),
            Ui.Col("LastRun", "Last run", 115, false, 40),
            Ui.Col("Result", "Result", 170, true, 90),
            Ui.Col("NextRun", "Next run", 115, false, 40),
            Ui.Col("Duration", "Duration", 75, false, 40),
        });
        // Loads detail and history for the clicked row; ignored while Show is rebuilding the grid.
        _grid.SelectionChanged += async (_, _) => await ShowSelectedAsync();

        _history.Columns.AddRange(new DataGridViewColumn[]
        {
            Ui.Col("Start", "Started", 120, false, 40),
            Ui.Col("End", "Ended", 120, false, 40),
            Ui.Col("Took", "Took", 80, false, 40),
            Ui.Col("Outcome", "Outcome", 90, false, 40),
            Ui.Col("Message", "Result / message", 300, true, 40),
        });

        var overrideRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(0, 4, 0, 0),
        };
        overrideRow.Controls.Add(_ignore);
        overrideRow.Controls.Add(new Label { Text = "Overrun after", AutoSize = true, Margin = new Padding(0, 7, 4, 3) });
        overrideRow.Controls.Add(_overrun);
        overrideRow.Controls.Add(new Label { Text = "min,  missed after", AutoSize = true, Margin = new Padding(4, 7, 4, 3) });
        overrideRow.Controls.Add(_grace);
        overrideRow.Controls.Add(new Label { Text = "min grace (blank = general rule)", AutoSize = true, Margin = new Padding(4, 7, 12, 3) });
        overrideRow.Controls.Add(_saveOverride);

        // The Fill grid is added before the top label and the bottom row so it is docked last and
        // takes only the space they leave.
        var historyPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 0, 0, 0) };
        historyPanel.Controls.Add(_history);
        historyPanel.Controls.Add(new Label { Text = "Run history (newest first)", Dock = DockStyle.Top, Height = 20 });
        historyPanel.Controls.Add(overrideRow);

        // The explicit size gives room for both minimum sizes and the splitter distance before
        // docking sizes the container; the default size is smaller than 200 + 200.
        var splitSide = new SplitContainer { Size = new Size(1100, 400), Orientation = Orientation.Vertical, Dock = DockStyle.Fill };
        splitSide.Panel1MinSize = 200;
        splitSide.Panel2MinSize = 200;
        splitSide.SplitterDistance = 430;
        splitSide.Panel1.Controls.Add(_detail);
        splitSide.Panel2.Controls.Add(historyPanel);

        var split = new SplitContainer { Size = new Size(1100, 700), Orientation = Orientation.Horizontal, Dock = DockStyle.Fill };
        split.Panel1MinSize = 120;
        split.Panel2MinSize = 120;
        split.SplitterDistance = 300;
        split.Panel1.Controls.Add(_grid);
        split.Panel2.Controls.Add(splitSide);

        // The Fill split is added first so the top filter bar is docked before it and is not
        // covered.
        Controls.Add(split);
        Controls.Add(filters);

        // Guarded by _loading so SetServers rebuilding the server list does not fire a fetch for
        // each change.
        _problemsOnly.CheckedChanged += async (_, _) => { if (!_loading) await RefreshAsync(); };
        _server.SelectedIndexChanged += async (_, _) => { if (!_loading) await RefreshAsync(); };
        _source.SelectedIndexChanged += async (_, _) => { if (!_loading) await RefreshAsync(); };
        // Each keystroke restarts the timer, so only a 400 ms pause lets it tick.
        _find.TextChanged += (_, _) => { _findDelay.Stop(); _findDelay.Start(); };
        // debounce the find box: reloading the grid on every keystroke is a per-keystroke
        // query against a system already scanning, so settle 400 ms after the last key.
        _findDelay.Tick += async (_, _) => { _findDelay.Stop(); await RefreshAsync(); };
        ThemeManager.Changed += OnThemeChanged;
        // ThemeManager.Changed is static, so the handler is removed here; otherwise the static
        // event keeps referring to the disposed panel.
        Disposed += (_, _) => { ThemeManager.Changed -= OnThemeChanged; _findDelay.Dispose(); };
        // Starts with changes off until the host grants them.
        SetCanChange(false);
    }

    internal IReadOnlyList<JobView> Jobs => _jobs;
    internal DataGridView Grid => _grid;

    public void SetCanChange(bool canChange)
    {
        _canChange = canChange;
        var hasSelection = _selectedKey is not null;
        // The override controls need both the permission and a selected job; Check now needs only
        // the permission.
        _ignore.Enabled = _overrun.Enabled = _grace.Enabled = _saveOverride.Enabled = canChange && hasSelection;
        _checkNow.Enabled = canChange;
    }

    public void SetServers(IEnumerable<string> servers)
    {
        _loading = true;
        try
        {
            // Remembers the chosen server by name, because the rebuilt list is re-sorted; e.g. "B"
            // chosen and the new list is All, A, B, C gives index 2, and a server no longer listed
            // gives -1, which falls back to All servers.
            var chosen = _server.SelectedIndex > 0 ? _server.SelectedItem as string : null;
            _server.Items.Clear();
            _server.Items.Add("All servers");
            // Names that differ only in case appear once (the first met), sorted without regard to
            // case.
            foreach (var server in servers.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
                _server.Items.Add(server);
            var index = chosen is null ? 0 : _server.Items.IndexOf(chosen);
            _server.SelectedIndex = index < 0 ? 0 : index;
        }
        finally { _loading = false; }
    }

    public void SetLastPoll(ServiceSummary? s)
    {
        _lastPoll.Text = LastPollText(s);
        // Warning colour only when the summary says monitoring is off; a null summary compares as
        // not false and stays muted.
        ThemeApplier.SetRole(_lastPoll, s?.MonitoringAllowed == false ? TextRole.Warning : TextRole.Muted);
    }

    // Worded for the state that needs saying. A lapsed licence or an expired trial turns
    // monitoring off, so the next check never comes and the last one may be days old:
    // text that still promised a next check would mislead.
    internal static string LastPollText(ServiceSummary? s)
    {
        // No summary yet: the label stays blank.
        if (s is null) return "";
        if (!s.MonitoringAllowed)
            return "Checks are off (no license or trial): the list shows what TaskPier saw at its last check" + (s.LastPollUtc is { } last
                ? " (" + Ui.Local(last) + ")"
                : "") + ".";
        return $"Last check {Ui.Local(s.LastPollUtc)}{(s.PollRunning ? " (checking now...)" : "")}, next {Ui.Local(s.NextPollUtc)}";
    }

    public async Task RefreshAsync()
    {
        // Index 0 ("All servers") sends null, meaning no server filter.
        var server = _server.SelectedIndex > 0 ? _server.SelectedItem as string : null;
        var source = _source.SelectedIndex switch
        {
            1 => "TaskScheduler",
            2 => "SqlAgent",
            _ => null,
        };
        var result = await _client.JobsAsync(_problemsOnly.Checked, server, source, _find.Text);
        // The panel may be closed while the fetch is awaited; nothing is touched after that.
        if (IsDisposed) return;
        if (!result.Ok)
        {
            Status?.Invoke(result.Error!, true);
            return;
        }
        // A missing list is treated as empty, so the empty-state guidance shows.
        Show(result.Value ?? new List<JobView>());
    }

    // kept separate from the fetch so the panel can be tested without a server
    internal void Show(List<JobView> jobs)
    {
        _jobs = jobs;
        // Read before the rebuild: clearing rows can raise SelectionChanged, but with _loading set
        // ShowSelectedAsync returns early and leaves this key alone.
        var selectedKey = _selectedKey;
        _loading = true;
        try
        {
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (JobView view in jobs)
            {
                var j = view.Job;
                // The cell values must follow the column order set up in the constructor.
                var row = _grid.Rows.Add(
                    Ui.StatusText(view),
                    ServerConfig.DisplayName(j.Server),
                    j.SourceName,
                    j.Name,
                    Ui.Local(j.IsRunning ? j.RunningSinceUtc ?? j.LastRunUtc : j.LastRunUtc),
                    j.IsRunning ? "Running" :
                        (j.Source != JobSource.SqlAgent ? ShortResult(j) : (j.LastResultText ?? "")),
                    Ui.Local(NextRun(j)),
                    j.IsRunning && j.RunningSinceUtc is { } since
                        ? Ui.Duration((DateTime.UtcNow - since).TotalSeconds) + "..."
                        : Ui.Duration(j.LastDurationSeconds));
                // The tag lets selection handling and the theme repaint get back to the job
                // without re-querying.
                _grid.Rows[row].Tag = view;
                PaintRow(_grid.Rows[row], view);
                if (selectedKey is not null && view.Key == selectedKey)
                    _grid.Rows[row].Selected = true;
            }
            _grid.ResumeLayout();
        }
        finally { _loading = false; }

        // Nothing selected, e.g. the previously selected job is now filtered out: the stale detail
        // and history are cleared and the override controls disabled.
        if (_grid.SelectedRows.Count == 0)
        {
            _selectedKey = null;
            // Guidance text only when the list is empty; a filled list with no selection leaves
            // the pane blank.
            _detail.Text = jobs.Count == 0 ? EmptyText() : "";
            _history.Rows.Clear();
            SetCanChange(_canChange);
        }
        // e.g. 12 views of which 3 have Problem status gives "12 job(s) shown, 3 with problems."
        Status?.Invoke($"{jobs.Count} job(s) shown, {jobs.Count(j => j.Status == JobStatus.Problem)} with problems.", false);
        // Reloading the grid (after every check) fires selection-changed on the restored row,
        // but that fires while the grid is still updating, so the detail pane is not repainted
        // on every check and its running time goes stale. Re-read the selection once now that
        // the grid is stable.
        if (_grid.SelectedRows.Count > 0 && IsHandleCreated)
            _ = ShowSelectedAsync();
    }

    /// <summary>
    /// The empty-state wording follows the Problems only filter, since an empty filtered list means
    /// all is well rather than nothing is set up.
    /// </summary>
    private string EmptyText() => _problemsOnly.Checked
        ? "No problems. Every job TaskPier can see ran as expected."
        : "No jobs yet. Add servers on the Servers tab (this computer is there by default); TaskPier reads them on its next check.";

    // When the job is next due to start, or none when it is disabled.
    internal static DateTime? NextRun(JobSnapshot j) => j.Enabled ? j.NextRunUtc : null;

    /// <summary>
    /// Color.Empty lets the row inherit the grid defaults, which clears a faded look left by an
    /// earlier palette or status when this is called again.
    /// </summary>
    private static void PaintRow(DataGridViewRow row, JobView v)
    {
        var palette = ThemeManager.Palette;
        // Out of service is painted faded whole, its status cell no different from the
        // rest, so the colour the status went for is not overlaid on a job nobody watches.
        row.DefaultCellStyle.ForeColor = v.Status == JobStatus.Ignored ? palette.Muted : Color.Empty;
        row.DefaultCellStyle.SelectionForeColor = v.Status == JobStatus.Ignored
            ? Ui.SelectedFore(palette, TextRole.Muted) : Color.Empty;
        Ui.Paint(row.Cells["Status"], Ui.RoleOf(v.Status));
    }

    // red a failure or a run that a newer start replaced, green a success, orange a retry or a
    // cancel, everything else muted.
    private static TextRole OutcomeRole(RunOutcome o) => o switch
    {
        RunOutcome.Failed or RunOutcome.Unknown => TextRole.Danger,
        RunOutcome.Succeeded => TextRole.Success,
        RunOutcome.Retry or RunOutcome.Canceled => TextRole.Warning,
        _ => TextRole.Muted,
    };

    /// <summary>
    /// Never run gives "Not run yet", no code gives blank, 0 gives "OK (0x0)", and any other code
    /// is shown as unsigned hex, e.g. -1 gives 0xFFFFFFFF.
    /// </summary>
    private static string ShortResult(JobSnapshot j)
    {
        if (j.LastRunUtc is null) return "Not run yet";
        if (j.LastResultCode is not { } code) return "";
        return code == 0 ? "OK (0x0)" : $"0x{(uint)code:X}";
    }

    private async Task ShowSelectedAsync()
    {
        // Returns during a rebuild; Show calls this again once the grid is stable.
        if (_loading || _grid.SelectedRows.Count == 0) return;
        if (_grid.SelectedRows[0].Tag is not JobView v) return;
        _selectedKey = v.Key;
        _detail.Text = Describe(v);
        // The override fields show the saved override for the job; blank means none is set.
        _ignore.Checked = v.Override?.Ignore ?? false;
        _overrun.Text = v.Override?.OverrunMinutes?.ToString(CultureInfo.InvariantCulture) ?? "";
        _grace.Text = v.Override?.GraceMinutes?.ToString(CultureInfo.InvariantCulture) ?? "";
        // Re-applies enabling now that a job is selected.
        SetCanChange(_canChange);

        // Asks for up to 100 runs.
        var result = await _client.HistoryAsync(v.Key, 100);
        // Drops a late reply: if the user picked another job while this one's history was loading,
        // that job's request fills the grid instead.
        if (IsDisposed || _selectedKey != v.Key) return;
        // Cleared only after the reply arrives, so a failed request also leaves the history empty
        // rather than showing the previous job's runs.
        _history.Rows.Clear();
        if (!result.Ok)
        {
            Status?.Invoke(result.Error!, true);
            return;
        }
        foreach (RunRecord r in result.Value ?? new List<RunRecord>())
        {
            // no end time stays blank; an end time that was only inferred is
            // marked as approximate.
            var end = r.EndUtc is null ? "" : Ui.Local(r.EndUtc) + (r.EndApprox ? " ~" : "");
            var i = _history.Rows.Add(
                Ui.Local(r.StartUtc), end, Ui.Duration(r.DurationSeconds), r.Outcome.ToString(),
                string.Join(" - ", new[] { r.ResultText, r.Message }.Where(s => !string.IsNullOrWhiteSpace(s))));
            // The outcome is kept on the row so a theme change can recolour it.
            _history.Rows[i].Tag = r.Outcome;
            Ui.Paint(_history.Rows[i].Cells["Outcome"], OutcomeRole(r.Outcome));
        }
    }

    /// <summary>
    /// Builds the plain-text detail pane; labels follow the source, e.g. "Task path" and "Folder"
    /// for Task Scheduler, "Job id" and "Category" otherwise.
    /// </summary>
    internal static string Describe(JobView v)
    {
        var j = v.Job;
        var text = new StringBuilder();
        text.AppendLine(j.Name);
        text.AppendLine($"{(j.Source == JobSource.TaskScheduler ? "Task path" : "Job id")}: {j.JobId}");
        text.AppendLine($"Server: {ServerConfig.DisplayName(j.Server)}    Source: {j.SourceName}");
        if (!string.IsNullOrWhiteSpace(j.Folder))
            text.AppendLine($"{(j.Source == JobSource.TaskScheduler ? "Folder" : "Category")}: {j.Folder}");
        text.AppendLine($"Status: {Ui.StatusText(v)}{(j.Enabled ? "" : " (disabled)")}    Scheduler state: {j.State}");
        // Present when the server is not being read, so the shown state is only as fresh as
        // LastSeenUtc.
        if (!string.IsNullOrWhiteSpace(v.NotChecked))
            text.AppendLine($"This server is not read now ({v.NotChecked}): what is shown is from {Ui.Local(v.LastSeenUtc)}. Disable a server on the Servers tab or upgrade the plan.");
        if (v.Problems.Count > 0)
        {
            text.AppendLine();
            foreach (JobProblem p in v.Problems)
                text.AppendLine($"{p.Kind}: {p.Text}");
        }
        text.AppendLine();
        text.AppendLine($"Last run: {Ui.Local(j.LastRunUtc)}" +
            $"{(j.LastEndUtc is { } end ? "    Ended: " + Ui.Local(end) : "")}" +
            $"{(j.LastDurationSeconds is { } d ? "    Took: " + Ui.Duration(d) : "")}");
        if (!string.IsNullOrWhiteSpace(j.LastResultText))
            text.AppendLine($"Last result: {j.LastResultText}");
        if (!string.IsNullOrWhiteSpace(j.LastMessage))
            text.AppendLine($"Message: {j.LastMessage}");
        if (j.IsRunning)
            text.AppendLine($"Running since: {Ui.Local(j.RunningSinceUtc)}");
        text.AppendLine(j.Enabled ? "Next run: " + Ui.Local(j.NextRunUtc) : "Next run: none (the job is disabled)");
        if (j.MissedRuns > 0)
            text.AppendLine($"Missed runs counted by Task Scheduler: {j.MissedRuns}");
        if (!string.IsNullOrWhiteSpace(j.RunAs))
            text.AppendLine($"Runs as: {j.RunAs}");
        if (!string.IsNullOrWhiteSpace(j.Triggers))
            text.AppendLine($"Triggers: {j.Triggers}");
        if (!string.IsNullOrWhiteSpace(j.Actions))
            text.AppendLine($"Actions: {j.Actions}");
        if (!string.IsNullOrWhiteSpace(j.Description))
            text.AppendLine($"Description: {j.Description}");
        // Written only for a non-empty override; the parts follow the order ignored, overrun,
        // grace.
        if (v.Override is { IsEmpty: false } o)
            text.AppendLine($"Override: {(o.Ignore ? "ignored; " : "")}" +
                $"{(o.OverrunMinutes is { } over ? $"overrun after {over} min; " : "")}" +
                $"{(o.GraceMinutes is { } grace ? $"grace {grace} min" : "")}");
        text.AppendLine($"Read by TaskPier: {Ui.Local(v.LastSeenUtc)}");
        // A multiline TextBox breaks lines on CRLF; collapsing existing CRLF to LF first means
        // "\r\n" stays "\r\n" rather than becoming "\r\r\n".
        return text.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    private async Task SaveOverrideAsync()
    {
        // Nothing to save without a selection, or if the selected job is no longer in the last
        // list shown.
        if (_selectedKey is null) return;
        var v = _jobs.FirstOrDefault(j => j.Key == _selectedKey);
        if (v is null) return;
        // Overrun is 1 to 10080 minutes (7 × 24 × 60, one week); grace is 0 to 1440 (one day).
        if (!TryMinutes(_overrun.Text, 1, 10080, out var overrun))
        {
            Status?.Invoke("Overrun minutes: a number from 1 to 10080, or blank for the general rule.", true);
            return;
        }
        if (!TryMinutes(_grace.Text, 0, 1440, out var grace))
        {
            Status?.Invoke("Grace minutes: a number from 0 to 1440, or blank for the general rule.", true);
            return;
        }
        var result = await _client.SaveOverrideAsync(new JobOverride
        {
            JobKey = v.Key,
            JobName = v.Job.Name + " on " + v.Job.Server,
            Ignore = _ignore.Checked,
            OverrunMinutes = overrun,
            GraceMinutes = grace,
        });
        Status?.Invoke(result.Ok ? "Saved for " + v.Job.Name + ". It applies from the next check." : result.Error!, !result.Ok);
        // Reloads so the grid and detail pick up the saved override.
        if (result.Ok) await RefreshAsync();
    }

    // blank is allowed (means "use the general rule"), numbers must be in range
    internal static bool TryMinutes(string? text, int min, int max, out int? value)
    {
        value = null;
        var t = (text ?? "").Trim();
        // Empty or whitespace is valid and yields null, meaning no override for that value.
        if (t.Length == 0) return true;
        // Parsed in the current culture, allowing a sign and surrounding spaces; e.g. "90" with
        // range 1–10080 gives 90, "-5" fails the range, "1.5" fails to parse.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out var n) || n < min || n > max)
            return false;
        value = n;
        return true;
    }

    private async Task CheckNowAsync()
    {
        // A null reply means the check was started; any text is an error to show.
        var message = await _client.PollNowAsync();
        Status?.Invoke(message ?? "Checking every server now; the list refreshes in a moment.", message is not null);
        if (message is null)
        {
            // the check runs in the background; give it a moment and pick the results up
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (!IsDisposed) await RefreshAsync();
        }
    }

    /// <summary>Repaint the coloured cells against the new palette (brightness, high contrast).</summary>
    private void OnThemeChanged(object? sender, EventArgs? e)
    {
        if (IsDisposed) return;
        // The theme event can arrive off the UI thread, so it is re-posted to the control's
        // thread; before the handle exists it runs directly.
        if (IsHandleCreated && InvokeRequired)
        {
            BeginInvoke(() => OnThemeChanged(sender, e));
            return;
        }
        // Repaints from the row tags, so no data is fetched again.
        foreach (DataGridViewRow row in _grid.Rows)
            if (row.Tag is JobView v) PaintRow(row, v);
        foreach (DataGridViewRow row in _history.Rows)
            if (row.Tag is RunOutcome o)
                Ui.Paint(row.Cells["Outcome"], OutcomeRole(o));
    }
}
