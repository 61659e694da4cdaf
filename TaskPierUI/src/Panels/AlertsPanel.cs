/*
 * Builds the alert settings form and moves settings between the service and its boxes.
 * LoadSettings fills the controls and keeps the settings as the saved baseline; Edited reads the
 * controls back into a fresh AlertSettings, turning each secret box into a SecretField through
 * Secret. SaveAsync and TestAsync both send Edited() to the ServiceClient and report through
 * Status, and a successful save reloads the form from the returned settings before raising Saved.
 * The password hint compares that baseline with Edited() on each relevant edit. The constructor
 * leaves every input and button disabled until the caller calls SetCanChange(true).
 */
using TaskPier.Shared;
using SOLMEVIO.Tools.WinFormsKit;

namespace TaskPier_UI.Panels;

/// <summary>
/// How TaskPier tells somebody that a job failed, overran, broke or went quiet: a webhook,
/// Slack, Microsoft Teams, or email over the mail server's SMTP. This panel only reads and
/// writes the settings.
/// </summary>
internal sealed class AlertsPanel : UserControl
{
    private readonly ServiceClient _client;

    /// <summary>
    /// The flag is true for an error or a warning (a failed call, a failed test, a discarded
    /// password) and false for progress or plain success.
    /// </summary>
    public event Action<string, bool>? Status;

    /// <summary>
    /// The settings came back from the service after a save, so the rest of the client can
    /// pick them up without another round-trip.
    /// </summary>
    public event Action<TaskPierSettings>? Saved;

    private readonly CheckBox _enabled = Ui.Check("Send alerts");
    private readonly CheckBox _recovered = Ui.Check("Also say when a job is fine again");
    private readonly NumericUpDown _reminder = Ui.Number(0, 720, 90);

