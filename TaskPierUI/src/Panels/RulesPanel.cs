/*
 * A settings panel for how the service polls servers and when a job counts as failed, using
 * numeric boxes, a text box and a check box. LoadSettings fills the controls from a
 * TaskPierSettings, and Edited reads them back into a RulesUpdate. SaveAsync sends that update
 * through the ServiceClient, reports the outcome through Status, reloads the returned settings and
 * then raises Saved. The panel starts locked, and SetCanChange unlocks or locks every input and
 * the save button together.
 */
using System.Windows.Forms;
using SOLMEVIO.Tools.WinFormsKit;
using TaskPier.Shared;

namespace TaskPier_UI.Panels;

/// <summary>
/// How TaskPier polls and what counts as a failure.
/// </summary>
internal sealed class RulesPanel : UserControl
{
    private readonly ServiceClient _client;

    // Poll.
    private readonly NumericUpDown _interval  = Ui.Number(1, 1440, 90);
    private readonly NumericUpDown _parallel  = Ui.Number(1, 32, 90);
    private readonly NumericUpDown _timeout   = Ui.Number(10, 900, 90);
    private readonly NumericUpDown _sqlConnect = Ui.Number(3, 120, 90);
    private readonly NumericUpDown _sqlCommand = Ui.Number(5, 600, 90);
    private readonly NumericUpDown _retention = Ui.Number(1, 3650, 90);

    // Failure rules.
    private readonly TextBox _success = Ui.Text(260);
    private readonly NumericUpDown _grace       = Ui.Number(0, 1440, 90);
    private readonly NumericUpDown _overrun     = Ui.Number(1, 10080, 90);
    private readonly CheckBox      _median      = Ui.Check(
        "Use \"N times the median of recent runs\" once a job has enough history");
    /// <summary>
    /// Built by hand because the factor needs one decimal place, stepping by 0.5 between 1.1 and
    /// 100.
    /// </summary>
    private readonly NumericUpDown _factor      = new()
    {
        Minimum = 1.1m, Maximum = 100m, DecimalPlaces = 1,
        Increment = 0.5m, Width = 90,
    };
    private readonly NumericUpDown _minRuns     = Ui.Number(1, 100, 90);
    private readonly NumericUpDown _floor       = Ui.Number(1, 1440, 90);
    private readonly NumericUpDown _unreachable = Ui.Number(1, 100, 90);

    private readonly Button _save;

    /// <summary>
    /// Carries a message and a flag, which SaveAsync sets to true for an error and false for
    /// success.
    /// </summary>
    public event Action<string, bool>? Status;

    /// <summary>The saved settings.</summary>
    public event Action<TaskPierSettings>? Saved;

    public RulesPanel(ServiceClient client)
    {
        _client = client;

        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(8);

        // Poll section.
        var poll = Ui.Grid2(210);
        Ui.Row(poll, "Check every", _interval, "minutes");
        Ui.Row(poll, "Servers at the same time", _parallel);
        Ui.Row(poll, "Give a server up after", _timeout, "seconds");
        Ui.Row(poll, "SQL connect timeout", _sqlConnect, "seconds");
        Ui.Row(poll, "SQL query timeout", _sqlCommand, "seconds");
        Ui.Row(poll, "Keep run history", _retention, "days (the audit log at least 365)");

        // Failure rules section.
        var rules = Ui.Grid2(210);
        Ui.Row(rules, "Task Scheduler success codes", _success,
            "e.g. 0x0 0x1 (space separated)");
        Ui.Wide(rules, Ui.Note(
            "\"Running\" (0x41301) and \"has not run yet\" (0x41303) never count as " +
            "failures. SQL Agent: failed and canceled runs are failures.",
            TextRole.Muted));
        Ui.Row(rules, "Missed after", _grace, "minutes past the expected run");
        Ui.Row(rules, "Overrun after", _overrun,
            "minutes (a job can have its own number on the Jobs tab)");
        Ui.Row(rules, "", _median);
        Ui.Row(rules, "Median factor", _factor);
        Ui.Row(rules, "History needed", _minRuns, "runs with a known duration");
        Ui.Row(rules, "Never less than", _floor, "minutes");
        Ui.Row(rules, "Unreachable after", _unreachable, "failed checks in a row");

        _save = Ui.Button("Save rules", async (_, _) => await SaveAsync());
        ThemeApplier.MarkPrimary(_save);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true,
            Padding = new Padding(0, 4, 0, 4),
        };
        actions.Controls.Add(_save);

        Controls.Add(actions);
        Controls.Add(Ui.Group("When a job counts as bad", rules));
        Controls.Add(Ui.Group("Checking", poll));

