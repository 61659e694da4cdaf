using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.TaskScheduler;
using TaskPier.Shared;
using Task = Microsoft.Win32.TaskScheduler.Task;

namespace TaskPier.Core.WindowsTasks {

    /// <summary>
    /// Reads Task Scheduler with the Microsoft.Win32.TaskScheduler library. Local machine or, when <see cref="ServerConfig.IsLocalName"/> says otherwise, a remote computer by name: the service process's own credentials are used, no explicit user name or password. Remote access needs that account to be a local administrator there plus the "Remote Scheduled Tasks Management" firewall group.
    ///
    /// Deliberately read-only: nothing here runs or stops a task.
    /// </summary>
    public sealed class TaskSchedulerReader : ITaskSchedulerReader {

        /// <summary>
        /// The using disposes the connection only after the walk, which itself disposes every COM
        /// wrapper it touches.
        /// </summary>
        public IReadOnlyList<RawTask> ReadTasks(string server, bool includeMicrosoft, CancellationToken ct) {
            using TaskService ts = ServerConfig.IsLocalName(server) ? new TaskService()
                                                                    : new TaskService(server.Trim(), null, null, (string?)null, false);
            // Set before RootFolder is read so the walk already sees read-only tasks.
            ts.AllowReadOnlyTasks = true;                               //also list tasks this account may read but not change
            var list = new List<RawTask>();
            TaskFolder root = ts.RootFolder;
            try {
                Walk(root, includeMicrosoft, list, ct);
            } finally {
                SafeDispose(root);
            }
            return list;
        }

        //Depth-first; every task, collection and subfolder is disposed as soon as it has been read
        private static void Walk(TaskFolder folder, bool includeMicrosoft, List<RawTask> list, CancellationToken ct) {
            ct.ThrowIfCancellationRequested();
            // Skipping here prunes the whole subtree, so no task under \Microsoft is read.
            if (!includeMicrosoft && IsMicrosoftFolder(folder.Path)) return;
            TaskCollection tasks = folder.Tasks;
            try {
                // Cancellation is checked per task so a large folder can be abandoned midway; the
                // tasks read so far are discarded with the exception.
                foreach (Task t in tasks) {
                    try {
                        ct.ThrowIfCancellationRequested();
                        list.Add(Read(t, folder.Path));
                    } finally {
                        SafeDispose(t);
                    }
                }
            } finally {
                SafeDispose(tasks);
            }
            // Tasks of a folder are listed before its subfolders, so the result is in
            // folder-then-children order.
            TaskFolderCollection subs = folder.SubFolders;
            try {
                foreach (TaskFolder sub in subs) {
                    try {
                        Walk(sub, includeMicrosoft, list, ct);
                    } finally {
                        SafeDispose(sub);
                    }
                }
            } finally {
                SafeDispose(subs);
            }
        }

        //A failing Dispose of a COM wrapper must not turn a successful read into a failed one
        private static void SafeDispose(IDisposable? d) {
            // Only the exceptions COM wrappers are expected to throw are swallowed; anything else
            // still propagates.
            try { d?.Dispose(); }
            catch (Exception ex) when (ex is InvalidComObjectException or COMException or ObjectDisposedException or InvalidOperationException) { }
        }

        /// <summary>"\Microsoft" itself or anything under it (the built-in tasks). Match is on the folder path, not the task's.</summary>
        public static bool IsMicrosoftFolder(string path) {
            string p = (path ?? "").Trim();
            // The trailing backslash keeps a folder such as \MicrosoftEdge from matching.
            return p.Equals(@"\Microsoft", StringComparison.OrdinalIgnoreCase) || p.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase);
        }