    private readonly CheckBox _emailOn = Ui.Check("Send email");
    private readonly TextBox _host = Ui.Text(260);
    private readonly NumericUpDown _port = Ui.Number(1, 65535, 90);
    private readonly ComboBox _security = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Margin = new Padding(0, 3, 0, 3) };
    private readonly TextBox _user = Ui.Text(260);
    /// <summary>
    /// Never filled from the saved settings: a blank box means keep what is saved, so LoadSettings
    /// empties it.
    /// </summary>
    private readonly TextBox _password = new() { Width = 200, UseSystemPasswordChar = true, Margin = new Padding(0, 3, 0, 3) };
    private readonly CheckBox _passwordClear = Ui.Check("Clear the saved password");
    private readonly Label _passwordHint = new() { AutoSize = true, Margin = new Padding(6, 7, 0, 3) };
    private readonly TextBox _from = Ui.Text(260);
    private readonly TextBox _to = Ui.Text(420);

    private readonly Hook _teams;
    private readonly Hook _slack;
    private readonly Hook _webhook;

    private readonly Button _save;
    /// <summary>
    /// Holds the save button and every button made through the Button helper, so SetCanChange turns
    /// them on and off together; a button made with Ui.Button directly is not in this list.
    /// </summary>
    private readonly List<Button> _changeButtons = [];
    /// <summary>
    /// The settings last loaded, used as the saved baseline; null until LoadSettings runs, and
    /// ShowPasswordHint does nothing while it is null.
    /// </summary>
    private TaskPierSettings? _settings;

    public AlertsPanel(ServiceClient client)
    {
        _client = client;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(8);

        // The item order is the index mapping used by both LoadSettings and Edited (0 None, 1
        // STARTTLS, 2 SSL on connect), so a reorder must change both switches.
        _security.Items.AddRange(["None (plain)", "STARTTLS (port 587)", "SSL on connect (port 465)"]);
        _security.SelectedIndex = 1;

        _passwordHint.SetRole(TextRole.Quiet);

        TableLayoutPanel when = Ui.Grid2();
        Ui.Row(when, "", _enabled);
        Ui.Row(when, "", _recovered);
        Ui.Row(when, "Remind every", _reminder, "hours while a job is still bad (0 = never)");
        Ui.Wide(
            when,
            Ui.Note(
                "Each problem is reported once when it starts. All the alerts of one check go out together as one message per channel.",
                TextRole.Quiet));

        TableLayoutPanel email = Ui.Grid2();
        Ui.Row(email, "", _emailOn);
        Ui.Row(email, "Mail server", _host);
        Ui.Row(email, "Port", _port);
        Ui.Row(email, "Security", _security);
        Ui.Row(email, "User name", _user, "blank = no sign-in");

        FlowLayoutPanel passwordLine = new()
                                           {
                                               AutoSize = true,
                                               WrapContents = false,
                                               Margin = Padding.Empty
                                           };

        passwordLine.Controls.AddRange(
        [
            _password, _passwordHint
        ]);

        Ui.Row(email, "Password", passwordLine);
        Ui.Row(email, "", _passwordClear);
        Ui.Row(email, "From", _from);
        Ui.Row(email, "To", _to, "separate addresses with ;");
        Ui.Wide(
            email,
            Button(
                "Send test email",
                async (_, _) => await TestAsync(AlertChannel.Email)));

        // The hooks must exist before HookGrid lays them out and before SetCanChange walks them.
        _teams = NewHook();
        _slack = NewHook();
        _webhook = NewHook();

        _save = Ui.Button(
            "Save alert settings",
            async (_, _) => await SaveAsync());
        _save.MarkPrimary();
        _changeButtons.Add(_save);

        FlowLayoutPanel save = new()
                                   {
                                       Dock = DockStyle.Top,
                                       AutoSize = true,
                                       Padding = new Padding(0, 4, 0, 4)
                                   };

        save.Controls.Add(_save);
        // With top docking, a control added later sits above those added earlier, so this row ends
        // up below the groups added after it.
        Controls.Add(save);

        Controls.Add(Ui.Group("Webhook (any address that accepts a JSON POST)", HookGrid(_webhook, AlertChannel.Webhook, "https://...")));
        Controls.Add(
            Ui.Group(
                "Slack (incoming webhook)",
                HookGrid(_slack, AlertChannel.Slack, "https://hooks.slack.com/services/...")));

        Controls.Add(
            Ui.Group(
                "Microsoft Teams (Workflows: \"Send webhook alerts to a channel\")",
                HookGrid(_teams, AlertChannel.Teams, "https://...")));

        Controls.Add(Ui.Group("Email through your mail server", email));
        Controls.Add(Ui.Group("When", when));

        Ui.TabOrderAsShown(this);

        // What the password line says depends on the rest of the form (a new host
        // discards a saved password), so it is re-read when any of those change.
        foreach (Control sign in new Control[] { _host, _user, _password })
        {
            sign.TextChanged += (_, _) => ShowPasswordHint();
        }

        _port.ValueChanged += (_, _) => ShowPasswordHint();
        _security.SelectedIndexChanged += (_, _) => ShowPasswordHint();
        _passwordClear.CheckedChanged += (_, _) => ShowPasswordHint();

        // Starts read-only; the caller enables editing once settings are loaded and changes are
        // allowed.
        SetCanChange(false);
    }

    /// <summary>Scrolls the view back to the first group.</summary>
    public void ScrollToTop() => Ui.ScrollToTop(this);

    /// <summary>
    /// Creates a button that also follows SetCanChange, used for the test buttons.
    /// </summary>
    private Button Button(string text, EventHandler click)
    {
        Button button = Ui.Button(text, click);
        _changeButtons.Add(button);
        return button;
    }

    /// <summary>
    /// One channel's four controls; HookGrid places them and LoadHook and EditedHook read and write
    /// them.
    /// </summary>
    private static Hook NewHook() => new()
                                         {
                                             On = Ui.Check("Send"),
                                             Url = Ui.Text(460),
                                             Clear = Ui.Check("Clear the saved address"),
                                             Hint = new Label { AutoSize = true, Margin = new Padding(6, 7, 0, 3) }
                                         };

    private TableLayoutPanel HookGrid(Hook h, AlertChannel channel, string example)
    {
        h.Hint.SetRole(TextRole.Quiet);

        TableLayoutPanel grid = Ui.Grid2();
        Ui.Row(grid, "", h.On);
        Ui.Row(grid, "Address", h.Url);
        Ui.Row(grid, "", h.Hint);
        Ui.Row(grid, "", h.Clear);

        Ui.Wide(
            grid,
            Ui.Note(
                "The address contains the channel's key, so TaskPier stores it encrypted and never shows it again. Example: " + example,
                TextRole.Quiet));

        Ui.Wide(
            grid,
            Button(
                $"Send test to {channel}",
                async (_, _) => await TestAsync(channel)));

        return grid;
    }

    public void SetCanChange(bool canChange)
    {
        foreach (Button button in _changeButtons)
        {
            button.Enabled = canChange;
        }

        foreach (Control control in new Control[]
                                    {
                                        _enabled, _recovered, _reminder,
                                        _emailOn, _host, _port, _security, _user, _password, _passwordClear, _from, _to,
                                    })
        {
            control.Enabled = canChange;
        }

        foreach (Hook h in new[] { _teams, _slack, _webhook })
        {
            // The hint label is left enabled; it only shows text.
            h.On.Enabled = h.Url.Enabled = h.Clear.Enabled = canChange;
        }
    }

    // -- settings <-> boxes ---------------------------------------------------

    public void LoadSettings(TaskPierSettings settings)
    {
        // Stored first because setting the boxes below fires their change events, which call
        // ShowPasswordHint against half-filled boxes; the final ShowPasswordHint call sets the
        // real text.
        _settings = settings;
        AlertSettings a = settings.Alerts;

        _enabled.Checked = a.Enabled;
        _recovered.Checked = a.SendRecovered;
        // NumericUpDown throws when Value is outside its range, so a saved value out of range is
        // clamped, e.g. 1000 shows as 720.
        _reminder.Value = Math.Clamp(a.ReminderHours, 0, 720);

        _emailOn.Checked = a.Email.Enabled;
        _host.Text = a.Email.Host;
        _port.Value = Math.Clamp(a.Email.Port, 1, 65535);
        // Any security value other than None and SslOnConnect shows as STARTTLS.
        _security.SelectedIndex = a.Email.Security switch
                                      {
                                          EmailSecurity.None => 0,
                                          EmailSecurity.SslOnConnect => 2,
                                          _ => 1
                                      };

        _user.Text = a.Email.UserName;
        _password.Text = "";
        _passwordClear.Checked = false;
        _from.Text = a.Email.From;
        // Joined with "; ", which Edited splits again on ';' or ',', so an unedited list saves
        // unchanged.
        _to.Text = string.Join("; ", a.Email.To);

        LoadHook(_teams, a.Teams);
        LoadHook(_slack, a.Slack);
        LoadHook(_webhook, a.Webhook);
        ShowPasswordHint();
    }

    /// <summary>
    /// What the password line says, for the settings in the form now: what changing the
    /// mail server will do to the saved password, so the operator is not surprised when
    /// they save; a typed one always wins, because it is what will be saved.
    /// </summary>
    internal static (string Text, TextRole Role) PasswordHint(
        EmailChannelSettings saved,
        EmailChannelSettings edited,
        bool typed,
        bool clear)
    {
        // Clear is checked before typed, matching Secret, so ticking clear with a password typed
        // still removes it.
        if (clear)
        {
            return ("the saved password is removed when you save", TextRole.Warning);
        }

        if (typed)
        {
            return ("the new password is saved when you save", TextRole.Quiet);
        }

        // With nothing saved, a change to the mail server cannot discard anything.
        if (!saved.Password.IsSet)
        {
            return ("no password saved", TextRole.Quiet);
        }

        return EmailChannelSettings.ServerChanged(saved, edited)
                   ? ("the mail server changed: the saved password is removed when you save. Type it again", TextRole.Warning)
                   : ("a password is saved (leave blank to keep it)", TextRole.Quiet);
    }

    /// <summary>
    /// The typed test uses IsNullOrWhiteSpace, the same test as Secret, so a box of spaces counts
    /// as keep in both the hint and the saved result.
    /// </summary>
    private void ShowPasswordHint()
    {
        if (_settings is null)
        {
            return;
        }

        (string text, TextRole role) = PasswordHint(
            _settings.Alerts.Email,
            Edited().Email,
            !string.IsNullOrWhiteSpace(_password.Text),
            _passwordClear.Checked);

        _passwordHint.Text = text;
        _passwordHint.SetRole(role);
    }

    private static void LoadHook(Hook h, WebhookChannelSettings w)
    {
        h.On.Checked = w.Enabled;
        // The saved address is never shown back; only its hint is, and a blank box keeps it.
        h.Url.Text = "";
        h.Clear.Checked = false;
        h.Hint.Text = w.Url.IsSet
                          ? "saved: " + w.Url.Hint + " (leave blank to keep it)"
                          : "no address saved";
    }

    /// <summary>
    /// Builds new settings from the boxes each time without touching _settings, so the hint, a test
    /// and a save all see the form as it is now.
    /// </summary>
    internal AlertSettings Edited()
    {
        AlertSettings a = new()
                              {
                                  Enabled = _enabled.Checked,
                                  SendRecovered = _recovered.Checked,
                                  ReminderHours = (int)_reminder.Value
                              };

        a.Email = new()
                      {
                          Enabled = _emailOn.Checked,
                          Host = _host.Text.Trim(),
                          Port = (int)_port.Value,
                          Security = _security.SelectedIndex switch
                                         {
                                             0 => EmailSecurity.None,
                                             2 => EmailSecurity.SslOnConnect,
                                             _ => EmailSecurity.StartTls
                                         },
                          UserName = _user.Text.Trim(),
                          Password = Secret(_password.Text, _passwordClear.Checked),
                          From = _from.Text.Trim(),
                          To = _to.Text.Split(
                                              [';', ','],
                                              StringSplitOptions.RemoveEmptyEntries)
                                          .Select(t => t.Trim()).Where(t => t.Length > 0).ToList()
                      };

        a.Teams = EditedHook(_teams);
        a.Slack = EditedHook(_slack);
        a.Webhook = EditedHook(_webhook);
        return a;
    }

    /// <summary>
    /// Same keep, replace or clear rule as the mail password, applied to the channel address.
    /// </summary>
    private static WebhookChannelSettings EditedHook(Hook h) => new()
                                                                    {
                                                                        Enabled = h.On.Checked,
                                                                        Url = Secret(h.Url.Text, h.Clear.Checked)
                                                                    };

    /// <summary>
    /// A secret field's edit state out of a box: blank keeps what is saved, text replaces
    /// it, the clear box removes it.
    /// </summary>
    internal static SecretField Secret(string typed, bool clear)
    {
        // Clear wins over any typed text and yields an empty NewValue, which SaveAsync's check
        // tells apart from an unset one.
        if (clear)
        {
            return new SecretField { NewValue = "" };
        }

        // Example: "  pw " gives NewValue "pw"; "   " gives a default SecretField, meaning keep.
        return string.IsNullOrWhiteSpace(typed) ? new SecretField() : new SecretField { NewValue = typed.Trim() };
    }

    private async Task SaveAsync()
    {
        // The form is read before the await, so edits made while the call is running are not part
        // of this save.
        AlertSettings edited = Edited();

        // Saving the mail server off the one the saved password was typed for discards
        // that password; the result is checked against what WAS saved, so the operator
        // is told the mail password is gone instead of finding out from a refused login.
        bool hadPassword = _settings?.Alerts.Email.Password.IsSet ?? false;

        ApiResult<TaskPierSettings> result = await _client.SaveAlertsAsync(edited);

        // The panel may have been closed while the call was running; touching its controls then
        // would fail.
        if (IsDisposed)
        {
            return;
        }

        if (!result.Ok)
        {
            Status?.Invoke(result.Error!, true);
            return;
        }

        // A discard means a password existed, this save neither typed nor cleared one (clearing
        // sets NewValue to ""), and the service came back without one.
        bool discarded = hadPassword
                         && edited.Email.Password.NewValue is null
                         && !result.Value!.Alerts.Email.Password.IsSet;

        Status?.Invoke(
            discarded
                ? "Alert settings saved. The saved mail password was removed because the mail server, port, user name or security changed: type it again and save."
                : "Alert settings saved.",
            discarded);

        // Reloading empties the password and address boxes and refreshes every hint from what the
        // service now holds.
        LoadSettings(result.Value!);
        Saved?.Invoke(result.Value!);
    }

    /// <summary>
    /// Sends the unsaved form, so a channel can be tried before it is saved.
    /// </summary>
    private async Task TestAsync(AlertChannel channel)
    {
        Status?.Invoke($"Sending a test to {channel}...", false);

        ApiResult<TestResult> result = await _client.TestAlertAsync(
                                           new AlertTestRequest { Channel = channel, Settings = Edited() });

        if (IsDisposed)
        {
            return;
        }

        if (!result.Ok)
        {
            Status?.Invoke(result.Error!, true);
        }
        else
        {
            // The call can succeed while the test itself fails; the test result's own Ok decides
            // whether it is shown as an error.
            Status?.Invoke(result.Value!.Message, !result.Value!.Ok);
        }
    }

    /// <summary>
    /// Bundles one channel's controls so Teams, Slack and the webhook share the same layout, load
    /// and read code.
    /// </summary>
    private sealed class Hook
    {
        public required CheckBox On { get; init; }

        public required TextBox Url { get; init; }

        public required CheckBox Clear { get; init; }

        public required Label Hint { get; init; }
    }
}
