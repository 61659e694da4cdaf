using System;
using System.Collections.Generic;
using System.Globalization;

namespace TaskPier.Core.WindowsTasks {

    /// <summary>
    /// Converting a scheduled task's <c>LastTaskResult</c> into something a person can act on.
    ///
    /// Three families of values show up:
    /// - 267xxx (0x41xxx) "task scheduler reasons": how the run ended as seen by the scheduler itself (ready, running, missed, disabled, terminated, queued);
    /// - HRESULTs 0x8007xxxx: a Win32 error the scheduler could start the task with (bad password for the run-as account, file not found, no logged-on user...);
    /// - anything else is the program's own exit code (a compiled batch's ERRORLEVEL is the common case) and is only described as "exited with code N".
    /// </summary>
    public static class TaskResultCodes {
        /// <summary>
        /// The scheduler's "currently running" code; Outcome treats it as Running even when the
        /// task state says otherwise.
        /// </summary>
        public const long Running   = 267009;  //0x00041301
        /// <summary>
        /// The scheduler's "has not yet run" code; Map also uses it for the text of a task whose
        /// last run time is empty.
        /// </summary>
        public const long NotYetRun = 267011;  //0x00041303

        /// <summary>
        /// Casting to uint first prints a negative HRESULT as its 0x8... form, e.g. -2147024891
        /// becomes 0x80070005, which TryParse reads back to the same code.
        /// </summary>
        public static string Hex(long code) => "0x" + ((uint)code).ToString("X", CultureInfo.InvariantCulture);

        /// <summary>
        /// Order matters: the curated table wins over the Windows text, then Win32 HRESULTs, then
        /// small exit codes, then anything else.
        /// </summary>
        public static string Describe(long code) {
            long hr = (uint)code;                                      //compare unsigned; a negative HRESULT and its 0x8... form are the same
            if (Known.TryGetValue(hr, out string? named)) return named;
            // Only the low 16 bits carry the Win32 code, e.g. 0x80070002 gives error 2.
            if ((hr & 0xFFFF0000L) == 0x80070000L)                     //0x8007#### = HRESULT_FROM_WIN32(####)
                return WindowsMessage((int)(hr & 0xFFFF)) ?? $"Windows error {hr & 0xFFFF}.";
            // Below 65536 the value is read first as the program's exit code; the Windows text is
            // added only as a hint, since the number may mean nothing to Windows.
            if (hr < 65536) {                                          //a plain program exit code
                string? win = WindowsMessage((int)hr);
                return win is not null ? $"The program exited with code {hr} (as a Windows error: {win.TrimEnd('.')})." : $"The program exited with code {hr}.";
            }
            string? message = WindowsMessage((int)hr);                 //a facility-tagged HRESULT the scheduler surfaced as-is
            // Win32Exception may return a generic "Unknown error" text instead of failing; that is
            // treated the same as no message.
            return message is null || message.StartsWith("Unknown error", StringComparison.OrdinalIgnoreCase)
                        ? "Result " + Hex(hr) + " (not a code Windows knows; probably the program's own exit code)."
                        : message;
        }

        //"0", "267009", or "0x80070325" -> the code; what Hex prints parses back
        public static bool TryParse(string? text, out long code) {
            code = 0;
            string s = (text ?? "").Trim();
            if (s.Length == 0) return false;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
                if (!uint.TryParse(s.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint hex)) return false;
                code = hex;
                return true;
            }
            if (!long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long dec)) return false;
            // The cast runs before the range check, so code is set even when false is returned;
            // callers must honour the return value.
            code = (uint)dec;                                          //an HRESULT written as signed decimal
            // Accepts signed int and uint ranges only; anything wider is rejected so it cannot
            // alias a smaller code.
            return dec is >= int.MinValue and <= uint.MaxValue;
        }

        /// <summary>
        /// Returns null rather than a generic text so callers can fall back to their own wording.
        /// </summary>
        private static string? WindowsMessage(int code) {
            try {
                string message = new System.ComponentModel.Win32Exception(code).Message;
                return string.IsNullOrWhiteSpace(message) || message.StartsWith("Unknown error", StringComparison.OrdinalIgnoreCase) ? null : message;
            } catch {
                return null;
            }
        }

        //Scheduler codes that say a run has not happened or is just what it is, never a failure:
        //ready, running, disabled, not yet run, no more runs, not scheduled, no triggers, event trigger, queued
        public static readonly IReadOnlySet<long> NeverFailure = new HashSet<long> { 267008, 267009, 267010, 267011, 267012, 267013, 267015, 267016, 267045 };

        /// <summary>
        /// Keys are unsigned values, matching the (uint) cast in Describe; a negative HRESULT key
        /// would never be found.
        /// </summary>
        private static readonly Dictionary<long, string> Known = new() {
            [0]            = "The operation completed successfully.",
            [1]            = "The program exited with code 1 (an error in the program or script it ran; also 'Incorrect function').",
            [2]            = "The system cannot find the file specified (check the program path and the 'Start in' folder).",
            [3]            = "The system cannot find the path specified.",
            [5]            = "Access is denied.",
            [10]           = "The environment is incorrect.",
            [267008]       = "The task is ready to run at its next scheduled time.",
            [267009]       = "The task is currently running.",
            [267010]       = "The task will not run at the scheduled times because it has been disabled.",
            [267011]       = "The task has not yet run.",
            [267012]       = "There are no more runs scheduled for this task.",
            [267013]       = "One or more of the properties that are needed to run this task on a schedule have not been set.",
            [267014]       = "The last run of the task was terminated by the user.",
            [267015]       = "Either the task has no triggers or the existing triggers are disabled or not set.",
            [267016]       = "Event triggers do not have set run times.",
            [267045]       = "The task is queued: it waits to start (for example until the instance that is running finishes).",
            [2147750671]   = "No account information could be found for the task (the run-as password is missing or was changed).",
            [2147750677]   = "The Task Scheduler service is not running.",
            [2147750687]   = "An instance of this task is already running.",
            [2147750691]   = "The task could not start because the Task Scheduler service is too busy.",
            [2147750692]   = "The task did not run: one of the conditions or settings in its definition was not met when it was due (for example 'start only if idle' or 'only on AC power').",
            [2147750694]   = "The task is disabled.",
            [2147750696]   = "The task's settings do not allow it to run on demand.",
            [2147942402]   = "The system cannot find the file specified (check the program path).",
            [2147942405]   = "Access is denied.",
            [2147943726]   = "Logon failure: unknown user name or bad password (the run-as account's password).",
            [2147943645]   = "The run-as user is not logged on (the task is set to run only when the user is logged on).",
            [2147946720]   = "The operator or administrator has refused the request (the task's conditions or settings stopped it, e.g. 'stop if running longer than').",
            [3221225786]   = "The application terminated as a result of a CTRL+C (the task was stopped).",
            [3221225794]   = "The application failed to initialize (often a desktop heap problem or a program that needs a logged-on user).",
            [3221225477]   = "The program crashed (access violation)."
        };
    }
}