        private static RawTask Read(Task t, string folderPath) {
            // Cheap properties are read before the definition, so a task whose definition cannot
            // be read still yields a row.
            string path = t.Path, name = t.Name;
            bool enabled = t.Enabled;
            string state = t.State.ToString();
            DateTime lastLocal = t.LastRunTime;
            int lastResult = t.LastTaskResult;
            DateTime nextLocal = t.NextRunTime;
            int missed = SafeMissed(t);

            string? runAs = null, triggerText = null, actions = null, programs = null, description = null;
            TaskDefinition? def = null;
            try {                                                       //one Definition pull gives run-as account, trigger/action summaries and the description; each part is disposed after use
                def = t.Definition;
                TaskPrincipal principal = def.Principal;
                try {
                    // A user id wins over a group; with neither, runAs stays null and no logon
                    // type is appended.
                    runAs = !string.IsNullOrWhiteSpace(principal.UserId) ? principal.UserId : !string.IsNullOrWhiteSpace(principal.GroupId) ? "group " + principal.GroupId : null;
                    if (runAs is not null) runAs += $" ({principal.LogonType}{(principal.RunLevel == TaskRunLevel.Highest ? ", highest privileges" : "")})";
                } finally {
                    SafeDispose(principal);
                }
                TriggerCollection triggers = def.Triggers;
                try {
                    triggerText = Join(Each(triggers, x => SafeText(x.ToString())));
                } finally {
                    SafeDispose(triggers);
                }
                ActionCollection acts = def.Actions;
                try {
                    // Non-exec actions show their action type in the program list so the two lists
                    // stay aligned per action.
                    var rows = Each(acts, x => (row: SafeText(x.ToString()), path: x is ExecAction ex ? SafeText(ex.Path) : SafeText(x.ActionType.ToString())));
                    actions  = Join(rows.Select(a => a.row));
                    programs = Join(rows.Select(a => a.path));
                } finally {
                    SafeDispose(acts);
                }
                TaskRegistrationInfo reg = def.RegistrationInfo;
                try {
                    description = reg.Description;
                } finally {
                    SafeDispose(reg);
                }
            } catch (Exception ex) when (ex is UnauthorizedAccessException or COMException or InvalidOperationException) {
                // The failure text goes into the trigger field only if triggers were not already
                // read; fields read before the failure are kept.
                triggerText ??= "(could not read the task's definition: " + ex.Message + ")";
            } finally {
                SafeDispose(def);
            }

            return new RawTask(path, name, folderPath, enabled, state, lastLocal, lastResult, nextLocal, missed, runAs, triggerText, actions, description, programs);
        }

        /// <summary>Materialises a COM collection: each item is disposed right after the projection that used it.</summary>
        private static List<TResult> Each<TItem, TResult>(IEnumerable<TItem> items, Func<TItem, TResult> read) where TItem : class {
            // The list is built eagerly because each item is disposed right after reading; a lazy
            // projection would touch disposed objects.
            var list = new List<TResult>();
            foreach (TItem item in items)
                try { list.Add(read(item)); }
                finally { SafeDispose(item as IDisposable); }
            return list;
        }

        private static int SafeMissed(Task t) {
            try { return t.NumberOfMissedRuns; }                        //not available on the v1 API
            catch (NotV1SupportedException) { return 0; }
        }

        private static string SafeText(string? s) => string.IsNullOrWhiteSpace(s) ? "" : s.Trim();
        /// <summary>
        /// Empty parts are dropped and an all-empty result becomes null rather than an empty
        /// string.
        /// </summary>
        private static string? Join(IEnumerable<string> parts) { string s = string.Join("; ", parts.Where(p => p.Length > 0)); return s.Length == 0 ? null : s; }
    }

    /// <summary>
    /// Translates a read failure into something the fix is known from.
    /// </summary>
    public static class TaskSchedulerErrors {

        public static string Describe(int hresult, string message, string server, string account) {
            // Compared unsigned so the cases can be written in the familiar 0x8... form.
            uint code = (uint)hresult;
            switch (code) {
                case 0x80070005u:   //E_ACCESSDENIED: the account the service is running as may not read the tasks there
                    return $"Access denied reading Task Scheduler on {server}. Reading another computer's scheduled tasks needs an account that is a " +
                           $"local administrator there: add the TaskPier service's account ({account}) to the Administrators group on {server}, or run " +
                           $"the service as a gMSA/service account that is.";
                case 0x800706BAu:   //RPC_S_SERVER_UNAVAILABLE
                case 0x800706BFu:   //the remote procedure call failed and did not execute
                case 0x800706D9u:   //no more endpoints available from the endpoint mapper
                case 0x80070035u:   //ERROR_BAD_NETPATH: the name did not resolve / the computer is not reachable
                    return $"Could not reach Task Scheduler on {server} over RPC ({message.Trim()}). Check that {server} is running and its name resolves from " +
                           $"this computer, and that its firewall allows the rule group \"Remote Scheduled Tasks Management\" (TCP 135 and the RPC dynamic ports).";
                case 0x80070721u:   //authentication failures between the two computers
                case 0x80070776u:
                    return $"Windows could not authenticate to {server} ({message.Trim()}). Use the computer's full DNS name and check that both computers " +
                           $"trust the same domain.";
                case 0x80041315u:   //SCHED_E_SERVICE_NOT_RUNNING
                    return $"The Task Scheduler service is not running on {server}.";
                default:
                    // X8 keeps leading zeros, so every code prints as eight hex digits.
                    return $"Could not read Task Scheduler on {server}: {message.Trim()} (0x{code:X8}).";
            }
        }
    }
}
