using SOLMEVIO.Tools.WinFormsKit;
using TaskPier.Shared;

namespace TaskPier_UI;

/// <summary>
/// Shared layout pieces so every pane lines up: a labelled two-column grid,
/// button rows, and colours that pass contrast in either theme.
/// </summary>
internal static class Ui
{
	/// <summary>A labelled two-column grid that stretches across its pane.</summary>
	public static TableLayoutPanel Grid2(int captionWidth = 170)
	{
		// Grows to fit its rows and sizes only vertically through docking, so a pane can stack
		// several grids with Dock Top.
		var t = new TableLayoutPanel
		{
			Dock = DockStyle.Top,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			ColumnCount = 2,
			Padding = new Padding(4),
		};
		// The caption column keeps a fixed width so captions line up across grids built with the
		// same width; the value column takes the rest.
		t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, captionWidth));
		t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		return t;
	}

	/// <summary>One grid row: caption on the left, control (plus hint text) on the right.</summary>
	public static void Row(TableLayoutPanel t, string caption, Control control, string? hint = null)
	{
		// RowCount is read and then bumped, so the new row index is the old count: the first call
		// fills row 0.
		int row = t.RowCount++;
		t.RowStyles.Add(new RowStyle(SizeType.AutoSize));

		t.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(0, 7, 8, 3) }, 0, row);

		// With no hint the control sits directly in the cell; a hint needs a flow panel so both
		// share the one cell.
		if (hint is null)
		{
			t.Controls.Add(control, 1, row);
			return;
		}

		// WrapContents is off so the hint stays to the right of its control and never drops under
		// it.
		var cell = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), Dock = DockStyle.Fill };
		var hintLabel = new Label { Text = hint, AutoSize = true, Margin = new Padding(6, 7, 0, 3) };
		ThemeApplier.SetRole(hintLabel, TextRole.Hint);
		cell.Controls.Add(control);
		cell.Controls.Add(hintLabel);
		t.Controls.Add(cell, 1, row);
	}

	/// <summary>A full-width row (buttons, notes, check boxes).</summary>
	public static void Wide(TableLayoutPanel t, Control control)
	{
		int row = t.RowCount++;
		t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		t.Controls.Add(control, 0, row);
		// Spanning both columns lets a button row or note use the full width, caption column
		// included.
		t.SetColumnSpan(control, 2);
	}

	public static GroupBox Group(string title, Control content)
	{
		var g = new GroupBox
		{
			Text = title,
			Dock = DockStyle.Top,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Padding = new Padding(8),
			Margin = new Padding(0, 0, 0, 8),
		};
		// Docking the content to the top lets the group box grow with it under AutoSize.
		content.Dock = DockStyle.Top;
		g.Controls.Add(content);
		return g;
	}

	public static Button Button(string text, EventHandler click, int width = 0)
	{
		// Without a width the button sizes to its text, 75 px at least; a given width is fixed.
		var b = new Button { Text = text, AutoSize = width == 0 };
		b.Width = width == 0 ? 75 : width;
		b.Height = 28;
		b.Margin = new Padding(0, 3, 8, 3);
		b.Click += click;
		return b;
	}

	public static TextBox Text(int width = 320)
		=> new() { Width = width, Margin = new Padding(0, 3, 0, 3) };

	public static NumericUpDown Number(int min, int max, int width = 90)
		=> new() { Minimum = min, Maximum = max, Width = width, Margin = new Padding(0, 3, 0, 3) };

	public static CheckBox Check(string text)
		=> new() { Text = text, AutoSize = true, Margin = new Padding(0, 5, 12, 3) };

	public static Label Note(string text, TextRole role = TextRole.Hint)
	{
		var label = new WrapLabel { Text = text, Dock = DockStyle.Top, Margin = new Padding(0, 4, 0, 4) };
		ThemeApplier.SetRole(label, role);
		return label;
	}

	/// <summary>
	/// The value is taken as UTC whatever its Kind, so an unspecified value is still shifted to
	/// local time. Null shows as "-".
	/// </summary>
	public static string Local(DateTime? utc)
		=> utc is { } value
			? DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture)
			: "-";

	/// <summary>
	/// Null gives an empty string. Values are truncated, not rounded: 59.9 gives "59 s", 125 gives
	/// "2 min 5 s", 3725 gives "1 h 2 min".
	/// </summary>
	public static string Duration(double? seconds)
	{
		if (seconds is not { } value)
		{
			return "";
		}
		var span = TimeSpan.FromSeconds(value);
		if (span.TotalMinutes < 1)
		{
			return $"{(int)span.TotalSeconds} s";
		}
		return span.TotalHours < 1
			? $"{(int)span.TotalMinutes} min {span.Seconds} s"
			: $"{(int)span.TotalHours} h {span.Minutes} min";
	}

	/// <summary>Grid cell colour for a check verdict.</summary>
	public static TextRole RoleOf(JobStatus status) => status switch
	{
		JobStatus.Problem => TextRole.Bad,
		JobStatus.Stale => TextRole.Warn,
		JobStatus.Ok or JobStatus.Running => TextRole.Ok,
		_ => TextRole.Hint,
	};

	/// <summary>
	/// A check that needs attention lists each problem kind once, in order of first appearance.
	/// Stale prefers NotChecked; otherwise it shows the last-seen time unless that is within a
	/// day of DateTime.MinValue, which counts as never seen.
	/// </summary>
	public static string StatusText(JobView v) => v.Status switch
	{
		JobStatus.Problem => string.Join(", ", v.Problems.Select(p => p.Kind).Distinct()),
		JobStatus.NeverRun => "Not run yet",
		JobStatus.Stale => string.IsNullOrWhiteSpace(v.NotChecked)
			? (v.LastSeenUtc > DateTime.MinValue.AddDays(1) ? "Not read since " + Local(v.LastSeenUtc) : "Not read lately")
			: v.NotChecked!,
		_ => v.Status.ToString(),
	};

	/// <summary>Paint a grid cell with theme-safe colours that still read while selected.</summary>
	public static void Paint(DataGridViewCell cell, TextRole role)
	{
		var p = ThemeManager.Palette;
		cell.Style.ForeColor = p.Of(role);
		cell.Style.BackColor = role switch
		{
			TextRole.Bad => p.BadBg,
			TextRole.Warn => p.WarnBg,
			TextRole.Ok => p.OkBg,
			_ => System.Drawing.Color.Empty,
		};
		// Selection colours are set on each cell, so a coloured cell keeps a readable foreground
		// while its row is selected.
		cell.Style.SelectionBackColor = p.SelBg;
		cell.Style.SelectionForeColor = SelectedFore(p, role);
	}

	/// <summary>Foreground for a cell that is both coloured and selected: its own colour if it reads on the selection, else the ink colour.</summary>
	public static System.Drawing.Color SelectedFore(ThemePalette p, TextRole role)
	{
		var colour = p.Of(role);
		// 4.5 is the contrast ratio checked here; below it on the selection background, the ink
		// colour is used.
		return ThemePalette.Contrast(colour, p.SelBg) >= 4.5 ? colour : p.Ink;
	}

	/// <summary>
	/// Controls docked to the top are laid out from the last one added, so indexes are reversed to
	/// make tab order follow what is seen: with 3 children, index 0 gets TabIndex 2.
	/// </summary>
	public static void TabOrderAsShown(Control parent)
	{
		int n = parent.Controls.Count;
		for (int i = 0; i < n; i++)
		{
			parent.Controls[i].TabIndex = n - 1 - i;
		}
	}

	/// <summary>
	/// Put a scrolled panel back at the top-left. Once the panel has a handle the reset is posted as a message, so it lands
	/// after the current layout work.
	/// </summary>
	public static void ScrollToTop(ScrollableControl c)
	{
		if (c.IsDisposed)
		{
			return;
		}
		// With no handle yet there is no pending layout to wait for, so the position is set
		// straight away.
		if (!c.IsHandleCreated)
		{
			c.AutoScrollPosition = System.Drawing.Point.Empty;
			return;
		}
		c.BeginInvoke(() =>
		{
			// The posted call may run after the panel is closed, so disposal is checked again.
			if (!c.IsDisposed)
			{
				c.AutoScrollPosition = System.Drawing.Point.Empty;
			}
		});
	}

	/// <summary>A read-only, full-row-select grid for the run history and validation lists.</summary>
	public static DataGridView ReadOnlyGrid() => new()
	{
		Dock = DockStyle.Fill,
		ReadOnly = true,
		AllowUserToAddRows = false,
		AllowUserToDeleteRows = false,
		AllowUserToResizeRows = false,
		SelectionMode = DataGridViewSelectionMode.FullRowSelect,
		MultiSelect = false,
		RowHeadersVisible = false,
		AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
		BorderStyle = BorderStyle.None,
	};

	/// <summary>A text column that sorts when its header is clicked.</summary>
	public static DataGridViewTextBoxColumn Col(string name, string header, int width, bool fill = false, int minWidth = 40)
		=> new()
		{
			Name = name,
			HeaderText = header,
			Width = width,
			AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
			FillWeight = fill ? width : 100,
			MinimumWidth = minWidth,
			SortMode = DataGridViewColumnSortMode.Automatic,
		};

	public static Label Hint(string text)
	{
		var label = new WrapLabel { Text = text, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 3) };
		ThemeApplier.SetRole(label, TextRole.Hint);
		return label;
	}
}

/// <summary>
/// A plain <see cref="Label"/> that still wraps under <see cref="DockStyle.Top"/> docking: when it is offered an unlimited width
/// it measures against the parent's client width, the same way as <see cref="WrapLinkLabel"/>.
/// </summary>
internal class WrapLabel : Label
{
	public WrapLabel() => AutoSize = true;
	public override Size GetPreferredSize(Size proposedSize) => WrapLinkLabel.Wrapped(this, proposedSize, base.GetPreferredSize);
}

/// <summary>
/// A <see cref="LinkLabel"/> that wraps. When the label is offered an unlimited width, it measures itself against the parent's
/// client width instead, which gives it the real wrap width.
/// </summary>
internal class WrapLinkLabel : LinkLabel
{
	public WrapLinkLabel() => AutoSize = true;

	internal static Size Wrapped(Control c, Size proposed, Func<Size, Size> measure)
	{
		// An unlimited or zero width is replaced by the parent's client width so the text wraps;
		// with no parent either, the proposed size is measured as given.
		int w = proposed.Width is > 0 and < int.MaxValue ? proposed.Width : c.Parent?.DisplayRectangle.Width ?? 0;
		return w > 0 ? measure(new Size(w, 0)) : measure(proposed);
	}
}
