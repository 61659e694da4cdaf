using TaskPier.Core.Alerting;
using TaskPier.Core.Settings;

namespace TaskPier;

/// <summary>The service's own problems for the summary: the data folder, the settings file and the last
/// check's health problem. The licence note and the plan limit travel apart.</summary>
internal sealed class ServiceProblems(DataFolderState folder, SettingsStore settings, HealthAlerter health)
{
    /// <summary>A new list on each call; the caller may add to it.</summary>
    public List<string> Current()
    {
        var list = new List<string>();
        if (folder.Problem is { } f) list.Add(f);
        if (settings.LoadError is { } e) list.Add(e);
        if (health.CurrentProblem is { } h) list.Add(h);
        return list;
    }
}
