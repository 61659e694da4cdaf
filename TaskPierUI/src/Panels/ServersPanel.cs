/*
 * Edits a list of server settings: a list box of servers on the left and, on the right, a form
 * that shows one server at a time. The panel works on cloned copies. Commit writes the form back
 * into the server whose index is in _shown whenever the selection changes, a server is added or
 * tested, or the list is saved. The _loading flag mutes the list and name handlers while the code
 * itself rewrites the list or the form. Status reports passed to SetSources mark list entries and
 * fill the status box. SaveAsync sends the edited copies through the client, reloads from the
 * reply and raises Saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SOLMEVIO.Tools.WinFormsKit;
using TaskPier.Shared;

namespace TaskPier_UI.Panels;

internal sealed class ServersPanel : UserControl
{
    private readonly ServiceClient _client;
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox _name = Ui.Text(320);
    private readonly CheckBox _enabled = Ui.Check("Read this server");
    private readonly CheckBox _taskScheduler = Ui.Check("Read Windows Task Scheduler");
    private readonly CheckBox _microsoft = Ui.Check("Also read \\Microsoft\\ tasks (Windows' own; hundreds of them)");
    private readonly DataGridView _instances = new()
    {
        Dock = DockStyle.Top,
        Height = 140,
        AllowUserToAddRows = true,
        AllowUserToDeleteRows = true,
        RowHeadersVisible = true,
        RowHeadersWidth = 24,
        SelectionMode = DataGridViewSelectionMode.CellSelect,
    };
    private readonly TextBox _notes = Ui.Text(420);
    private readonly TextBox _test = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Top,
        Height = 110,
    };
    private readonly TextBox _status = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Top,
        Height = 90,
    };
    private readonly WrapLabel _plan = new() { Dock = DockStyle.Top, Padding = new Padding(0, 0, 0, 6), Visible = false };
    private readonly Button _add;
    private readonly Button _remove;
    private readonly Button _testButton;
    private readonly Button _save;
    private readonly Panel _right;
    /// <summary>
    /// Parallel to _list.Items: list item i always stands for _servers[i], so every add or remove
    /// changes both at the same index.
    /// </summary>
    private List<ServerConfig> _servers = new();
    /// <summary>
    /// The latest status reports, matched to servers by name without regard to case.
    /// </summary>
    private List<SourceStatus> _sources = new();
    /// <summary>
    /// Index of the server whose values are in the form, or -1 for none. Commit writes to this
    /// index, not to the current selection, so it must change only after Commit has run.
    /// </summary>
    private int _shown = -1;
    private bool _loading;
    /// <summary>
    /// Kept so that TestAsync can put the Test button back in the state SetCanChange chose.
    /// </summary>
    private bool _canChange;

    /// <summary>
    /// Carries a message and whether it is an error; a failed save passes true.
    /// </summary>
    public event Action<string, bool>? Status;
    public event Action<TaskPierSettings>? Saved;

    public ServersPanel(ServiceClient client)
    {
        _client = client;
        Dock = DockStyle.Fill;
        Padding = new Padding(8);

        _instances.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Instance",
            HeaderText = "SQL Server instance (SERVER, SERVER\\INSTANCE or SERVER,PORT)",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
        });
        _instances.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled", HeaderText = "Read", Width = 50 });
        _instances.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Trust", HeaderText = "Trust certificate", Width = 110 });
        _instances.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Encrypt", HeaderText = "Encrypt", Width = 70 });
        // New rows start with all three boxes ticked, the same defaults Commit uses for cells with
        // no value.
        _instances.DefaultValuesNeeded += (_, e) =>
        {
            e.Row.Cells["Enabled"].Value = true;
            e.Row.Cells["Trust"].Value = true;
            e.Row.Cells["Encrypt"].Value = true;
        };

        _add = Ui.Button("Add server", (_, _) => AddServer(), 0);
        _remove = Ui.Button("Remove", (_, _) => RemoveServer(), 0);
        _testButton = Ui.Button("Test connection", async (_, _) => await TestAsync(), 0);
        _save = Ui.Button("Save servers", async (_, _) => await SaveAsync(), 0);
        ThemeApplier.MarkPrimary(_save);

        Panel left = new() { Dock = DockStyle.Left, Width = 260, Padding = new Padding(0, 0, 8, 0) };
        FlowLayoutPanel listButtons = new() { Dock = DockStyle.Bottom, AutoSize = true };
        listButtons.Controls.AddRange(new Control[] { _add, _remove });
        left.Controls.Add(_list);
        left.Controls.Add(listButtons);
        left.Controls.Add(new Label { Text = "Servers", Dock = DockStyle.Top, Height = 22, Font = new Font(Font, FontStyle.Bold) });

        TableLayoutPanel grid = Ui.Grid2(150);
        Ui.Row(grid, "Server name", _name, null);
        Ui.Row(grid, "", Ui.Hint("Full DNS name, e.g. SQL01.corp.local (localhost = this computer)"), null);
        Ui.Row(grid, "", _enabled, null);
        Ui.Row(grid, "Task Scheduler", _taskScheduler, null);
        Ui.Row(grid, "", _microsoft, null);
        Ui.Row(grid, "Notes", _notes, null);

        Panel right = _right = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        FlowLayoutPanel actions = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 6, 0, 6) };
        actions.Controls.AddRange(new Control[] { _testButton, _save });
        // Top-docked controls stack in the reverse of the order they are added, so the grid added
        // last appears at the top and _status appears at the bottom.
        right.Controls.Add(_status);
        right.Controls.Add(new Label { Text = "How this server answered lately", Dock = DockStyle.Top, Height = 22 });
        right.Controls.Add(_test);
        right.Controls.Add(actions);
        right.Controls.Add(Ui.Note("TaskPier connects with the service's own Windows account (no passwords are stored). Remote Task Scheduler needs that account to be a local administrator on the server and the firewall rule group \"Remote Scheduled Tasks Management\"; SQL Agent needs a Windows login with the msdb role SQLAgentReaderRole. TaskPier only reads: it never starts, stops or changes a job.", TextRole.Muted));
        right.Controls.Add(_instances);
        right.Controls.Add(new Label { Text = "SQL Server instances on this server (SQL Agent jobs)", Dock = DockStyle.Top, Height = 22 });
        right.Controls.Add(grid);
        Ui.TabOrderAsShown(right);

        // The Fill-docked right panel is added first so that the left panel and the full-width
        // _plan line take their space before it.
        Controls.Add(right);
        Controls.Add(left);
        Controls.Add(_plan);
        ThemeApplier.SetRole(_plan, TextRole.Muted);
        left.TabIndex = 0;
        right.TabIndex = 1;

        // Ignored while _loading, so changes the code makes to the list do not start a Commit and
        // reload in the middle of an update.
        _list.SelectedIndexChanged += (_, _) =>
        {
            if (!_loading)
            {
                ShowSelected();
            }
        };
        // Renames the selected list item as the user types. _loading is set because replacing an
        // item can raise SelectedIndexChanged, which would otherwise reload the form while the
        // user is typing. ItemText is used here, so any "(not checked)" suffix is dropped from
        // this entry.
        _name.TextChanged += (_, _) =>
        {
            if (_loading || _list.SelectedIndex < 0)
            {
                return;
            }
            _loading = true;
            try
            {
                _list.Items[_list.SelectedIndex] = ItemText(_name.Text);
            }
            finally
            {
                _loading = false;
            }
        };
        // The panel starts read-only until the caller allows changes.
        SetCanChange(false);
    }

    public void ScrollToTop() => Ui.ScrollToTop(_right);

    public void SetCanChange(bool canChange)
    {
        _canChange = canChange;
        // TestAsync later restores the Test button from _canChange rather than simply enabling it.
        _add.Enabled = _remove.Enabled = _testButton.Enabled = _save.Enabled = canChange;
        _name.ReadOnly = _notes.ReadOnly = !canChange;
        _enabled.Enabled = _taskScheduler.Enabled = _microsoft.Enabled = canChange;
        _instances.ReadOnly = !canChange;
        _instances.AllowUserToAddRows = _instances.AllowUserToDeleteRows = canChange;
    }

    public void LoadSettings(TaskPierSettings settings)
    {
        // The servers are cloned, so edits leave the caller's settings unchanged until a save
        // succeeds.
        _servers = settings.Servers.Select(TaskPierJson.Clone).ToList();
        _loading = true;
        try
        {
            _list.Items.Clear();
            foreach (ServerConfig server in _servers)
            {
                _list.Items.Add(ListText(server.Name));
            }
            // The reset stops ShowSelected's Commit from writing the old form into the new list.
            // Selecting index 0 under _loading does not call ShowSelected, so it is called once
            // below. With no servers, that call clears the form.
            _shown = -1;
            if (_list.Items.Count > 0)
            {
                _list.SelectedIndex = 0;
            }
        }
        finally
        {
            _loading = false;
        }
        ShowSelected();
    }

    public void SetSources(List<SourceStatus> sources)
    {
        _sources = sources;
        _loading = true;
        try
        {
            // The shown entry is skipped because its text follows the name box, which can hold a
            // name that is not yet committed. Items are replaced only when their text differs.
            for (int i = 0; i < _servers.Count && i < _list.Items.Count; i++)
            {
                if (i == _shown)
                {
                    continue;
                }
                string text = ListText(_servers[i].Name);
                if (!Equals(_list.Items[i], text))
                {
                    _list.Items[i] = text;
                }
            }
        }
        finally
        {
            _loading = false;
        }
        ShowStatus();
    }

    public void SetPlan(ServerPlanInfo? plan)
    {
        _plan.Text = PlanText(plan);
        // The line is hidden when the text is empty, and it uses the warning colour only when the
        // plan is over its limit.
        _plan.Visible = _plan.Text.Length > 0;
        ThemeApplier.SetRole(_plan, plan is not null && plan.OverLimit ? TextRole.Warning : TextRole.Muted);
    }

    /// <summary>
    /// A null plan or null text gives "", which hides the line.
    /// </summary>
    internal static string PlanText(ServerPlanInfo? plan) => plan?.Text?.Trim() ?? "";

    internal string PlanLine => _plan.Text;

    /// <summary>
    /// "localhost" in any case is shown through DisplayName; a blank name gives "(new server)"; any
    /// other name is trimmed, so " sql01 " gives "sql01".
    /// </summary>
    private static string ItemText(string name)
    {
        if (ServerConfig.IsLocalName(name) && name.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return ServerConfig.DisplayName(name);
        }
        return string.IsNullOrWhiteSpace(name) ? "(new server)" : name.Trim();
    }

    private string ListText(string? name)
    {
        List<SourceStatus> sources = _sources
            .Where(x => string.Equals(x.Server, name?.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The suffix is added only when at least one report matches the server and every match has
        // NotChecked set. A server with no reports, or with any report that was checked, gets the
        // plain name.
        if (sources.Count > 0 && sources.All(x => x.NotChecked != null))
        {
            return ItemText(name ?? "") + "  (not checked)";
        }
        return ItemText(name ?? "");
    }

    internal List<ServerConfig> Edited()
    {
        // Commit runs first so that edits still in the form are included. Clones are returned, so
        // the caller cannot change the panel's copies.
        Commit();
        return _servers.Select(TaskPierJson.Clone).ToList();
    }

    private void Commit()
    {
        // With nothing shown, for example after RemoveServer or LoadSettings set _shown to -1,
        // there is nothing to write back.
        if (_shown < 0 || _shown >= _servers.Count)
        {
            return;
        }
        ServerConfig server = _servers[_shown];
        server.Name = _name.Text.Trim();
        server.Enabled = _enabled.Checked;
        server.ReadTaskScheduler = _taskScheduler.Checked;
        server.IncludeMicrosoftTasks = _microsoft.Checked;
        server.Notes = string.IsNullOrWhiteSpace(_notes.Text) ? null : _notes.Text.Trim();
        // EndEdit moves the text of a cell still being edited into its value; without it, the last
        // change typed would be lost.
        _instances.EndEdit();
        // Rows with a blank instance are dropped. A checkbox cell that is null becomes true, while
        // an unticked cell stays false.
        server.SqlInstances = _instances.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && !string.IsNullOrWhiteSpace(r.Cells["Instance"].Value as string))
            .Select(r => new SqlInstanceConfig
            {
                Instance = (r.Cells["Instance"].Value as string ?? "").Trim(),
                Enabled = (r.Cells["Enabled"].Value as bool?) ?? true,
                TrustServerCertificate = (r.Cells["Trust"].Value as bool?) ?? true,
                Encrypt = (r.Cells["Encrypt"].Value as bool?) ?? true,
            })
            .ToList();
    }

    private void ShowSelected()
    {
        // Commit must run before _shown changes, or the old form would be written into the newly
        // selected server.
        Commit();
        _shown = _list.SelectedIndex;
        _loading = true;
        try
        {
            ServerConfig? server = _shown >= 0 && _shown < _servers.Count ? _servers[_shown] : null;
            _name.Text = server?.Name ?? "";
            _enabled.Checked = server?.Enabled ?? true;
            _taskScheduler.Checked = server?.ReadTaskScheduler ?? true;
            _microsoft.Checked = server?.IncludeMicrosoftTasks ?? false;
            _notes.Text = server?.Notes ?? "";
            _instances.Rows.Clear();
            foreach (SqlInstanceConfig instance in server?.SqlInstances ?? new List<SqlInstanceConfig>())
            {
                _instances.Rows.Add(instance.Instance, instance.Enabled, instance.TrustServerCertificate, instance.Encrypt);
            }
            // Test output belongs to the server that was shown before, so it is cleared.
            _test.Text = "";
        }
        finally
        {
            _loading = false;
        }
        ShowStatus();
    }

    private void ShowStatus()
    {
        // Reports are matched against the committed name, which Commit stored trimmed.
        string? name = _shown >= 0 && _shown < _servers.Count ? _servers[_shown].Name : null;
        List<SourceStatus> sources = _sources
            .Where(x => name != null && string.Equals(x.Server, name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        _status.Text = sources.Count == 0
            ? "Not read yet (save the servers; TaskPier reads them on its next check)."
            : string.Join(Environment.NewLine, sources.Select(SourceLine));
    }

    /// <summary>
    /// Builds one line per report. For example, a working source with 12 jobs gives "Name: OK, 12
    /// job(s), read &lt;local time&gt;". A warning goes on an indented second line, and a
    /// NotChecked report replaces the OK or failure text.
    /// </summary>
    internal static string SourceLine(SourceStatus x)
    {
        if (x.NotChecked is { } notChecked)
        {
            return x.Name + ": " + notChecked
                + ". Only the first servers in the list are read; disable a server or upgrade the plan."
                + (x.LastSuccessUtc.HasValue ? " Last read " + Ui.Local(x.LastSuccessUtc) + "." : "");
        }
        return x.Name + ": "
            + (x.Ok
                ? $"OK, {x.JobCount} job(s), read {Ui.Local(x.LastAttemptUtc)}"
                : $"FAILED {x.ConsecutiveFailures} time(s) in a row, last OK {Ui.Local(x.LastSuccessUtc)}: {x.Error}")
            + (x.Warning == null ? "" : Environment.NewLine + "   " + x.Warning);
    }

    private void AddServer()
    {
        // Selecting the new last item raises SelectedIndexChanged, because _loading is false here,
        // so ShowSelected shows the blank entry.
        Commit();
        _servers.Add(new ServerConfig { Name = "" });
        _list.Items.Add(ItemText(""));
        _list.SelectedIndex = _list.Items.Count - 1;
        _name.Focus();
    }

    private void RemoveServer()
    {
        int index = _list.SelectedIndex;
        if (index < 0)
        {
            return;
        }
        // Reset before removing, so that ShowSelected's Commit cannot write the removed server's
        // form into the entry that moves into its index.
        _shown = -1;
        _servers.RemoveAt(index);
        _loading = true;
        try
        {
            _list.Items.RemoveAt(index);
        }
        finally
        {
            _loading = false;
        }
        if (_list.Items.Count > 0)
        {
            // Selects the item that moved into the removed slot, or the last item. Only when the
            // list is empty is ShowSelected called directly, to clear the form.
            _list.SelectedIndex = Math.Min(index, _list.Items.Count - 1);
            return;
        }
        ShowSelected();
    }

    private async Task TestAsync()
    {
        // The test uses the form's current values. A clone is sent so that edits made while
        // waiting do not change the request, and `tested` keeps the original entry so the reply
        // can be matched afterwards.
        Commit();
        if (_shown < 0)
        {
            return;
        }
        ServerConfig server = TaskPierJson.Clone(_servers[_shown]);
        ServerConfig tested = _servers[_shown];
        _test.Text = "Testing " + server.Name + " with the service's account...";
        _testButton.Enabled = false;
        try
        {
            ApiResult<TestResult> result = await _client.TestServerAsync(server);
            // The panel can be disposed, or another server shown, while the call is awaited; then
            // the result belongs to no box that is shown.
            if (IsDisposed || _shown < 0 || _shown >= _servers.Count || _servers[_shown] != tested)
            {
                return;
            }
            _test.Text = result.Ok
                ? string.Join(Environment.NewLine, new[] { result.Value!.Message }.Concat(result.Value.Lines))
                : result.Error;
        }
        finally
        {
            if (!IsDisposed)
            {
                _testButton.Enabled = _canChange;
            }
        }
    }

    private async Task SaveAsync()
    {
        // Edited commits the form and returns copies, so the count below is the number of servers
        // sent.
        List<ServerConfig> servers = Edited();
        ApiResult<TaskPierSettings> result = await _client.SaveServersAsync(servers);
        if (IsDisposed)
        {
            return;
        }
        if (!result.Ok)
        {
            Status?.Invoke(result.Error, true);
            return;
        }
        Status?.Invoke($"Saved {servers.Count} server(s). TaskPier reads them now.", false);
        // Reloading from the service's reply replaces the panel's copies and selects the first
        // server again.
        LoadSettings(result.Value!);
        Saved?.Invoke(result.Value!);
    }
}