        Ui.TabOrderAsShown(this);
        // Nothing can be edited or saved until a caller passes true to SetCanChange.
        SetCanChange(false);
    }

    public void ScrollToTop() => Ui.ScrollToTop(this);

    public void SetCanChange(bool canChange)
    {
        // This list is the only place the lock is applied, so any new input must be added here or
        // it stays editable while the rest are locked.
        foreach (var control in new Control[]
        {
            _interval, _parallel, _timeout, _sqlConnect, _sqlCommand, _retention,
            _success, _grace, _overrun, _median, _factor, _minRuns, _floor,
            _unreachable, _save,
        }) control.Enabled = canChange;
    }

    public void LoadSettings(TaskPierSettings s)
    {
        // Each clamp matches the first two arguments of the control's Ui.Number call. Integer
        // division truncates, so 150 seconds shows as 2 minutes and is saved back as 120.
        _interval.Value    = Math.Clamp(s.Poll.IntervalSeconds / 60, 1, 1440);
        _parallel.Value    = Math.Clamp(s.Poll.MaxParallelServers, 1, 32);
        _timeout.Value     = Math.Clamp(s.Poll.ServerTimeoutSeconds, 10, 900);
        _sqlConnect.Value  = Math.Clamp(s.Poll.SqlConnectTimeoutSeconds, 3, 120);
        _sqlCommand.Value  = Math.Clamp(s.Poll.SqlCommandTimeoutSeconds, 5, 600);
        _retention.Value   = Math.Clamp(s.Poll.RetentionDays, 1, 3650);

        // A list of codes shows as one space-separated line, and an empty list gives an empty box.
        _success.Text      = string.Join(" ", s.Rules.SuccessCodes);
        _grace.Value       = Math.Clamp(s.Rules.MissedGraceMinutes, 0, 1440);
        _overrun.Value     = Math.Clamp(s.Rules.OverrunMinutes, 1, 10080);
        _median.Checked    = s.Rules.OverrunUseMedian;
        // The double is clamped to the control's own range before the cast, since _factor is not
        // created through Ui.Number.
        _factor.Value      = (decimal)Math.Clamp(s.Rules.OverrunMedianFactor, 1.1, 100.0);
        _minRuns.Value     = Math.Clamp(s.Rules.OverrunMedianMinRuns, 1, 100);
        _floor.Value       = Math.Clamp(s.Rules.OverrunMedianFloorMinutes, 1, 1440);
        _unreachable.Value = Math.Clamp(s.Rules.UnreachableAfterPolls, 1, 100);
    }

    /// <summary>
    /// Edited reverses LoadSettings. The success codes text is split on spaces, commas and
    /// semicolons, so "0x0, 0x1;;0x2" gives 0x0, 0x1 and 0x2. RemoveEmptyEntries drops the gaps
    /// between separators. Trim and the length check then remove any tabs or line breaks left at
    /// token ends, and drop tokens made only of them. Blank text gives an empty list.
    /// </summary>
    internal RulesUpdate Edited() => new()
    {
        Poll = new PollSettings
        {
            IntervalSeconds = (int)_interval.Value * 60,
            MaxParallelServers = (int)_parallel.Value,
            ServerTimeoutSeconds = (int)_timeout.Value,
            SqlConnectTimeoutSeconds = (int)_sqlConnect.Value,
            SqlCommandTimeoutSeconds = (int)_sqlCommand.Value,
            RetentionDays = (int)_retention.Value,
        },
        Rules = new RuleSettings
        {
            // Space/comma/semicolon separated, so a paste from wherever
            // works.
            SuccessCodes = _success.Text.Split(
                [' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0).ToList(),
            MissedGraceMinutes = (int)_grace.Value,
            OverrunMinutes = (int)_overrun.Value,
            OverrunUseMedian = _median.Checked,
            OverrunMedianFactor = (double)_factor.Value,
            OverrunMedianMinRuns = (int)_minRuns.Value,
            OverrunMedianFloorMinutes = (int)_floor.Value,
            UnreachableAfterPolls = (int)_unreachable.Value,
        },
    };

    private async Task SaveAsync()
    {
        // The await resumes on the UI thread, so the controls can be touched directly afterwards.
        var result = await _client.SaveRulesAsync(Edited());
        // The panel can be closed while the request is pending. Stopping here avoids updating
        // disposed controls or raising events for it.
        if (IsDisposed) return;
        if (!result.Ok)
        {
            // On failure, the user's edits stay in the controls so they can be corrected and saved
            // again.
            Status?.Invoke(result.Error, true);
            return;
        }

        Status?.Invoke("Rules saved. They apply from the next check.", false);
        // Reloading shows the settings as the service returned them rather than as they were
        // typed, before listeners receive the same object.
        LoadSettings(result.Value);
        Saved?.Invoke(result.Value);
    }
}
