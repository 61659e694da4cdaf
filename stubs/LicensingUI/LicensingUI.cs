// Stand-in for the maker's licence screen (SOLMEVIO.Tools.LicensingUI), which cannot be had here.
// Only what the tray app uses: the adapter it implements, the screen's options, states and details,
// and the panel that shows the licence and lets the user activate, start the trial or import a file,
// each through the adapter.
using System.Diagnostics;
using SOLMEVIO.Tools.WinFormsKit;

namespace SOLMEVIO.Tools.LicensingUI;

public enum LicenseScreenState { NotLicensed, Trial, TrialExpired, Licensed, Expired }

public sealed class LicenseScreenOptions
{
    public string? MachineNote { get; set; }
    public string? OfflineNote { get; set; }
    public string? Disclosure { get; set; }
}

public sealed record AppLicenseDetails(string Application, string? LicensedTo, string? Customer, string? Type,
    DateTimeOffset? Issued, DateTimeOffset? Expires, string Computer, string AppVersion, string Status);

/// <summary>The licence screen's view of one application's licence.</summary>
public interface ILicenseScreenAdapter
{
    LicenseScreenOptions Screen { get; }
    event EventHandler? LicenseChanged;
    string ProductDisplayName { get; }
    void Refresh();
    Task UpdateAsync();
    string StatusText { get; }
    LicenseScreenState State { get; }
    string? ExpiryWarning { get; }
    string ComputerName { get; }
    AppLicenseDetails? Details { get; }
    bool TrialOffered { get; }
    bool CanStartTrial { get; }
    int TrialDays { get; }
    bool FreeTier { get; }
    bool HasPurchasedLicense { get; }
    string PurchaseUrl { get; }
    string PrivacyUrl { get; }
    string SupportUrl { get; }
    bool IsValidEmail(string email);
    Task<(bool ok, string? error)> ActivateAsync(string licenseKey, string email, Action<string>? progress);
    Task<(bool ok, string? error)> ImportAsync(string? path);
    Task<(bool ok, string? error)> StartTrialAsync(string? email, Action<string>? progress);
}

public sealed class LicensePanel : UserControl
{
    private readonly ILicenseScreenAdapter _adapter;
    private readonly Label _status = Text(bold: true), _state = Text(), _warning = Text(), _computer = Text(), _details = Text(), _answer = Text();
    private readonly TextBox _key = new() { Width = 320 }, _email = new() { Width = 320 }, _trialEmail = new() { Width = 320 };
    private readonly Button _activate = new() { Text = "Activate", AutoSize = true }, _trial = new() { AutoSize = true }, _import = new() { Text = "Import license file...", AutoSize = true };

    public LicensePanel(ILicenseScreenAdapter adapter)
    {
        _adapter = adapter;
        AutoScroll = true;
        var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(12) };
        flow.Controls.AddRange([_status, _state, _warning, _computer, _details]);
        flow.Controls.Add(Row("License key", _key));
        flow.Controls.Add(Row("Email", _email));
        flow.Controls.Add(_activate);
        flow.Controls.Add(Row("Email for the trial", _trialEmail));
        flow.Controls.Add(_trial);
        flow.Controls.Add(_import);
        flow.Controls.Add(_answer);
        var links = new FlowLayoutPanel { AutoSize = true };
        links.Controls.AddRange([Link("Buy a license", () => adapter.PurchaseUrl), Link("Privacy", () => adapter.PrivacyUrl), Link("Support", () => adapter.SupportUrl)]);
        flow.Controls.Add(links);
        foreach (var note in new[] { adapter.Screen.MachineNote, adapter.Screen.OfflineNote, adapter.Screen.Disclosure })
            if (!string.IsNullOrWhiteSpace(note)) flow.Controls.Add(Text(note, TextRole.Hint));
        Controls.Add(flow);
        _activate.MarkPrimary();

        _activate.Click += async (_, _) => Show(await adapter.ActivateAsync(_key.Text, _email.Text, Progress));
        _trial.Click += async (_, _) => Show(await adapter.StartTrialAsync(_trialEmail.Text, Progress));
        _import.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Title = "Import license file", Filter = "License files|*.lic;*.dat;*.json|All files|*.*" };
            if (dialog.ShowDialog(this) == DialogResult.OK) Show(await adapter.ImportAsync(dialog.FileName));
        };
        RefreshState();
    }

    /// <summary>Shows what the adapter holds now.</summary>
    public void RefreshState()
    {
        _status.Text = _adapter.StatusText;
        _state.Text = "State: " + _adapter.State;
        _state.SetRole(_adapter.State is LicenseScreenState.Licensed or LicenseScreenState.Trial ? TextRole.Success : TextRole.Danger);
        _warning.Text = _adapter.ExpiryWarning ?? "";
        _warning.SetRole(TextRole.Warning);
        _warning.Visible = _warning.Text.Length > 0;
        _computer.Text = "Computer: " + _adapter.ComputerName;
        _details.Text = _adapter.Details is { } d
            ? $"{d.Application} {d.AppVersion}: {d.Type} license for {d.LicensedTo}{(d.Customer is null ? "" : " (" + d.Customer + ")")}, " +
              $"issued {d.Issued:yyyy-MM-dd}{(d.Expires is { } e ? $", expires {e:yyyy-MM-dd}" : "")}, computer {d.Computer}"
            : "No license details.";
        _trial.Text = $"Start the {_adapter.TrialDays}-day trial";
        _trial.Enabled = _adapter.TrialOffered && _adapter.CanStartTrial;
    }

    private void Progress(string text) => BeginInvoke(new Action(() => _answer.Text = text));

    private void Show((bool ok, string? error) result)
    {
        if (IsDisposed) return;
        _answer.Text = result.ok ? "Done." : result.error ?? "The request failed.";
        _answer.SetRole(result.ok ? TextRole.Success : TextRole.Danger);
        RefreshState();
    }

    private static Label Text(bool bold = false) => new() { AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(0, 4, 0, 4), Font = bold ? new Font(SystemFonts.DefaultFont, FontStyle.Bold) : SystemFonts.DefaultFont };

    private static Label Text(string text, TextRole role)
    {
        var label = Text();
        label.Text = text;
        label.SetRole(role);
        return label;
    }

    private static Control Row(string caption, Control input)
    {
        var row = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
        row.Controls.Add(new Label { Text = caption, Width = 140, TextAlign = ContentAlignment.MiddleLeft });
        row.Controls.Add(input);
        return row;
    }

    private static LinkLabel Link(string text, Func<string> url)
    {
        var link = new LinkLabel { Text = text, AutoSize = true };
        link.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(url()) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException) { }
        };
        return link;
    }
}
