using System.Text;
using System.Text.Json;
using TaskPier.Shared;

namespace TaskPier.Core.Settings;

public sealed class SettingsStore
{
    /// <summary>
    /// Every read and write of _current and _mainBroken takes this lock, so a save never
    /// interleaves with a load or another save.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// This holds protected secrets only, because Normalize drops every NewValue before a value
    /// lands here.
    /// </summary>
    private TaskPierSettings _current = new();

    // True when the current file failed to load, so the next save must replace it rather than back it up:
    // a save replaces the backup, and that must never happen while the only readable copy is the broken file.
    private bool _mainBroken;

    // True when the broken file could not be copied aside at load, so the next save moves it aside instead.
    private bool _brokenNotKept;

    /// <summary>
    /// No file is touched until Load is called; until then the settings are the defaults.
    /// </summary>
    public SettingsStore(string path, SecretProtector protector)
    {
        FilePath = path;
        Protector = protector;
    }

    public string FilePath { get; }

    /// <summary>The copy of the file made on every save, in the same directory.</summary>
    public string BackupPath => FilePath + ".bak";

    public SecretProtector Protector { get; }

    /// <summary>
    /// This is null after a clean load or any successful save. Otherwise it holds a message to show
    /// the administrator.
    /// </summary>
    public string? LoadError { get; private set; }

    /// <summary>A defensive copy of the current settings, secrets in their protected form. Safe to hand back to
    /// the caller to mutate: <see cref="Update"/> takes its own copy.</summary>
    public TaskPierSettings Snapshot()
    {
        lock (_gate)
        {
            return TaskPierJson.Clone(_current);
        }
    }

    public TaskPierSettings Load()
    {
        lock (_gate)
        {
            // Both flags are reset first, so a reload after the file was repaired by hand clears
            // an earlier failure.
            LoadError = null;
            _mainBroken = _brokenNotKept = false;
            if (!File.Exists(FilePath))
            {
                // A missing file is not an error: it gives defaults with no LoadError, and the
                // first save creates the file without a backup.
                _current = new TaskPierSettings { Servers = [ServerConfig.Local()] };
                return TaskPierJson.Clone(_current);
            }
            try
            {
                _current = Read(FilePath);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // This is set before any recovery attempt, so even if the backup also fails, the
                // next save moves over the broken file instead of using it to replace the backup.
                _mainBroken = true;
                Serilog.Log.Error(ex, "TaskPier settings file {File} could not be read", FilePath);
                // Keep the file that would otherwise be overwritten and lost by the next save.
                var fileName = Path.GetFileName(FilePath);
                try
                {
                    // A failure to keep this copy does not stop the recovery from the backup; the
                    // next save moves the broken file aside instead.
                    File.Copy(FilePath, FilePath + ".broken", overwrite: true);
                }
                catch (Exception copyEx) when (copyEx is IOException or UnauthorizedAccessException)
                {
                    _brokenNotKept = true;
                }
                var kept = _brokenNotKept ? $"keeps the broken file as {fileName}.broken when the settings are next saved" : $"kept the broken file as {fileName}.broken";

                // The previous save's copy is the nearest thing to what the settings were.
                try
                {
                    // A missing backup is turned into an exception so it falls into the same
                    // default-settings branch as an unreadable one.
                    if (!File.Exists(BackupPath))
                        throw new FileNotFoundException("no backup", BackupPath);
                    _current = Read(BackupPath);
                    LoadError = $"The settings file could not be read ({ex.Message}). TaskPier uses the copy saved before the last change " +
                                $"({fileName}.bak, {File.GetLastWriteTime(BackupPath):yyyy-MM-dd HH:mm}) and {kept}. " +
                                "Check the settings and save them to repair the file.";
                }
                catch (Exception bex) when (bex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    _current = new TaskPierSettings { Servers = [ServerConfig.Local()] };
                    LoadError = $"The settings file could not be read ({ex.Message}); TaskPier started with default settings (only this computer, no alerts) and {kept}. " +
                                "Enter the settings again and save them.";
                }
                // This is logged on both branches, and it is the message the administrator also
                // sees through LoadError.
                Serilog.Log.Error(LoadError);
            }
            return TaskPierJson.Clone(_current);
        }
    }

