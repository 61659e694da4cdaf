/*
 * Keeps one TaskPier instance's job snapshots, run history, source health, alert state, alert log
 * and audit trail in one SQLite file. Initialize must run first: it creates the directory, turns
 * on WAL and creates the tables the other methods read and write. Each public method opens its own
 * pooled connection, does its work and disposes it. Multi-row writes share one transaction and
 * reuse one prepared command by changing only its parameter values. All timestamps are stored as
 * round-trip ("O") UTC text through Utc and read back through ParseUtc, so comparing the strings
 * in SQL orders them in time.
 */
using System.Globalization;
using System.Text.Json;
using TaskPier.Core.Alerting;
using TaskPier.Core.Rules;
using TaskPier.Shared;
using Microsoft.Data.Sqlite;

namespace TaskPier.Core.Storage;

/// <summary>The single SQLite database the services of one TaskPier instance share.
/// Connections are opened per call, with WAL and a 30 second default timeout.</summary>
public sealed class TaskPierStore
{
    /// <summary>
    /// Built once in the constructor and shared by every Open call, so all connections use the same
    /// file and settings.
    /// </summary>
    private readonly string _connectionString;

    public TaskPierStore(string databasePath)
    {
        DatabasePath = databasePath;
        // Pooling lets the per-call Open reuse physical connections. ReadWriteCreate creates the
        // file if it is missing. DefaultTimeout is in seconds and applies to each command.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = true,
            DefaultTimeout = 30,
        }.ToString();
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Returns an already opened connection, and the caller owns it. Every caller here disposes it
    /// with a using declaration.
    /// </summary>
    private SqliteConnection Open()
    {
        var cn = new SqliteConnection(_connectionString);
        cn.Open();
        return cn;
    }

    /// <summary>
    /// Safe to call again: every CREATE uses IF NOT EXISTS, so existing tables and data are left as
    /// they are. It also never alters a table that already exists.
    /// </summary>
    public void Initialize()
    {
        var dir = Path.GetDirectoryName(DatabasePath);
        // A bare file name has no directory part, and then nothing is created. Otherwise the
        // folder must exist before SQLite can create the file.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var cn = Open();
        // WAL mode is stored in the database file itself, so setting it once keeps it for later
        // connections. The UNIQUE (job_key, start_utc) on runs is the conflict target SaveRuns
        // upserts against. The defaults 'Ok' and '[]' are what a new job gets before any
        // SaveEvaluation.
        Exec(cn, """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS jobs (
                job_key        TEXT PRIMARY KEY,
                source_key     TEXT NOT NULL,
                server         TEXT NOT NULL,
                snapshot_json  TEXT NOT NULL,
                status         TEXT NOT NULL DEFAULT 'Ok',
                problems_json  TEXT NOT NULL DEFAULT '[]',
                expected_utc   TEXT NULL,
                missed_seen    INTEGER NULL,
                missed_noticed TEXT NULL,
                last_seen_utc  TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_jobs_source ON jobs(source_key);
            CREATE TABLE IF NOT EXISTS runs (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                job_key      TEXT NOT NULL,
                start_utc    TEXT NOT NULL,
                end_utc      TEXT NULL,
                duration_sec REAL NULL,
                end_approx   INTEGER NOT NULL DEFAULT 0,
                outcome      TEXT NOT NULL,
                result_code  INTEGER NULL,
                result_text  TEXT NULL,
                message      TEXT NULL,
                UNIQUE (job_key, start_utc));
            CREATE INDEX IF NOT EXISTS ix_runs_start ON runs(start_utc);
            CREATE TABLE IF NOT EXISTS sources (
                source_key        TEXT PRIMARY KEY,
                server            TEXT NOT NULL,
                source            TEXT NOT NULL,
                instance          TEXT NULL,
                ok                INTEGER NOT NULL,
                error             TEXT NULL,
                warning           TEXT NULL,
                last_attempt_utc  TEXT NULL,
                last_success_utc  TEXT NULL,
                failures          INTEGER NOT NULL DEFAULT 0,
                job_count         INTEGER NOT NULL DEFAULT 0,
                cursor            INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS alert_state (
                subject_key    TEXT PRIMARY KEY,
                bad            INTEGER NOT NULL,
                kinds          TEXT NOT NULL DEFAULT '',
                notified       INTEGER NOT NULL DEFAULT 0,
                first_bad_utc  TEXT NULL,
                last_alert_utc TEXT NULL,
                last_seen_utc  TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS alert_log (
                id       INTEGER PRIMARY KEY AUTOINCREMENT,
                at_utc   TEXT NOT NULL,
                subject  TEXT NOT NULL,
                channels TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS audit (
                id       INTEGER PRIMARY KEY AUTOINCREMENT,
                at_utc   TEXT NOT NULL,
                account  TEXT NOT NULL,
                action   TEXT NOT NULL,
                detail   TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_audit_at ON audit(at_utc);
            """);
    }

