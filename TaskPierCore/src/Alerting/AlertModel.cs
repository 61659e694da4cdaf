using TaskPier.Shared;

namespace TaskPier.Core.Alerting;

/// <summary>One thing an alert can be about: a job, a job source, or TaskPier itself.</summary>
public sealed class AlertSubject
{
    public string Key { get; init; } = "";
    public string Server { get; init; } = "";
    public string SourceName { get; init; } = "";
    /// <summary>The job's name; empty for a source or the service.</summary>
    public string Name { get; init; } = "";
    public IReadOnlyList<JobProblem> Problems { get; init; } = [];
    /// <summary>The job, when the subject is one.</summary>
    public JobSnapshot? Job { get; init; }
    public bool IsBad => Problems.Count > 0;
}

/// <summary>What the alert system remembers about one subject between cycles (table alert_state).</summary>
public sealed class AlertSubjectState
{
    public string SubjectKey { get; set; } = "";
    public bool Bad { get; set; }
    public HashSet<ProblemKind> Kinds { get; set; } = [];
    /// <summary>The current problem reached at least one channel.</summary>
    public bool Notified { get; set; }
    public DateTime? FirstBadUtc { get; set; }
    public DateTime? LastAlertUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }

    public AlertSubjectState Copy()
    {
        var copy = (AlertSubjectState)MemberwiseClone();
        copy.Kinds = [.. Kinds];
        return copy;
    }

    /// <summary>The stored text: kind names joined by commas; unknown names are skipped.</summary>
    public static HashSet<ProblemKind> ParseKinds(string? text)
        => (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(k => Enum.TryParse<ProblemKind>(k, out var kind) ? kind : (ProblemKind?)null)
            .OfType<ProblemKind>().ToHashSet();

    public static string FormatKinds(IEnumerable<ProblemKind> kinds)
        => string.Join(",", kinds.Distinct().Order());
}

/// <summary>One thing to tell about one subject.</summary>
public sealed class AlertItem
{
    public AlertItemKind Kind { get; init; }
    public AlertSubject Subject { get; init; } = new();
    /// <summary>For a problem: the kinds that are new with it.</summary>
    public IReadOnlyList<ProblemKind> NewKinds { get; init; } = [];
}

/// <summary>What one cycle decided: the items to send and every evaluated subject's next state.</summary>
public sealed class AlertDecision
{
    public List<AlertItem> Items { get; } = new();
    public Dictionary<string, AlertSubjectState> States { get; } = new(StringComparer.Ordinal);
}

/// <summary>The words every channel sends.</summary>
public sealed class AlertMessage
{
    public string Subject { get; init; } = "";
    public string Text { get; init; } = "";
    public IReadOnlyList<AlertItem> Items { get; init; } = [];
    public DateTime CreatedUtc { get; init; }
    public string Machine { get; init; } = "";
    public bool IsTest { get; init; }
}

/// <summary>Per enabled channel: null when delivered, else the error text.</summary>
public sealed class DispatchResult
{
    public Dictionary<AlertChannel, string?> Channels { get; } = new();

    public bool AnyDelivered => Channels.Values.Any(e => e is null);

    /// <summary>The line kept in alert_log.channels, e.g. "Email: delivered; Teams: Teams: HTTP 500".</summary>
    public string Describe() => Channels.Count == 0
        ? "no channel enabled"
        : string.Join("; ", Channels.Select(c => c.Value is null ? $"{c.Key}: delivered" : c.Value));
}

/// <summary>A channel refused or failed the send; the message names the channel.</summary>
public sealed class AlertSendException : Exception
{
    public AlertSendException(AlertChannel channel, string message, bool transient)
        : base($"{channel}: {message}")
    {
        Transient = transient;
    }

    /// <summary>Worth another try (AlertDispatcher retries it).</summary>
    public bool Transient { get; }
}