    private static TaskPierSettings Read(string path)
    {
        // A file holding the JSON literal null deserialises as null and is treated as an empty
        // settings object, not as a failure.
        var s = JsonSerializer.Deserialize<TaskPierSettings>(File.ReadAllText(path), TaskPierJson.Indented) ?? new TaskPierSettings();
        // Normalize runs on every read, so out-of-range or missing values in a hand-edited file
        // are corrected before use.
        Normalize(s);
        return s;
    }

    /// <summary>
    /// Applies <paramref name="change"/> to the stored settings under the write lock and saves. The action
    /// receives a private copy to mutate, so nothing observes a half-updated object in memory. Returns a
    /// non-null error message, and saves nothing, when the change does not pass <see cref="SettingsValidator"/>.
    /// </summary>
    public (TaskPierSettings? Saved, string? Error) Update(Func<TaskPierSettings, string?> change)
    {
        lock (_gate)
        {
            // The caller mutates a clone, so a refused or failing change leaves _current
            // untouched.
            var next = TaskPierJson.Clone(_current);
            var error = change(next);
            if (error != null)
                return (null, error);
            // Normalizing before validation means the validator sees trimmed names and the lists
            // with blank entries removed.
            Normalize(next);
            error = SettingsValidator.Validate(next);
            if (error != null)
                return (null, error);
            // _current and LoadError change only after Write returns. If the write throws, memory
            // still matches the file on disk.
            Write(next);
            _current = next;
            LoadError = null;
            // The caller gets a copy, so its later edits cannot reach _current without going
            // through Update.
            return (TaskPierJson.Clone(next), null);
        }
    }

    /// <summary>
    /// Saves a replacement server list, refusing one that holds more servers than the installed licence
    /// allows. The refusal is evaluated against the list being saved, so the servers removed in the same
    /// save do not count against the limit.
    /// </summary>
    public ServersSaveResult UpdateServers(List<ServerConfig> servers, int? limit)
    {
        var overPlan = false;
        // overPlan is set inside the change, so callers can tell a licence refusal apart from a
        // validation refusal.
        var (saved, error) = Update(s =>
        {
            s.Servers = servers ?? new List<ServerConfig>();
            // Normalize runs here, ahead of Update's own pass, so blank or null entries do not
            // count toward the licence limit.
            Normalize(s);
            var coverage = Plans.ServerPlan.Evaluate(s.Servers, limit);
            if (!coverage.OverLimit)
                return null;
            overPlan = true;
            return Plans.ServerPlan.RefusalText(coverage.Limit!.Value, coverage.InUse);
        });
        // The over-plan flag is only reported when nothing was saved.
        return new ServersSaveResult(saved, error, saved == null && overPlan);
    }

    /// <summary>
    /// Merges an edited alert settings object from the web UI into the stored settings. Secrets the UI sent as new
    /// values are protected here; when they cannot be protected the save is refused.
    /// Returns a non-null error string (and saves nothing) when validation fails.
    /// </summary>
    public AlertsSaveResult UpdateAlerts(AlertSettings incoming)
    {
        if (incoming == null)
            return new AlertsSaveResult(null, "No alert settings were sent.", Array.Empty<string>(), false);
        // FillMissing runs before anything reads a channel, so a payload that omits a channel
        // cannot cause a null dereference.
        FillMissing(incoming);
        var urlError = SettingsValidator.ValidateIncomingUrls(incoming);
        if (urlError != null)
            return new AlertsSaveResult(null, urlError, Array.Empty<string>(), false);
        // Give the administrator the reason instead of a generic refusal.
        var refusal = Protector.StoreRefusal;
        // The protector's refusal only matters when a new secret must be protected. A save that
        // changes no secret still goes through.
        if (refusal != null && HasNewSecret(incoming))
            return new AlertsSaveResult(null, refusal, Array.Empty<string>(), false);
        IReadOnlyList<string> changed = Array.Empty<string>();
        var cleared = false;
        // Merge runs on Update's private copy, so its notes are reported only when that copy is
        // actually saved.
        var (saved, error) = Update(s =>
        {
            (changed, cleared) = Merge(s.Alerts, incoming);
            return null;
        });
        return saved != null
            ? new AlertsSaveResult(saved, null, changed, cleared)
            : new AlertsSaveResult(null, error, Array.Empty<string>(), false);
    }

