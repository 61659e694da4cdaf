using System.Text.Json;
using System.Text.Json.Serialization;
using TaskPier.Shared;

namespace TaskPier.Core.Settings;

/// <summary>What a save to Servers did.</summary>
/// <remarks>
/// Over-plan is a success and not an error: the servers were written.
/// <paramref name="OverPlan"/> lets the view say so.
/// </remarks>
public sealed record ServersSaveResult(TaskPierSettings? Saved, string? Error, bool OverPlan);

/// <summary>What a save to Alerts did.</summary>
public sealed record AlertsSaveResult(
    TaskPierSettings? Saved,
    string? Error,
    IReadOnlyList<string> SecretsChanged,
    bool MailPasswordCleared);