    // ----- jobs

    public List<StoredJob> GetJobs(string? sourceKey = null)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // The WHERE clause and its parameter are added only when a source key is given; null
        // returns the jobs of every source.
        cmd.CommandText = "SELECT snapshot_json, status, problems_json, last_seen_utc, expected_utc, missed_seen, missed_noticed FROM jobs"
            + (sourceKey is null ? "" : " WHERE source_key = $s");
        if (sourceKey is not null) cmd.Parameters.AddWithValue("$s", sourceKey);
        var list = new List<StoredJob>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var snap = JsonSerializer.Deserialize<JobSnapshot>(r.GetString(0), TaskPierJson.Options);
            // A row whose snapshot JSON deserializes to null is skipped rather than returned.
            if (snap is null) continue;
            // Fallbacks keep one bad column from failing the whole read: an unknown status becomes
            // Ok, null problems become an empty list, an unparseable last-seen time becomes
            // DateTime.MinValue. Null tracking columns stay null.
            list.Add(new StoredJob
            {
                Job = snap,
                Status = Enum.TryParse<JobStatus>(r.GetString(1), out var st) ? st : JobStatus.Ok,
                Problems = JsonSerializer.Deserialize<List<JobProblem>>(r.GetString(2), TaskPierJson.Options) ?? [],
                LastSeenUtc = ParseUtc(r.GetString(3)) ?? DateTime.MinValue,
                Tracking = new JobTracking(
                    ParseUtc(r.IsDBNull(4) ? null : r.GetString(4)),
                    r.IsDBNull(5) ? null : r.GetInt32(5),
                    ParseUtc(r.IsDBNull(6) ? null : r.GetString(6))),
            });
        }
        return list;
    }

    /// <summary>Upserts one source's jobs and removes jobs no longer present.</summary>
    public void SaveSourceJobs(string sourceKey, IReadOnlyList<JobSnapshot> jobs, DateTime nowUtc)
    {
        // The upserts and the deletes share one transaction, so readers never see a half-replaced
        // job set for the source.
        using var cn = Open();
        using var tx = cn.BeginTransaction();
        // Duplicate keys in the list are allowed: the later entry's upsert overwrites the earlier
        // one.
        var keep = new HashSet<string>(jobs.Select(j => j.Key));
        using (var up = cn.CreateCommand())
        {
            up.Transaction = tx;
            // The update sets only the snapshot columns. Status, problems and tracking written by
            // SaveEvaluation survive a re-save. A job key seen under another source is moved to
            // this source.
            up.CommandText = """
                INSERT INTO jobs (job_key, source_key, server, snapshot_json, last_seen_utc) VALUES ($k, $s, $srv, $j, $t)
                ON CONFLICT(job_key) DO UPDATE SET source_key = $s, server = $srv, snapshot_json = $j, last_seen_utc = $t;
                """;
            var pk = up.Parameters.Add("$k", SqliteType.Text);
            var ps = up.Parameters.Add("$s", SqliteType.Text);
            var psrv = up.Parameters.Add("$srv", SqliteType.Text);
            var pj = up.Parameters.Add("$j", SqliteType.Text);
            var pt = up.Parameters.Add("$t", SqliteType.Text);
            foreach (var j in jobs)
            {
                pk.Value = j.Key; ps.Value = sourceKey; psrv.Value = j.Server;
                // Every job in one call gets the same last_seen_utc.
                pj.Value = JsonSerializer.Serialize(j, TaskPierJson.Options); pt.Value = Utc(nowUtc);
                up.ExecuteNonQuery();
            }
        }
        // Read after the upserts, so the list holds both old rows and the ones just written. Only
        // keys missing from the new list are deleted.
        var existing = new List<string>();
        using (var sel = cn.CreateCommand())
        {
            sel.Transaction = tx;
            sel.CommandText = "SELECT job_key FROM jobs WHERE source_key = $s";
            sel.Parameters.AddWithValue("$s", sourceKey);
            using var r = sel.ExecuteReader();
            while (r.Read()) existing.Add(r.GetString(0));
        }
        using (var del = cn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM jobs WHERE job_key = $k";
            var pk = del.Parameters.Add("$k", SqliteType.Text);
            // An empty job list deletes every job of the source. Example: stored {a, b, c}, new
            // list {a, c} gives one delete, for b.
            foreach (var key in existing.Where(e => !keep.Contains(e)))
            {
                pk.Value = key;
                del.ExecuteNonQuery();
            }
        }
        tx.Commit();
    }

    /// <summary>
    /// Updates an existing row only. If SaveSourceJobs has not stored the job key yet, no row
    /// matches and nothing is written.
    /// </summary>
    public void SaveEvaluation(string jobKey, JobEvaluation evaluation, JobTracking tracking)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            UPDATE jobs SET status = $st, problems_json = $p, expected_utc = $e, missed_seen = $ms, missed_noticed = $mn
            WHERE job_key = $k
            """;
        cmd.Parameters.AddWithValue("$st", evaluation.Status.ToString());
        cmd.Parameters.AddWithValue("$p", JsonSerializer.Serialize(evaluation.Problems, TaskPierJson.Options));
        // Null tracking values are written as SQL NULL, so clearing a value in JobTracking clears
        // the column.
        cmd.Parameters.AddWithValue("$e", Utc(tracking.ExpectedRunUtc) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$ms", tracking.MissedRunsSeen ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$mn", Utc(tracking.MissedNoticedUtc) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$k", jobKey);
        cmd.ExecuteNonQuery();
    }

    /// <summary>When a source is down its data is stale; jobs from it are said so rather than shown as fresh.</summary>
    public void MarkSourceStale(string sourceKey)
    {
        // Rows with status 'Ignored' keep it. The 'Stale' status lasts until the next
        // SaveEvaluation writes a status again.
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE jobs SET status = 'Stale' WHERE source_key = $s AND status <> 'Ignored'";
        cmd.Parameters.AddWithValue("$s", sourceKey);
        cmd.ExecuteNonQuery();
    }

    // ----- runs

    public void SaveRuns(IReadOnlyList<RunRecord> runs)
    {
        // Returns before opening a connection when there is nothing to write.
        if (runs.Count == 0) return;
        using var cn = Open();
        using var tx = cn.BeginTransaction();
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        // Two statements run for each record. The upsert uses COALESCE, so a later report with a
        // null end, duration, code, text or message keeps the value already stored, while
        // end_approx and outcome are always overwritten. Then any older run of the same job still
        // marked 'Running' becomes 'Unknown'. Example: a 10:00 run left Running, then an 11:00 run
        // saved, turns the 10:00 run to Unknown.
        cmd.CommandText = """
            INSERT INTO runs (job_key, start_utc, end_utc, duration_sec, end_approx, outcome, result_code, result_text, message)
            VALUES ($k, $s, $e, $d, $a, $o, $c, $rt, $m)
            ON CONFLICT(job_key, start_utc) DO UPDATE SET
                end_utc = COALESCE($e, end_utc), duration_sec = COALESCE($d, duration_sec), end_approx = $a,
                outcome = $o, result_code = COALESCE($c, result_code), result_text = COALESCE($rt, result_text), message = COALESCE($m, message);
            UPDATE runs SET outcome = 'Unknown' WHERE job_key = $k AND outcome = 'Running' AND start_utc < $s;
            """;
        var pk = cmd.Parameters.Add("$k", SqliteType.Text);
        var ps = cmd.Parameters.Add("$s", SqliteType.Text);
        var pe = cmd.Parameters.Add("$e", SqliteType.Text);
        var pd = cmd.Parameters.Add("$d", SqliteType.Real);
        var pa = cmd.Parameters.Add("$a", SqliteType.Integer);
        var po = cmd.Parameters.Add("$o", SqliteType.Text);
        var pc = cmd.Parameters.Add("$c", SqliteType.Integer);
        var prt = cmd.Parameters.Add("$rt", SqliteType.Text);
        var pm = cmd.Parameters.Add("$m", SqliteType.Text);
        // Records are written in list order. The Running-to-Unknown update only sees rows already
        // in the table when each record is written.
        foreach (var run in runs)
        {
            pk.Value = run.JobKey;
            ps.Value = Utc(run.StartUtc);
            pe.Value = Utc(run.EndUtc) ?? (object)DBNull.Value;
            pd.Value = run.DurationSeconds ?? (object)DBNull.Value;
            pa.Value = run.EndApprox ? 1 : 0;
            po.Value = run.Outcome.ToString();
            pc.Value = run.ResultCode ?? (object)DBNull.Value;
            prt.Value = run.ResultText ?? (object)DBNull.Value;
            pm.Value = run.Message ?? (object)DBNull.Value;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public List<RunRecord> GetRuns(string jobKey, int limit)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            SELECT id, job_key, start_utc, end_utc, duration_sec, end_approx, outcome, result_code, result_text, message
            FROM runs WHERE job_key = $k ORDER BY start_utc DESC LIMIT $n
            """;
        cmd.Parameters.AddWithValue("$k", jobKey);
        // Out-of-range limits are clamped: 0 or less returns one row, 9000 returns at most 5000.
        // Rows come newest start first.
        cmd.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 5000));
        var list = new List<RunRecord>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new RunRecord
            {
                Id = r.GetInt64(0),
                JobKey = r.GetString(1),
                StartUtc = ParseUtc(r.GetString(2)) ?? DateTime.MinValue,
                EndUtc = ParseUtc(r.IsDBNull(3) ? null : r.GetString(3)),
                DurationSeconds = r.IsDBNull(4) ? null : r.GetDouble(4),
                EndApprox = r.GetInt32(5) == 1,
                Outcome = Enum.TryParse<RunOutcome>(r.GetString(6), out var o) ? o : RunOutcome.Unknown,
                ResultCode = r.IsDBNull(7) ? null : r.GetInt64(7),
                ResultText = r.IsDBNull(8) ? null : r.GetString(8),
                Message = r.IsDBNull(9) ? null : r.GetString(9),
            });
        return list;
    }

    /// <summary>Newest run <b>start</b> among the jobs of one source (job keys prefixed with the source key).</summary>
    public DateTime? NewestRunStartUtc(string sourceKey)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Matches job keys that start with the source key followed by '|'. The bar keeps source
        // "A" from matching jobs of source "AB". MAX over the fixed-width UTC text gives the
        // latest start.
        cmd.CommandText = "SELECT MAX(start_utc) FROM runs WHERE substr(job_key, 1, length($p)) = $p";
        cmd.Parameters.AddWithValue("$p", sourceKey + "|");
        // No matching runs gives SQL NULL, which is not a string, so the result is null.
        return cmd.ExecuteScalar() is string s ? ParseUtc(s) : null;
    }

    public List<double> RecentDurations(string jobKey, int count)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Only succeeded runs with a recorded duration count, newest first. Failed or
        // still-running runs are excluded.
        cmd.CommandText = """
            SELECT duration_sec FROM runs WHERE job_key = $k AND outcome = 'Succeeded' AND duration_sec IS NOT NULL
            ORDER BY start_utc DESC LIMIT $n
            """;
        cmd.Parameters.AddWithValue("$k", jobKey);
        // The count is clamped to 1 to 500.
        cmd.Parameters.AddWithValue("$n", Math.Clamp(count, 1, 500));
        var list = new List<double>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetDouble(0));
        return list;
    }

    // ----- sources

    public SourceStatus RecordSource(string server, JobSource source, string? instance, bool ok, string? error, string? warning,
        int jobCount, long? newCursor, RuleSettings rules, DateTime nowUtc)
    {
        // Reads every source and picks this one by key. The prior row comes from GetSources
        // without rules, so only its stored fields are used here.
        var key = JobKeys.ForSource(server, source, instance);
        var prior = GetSources().FirstOrDefault(s => s.Key == key);
        // Success resets the streak; a failure adds one to the stored count. Example: prior 2,
        // failed attempt gives 3. An unknown source starts at 1.
        var failures = ok ? 0 : (prior?.ConsecutiveFailures ?? 0) + 1;
        // On failure the last success time carries over from the prior row, and the error is kept
        // only when the attempt failed. A negative jobCount means "unknown" and keeps the prior
        // count, or 0. Down is computed from the new failure count.
        var status = new SourceStatus
        {
            Server = server, Source = source, Instance = instance, Ok = ok,
            Error = ok ? null : error, Warning = warning,
            LastAttemptUtc = nowUtc,
            LastSuccessUtc = ok ? nowUtc : prior?.LastSuccessUtc,
            ConsecutiveFailures = failures,
            JobCount = jobCount >= 0 ? jobCount : prior?.JobCount ?? 0,
            Down = RuleEngine.IsSourceDown(failures, rules),
        };
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // A null newCursor keeps the stored cursor on update and stores 0 on first insert; a value
        // replaces it.
        cmd.CommandText = """
            INSERT INTO sources (source_key, server, source, instance, ok, error, warning, last_attempt_utc, last_success_utc, failures, job_count, cursor)
            VALUES ($k, $srv, $src, $i, $ok, $err, $w, $la, $ls, $f, $jc, COALESCE($c, 0))
            ON CONFLICT(source_key) DO UPDATE SET server = $srv, source = $src, instance = $i, ok = $ok, error = $err, warning = $w,
                last_attempt_utc = $la, last_success_utc = $ls, failures = $f, job_count = $jc, cursor = COALESCE($c, cursor);
            """;
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$srv", server);
        cmd.Parameters.AddWithValue("$src", source.ToString());
        cmd.Parameters.AddWithValue("$i", instance ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$ok", ok ? 1 : 0);
        cmd.Parameters.AddWithValue("$err", status.Error ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$w", warning ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$la", Utc(nowUtc));
        cmd.Parameters.AddWithValue("$ls", Utc(status.LastSuccessUtc) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$f", failures);
        cmd.Parameters.AddWithValue("$jc", status.JobCount);
        cmd.Parameters.AddWithValue("$c", newCursor ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
        return status;
    }

    /// <summary>All sources known to the store. This is stored data only - staleness is derived per call
    /// against the caller's rule settings (SourceStatus.Down), never persisted. Null rules skips it.</summary>
    public List<SourceStatus> GetSources(RuleSettings? rules = null)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT server, source, instance, ok, error, warning, last_attempt_utc, last_success_utc, failures, job_count FROM sources";
        var list = new List<SourceStatus>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var failures = r.GetInt32(8);
            list.Add(new SourceStatus
            {
                Server = r.GetString(0),
                Source = Enum.TryParse<JobSource>(r.GetString(1), out var src) ? src : JobSource.TaskScheduler,
                Instance = r.IsDBNull(2) ? null : r.GetString(2),
                Ok = r.GetInt32(3) == 1,
                Error = r.IsDBNull(4) ? null : r.GetString(4),
                Warning = r.IsDBNull(5) ? null : r.GetString(5),
                LastAttemptUtc = ParseUtc(r.IsDBNull(6) ? null : r.GetString(6)),
                LastSuccessUtc = ParseUtc(r.IsDBNull(7) ? null : r.GetString(7)),
                ConsecutiveFailures = failures,
                JobCount = r.GetInt32(9),
                Down = rules is not null && RuleEngine.IsSourceDown(failures, rules),
            });
        }
        return list;
    }

    public long GetCursor(string sourceKey)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT cursor FROM sources WHERE source_key = $k";
        cmd.Parameters.AddWithValue("$k", sourceKey);
        // Returns 0 for an unknown source key as well as for a stored zero. Microsoft.Data.Sqlite
        // returns INTEGER columns as long.
        return cmd.ExecuteScalar() is long c ? c : 0;
    }

    // ----- alert state

    public Dictionary<string, AlertSubjectState> GetAlertStates(string? subjectKey = null)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT subject_key, bad, kinds, notified, first_bad_utc, last_alert_utc, last_seen_utc FROM alert_state"
            + (subjectKey is null ? "" : " WHERE subject_key = $k");
        if (subjectKey is not null) cmd.Parameters.AddWithValue("$k", subjectKey);
        var dict = new Dictionary<string, AlertSubjectState>(StringComparer.Ordinal);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var s = new AlertSubjectState
            {
                SubjectKey = r.GetString(0),
                Bad = r.GetInt32(1) == 1,
                Kinds = AlertSubjectState.ParseKinds(r.GetString(2)),
                Notified = r.GetInt32(3) == 1,
                FirstBadUtc = ParseUtc(r.IsDBNull(4) ? null : r.GetString(4)),
                LastAlertUtc = ParseUtc(r.IsDBNull(5) ? null : r.GetString(5)),
                LastSeenUtc = ParseUtc(r.GetString(6)) ?? DateTime.MinValue,
            };
            dict[s.SubjectKey] = s;
        }
        return dict;
    }

    /// <summary>
    /// A full overwrite per subject: null timestamps in a state are written as NULL and clear what
    /// was stored. All rows commit together, and an empty sequence commits an empty transaction.
    /// </summary>
    public void SaveAlertStates(IEnumerable<AlertSubjectState> states)
    {
        using var cn = Open();
        using var tx = cn.BeginTransaction();
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO alert_state (subject_key, bad, kinds, notified, first_bad_utc, last_alert_utc, last_seen_utc) VALUES ($k, $b, $ki, $n, $f, $l, $s)
            ON CONFLICT(subject_key) DO UPDATE SET bad = $b, kinds = $ki, notified = $n, first_bad_utc = $f, last_alert_utc = $l, last_seen_utc = $s;
            """;
        var pk = cmd.Parameters.Add("$k", SqliteType.Text);
        var pb = cmd.Parameters.Add("$b", SqliteType.Integer);
        var pki = cmd.Parameters.Add("$ki", SqliteType.Text);
        var pn = cmd.Parameters.Add("$n", SqliteType.Integer);
        var pf = cmd.Parameters.Add("$f", SqliteType.Text);
        var pl = cmd.Parameters.Add("$l", SqliteType.Text);
        var ps = cmd.Parameters.Add("$s", SqliteType.Text);
        foreach (var s in states)
        {
            // Kinds go through AlertSubjectState.FormatKinds here and come back through ParseKinds
            // in GetAlertStates.
            pk.Value = s.SubjectKey; pb.Value = s.Bad ? 1 : 0; pki.Value = AlertSubjectState.FormatKinds(s.Kinds);
            pn.Value = s.Notified ? 1 : 0; pf.Value = Utc(s.FirstBadUtc) ?? (object)DBNull.Value;
            pl.Value = Utc(s.LastAlertUtc) ?? (object)DBNull.Value; ps.Value = Utc(s.LastSeenUtc);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Appends a row with no deduplication. Cleanup later removes entries older than the retention
    /// cutoff.
    /// </summary>
    public void AddAlertLog(DateTime atUtc, string subject, string channels)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT INTO alert_log (at_utc, subject, channels) VALUES ($a, $s, $c)";
        cmd.Parameters.AddWithValue("$a", Utc(atUtc));
        cmd.Parameters.AddWithValue("$s", subject);
        cmd.Parameters.AddWithValue("$c", channels);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Records a change entry unless its detail says the change was a no-change.</summary>
    public bool AddAuditIfChanged(DateTime atUtc, string account, string action, string detail)
    {
        // Nothing is written when Settings.AuditDiff.IsNoChange reports the detail as no change.
        // The return value tells the caller whether a row was added.
        if (Settings.AuditDiff.IsNoChange(detail)) return false;
        AddAudit(atUtc, account, action, detail);
        return true;
    }

    /// <summary>
    /// Writes unconditionally, without the no-change check above.
    /// </summary>
    public void AddAudit(DateTime atUtc, string account, string action, string detail)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT INTO audit (at_utc, account, action, detail) VALUES ($a, $u, $x, $d)";
        cmd.Parameters.AddWithValue("$a", Utc(atUtc));
        cmd.Parameters.AddWithValue("$u", account);
        cmd.Parameters.AddWithValue("$x", action);
        cmd.Parameters.AddWithValue("$d", detail);
        cmd.ExecuteNonQuery();
    }

    public List<AuditEntry> GetAudit(int limit)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Sorted by id, which is insertion order, not by at_utc. The limit is clamped to 1 to
        // 10000.
        cmd.CommandText = "SELECT id, at_utc, account, action, detail FROM audit ORDER BY id DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 10000));
        var list = new List<AuditEntry>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new AuditEntry
            {
                Id = r.GetInt64(0),
                AtUtc = ParseUtc(r.GetString(1)) ?? DateTime.MinValue,
                Account = r.GetString(2),
                Action = r.GetString(3),
                Detail = r.GetString(4),
            });
        return list;
    }

    /// <summary>Drops the data of sources that are no longer configured.</summary>
    public void PruneUnconfigured(IReadOnlySet<string> configuredSourceKeys)
    {
        // Each source key is deleted with its own command, outside any transaction.
        using var cn = Open();
        var keys = new List<string>();
        using (var cmd = cn.CreateCommand())
        {
            // Keys come from both tables, so jobs whose source has no sources row are also found.
            // UNION removes duplicates.
            cmd.CommandText = "SELECT source_key FROM sources UNION SELECT DISTINCT source_key FROM jobs";
            using var r = cmd.ExecuteReader();
            while (r.Read()) keys.Add(r.GetString(0));
        }
        // An empty configured set removes every source and job. Runs and alert log rows are not
        // touched here and age out through Cleanup.
        foreach (var key in keys.Where(k => !configuredSourceKeys.Contains(k)))
        {
            // The alert state of the source and of its jobs goes with them.
            using var cmd = cn.CreateCommand();
            // The alert_state delete runs first because its subquery needs the jobs rows still
            // present to find the job keys.
            cmd.CommandText = """
                DELETE FROM alert_state WHERE subject_key = $k OR subject_key IN (SELECT job_key FROM jobs WHERE source_key = $k);
                DELETE FROM jobs WHERE source_key = $k;
                DELETE FROM sources WHERE source_key = $k;
                """;
            cmd.Parameters.AddWithValue("$k", key);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Retention pruning. History (audit) is kept at least a year no matter the retention window.</summary>
    public void Cleanup(int retentionDays, DateTime nowUtc)
    {
        // The window is clamped to 1 to 3650 days. Audit keeps at least 365 days: retention 30
        // cuts runs at now minus 30 days but audit at now minus 365; retention 400 cuts both at
        // 400.
        var days = Math.Clamp(retentionDays, 1, 3650);
        var cutoff = Utc(nowUtc.AddDays(-days));
        var auditCutoff = Utc(nowUtc.AddDays(-Math.Max(days, 365)));
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // Every comparison is on round-trip UTC text, so "less than" the cutoff string means
        // earlier in time. Alert state ages by last_seen_utc, not by when it first went bad.
        cmd.CommandText = """
            DELETE FROM runs WHERE start_utc < $c;
            DELETE FROM alert_log WHERE at_utc < $c;
            DELETE FROM alert_state WHERE last_seen_utc < $c;
            DELETE FROM audit WHERE at_utc < $a;
            """;
        cmd.Parameters.AddWithValue("$c", cutoff);
        cmd.Parameters.AddWithValue("$a", auditCutoff);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs a script that may hold several statements separated by semicolons, as the schema script
    /// in Initialize does.
    /// </summary>
    private static void Exec(SqliteConnection cn, string sql)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Passes null through so callers can supply DBNull instead.
    /// </summary>
    internal static string? Utc(DateTime? t) => t is { } d ? Utc(d) : null;
    /// <summary>
    /// Local times are converted to UTC, and Unspecified times are taken as already UTC and only
    /// relabelled. The "O" format then always ends in Z with seven fractional digits, which keeps
    /// the strings fixed width and sortable.
    /// </summary>
    internal static string Utc(DateTime t)
        => DateTime.SpecifyKind(t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t, DateTimeKind.Utc).ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns null for null or unparseable text. Text without an offset is read as UTC, text with
    /// one is adjusted to UTC, and the Kind is set to Utc.
    /// </summary>
    internal static DateTime? ParseUtc(string? s)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;
}
