using TaskPier.Shared;

namespace TaskPier.Core.Plans;

/// <summary>The server plan: how many computers this license may watch, and which of
/// them are covered.
///
/// A value that cannot be understood grants only the smallest plan; it never fails open.
/// Computers are covered in list order, the first ones first; the sources on computers
/// past the limit are not checked.</summary>
public static class ServerPlan
{
    /// <summary>The most hosts the smallest plan covers.</summary>
    public const int SmallestPlan = 5;

    /// <summary>The value that means no host limit.</summary>
    public const string UnlimitedValue = "unlimited";

    /// <summary>What a source on this computer is counted as. A SQL Server on the same
    /// computer may be reached by a local name or "(localdb)", and each of those is this
    /// one machine.</summary>
    internal const string ThisComputer = "(this computer)";

    /// <summary>Read the plan's host limit off a plan feature. No feature at all, or the
    /// word "unlimited", means no limit. Anything else that is not a plain positive whole
    /// number gets the smallest plan's limit and says so through
    /// <paramref name="invalid" />.</summary>
    public static int? ParseLimit(string? feature, out bool invalid)
    {
        invalid = false;
        // Only a missing feature means unlimited; an empty or blank one fails the parse and gets
        // the smallest plan.
        if (feature == null) return null;
        string v = feature.Trim();
        if (v.Equals(UnlimitedValue, StringComparison.OrdinalIgnoreCase)) return null;
        // No sign, digit group, fraction or exponent. The smallest plan's limit is the
        // answer for everything that is not a plain positive whole number.
        if (int.TryParse(v, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int n) && n > 0)
            return n;
        // Negative numbers, zero, "1,000", "5.0" and numbers past int range all land here and get
        // 5.
        invalid = true;
        return SmallestPlan;
    }

    /// <summary>The machine a SQL Server name belongs to, or "" when there is no name to
    /// read. Names that reach this computer are the same machine, so a computer is counted
    /// once however it is reached.</summary>
    public static string MachineOf(string name)
    {
        string v = (name ?? "").Trim();
        // Brackets alone, "[]", leave an empty name and so count as no machine.
        if (v.Length > 1 && v.StartsWith('[') && v.EndsWith(']')) v = v[1..^1].Trim();  // "[.]" is .
        if (v.Length == 0) return "";
        if (ServerConfig.IsLocalName(v) || v.Equals("(localdb)", StringComparison.OrdinalIgnoreCase))
            return ThisComputer;
        // Trailing dots are stripped only after the bracket and local-name checks, and a name of
        // dots alone ends up empty.
        v = v.TrimEnd('.');                                           // "host." is host
        if (v.Length == 0) return "";
        return ServerConfig.IsLocalName(v) ? ThisComputer : v.ToLowerInvariant();
    }

    /// <summary>The machine a SQL Server source's instance is on. The instance is host,
    /// optional \instance, optional ,port, so the name is read off that.</summary>
    public static string MachineOfInstance(string? instance)
    {
        string v = (instance ?? "").Trim();
        int colon = v.IndexOf(':');
        if (colon > 0)
        {
            // Only these protocol prefixes are removed; any other text before a colon stays part
            // of the host name.
            string proto = v[..colon];
            if (proto.Equals("tcp", StringComparison.OrdinalIgnoreCase)
                || proto.Equals("np", StringComparison.OrdinalIgnoreCase)
                || proto.Equals("lpc", StringComparison.OrdinalIgnoreCase)
                || proto.Equals("admin", StringComparison.OrdinalIgnoreCase))
                v = v[(colon + 1)..].Trim();
        }
        // A named-pipe form such as "\\\\host\\pipe" loses its leading slashes so the host is read
        // first.
        if (v.StartsWith(@"\\", StringComparison.Ordinal)) v = v[2..];
        // The host ends at the first backslash or comma, so "db1\\sales,1433" is machine "db1".
        int stop = v.IndexOfAny(new[] { '\\', ',' });
        return MachineOf(stop >= 0 ? v[..stop] : v);
    }

