using Serilog;
using SOLMEVIO.Tools;
using SOLMEVIO.Tools.WinFormsKit;

namespace TaskPier_UI.Updates;

/// <summary>
/// TaskPier's own-product update opinion. The caller owns showing it: <see cref="CheckAsync"/> raises <see cref="Changed"/>
/// when there is something to show, logging failures at Warning so they are findable. TaskPier never downloads or installs.
/// </summary>
internal sealed class TaskPierUpdates
{
	/// <summary>TaskPier's own product GUID at SOLMEVIO's update service.</summary>
	public const string ProductGuidText = "00000000-0000-0000-0000-000000000000";
	public const string Name = "TaskPier";

	private readonly RatchetUpdateChecker _checker;
	private bool _reminderMarked;
	/// <summary>
	/// The last result as it stood before messages were turned off, so turning them back on in the
	/// same run restores the notices.
	/// </summary>
	private UpdateCheckResult? _beforeOff;

	public static Guid ProductGuid { get; } = Guid.Parse(ProductGuidText);

	public static RatchetUpdateCheckerConfig Config() => new()
	{
		ProductGuid = ProductGuid,
		AppName = Name,
	};

	/// <summary>The shared instance, built from this assembly's version.</summary>
	public static TaskPierUpdates ForProduct()
	{
		var v = typeof(TaskPierUpdates).Assembly.GetName().Version ?? new Version(0, 0, 0);
		// A version with no build part has Build -1, which becomes 0: 1.2 gives "1.2.0". The
		// revision is dropped.
		string installed = $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
		return new TaskPierUpdates(new RatchetUpdateChecker(Config()), installed);
	}

	public TaskPierUpdates(RatchetUpdateChecker checker, string installedVersion)
	{
		_checker = checker ?? throw new ArgumentNullException(nameof(checker));
		InstalledVersion = installedVersion;
	}

	public string InstalledVersion { get; }
	public UpdateCheckResult? LastResult { get; internal set; }

	/// <summary>Raised whenever result state changes (use it to wake the tray icon and any open settings page).</summary>
	public event Action? Changed;