    /// <summary>
    /// The alert settings to send a test message with: the edited values, but with whatever secret the test
    /// page did not re-enter restored from the stored settings, so a test works before the settings are saved.
    /// </summary>
    public (AlertSettings?, string? Error) AlertsForTest(AlertSettings? edited)
    {
        // Snapshot returns a copy, so merging the edits into it for a test never changes the
        // stored settings.
        var stored = Snapshot().Alerts;
        if (edited == null)
            return (stored, null);
        FillMissing(edited);
        var urlError = SettingsValidator.ValidateIncomingUrls(edited);
        if (urlError != null)
            return (null, urlError);
        // The same plain-language reason UpdateAlerts reports, before any secret is overwritten.
        var refusal = Protector.StoreRefusal;
        if (refusal != null && HasNewSecret(edited))
            return (null, refusal);
        // Merge's notes are thrown away here, because nothing is saved for a test.
        Merge(stored, edited);
        return (stored, null);
    }

    private static bool HasNewSecret(AlertSettings a) =>
        SecretProtector.IsNewValue(a.Email.Password) || SecretProtector.IsNewValue(a.Teams.Url) ||
        SecretProtector.IsNewValue(a.Slack.Url) || SecretProtector.IsNewValue(a.Webhook.Url);

    /// <summary>Whether the edited mail configuration no longer points at the stored mail server.</summary>
    public static bool MailServerChanged(EmailChannelSettings stored, EmailChannelSettings incoming) =>
        EmailChannelSettings.ServerChanged(stored, incoming);

    /// <summary>
    /// Returns a copy of the settings with secrets replaced by masks and the licence removed, for returning to the browser.
    /// </summary>
    public TaskPierSettings ForApi()
    {
        var copy = Snapshot();
        Mask(copy.Alerts);
        copy.License = null;
        return copy;
    }

    /// <summary>
    /// The object is changed in place, so only call this on a copy that will not be saved.
    /// </summary>
    public static void Mask(AlertSettings a)
    {
        a.Email.Password = SecretProtector.Mask(a.Email.Password);
        a.Teams.Url = SecretProtector.Mask(a.Teams.Url);
        a.Slack.Url = SecretProtector.Mask(a.Slack.Url);
        a.Webhook.Url = SecretProtector.Mask(a.Webhook.Url);
    }

    /// <summary>Applies an edited alert settings object onto the stored one, preserving protected secrets the
    /// UI did not change (masked or blank) and protecting new values. A mail password that no longer belongs
    /// to the configured mail server is cleared as well. Returns the names of what changed.</summary>
    public List<string> MergeAlerts(AlertSettings stored, AlertSettings incoming) =>
        Merge(stored, incoming).Notes;