    /// <summary>Work out what the plan covers from the enabled servers on the Servers
    /// tab. Covered computers are those first referenced in the list; the rest are left
    /// out, and their sources are said to be left out too.</summary>
    public static PlanCoverage Evaluate(IEnumerable<ServerConfig> servers, int? limit)
    {
        var all = new List<(string Server, JobSource Source, string? Instance, string Machine)>();
        foreach (var s in servers.Where(s => s != null && s.Enabled))
        {
            if (s.ReadTaskScheduler)
                all.Add((s.Name, JobSource.TaskScheduler, null, MachineOf(s.Name)));
            foreach (var inst in (s.SqlInstances ?? new()).Where(i => i != null && i.Enabled))
                all.Add((s.Name, JobSource.SqlAgent, inst.Instance, MachineOfInstance(inst.Instance)));
        }
        var machines = new List<string>();
        // Ordinal compare is enough because machine names come back lower-cased or as the one name
        // for this computer.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var a in all)
            if (a.Machine.Length > 0 && seen.Add(a.Machine)) machines.Add(a.Machine);
        // A limit of zero or below would cover nothing, so at least one computer is always
        // covered; the smallest plan's limit is never used here.
        int? floor = limit == null ? null : Math.Max(1, limit.Value);
        // Covered machines are the first ones met in list order, so with a limit of 2 and machines
        // a, b, c, b only a and b are covered.
        var covered = new HashSet<string>((floor == null ? machines : machines.Take(floor.Value)), StringComparer.Ordinal);
        // A source whose machine has no readable name is always checked, since it counts against
        // no host.
        var sources = all.Select(s => new PlannedSource(
                s.Server, s.Source, s.Instance, s.Machine,
                s.Machine.Length == 0 || covered.Contains(s.Machine)))
            .ToList();
        return new PlanCoverage(floor, machines, sources);
    }

    /// <summary>
    /// Only exactly one takes the singular: "1 server", "0 servers".
    /// </summary>
    public static string Servers(int n) => $"{n} server{(n == 1 ? "" : "s")}";

    /// <summary>Why the worker will not run: more enabled servers than the plan covers.
    /// It names where to upgrade.</summary>
    public static string RefusalText(int limit, int inUse)
        => $"Your TaskPier plan covers up to {Servers(limit)}; you have {inUse} enabled." +
           " Disable a server or upgrade at https://www.vendor.example/taskpier";

    public static string NotCheckedText(int limit)
        => "Not checked: your plan covers " + Servers(limit);

    public static string WatchingOnlyText(int checkedCount, int inUse)
        => $"TaskPier is watching only {checkedCount} of {Servers(inUse)}: plan limit";

    /// <summary>What the plan is and what it covers now, in the one text the UI and the log show.</summary>
    public static ServerPlanInfo Describe(PlanKind kind, PlanCoverage c) => new()
    {
        Kind = kind,
        MaxServers = c.Limit,
        ServersInUse = c.InUse,
        ServersChecked = c.Checked,
        OverLimit = c.OverLimit,
        Text = kind == PlanKind.NotLicensed ? "Not licensed: no server is checked"
             : c.OverLimit ? WatchingOnlyText(c.Checked, c.InUse)
             : c.Limit is int n ? $"{kind} plan: up to {Servers(n)}, {c.InUse} in use"
             : $"{kind} plan: no server limit, {Servers(c.InUse)} in use",
    };

    /// <summary>The problem that stands while a plan watches only part of the estate, or
    /// null when nothing is left out. It says what is wrong and how to put it right,
    /// naming the limit it is working to.</summary>
    public static string? OverLimitProblem(PlanCoverage? c)
    {
        if (c == null || !c.OverLimit || c.Limit is not int limit) return null;
        return WatchingOnlyText(c.Checked, c.InUse) + ". Your plan covers up to "
             + Servers(limit) + ", so the servers after the first " + limit + " in the list are not checked: "
             + "disable a server on the Servers tab or upgrade at https://www.vendor.example/taskpier.";
    }

