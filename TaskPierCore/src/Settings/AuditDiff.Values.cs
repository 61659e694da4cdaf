using System.Globalization;

namespace TaskPier.Core.Settings;

public static partial class AuditDiff
{
    /// <summary>How one value reads in an audit detail: a blank text as "(none)", a bool as on or off,
    /// numbers in the invariant culture.</summary>
    private static string Str<T>(T value) => value switch
    {
        null => "(none)",
        string s => string.IsNullOrWhiteSpace(s) ? "(none)" : s,
        bool b => b ? "on" : "off",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
