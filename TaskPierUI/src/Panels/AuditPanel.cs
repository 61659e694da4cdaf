/*
 * Shows the service's audit trail in a read-only grid. RefreshAsync calls AuditAsync with 500 and,
 * on success, replaces every row with the returned entries; on failure it reports through Status
 * and leaves the rows already shown.
 */
using TaskPier.Shared;

namespace TaskPier_UI.Panels;

/// <summary>
/// The trail of who changed what: logins, job saves and deletes, account and setting
/// changes. Read-only.
/// </summary>
internal sealed class AuditPanel : UserControl
{
    private readonly ServiceClient _client;

    /// <summary>
    /// The flag is true when the message reports a failure.
    /// </summary>
    public event Action<string, bool>? Status;

    private readonly DataGridView _grid = Ui.ReadOnlyGrid();

    public AuditPanel(ServiceClient client)
    {
        _client = client;
        Dock = DockStyle.Fill;

        _grid.Columns.AddRange(
        [
            Ui.Col("When", "When", 130, false, 40),
            Ui.Col("Who", "Who", 200, false, 40),
            Ui.Col("What", "What", 150, false, 40),
            Ui.Col("Detail", "Detail", 400, true, 40)
        ]);

        FlowLayoutPanel actions = new()
                                      {
                                          Dock = DockStyle.Top,
                                          AutoSize = true,
                                          Padding = new Padding(6, 4, 6, 2)
                                      };

        actions.Controls.Add(
            Ui.Button(
                "Refresh",
                async (_, _) => await RefreshAsync()));

        Controls.Add(_grid);
        Controls.Add(actions);
    }

    /// <summary>Loads the trail again.</summary>
    public async Task RefreshAsync()
    {
        ApiResult<List<AuditEntry>> result = await _client.AuditAsync(500);

        // The panel may have been closed while waiting for the service.
        if (IsDisposed)
        {
            return;
        }

        if (!result.Ok)
        {
            Status?.Invoke(result.Error!, true);
            return;
        }

        // Cleared only after a successful call, so a failed refresh keeps the old trail visible.
        _grid.Rows.Clear();

        // A successful result without a list shows an empty grid.
        foreach (AuditEntry entry in result.Value ?? [])
        {
            _grid.Rows.Add(
            [
                Ui.Local(entry.AtUtc),
                entry.Account,
                entry.Action,
                entry.Detail
            ]);
        }
    }
}