    /// <summary>The stored source statuses, with every source the plan leaves out marked
    /// Not checked and not Down; a left-out source with no stored status gets one. When
    /// nothing is left out the list comes back as it was.</summary>
    public static List<SourceStatus> WithNotChecked(IEnumerable<SourceStatus> stored, PlanCoverage c)
    {
        var rows = stored.ToList();
        string? reason = c.NotCheckedReason;
        if (reason == null) return rows;
        // Keys are unique here by taking the first row of each group, so duplicate stored rows
        // after the first are left as they are.
        var byKey = rows.GroupBy(s => s.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        foreach (var s in c.Sources.Where(x => !x.Checked))
        {
            if (byKey.TryGetValue(s.Key, out var row))
            {
                // Marking also clears Down, so a source outside the plan never shows as failed.
                row.NotChecked = reason;
                row.Down = false;
            }
            else rows.Add(new SourceStatus { Server = s.Server, Source = s.Source, Instance = s.Instance, NotChecked = reason });
        }
        return rows;
    }
}

public sealed record PlannedSource(string Server, JobSource Source, string? Instance, string Machine, bool Checked)
{
    public string Key => JobKeys.ForSource(Server, Source, Instance);
}

/// <summary>What a license's server limit covers on the Servers tab right now.</summary>
public sealed class PlanCoverage
{
    private readonly HashSet<string> _notChecked;

    /// <summary>
    /// The not-checked key set is built once here, so a change to the sources afterwards is not
    /// seen by it.
    /// </summary>
    internal PlanCoverage(int? limit, IReadOnlyList<string> machines, IReadOnlyList<PlannedSource> sources)
    {
        Limit = limit;
        Machines = machines;
        Sources = sources;
        _notChecked = new HashSet<string>(sources.Where(s => !s.Checked).Select(s => s.Key), StringComparer.Ordinal);
    }

    public int? Limit { get; }                             // null: no host limit
    /// <summary>The machines in use, in the order their first source is listed.</summary>
    public IReadOnlyList<string> Machines { get; }
    /// <summary>Every enabled source on the tab, in the order stored.</summary>
    public IReadOnlyList<PlannedSource> Sources { get; }
    public int InUse => Machines.Count;
    /// <summary>The servers that will actually be checked.</summary>
    public int Checked => Limit == null ? InUse : Math.Min(Limit.Value, InUse);
    /// <summary>
    /// Never over the limit when there is no limit.
    /// </summary>
    public bool OverLimit => Limit is int n && InUse > n;
    public IReadOnlySet<string> NotCheckedSourceKeys => _notChecked;

    /// <summary>What a source that is not checked is told, on the Servers tab. The reason
    /// names the plan's limit.</summary>
    public string? NotCheckedReason => OverLimit && Limit is int n ? ServerPlan.NotCheckedText(n) : null;

    public bool IsChecked(string sourceKey) => !_notChecked.Contains(sourceKey);

    /// <summary>The server with its configuration narrowed to what the plan covers:
    /// a server that is not covered has Task Scheduler switched off, and enabled SQL Server
    /// instances that are not covered are dropped. A copy; what was saved is untouched.</summary>
    public ServerConfig Restrict(ServerConfig server)
    {
        ServerConfig s = TaskPierJson.Clone(server);
        // With nothing left out the copy is returned as it was, with no keys looked up.
        if (_notChecked.Count == 0) return s;
        // The key is built from the saved name, the same one used in Evaluate, so the lookups
        // match.
        s.ReadTaskScheduler = server.ReadTaskScheduler && IsChecked(JobKeys.ForSource(server.Name, JobSource.TaskScheduler, null));
        s.SqlInstances = s.SqlInstances
            .Where(i => !i.Enabled || IsChecked(JobKeys.ForSource(server.Name, JobSource.SqlAgent, i.Instance)))
            .ToList();
        return s;
    }
}
