/*
 * Shows the installed and latest versions, the Ratchet state, a theme picker and the
 * update-message switches on one scrolling pane. The constructor builds the layout and wires up
 * the controls, then calls RefreshState to fill them from the TaskPierUpdates instance;
 * RefreshState can be called again later to read it afresh. User changes flow back out: the theme
 * box goes to ThemeManager, and both check boxes go through Apply to SetMessages. The _loading
 * flag keeps those handlers quiet while RefreshState sets the controls from code.
 */
using SOLMEVIO.Tools.WinFormsKit;

namespace TaskPier_UI.Updates;

/// <summary>
/// The About tab: versions, the theme choice and the update-message switch.
/// </summary>
internal sealed class AboutPanel : UserControl
{
	private readonly TaskPierUpdates _updates;
	/// <summary>
	/// Set only inside RefreshState; while it is true, the change handlers ignore events, so
	/// reading state back does not write it again.
	/// </summary>
	private bool _loading;

	/// <summary>
	/// The order here is also the combo box item order, so SelectedIndex maps straight back to a
	/// ThemeChoice.
	/// </summary>
	private static readonly (ThemeChoice Choice, string Name)[] Themes =
		{ (ThemeChoice.FollowSystem, "Follow Windows"), (ThemeChoice.Light, "Light"), (ThemeChoice.Dark, "Dark") };

	private readonly Label _service = Value();
	private readonly Label _ui = Value();
	private readonly Label _latest = Value();
	private readonly Label _ratchet = Value();
	private readonly CheckBox _show = new()
	{
		Text = "Show update messages",
		AutoSize = true,
		Margin = new Padding(0, 3, 12, 3),
	};
	private readonly CheckBox _all = new()
	{
		Text = "for all SOLMEVIO applications",
		AutoSize = true,
		Margin = new Padding(0, 3, 0, 3),
	};
	private readonly ComboBox _theme = new()
	{
		DropDownStyle = ComboBoxStyle.DropDownList,
		Width = 160,
		Margin = new Padding(0, 3, 0, 3),
	};

	public AboutPanel(TaskPierUpdates updates, string serviceVersion, string uiVersion)
	{
		_updates = updates;
		Dock = DockStyle.Fill;
		AutoScroll = true;
		Padding = new Padding(12);

		var facts = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = Padding.Empty };
		facts.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		facts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

		_service.Text = serviceVersion;
		_ui.Text = uiVersion;
		Fact("Service version", _service);
		Fact("Tray app version", _ui);
		Fact("Latest version", _latest);
		Fact("Ratchet", _ratchet);
		Fact("Theme", _theme);

		var allRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = Padding.Empty };
		allRow.Controls.AddRange(new Control[] { _show, _all });
		var note = new WrapLabel
		{
			Dock = DockStyle.Top,
			Margin = new Padding(0, 6, 0, 0),
			Text = "When a newer version is out, a short notice appears at the top of this window (and once as a tray notification), " +
				"with a tip about Ratchet, the free SOLMEVIO update service. TaskPier never downloads or installs anything itself. " +
				"An administrator can turn update checks off for the whole computer (registry policy " +
				@"HKLM\SOFTWARE\Policies\Brightwater Software\Updates, DisableUpdateChecks = 1).",
		};
		ThemeApplier.SetRole(note, TextRole.Hint);

		// Top-docked controls stack in reverse order of adding, so the TaskPier heading, added
		// last, sits at the top and the note, added first, sits at the bottom.
		Controls.Add(note);
		Controls.Add(allRow);
		Controls.Add(Heading("Update messages"));
		Controls.Add(facts);
		Controls.Add(Heading("TaskPier"));

		foreach (var (_, name) in Themes)
		{
			_theme.Items.Add(name);
		}
		_theme.SelectedIndexChanged += (_, _) =>
		{
			// An index of -1 comes from RefreshState when the current choice is not listed; it
			// clears the box without changing the theme.
			if (!_loading && _theme.SelectedIndex >= 0)
			{
				ThemeManager.Set(Themes[_theme.SelectedIndex].Choice, true);
			}
		};
		_show.CheckedChanged += (_, _) => Apply();
		_all.CheckedChanged += (_, _) => Apply();
		RefreshState();

		// Appends one caption and value row; RowCount++ hands back the index of the new row.
		void Fact(string caption, Control value)
		{
			int row = facts.RowCount++;
			facts.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			facts.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(0, 6, 16, 3) }, 0, row);
			facts.Controls.Add(value, 1, row);
		}
	}

	private static Label Value() => new() { AutoSize = true, Margin = new Padding(0, 6, 0, 3) };

	private static Label Heading(string text) => new()
	{
		Text = text,
		Dock = DockStyle.Top,
		AutoSize = true,
		Margin = new Padding(0, 8, 0, 4),
		Padding = new Padding(0, 8, 0, 4),
		Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold),
	};

	/// <summary>Pull the switch and the check results from the updater.</summary>
	public void RefreshState()
	{
		_latest.Text = _updates.LatestVersionLine;
		_ratchet.Text = _updates.RatchetLine;
		_loading = true;
		try
		{
			_show.Checked = !_updates.MessagesOff;
			_theme.SelectedIndex = Array.FindIndex(Themes, t => t.Choice == ThemeManager.Choice);
		}
		finally
		{
			_loading = false;
		}
	}

	private void Apply()
	{
		if (_loading)
		{
			return;
		}
		// SetMessages uses _all only when show is false, and RefreshState never reads it back from
		// the updater.
		_updates.SetMessages(_show.Checked, _all.Checked);
	}
}