	public async Task<UpdateCheckResult?> CheckAsync()
	{
		try
		{
			var r = await _checker.CheckForUpdateAsync(InstalledVersion);
			if (r.Status is UpdateCheckStatus.TemporaryFail or UpdateCheckStatus.HardFail)
			{
				Log.Warning("TaskPier update check: {Status} {Error}", r.Status, r.Error);
			}
			LastResult = r;
			// A fresh result resets the per-result state: the tip may be marked shown again and
			// the pre-off copy no longer applies.
			_reminderMarked = false;
			_beforeOff = null;
			Changed?.Invoke();
			return r;
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "TaskPier update check failed");
			return null;
		}
	}

	/// <summary>True when a newer version should be shown as a notice.</summary>
	public bool NewVersionDue => LastResult is { ShowUpdateNotice: true };

	/// <summary>True when the Ratchet tip should be shown this run.</summary>
	public bool RatchetTipDue => LastResult is { ShowRatchetReminder: true } r && TipFor(r).Length > 0;

	/// <summary>True when "Keep TaskPier up to date – add to Ratchet" has a useful action.</summary>
	public bool CanAddToRatchet => RatchetTipDue && LastResult!.CanAddToRatchet;

	/// <summary>"TaskPier 1.1.028 is available (you have 1.1.024)."</summary>
	public string NewVersionText => LastResult is { } r
		? $"TaskPier {r.LatestVersionText} is available (you have {InstalledVersion})."
		: "";

	/// <summary>The next Ratchet action we may offer, or the Ratchet reminder text.</summary>
	public string RatchetTipText => LastResult is { } r ? TipFor(r) : "";

	/// <summary>A validated http(s) release-notes link, or null.</summary>
	public string? ReleaseNotesUrl => IsWebLink(LastResult?.ReleaseNotesUrl) ? LastResult!.ReleaseNotesUrl : null;

	/// <summary>
	/// The add offer is used only when adding is possible and the offer text isn't empty; otherwise
	/// the reminder text.
	/// </summary>
	private static string TipFor(UpdateCheckResult r)
		=> r.CanAddToRatchet && r.RatchetAddOffer.Length > 0 ? r.RatchetAddOffer : r.RatchetReminder;

	/// <summary>http:// or https:// only (ShellExecute accepts almost any URI, so the scheme is the gate).</summary>
	public static bool IsWebLink(string? url)
		=> Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

	/// <summary>Remembers that the tip was displayed; call when the pane that carries it opens.</summary>
	public void RatchetTipDisplayed()
	{
		// Marks the reminder at most once per check result, and only when the tip is really due.
		if (_reminderMarked || !RatchetTipDue)
		{
			return;
		}
		_checker.MarkRatchetReminderShown();
		_reminderMarked = true;
	}

	/// <summary>"Skip this version".</summary>
	public void SkipThisVersion()
	{
		if (LastResult is not { } r)
		{
			return;
		}
		_checker.SkipVersion(r.LatestVersionText);
		// Hides the notice locally at once instead of waiting for the next check.
		Update(r with { ShowUpdateNotice = false });
	}

	/// <summary>"Remind me later".</summary>
	public void RemindLater()
	{
		if (LastResult is not { } r)
		{
			return;
		}
		_checker.MarkRatchetReminderShown();
		Update(r with { ShowRatchetReminder = false });
	}

	/// <summary>"Don't show again" — the sticky switch.</summary>
	public void DontShowRatchetTipAgain()
	{
		if (LastResult is not { } r)
		{
			return;
		}
		_checker.DismissRatchetReminder();
		Update(r with { ShowRatchetReminder = false });
	}

	/// <summary>Close the new-version notice with no further action.</summary>
	public void CloseNewVersionNotice()
	{
		if (LastResult is { } r)
		{
			Update(r with { ShowUpdateNotice = false });
		}
	}

	/// <summary>
	/// "Keep TaskPier up to date – add to Ratchet": registers TaskPier with Ratchet. Returns (changed, message).
	/// </summary>
	public async Task<(bool Changed, string Message)> AddToRatchetAsync()
	{
		try
		{
			var r = await _checker.AddToRatchetAsync();
			if (r.IsManaged)
			{
				if (LastResult is { } u)
				{
					// After registration Ratchet handles updates, so both the tip and the
					// new-version notice are hidden.
					Update(u with { ShowRatchetReminder = false, RatchetState = RatchetState.Active, IsManagedByRatchet = true, ShowUpdateNotice = false });
				}
				return (true, "Ratchet will keep TaskPier up to date.");
			}
			Log.Warning("Add TaskPier to Ratchet: {Status} {Error}", r.Status, r.Error);
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Add TaskPier to Ratchet failed");
		}
		return (false, "Couldn't add TaskPier to Ratchet. Open Ratchet from its tray icon and add it with Add Service.");
	}

	/// <summary>True when the shared update-message switch is off.</summary>
	public bool MessagesOff => _checker.AreUpdateMessagesOff;

	/// <summary>Turn update messages on or off.</summary>
	public void SetMessages(bool show, bool allSolmevioApplications = false)
	{
		// Turned on first so an off request with a different "all applications" scope replaces the
		// earlier one instead of stacking on it.
		_checker.TurnOnUpdateMessages();
		if (!show)
		{
			_checker.TurnOffUpdateMessages(allSolmevioApplications);
			// The result is saved before hiding only once; a second off call keeps the first saved
			// copy.
			if (LastResult is { } r && !r.UpdateMessagesOff)
			{
				_beforeOff = r;
				LastResult = r with { ShowUpdateNotice = false, ShowRatchetReminder = false, UpdateMessagesOff = true };
			}
		}
		else if (_beforeOff is { } b && LastResult is { } now && now.UpdateMessagesOff)
		{
			LastResult = b;
		}
		if (show)
		{
			_beforeOff = null;
		}
		// Raised on every call, even when the result didn't change, so the switch state shown
		// stays in step.
		Changed?.Invoke();
	}

	private void Update(UpdateCheckResult r)
	{
		LastResult = r;
		Changed?.Invoke();
	}

	/// <summary>"Latest version" line for the about pane.</summary>
	public string LatestVersionLine => LastResult switch
	{
		null => "Not checked yet",
		{ Status: UpdateCheckStatus.NewerVersion } r => r.LatestVersionText + " (a newer version is available)",
		{ Status: UpdateCheckStatus.UpToDate } r => r.LatestVersionText + " (you have the latest version)",
		{ Status: UpdateCheckStatus.Blocked } => "Not checked (update checks are turned off for this computer by an administrator)",
		_ => "Not known",
	};

	/// <summary>Ratchet state line for the about pane.</summary>
	public string RatchetLine => LastResult?.RatchetState switch
	{
		RatchetState.Active => "Keeps TaskPier up to date",
		RatchetState.NotInstalled => "Not installed on this computer",
		RatchetState.NotConfigured => "Installed, but not keeping TaskPier up to date",
		RatchetState.NotActive => "Set up for TaskPier, but the Ratchet service is not running",
		_ => "Not checked yet",
	};
}