    private (List<string> Notes, bool PasswordCleared) Merge(AlertSettings stored, AlertSettings incoming)
    {
        var notes = new List<string>();
        var passwordCleared = false;

        // A replaced mail server (or any other connection detail) without a new password would land on the
        // new host with the previous account's password. The old password cannot be associated with a different
        // server, so it goes, explained by the save. An expired password under an unchanged configuration
        // is still replaced normally: the administrator enters a new one in the same save.
        if (incoming.Email.Password?.NewValue == null && stored.Email.Password.Protected != null &&
            MailServerChanged(stored.Email, incoming.Email))
        {
            SecretProtector.Clear(stored.Email.Password);
            notes.Add("email password cleared (the mail server, port, user name or security changed without a new password)");
            passwordCleared = true;
        }

        // Carry the stored secret fields across to the rebuilt channels, so the protected secrets survive.
        var emailPassword = stored.Email.Password;
        var teamsUrl = stored.Teams.Url;
        var slackUrl = stored.Slack.Url;
        var webhookUrl = stored.Webhook.Url;

        stored.Enabled = incoming.Enabled;
        stored.SendRecovered = incoming.SendRecovered;
        stored.ReminderHours = incoming.ReminderHours;
        // The channels are rebuilt from the incoming values, so every non-secret field comes only
        // from the edit. Only the carried-over secret fields keep stored state.
        stored.Email = new EmailChannelSettings
        {
            Enabled = incoming.Email.Enabled,
            Host = (incoming.Email.Host ?? "").Trim(),
            Port = incoming.Email.Port,
            Security = incoming.Email.Security,
            UserName = (incoming.Email.UserName ?? "").Trim(),
            From = (incoming.Email.From ?? "").Trim(),
            To = (incoming.Email.To ?? new List<string>()).Select(t => t.Trim()).Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Password = emailPassword,
        };
        stored.Teams = new WebhookChannelSettings { Enabled = incoming.Teams.Enabled, Url = teamsUrl };
        stored.Slack = new WebhookChannelSettings { Enabled = incoming.Slack.Enabled, Url = slackUrl };
        stored.Webhook = new WebhookChannelSettings { Enabled = incoming.Webhook.Enabled, Url = webhookUrl };

        // Each secret is kept when its NewValue is null and cleared when it is blank. The mail
        // password passes isUrl false for the fixed hint; the webhook URLs pass true.
        if (Protector.Merge(stored.Email.Password, incoming.Email.Password, isUrl: false))
            notes.Add("email password");
        if (Protector.Merge(stored.Teams.Url, incoming.Teams.Url, isUrl: true))
            notes.Add("Teams webhook URL");
        if (Protector.Merge(stored.Slack.Url, incoming.Slack.Url, isUrl: true))
            notes.Add("Slack webhook URL");
        if (Protector.Merge(stored.Webhook.Url, incoming.Webhook.Url, isUrl: true))
            notes.Add("webhook URL");

        return (notes, passwordCleared);
    }

    private void Write(TaskPierSettings s)
    {
        var directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Write beside the file and rename, so a crash mid-write never leaves a truncated settings file
        // (which would read back as "no configuration", disabling monitoring and alerts).
        var temporary = FilePath + ".tmp";
        // FileMode.Create truncates any leftover .tmp from an earlier interrupted save.
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
                .GetBytes(JsonSerializer.Serialize(s, TaskPierJson.Indented));
            stream.Write(bytes);
            // The data is flushed to disk before the rename, so the swapped-in file is never one
            // whose contents are still only in the OS cache.
            stream.Flush(flushToDisk: true);
        }

