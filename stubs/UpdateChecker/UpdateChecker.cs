// Stand-in for the maker's update checker (SOLMEVIO.Tools.RatchetUpdateChecker) and its update
// service, which cannot be had here. Only the members TaskPierUpdates calls. "The update service" is
// a small local file named by $TASKPIER_UPDATE_FEED, of "Key = value" lines: "latest" (the newest
// version) and "notes" (its release-notes link). Skipped versions and the message switches are kept
// per user, so they hold across starts. The Ratchet updater is not installed here.
namespace SOLMEVIO.Tools;

public enum UpdateCheckStatus { UpToDate, NewerVersion, TemporaryFail, HardFail, Blocked }

public enum RatchetState { Unknown, NotInstalled, NotConfigured, NotActive, Active }

public sealed class RatchetUpdateCheckerConfig
{
    public Guid ProductGuid { get; set; }
    public string AppName { get; set; } = "";
}

public sealed record UpdateCheckResult
{
    public UpdateCheckStatus Status { get; init; }
    public string? Error { get; init; }
    public string LatestVersionText { get; init; } = "";
    public string? ReleaseNotesUrl { get; init; }
    public bool ShowUpdateNotice { get; init; }
    public bool ShowRatchetReminder { get; init; }
    public bool CanAddToRatchet { get; init; }
    public string RatchetAddOffer { get; init; } = "";
    public string RatchetReminder { get; init; } = "";
    public RatchetState RatchetState { get; init; }
    public bool IsManagedByRatchet { get; init; }
    public bool UpdateMessagesOff { get; init; }
}

public sealed record RatchetAddResult(bool IsManaged, string Status, string? Error);

public sealed class RatchetUpdateChecker
{
    public const string FeedVariable = "TASKPIER_UPDATE_FEED";
    private readonly RatchetUpdateCheckerConfig _config;

    public RatchetUpdateChecker(RatchetUpdateCheckerConfig config) => _config = config;

    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", "Updates");
    private string OwnFile => Path.Combine(Folder, _config.AppName + ".txt");
    private static string AllFile => Path.Combine(Folder, "all-applications.txt");

    public Task<UpdateCheckResult> CheckForUpdateAsync(string installed)
    {
        var feed = Environment.GetEnvironmentVariable(FeedVariable);
        if (string.IsNullOrWhiteSpace(feed) || !File.Exists(feed))
            return Task.FromResult(new UpdateCheckResult
            {
                Status = UpdateCheckStatus.TemporaryFail, RatchetState = RatchetState.NotInstalled, UpdateMessagesOff = AreUpdateMessagesOff,
                Error = $"The update service cannot be reached (no update feed file at \"{feed}\").",
            });
        var values = Read(feed!);
        var latestText = values.TryGetValue("latest", out var l) ? l : "";
        if (!Version.TryParse(latestText, out var latest) || !Version.TryParse(installed, out var mine))
            return Task.FromResult(new UpdateCheckResult
            {
                Status = UpdateCheckStatus.HardFail, RatchetState = RatchetState.NotInstalled, UpdateMessagesOff = AreUpdateMessagesOff,
                Error = $"The update service answered a version that cannot be read: \"{latestText}\".",
            });
        bool newer = latest > mine;
        var own = Read(OwnFile);
        bool skipped = own.TryGetValue("skipped", out var s) && s == latestText;
        return Task.FromResult(new UpdateCheckResult
        {
            Status = newer ? UpdateCheckStatus.NewerVersion : UpdateCheckStatus.UpToDate,
            LatestVersionText = latestText,
            ReleaseNotesUrl = values.TryGetValue("notes", out var n) ? n : null,
            ShowUpdateNotice = newer && !skipped && !AreUpdateMessagesOff,
            RatchetState = RatchetState.NotInstalled,
            UpdateMessagesOff = AreUpdateMessagesOff,
        });
    }

    public void SkipVersion(string version) => Write(OwnFile, "skipped", version);
    public void MarkRatchetReminderShown() => Write(OwnFile, "reminderShown", DateTime.UtcNow.ToString("o"));
    public void DismissRatchetReminder() => Write(OwnFile, "reminderDismissed", "true");

    public void TurnOffUpdateMessages(bool allApplications) => Write(allApplications ? AllFile : OwnFile, "messagesOff", "true");

    public void TurnOnUpdateMessages()
    {
        Write(OwnFile, "messagesOff", null);
        Write(AllFile, "messagesOff", null);
    }

    public bool AreUpdateMessagesOff => Read(OwnFile).ContainsKey("messagesOff") || Read(AllFile).ContainsKey("messagesOff");

    public Task<RatchetAddResult> AddToRatchetAsync()
        => Task.FromResult(new RatchetAddResult(false, nameof(RatchetState.NotInstalled), "Ratchet is not installed on this computer."));

    private static Dictionary<string, string> Read(string file)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(file)) return values;
        foreach (var line in File.ReadAllLines(file))
        {
            var parts = line.Split(new[] { '=' }, 2);
            if (parts.Length == 2) values[parts[0].Trim()] = parts[1].Trim();
        }
        return values;
    }

    private static void Write(string file, string key, string? value)
    {
        var values = Read(file);
        if (value is null) values.Remove(key); else values[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllLines(file, values.Select(v => v.Key + " = " + v.Value));
    }
}
