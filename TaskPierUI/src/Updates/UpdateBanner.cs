using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using SOLMEVIO.Tools.WinFormsKit;
using Serilog;

namespace TaskPier_UI.Updates;

/// <summary>
/// The one place update notices live: the new-version notice and the Ratchet tip, stacked
/// at the top of the main window.
/// </summary>
internal sealed partial class UpdateBanner : UserControl, IThemed
{
    /// <summary>
    /// Owns no state of its own; each call to RefreshNotices asks it again which notices are due.
    /// </summary>
    private readonly TaskPierUpdates _updates;
    private readonly TintedTable _rows = new()
                                             {
                                                 Dock = DockStyle.Top,
                                                 AutoSize = true,
                                                 AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                                 ColumnCount = 1,
                                                 Margin = Padding.Empty
                                             };
    private Color _line = SystemColors.ControlDark;

    public UpdateBanner(TaskPierUpdates updates)
    {
        _updates = updates;

        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10, 4, 10, 5);
        Visible = false;
        AccessibleName = "Update messages";

        _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(_rows);
    }

    internal int NoticeCount => _rows.Controls.Count;

    public void RefreshNotices()
    {
        _rows.SuspendLayout();

        // The list is copied first because removing a control while walking the live collection
        // would shift it. Each old row is disposed, since removal alone leaves its handles and
        // fonts alive.
        foreach (var row in _rows.Controls.Cast<Control>().ToList())
        {
            _rows.Controls.Remove(row);
            row.Dispose();
        }

        // Row styles and the row count are reset along with the controls, or AddRow would place
        // new rows after empty ones left from the last refresh.
        _rows.RowStyles.Clear();
        _rows.RowCount = 0;

        if (_updates.NewVersionDue)
        {
            AddRow(NewVersionRow());
        }

        if (_updates.RatchetTipDue)
        {
            AddRow(RatchetRow());
            // Counted only because the row is shown.
            _updates.RatchetTipDisplayed();
        }

        _rows.ResumeLayout();
        // With no notice due the banner hides, so it takes no height at the top of the window.
        Visible = _rows.Controls.Count > 0;
    }

    private void AddRow(Control row)
    {
        // Each row gets its own AutoSize style before it is added; the post-increment places the
        // row at the old count and then counts it.
        _rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _rows.Controls.Add(row, 0, _rows.RowCount++);
    }

    // -- notices --------------------------------------------------------------

    private Control NewVersionRow()
    {
        FlowLayoutPanel actions = Actions();

        string? notes = _updates.ReleaseNotesUrl;
        if (notes is not null)
        {
            actions.Controls.Add(Link("Release notes", () => Open(notes)));
        }

        actions.Controls.Add(Link("Skip this version", _updates.SkipThisVersion));
        actions.Controls.Add(Link("Don't show update messages", () => _updates.SetMessages(false, false)));
        actions.Controls.Add(Link("Close", _updates.CloseNewVersionNotice));

        // The notice is one console line, which can run past the window, so it wraps.
        Control text = NoticeText(_updates.NewVersionText);
        // The bold font is built from the banner's font, so it follows a theme or DPI font change
        // only when the notices are refreshed; it is released with its row.
        Font bold = new(Font, FontStyle.Bold);
        text.Font = bold;
        text.Disposed += (_, _) => bold.Dispose();

        return Row(text, null, actions);
    }

    private Control RatchetRow()
    {
        FlowLayoutPanel actions = Actions();
        // Hidden until the add attempt returns; it then shows the service's message under the tip
        // text.
        WrapLabel result = new()
                               {
                                   Dock = DockStyle.Fill,
                                   Visible = false,
                                   Margin = new Padding(0, 0, 0, 2)
                               };

        if (_updates.CanAddToRatchet)
        {
            Button add = new()
                             {
                                 Text = "Add to Ratchet",
                                 AutoSize = true,
                                 AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                 Margin = new Padding(0, 0, 10, 0)
                             };

            add.Click += async (_, _) =>
            {
                // Disabled before the await so a second click cannot start a second add while the
                // first is running.
                add.Enabled = false;

                (bool added, string message) = await _updates.AddToRatchetAsync();

                // The banner may have been refreshed or closed during the await, which disposes
                // this row; touching its controls then would throw.
                if (result.IsDisposed)
                {
                    return;
                }

                result.Text = message;
                result.SetRole(added ? TextRole.Passed : TextRole.Failed);
                result.Visible = true;
                // Left disabled after a success; a failure enables the button again so the
                // operator can retry.
                add.Enabled = !added;
            };

            actions.Controls.Add(add);
        }

        actions.Controls.Add(Link("Remind me later", _updates.RemindLater));
        actions.Controls.Add(Link("Don't show again", _updates.DontShowRatchetTipAgain));
        actions.Controls.Add(Link("Don't show update messages", () => _updates.SetMessages(false, false)));

        return Row(NoticeText(_updates.RatchetTipText), result, actions);
    }

    /// <summary>
    /// Always three auto-sized rows (text, result, actions), so the actions stay in row 2 even when
    /// there is no result label.
    /// </summary>
    private static TableLayoutPanel Row(Control text, Control? result, Control actions)
    {
        TintedTable row = new()
                              {
                                  Dock = DockStyle.Top,
                                  AutoSize = true,
                                  AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                  ColumnCount = 1,
                                  RowCount = 3,
                                  Margin = new Padding(0, 2, 0, 2)
                              };

        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        for (int i = 0; i < 3; i++)
        {
            row.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        row.Controls.Add(text, 0, 0);

        if (result is not null)
        {
            row.Controls.Add(result, 0, 1);
        }

        row.Controls.Add(actions, 0, 2);
        return row;
    }

    private static TintedFlow Actions() => new()
                                               {
                                                   Dock = DockStyle.Fill,
                                                   AutoSize = true,
                                                   AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                                   WrapContents = true,
                                                   Margin = Padding.Empty
                                               };

    /// <summary>
    /// The notice's text, wrapped so nothing of it is clipped.
    ///
    /// A web address in what the server said becomes a link; only a web address is ever
    /// opened, because this text comes from the console.
    /// </summary>
    private static WrapLinkLabel NoticeText(string text)
    {
        WrapLinkLabel label = new()
                                  {
                                      Text = text,
                                      Dock = DockStyle.Fill,
                                      Margin = new Padding(0, 2, 0, 2)
                                  };

        // A LinkLabel starts with one link spanning the whole text; it is cleared so only the
        // addresses found below are clickable.
        label.Links.Clear();

        foreach (Match match in WebLink().Matches(text))
        {
            // A closing bracket or a stop after a sentence is not part of the address.
            string url = match.Value.TrimEnd('.', ',', ';', ':', ')', '!', '?');
            label.Links.Add(match.Index, url.Length, url);
        }

        // The link data goes through Open, which checks it again before anything is started.
        label.LinkClicked += static (_, e) => Open(e.Link?.LinkData as string);
        return label;
    }

    private static LinkLabel Link(string text, Action click)
    {
        LinkLabel label = new()
                              {
                                  Text = text,
                                  AutoSize = true,
                                  Margin = new Padding(0, 4, 14, 2)
                              };

        label.LinkClicked += (_, _) => click();
        return label;
    }

    /// <summary>Opens a web address in the browser. Shared with the update window.</summary>
    internal static void Open(string? url)
    {
        // This address comes from a page the client downloaded, so a non-web address is
        // never opened: ShellExecute would run, say, a file:// link.
        if (!TaskPierUpdates.IsWebLink(url))
        {
            return;
        }

        try
        {
            // The started process is disposed at once; only the handle is released and the browser
            // keeps running. Start may return null when an existing browser takes the address.
            Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            Log.Warning(exception, "Could not open {Url}", url);
        }
    }
    
    /// <summary>
    /// Matches up to the next whitespace, so trailing punctuation is caught and trimmed by the
    /// caller.
    /// </summary>
    private static readonly Regex WebLinkPattern = new(@"https?://\S+", RegexOptions.IgnoreCase);
    private static Regex WebLink() => WebLinkPattern;

    // -- theme ----------------------------------------------------------------

    public void ApplyTheme(ThemePalette palette)
    {
        BackColor = palette.Panel;
        _line = palette.Line;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        // A rule along the bottom edge.
        using Pen line = new(_line);
        // Drawn at Height - 1 because the bottom row of pixels at Height is outside the control.
        e.Graphics.DrawLine(line, 0, Height - 1, Width, Height - 1);
    }

    /// <summary>
    /// A table that takes the panel colour of the theme, so the notices read as one band.
    /// </summary>
    private sealed class TintedTable : TableLayoutPanel, IThemed
    {
        public void ApplyTheme(ThemePalette palette) => BackColor = palette.Panel;
    }

    private sealed class TintedFlow : FlowLayoutPanel, IThemed
    {
        public void ApplyTheme(ThemePalette palette) => BackColor = palette.Panel;
    }
}
