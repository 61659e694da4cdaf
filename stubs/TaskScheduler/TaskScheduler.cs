// Stand-in for the TaskScheduler package (Microsoft.Win32.TaskScheduler), which talks COM to
// Windows' Task Scheduler service. Only the members TaskSchedulerReader calls. Each server's tasks
// are read from a folder tree under the root that $TASKPIER_TASKS_ROOT names: one folder per server
// name ("localhost" for this computer), one sub-folder per task folder, one "<name>.task" file of
// "Key = value" lines per task. A server with no folder fails as an unreachable one does on Windows.
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.Win32.TaskScheduler;

public enum TaskState { Unknown, Disabled, Queued, Ready, Running }
public enum TaskRunLevel { LUA, Highest }
public enum TaskLogonType { None, Password, S4U, InteractiveToken, Group, ServiceAccount, InteractiveTokenOrPassword }
public enum TaskActionType { Execute, ComHandler, SendEmail, ShowMessage }

public sealed class NotV1SupportedException : Exception
{
    public NotV1SupportedException() : base("Not supported by version 1.0 of Task Scheduler.") { }
}

public sealed class TaskService : IDisposable
{
    public const string RootVariable = "TASKPIER_TASKS_ROOT";
    readonly string folder;

    public TaskService() : this("localhost", null, null, null, false) { }

    public TaskService(string targetServer, string? userName, string? accountDomain, string? password, bool forceV1)
    {
        var root = Environment.GetEnvironmentVariable(RootVariable) ?? "";
        folder = System.IO.Path.Combine(root, targetServer);
        if (root.Length == 0 || !Directory.Exists(folder))
            throw new COMException("The RPC server is unavailable. (0x800706BA)", unchecked((int)0x800706BA));
    }

    public bool AllowReadOnlyTasks { get; set; }
    public TaskFolder RootFolder => new(folder, @"\");
    public void Dispose() { }
}

public sealed class TaskFolder : IDisposable
{
    readonly string dir;
    internal TaskFolder(string dir, string path) { this.dir = dir; Path = path; }

    public string Path { get; }
    public TaskCollection Tasks => new(Directory.GetFiles(dir, "*.task").Order(StringComparer.Ordinal)
        .Select(f => new Task(f, Child(System.IO.Path.GetFileNameWithoutExtension(f)))));
    public TaskFolderCollection SubFolders => new(Directory.GetDirectories(dir).Order(StringComparer.Ordinal)
        .Select(d => new TaskFolder(d, Child(System.IO.Path.GetFileName(d)))));
    string Child(string name) => Path == @"\" ? @"\" + name : Path + @"\" + name;
    public void Dispose() { }
}

public class Items<T> : IEnumerable<T>, IDisposable
{
    readonly List<T> items;
    internal Items(IEnumerable<T> items) => this.items = items.ToList();
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

public sealed class TaskCollection : Items<Task> { internal TaskCollection(IEnumerable<Task> t) : base(t) { } }
public sealed class TaskFolderCollection : Items<TaskFolder> { internal TaskFolderCollection(IEnumerable<TaskFolder> f) : base(f) { } }
public sealed class TriggerCollection : Items<Trigger> { internal TriggerCollection(IEnumerable<Trigger> t) : base(t) { } }
public sealed class ActionCollection : Items<Action> { internal ActionCollection(IEnumerable<Action> a) : base(a) { } }

/// <summary>One task file: "Key = value" lines; Trigger and Exec may repeat.</summary>
public sealed class Task : IDisposable
{
    readonly ILookup<string, string> values;

    internal Task(string file, string path)
    {
        Path = path;
        Name = System.IO.Path.GetFileNameWithoutExtension(file);
        values = File.ReadAllLines(file)
            .Select(l => l.Split('=', 2))
            .Where(p => p.Length == 2 && !p[0].TrimStart().StartsWith('#'))
            .ToLookup(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
    }

    string? Get(string key) => values[key].LastOrDefault();
    DateTime Time(string key) => Get(key) is { } v ? DateTime.Parse(v, CultureInfo.InvariantCulture) : DateTime.MinValue;

    public string Path { get; }
    public string Name { get; }
    public bool Enabled => !string.Equals(Get("Enabled"), "false", StringComparison.OrdinalIgnoreCase);
    public TaskState State => Enabled ? Enum.Parse<TaskState>(Get("State") ?? "Ready", true) : TaskState.Disabled;
    public DateTime LastRunTime => Time("LastRunTime");
    /// <summary>267011 (has not yet run) when the file gives no result.</summary>
    public int LastTaskResult => Get("LastTaskResult") is { } v
        ? (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? unchecked((int)Convert.ToUInt32(v, 16)) : int.Parse(v, CultureInfo.InvariantCulture))
        : 267011;
    public DateTime NextRunTime => Time("NextRunTime");
    public int NumberOfMissedRuns => int.Parse(Get("MissedRuns") ?? "0", CultureInfo.InvariantCulture);

    public TaskDefinition Definition => new(
        new TaskPrincipal(Get("UserId"), Get("GroupId"),
            Enum.Parse<TaskLogonType>(Get("LogonType") ?? "ServiceAccount", true),
            Enum.Parse<TaskRunLevel>(Get("RunLevel") ?? "LUA", true)),
        new TriggerCollection(values["Trigger"].Select(t => new Trigger(t))),
        new ActionCollection(values["Exec"].Select(e => new ExecAction(e))),
        new TaskRegistrationInfo(Get("Description")));

    public void Dispose() { }
}

public sealed class TaskDefinition : IDisposable
{
    internal TaskDefinition(TaskPrincipal p, TriggerCollection t, ActionCollection a, TaskRegistrationInfo r)
    { Principal = p; Triggers = t; Actions = a; RegistrationInfo = r; }
    public TaskPrincipal Principal { get; }
    public TriggerCollection Triggers { get; }
    public ActionCollection Actions { get; }
    public TaskRegistrationInfo RegistrationInfo { get; }
    public void Dispose() { }
}

public sealed class TaskPrincipal : IDisposable
{
    internal TaskPrincipal(string? user, string? group, TaskLogonType logon, TaskRunLevel level)
    { UserId = user; GroupId = group; LogonType = logon; RunLevel = level; }
    public string? UserId { get; }
    public string? GroupId { get; }
    public TaskLogonType LogonType { get; }
    public TaskRunLevel RunLevel { get; }
    public void Dispose() { }
}

public sealed class Trigger : IDisposable
{
    readonly string text;
    internal Trigger(string text) => this.text = text;
    public override string ToString() => text;
    public void Dispose() { }
}

public abstract class Action : IDisposable
{
    public abstract TaskActionType ActionType { get; }
    public void Dispose() { }
}

/// <summary>"program arguments"; a program path with spaces is written in double quotes.</summary>
public sealed class ExecAction : Action
{
    internal ExecAction(string line)
    {
        line = line.Trim();
        int end = line.StartsWith('"') ? line.IndexOf('"', 1) : line.IndexOf(' ');
        Path = end < 0 ? line.Trim('"') : line[..end].Trim('"');
        Arguments = end < 0 ? "" : line[(end + 1)..].Trim();
    }
    public string Path { get; }
    public string Arguments { get; }
    public override TaskActionType ActionType => TaskActionType.Execute;
    public override string ToString() => (Path + " " + Arguments).Trim();
}

public sealed class TaskRegistrationInfo : IDisposable
{
    internal TaskRegistrationInfo(string? description) => Description = description;
    public string? Description { get; }
    public void Dispose() { }
}