        // Keep the copy that was readable before this save, so the settings are one file copy away from
        // working again if the new file cannot be read. A broken main file is replaced without a backup,
        // so the only readable copy is never overwritten.
        if (File.Exists(FilePath) && !_mainBroken)
        {
            // File.Replace needs an existing destination, which is why the move in the other
            // branch handles the first save.
            File.Replace(temporary, FilePath, BackupPath, ignoreMetadataErrors: true);
        }
        else if (_brokenNotKept && File.Exists(FilePath))
        {
            // The broken file was not copied aside at load: it becomes the .broken copy now, or
            // the save fails and the file stays.
            File.Replace(temporary, FilePath, FilePath + ".broken", ignoreMetadataErrors: true);
            _mainBroken = _brokenNotKept = false;
        }
        else
        {
            File.Move(temporary, FilePath, overwrite: true);
            // After this move the main file is readable again, so the next save can take a backup
            // from it.
            _mainBroken = false;
        }
    }

    /// <summary>Defaults a JSON document cannot supply because a missing property deserialises as null, which
    /// would otherwise silently disable a channel the administrator never touched.</summary>
    public static void FillMissing(AlertSettings a)
    {
        a.Email ??= new EmailChannelSettings();
        a.Email.Password ??= new SecretField();
        a.Email.To ??= new List<string>();
        a.Teams ??= new WebhookChannelSettings();
        a.Slack ??= new WebhookChannelSettings();
        a.Webhook ??= new WebhookChannelSettings();
        foreach (var channel in new[] { a.Teams, a.Slack, a.Webhook })
            channel.Url ??= new SecretField();
    }

    public static void Normalize(TaskPierSettings s)
    {
        s.Poll ??= new PollSettings();
        s.Rules ??= new RuleSettings();
        s.Servers ??= new List<ServerConfig>();
        s.Overrides ??= new List<JobOverride>();
        s.Alerts ??= new AlertSettings();
        FillMissing(s.Alerts);
        // Any plaintext NewValue is dropped, so it is never saved or kept in memory. IsSet is
        // rebuilt from the protected value alone.
        foreach (var secret in new[] { s.Alerts.Email.Password, s.Alerts.Teams.Url, s.Alerts.Slack.Url, s.Alerts.Webhook.Url })
        {
            secret.NewValue = null;
            secret.IsSet = !string.IsNullOrEmpty(secret.Protected);
        }

        // Servers with null or blank names are dropped, not refused. Names are then trimmed, so
        // the validator checks the trimmed form.
        s.Servers = s.Servers.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name)).ToList();
        foreach (var server in s.Servers)
        {
            server.Name = server.Name.Trim();
            server.SqlInstances = (server.SqlInstances ?? new List<SqlInstanceConfig>())
                .Where(i => i != null && !string.IsNullOrWhiteSpace(i.Instance)).ToList();
            foreach (var instance in server.SqlInstances)
                instance.Instance = instance.Instance.Trim();
        }
        // Overrides with no job key or no actual setting are dropped, so they are never saved.
        s.Overrides = s.Overrides.Where(o => o != null && !string.IsNullOrWhiteSpace(o.JobKey) && !o.IsEmpty).ToList();

        s.Rules.SuccessCodes = (s.Rules.SuccessCodes ?? new List<string>()).Select(c => (c ?? "").Trim()).Where(c => c.Length > 0).ToList();
        // An empty list would make every result a failure, so it falls back to the single code
        // 0x0.
        if (s.Rules.SuccessCodes.Count == 0)
            s.Rules.SuccessCodes = new List<string> { "0x0" };

        // Out-of-range values are clamped, not refused. For example, an interval of 10 seconds is
        // saved as 30, and a factor of 1.0 is saved as 1.1.
        s.Poll.IntervalSeconds = Math.Clamp(s.Poll.IntervalSeconds, 30, 86400);
        s.Poll.MaxParallelServers = Math.Clamp(s.Poll.MaxParallelServers, 1, 32);
        s.Poll.ServerTimeoutSeconds = Math.Clamp(s.Poll.ServerTimeoutSeconds, 10, 900);
        s.Poll.SqlConnectTimeoutSeconds = Math.Clamp(s.Poll.SqlConnectTimeoutSeconds, 3, 120);
        s.Poll.SqlCommandTimeoutSeconds = Math.Clamp(s.Poll.SqlCommandTimeoutSeconds, 5, 600);
        s.Poll.RetentionDays = Math.Clamp(s.Poll.RetentionDays, 1, 3650);
        s.Rules.MissedGraceMinutes = Math.Clamp(s.Rules.MissedGraceMinutes, 0, 1440);
        s.Rules.OverrunMinutes = Math.Clamp(s.Rules.OverrunMinutes, 1, 10080);
        s.Rules.OverrunMedianFactor = Math.Clamp(s.Rules.OverrunMedianFactor, 1.1, 100);
        s.Rules.OverrunMedianMinRuns = Math.Clamp(s.Rules.OverrunMedianMinRuns, 1, 100);
        s.Rules.OverrunMedianFloorMinutes = Math.Clamp(s.Rules.OverrunMedianFloorMinutes, 1, 1440);
        s.Rules.UnreachableAfterPolls = Math.Clamp(s.Rules.UnreachableAfterPolls, 1, 100);
        s.Alerts.ReminderHours = Math.Clamp(s.Alerts.ReminderHours, 0, 720);
    }
}
