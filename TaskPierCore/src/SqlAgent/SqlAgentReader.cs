using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using TaskPier.Shared;

namespace TaskPier.Core.SqlAgent;

/// <summary>
/// Reads SQL Server Agent job state from <c>msdb</c>. Each poll opens a short-lived
/// connection, runs read-only queries, and disposes. The connection string uses Windows
/// authentication of the service account (no password anywhere) with a bounded connect
/// timeout, disabled MARS, and a bounded command timeout. Nothing is written to the instance.
/// </summary>
public sealed class SqlAgentReader : ISqlAgentReader
{
    /// <summary>Per-server memory of permission outcomes, so a denied server is not re-probed every poll.</summary>
    private readonly TableAccessMemory _tables = new();

    public Task<SqlAgentRead> ReadAsync(
        SqlInstanceConfig instance,
        long sinceInstanceId,
        DateTime historyFromLocal,
        PollSettings poll,
        CancellationToken ct) =>
        ReadAsync(instance, sinceInstanceId, historyFromLocal, poll, retryTables: false, ct);

    public async Task<SqlAgentRead> ReadAsync(
        SqlInstanceConfig instance,
        long sinceInstanceId,
        DateTime historyFromLocal,
        PollSettings poll,
        bool retryTables,
        CancellationToken ct)
    {
        // The connection is shared by every read below and disposed when the method returns, on
        // success, fallback or exception.
        await using var cn = new SqlConnection(ConnectionString(instance, poll));
        await cn.OpenAsync(ct);

        var read = new SqlAgentRead();
        await using (var cmd = Command(cn, SqlAgentQueries.ServerInfo, poll))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            // No row leaves every field at its default, so the instance is treated as not Express
            // and the job reads still run.
            if (await r.ReadAsync(ct))
            {
                read.AgentStatus = r.IsDBNull(0) ? null : r.GetString(0);
                read.EngineEdition = r.IsDBNull(1) ? 0 : r.GetInt32(1);
                read.Edition = r.IsDBNull(2) ? null : r.GetString(2);
                read.UtcOffsetMinutes = r.IsDBNull(3) ? 0 : r.GetInt32(3);
                read.LoginName = r.IsDBNull(4) ? null : r.GetString(4);
            }
        }

        // Express has no Agent at all.
        if (read.IsExpress)
        {
            return read;
        }

        // Agent stores dates as yyyyMMdd integers, so 5 March 2024 becomes 20240305 to compare
        // against run_date.
        var historyFrom = int.Parse(historyFromLocal.ToString("yyyyMMdd", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

        // A forced retry, a first contact or an expired countdown tries the tables; otherwise the
        // procedures are used directly.
        if (_tables.ShouldTryTables(instance.Instance, retryTables))
        {
            try
            {
                // The table read ends with success or error 229; the countdown is cleared only
                // after every row has been read.
                await ReadTablesAsync(cn, read, sinceInstanceId, historyFrom, poll, ct);
                _tables.TablesWorked(instance.Instance);
                return read;
            }
            catch (SqlException ex) when (ex.Number == 229)
            {
                // Table permission denied: fall back to the procedures and
                // remember the outcome so a denied server is not re-probed every poll.
                _tables.TablesDenied(instance.Instance);
                // A denial can arrive after some rows were added, so both lists are emptied before
                // the procedures refill them.
                read.Jobs.Clear();
                read.History.Clear();
            }
        }

        await ReadProceduresAsync(cn, read, sinceInstanceId, historyFromLocal, poll, ct);
        return read;
    }

    /// <summary>The msdb connection as ordinary builder fields.</summary>
    public static string ConnectionString(SqlInstanceConfig instance, PollSettings poll) =>
        new SqlConnectionStringBuilder
        {
            DataSource = instance.Instance.Trim(),
            InitialCatalog = "msdb",
            IntegratedSecurity = true,
            Encrypt = instance.Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = instance.TrustServerCertificate,
            ConnectTimeout = Math.Clamp(poll.SqlConnectTimeoutSeconds, 3, 120),
            ApplicationName = "TaskPier",
            Pooling = true,
            MultipleActiveResultSets = false,
        }.ConnectionString;

    /// <summary>
    /// The command timeout is kept between 5 and 600 seconds whatever the poll settings say, so 0
    /// (no limit) is never passed.
    /// </summary>
    private static SqlCommand Command(SqlConnection cn, string sql, PollSettings poll) =>
        new(sql, cn) { CommandTimeout = Math.Clamp(poll.SqlCommandTimeoutSeconds, 5, 600) };

    private static async Task ReadTablesAsync(
        SqlConnection cn, SqlAgentRead read, long since, int historyFrom,
        PollSettings poll, CancellationToken ct)
    {
        // Both queries go in one batch, so the reader yields jobs first and history second.
        await using var cmd = Command(cn, SqlAgentQueries.JobsFromTables + SqlAgentQueries.HistoryFromTables, poll);
        // A stored point above int.MaxValue is capped rather than overflowing the int parameter.
        cmd.Parameters.Add(new SqlParameter("@since", SqlDbType.Int)
        {
            Value = (int)Math.Min(since, int.MaxValue),
        });
        // Once a point is remembered the date filter is set to 0, so only instance_id limits the
        // history and runs after it are not dropped by date.
        cmd.Parameters.Add(new SqlParameter("@fromDate", SqlDbType.Int)
        {
            Value = since > 0 ? 0 : historyFrom,
        });

        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            read.Jobs.Add(new SqlAgentJobRow
            {
                JobId = r.GetGuid(r.GetOrdinal("job_id")),
                Name = r.GetString(r.GetOrdinal("name")),
                Enabled = Convert.ToInt32(r["enabled"]) == 1,
                Category = Str(r, "category"),
                Owner = Str(r, "owner_name"),
                Description = Str(r, "description"),
                LastRunStatus = Int(r, "run_status"),
                LastRunDate = Int(r, "run_date") ?? 0,
                LastRunTime = Int(r, "run_time") ?? 0,
                LastRunDuration = Int(r, "run_duration") ?? -1,
                LastMessage = Str(r, "message"),
                RunningSinceLocal = Date(r, "start_execution_date") is { } start && Date(r, "stop_execution_date") is null
                    ? start
                    : null,
                NextScheduledLocal = Date(r, "next_scheduled_run_date"),
                NextRunKey = r["next_run_key"] is DBNull ? 0 : Convert.ToInt64(r["next_run_key"]),
                EnabledSchedules = Int(r, "enabled_schedules") ?? 0,
            });
        }

        // Moves from the job rows to the history rows of the second query in the batch.
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct))
        {
            read.History.Add(new SqlAgentHistoryRow
            {
                InstanceId = Convert.ToInt64(r["instance_id"]),
                JobId = r.GetGuid(r.GetOrdinal("job_id")),
                RunStatus = Int(r, "run_status") ?? (int)SqlRunStatus.Unknown,
                RunDate = Int(r, "run_date") ?? 0,
                RunTime = Int(r, "run_time") ?? 0,
                RunDuration = Int(r, "run_duration") ?? -1,
                Message = Str(r, "message"),
            });
        }
    }

    private static async Task ReadProceduresAsync(
        SqlConnection cn, SqlAgentRead read, long since, DateTime historyFromLocal,
        PollSettings poll, CancellationToken ct)
    {
        // Marks the read as the fallback path, whose jobs have no running-since time or next
        // scheduled date, only a next-run key.
        read.UsedProcedures = true;

        await using (var cmd = Command(cn, "EXEC msdb.dbo.sp_help_job;", poll))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                var outcome = Int(r, "last_run_outcome");
                read.Jobs.Add(new SqlAgentJobRow
                {
                    JobId = r.GetGuid(r.GetOrdinal("job_id")),
                    Name = r.GetString(r.GetOrdinal("name")),
                    Enabled = Convert.ToInt32(r["enabled"]) == 1,
                    Category = Str(r, "category"),
                    Owner = Str(r, "owner"),
                    Description = Str(r, "description"),
                    // No last run date means the job has never run, so there is no outcome.
                    LastRunStatus = (Int(r, "last_run_date") ?? 0) <= 0 ? null : outcome,
                    LastRunDate = Int(r, "last_run_date") ?? 0,
                    LastRunTime = Int(r, "last_run_time") ?? 0,
                    ExecutionStatus = Int(r, "current_execution_status"),
                    NextRunKey = SqlAgentFormats.Key(Int(r, "next_run_date") ?? 0, Int(r, "next_run_time") ?? 0),
                    EnabledSchedules = (Int(r, "has_schedule") ?? 0) > 0 ? 1 : 0,
                });
            }
        }

        // On the first poll the procedure history goes back at most two days, and after that it
        // uses the given date.
        var procedureFrom = SqlAgentQueries.ProcedureHistoryFrom(since, historyFromLocal, DateTime.Today);
        await using (var cmd = Command(cn, SqlAgentQueries.HistoryFromProcedure, poll))
        {
            cmd.Parameters.Add(new SqlParameter("@from", SqlDbType.Int)
            {
                Value = int.Parse(procedureFrom.ToString("yyyyMMdd", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
            });

            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // The filter is applied here as well as in the procedure call; rows with a null
                // step are dropped too.
                if ((Int(r, "step_id") ?? -1) != 0)
                {
                    continue;
                }
                var instanceId = Convert.ToInt64(r["instance_id"]);
                // Drops runs at or before the remembered point, which the table query does in SQL.
                if (instanceId <= since)
                {
                    continue;
                }
                read.History.Add(new SqlAgentHistoryRow
                {
                    InstanceId = instanceId,
                    JobId = r.GetGuid(r.GetOrdinal("job_id")),
                    RunStatus = Int(r, "run_status") ?? (int)SqlRunStatus.Unknown,
                    RunDate = Int(r, "run_date") ?? 0,
                    RunTime = Int(r, "run_time") ?? 0,
                    RunDuration = Int(r, "run_duration") ?? -1,
                    Message = Str(r, "message"),
                });
            }
        }

        // Take the last message and duration from the job's newest matching history row.
        foreach (var job in read.Jobs)
        {
            // History is read newest by instance_id, so the highest id is the most recent finished
            // run.
            var latest = read.History
                .Where(h => h.JobId == job.JobId)
                .OrderByDescending(h => h.InstanceId)
                .FirstOrDefault();
            // The message and duration are copied only when that row is the same run the job
            // reports as its last, matched by date and time.
            if (latest is not null && latest.RunDate == job.LastRunDate && latest.RunTime == job.LastRunTime)
            {
                job.LastMessage = latest.Message;
                job.LastRunDuration = latest.RunDuration;
            }
        }
    }

    private static string? Str(SqlDataReader r, string column) =>
        r[column] is DBNull ? null : Convert.ToString(r[column], CultureInfo.InvariantCulture);

    private static int? Int(SqlDataReader r, string column) =>
        r[column] is DBNull ? null : Convert.ToInt32(r[column], CultureInfo.InvariantCulture);

    private static DateTime? Date(SqlDataReader r, string column) =>
        r[column] is DBNull ? null : (DateTime)r[column];
}

/// <summary>
/// Remembers, per instance, whether the scheduling tables are readable, so a server that
/// refuses them is not re-probed (and does not log a fresh error) every poll.
/// </summary>
public sealed class TableAccessMemory
{
    /// <summary>How many reads to skip the tables after a denial before trying them again.</summary>
    public const int RetryEvery = 30;

    private readonly ConcurrentDictionary<string, int> _readsLeft =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether this poll should try the tables: when forced, on the first attempt, then once the countdown runs out.</summary>
    public bool ShouldTryTables(string instance, bool force) =>
        force
        || !_readsLeft.TryGetValue(instance, out var left)
        || _readsLeft.AddOrUpdate(instance, 0, (_, n) => n - 1) <= 0;

    /// <summary>
    /// A new denial restarts the countdown at its full length.
    /// </summary>
    public void TablesDenied(string instance) => _readsLeft[instance] = RetryEvery;

    /// <summary>The tables read fine, so a later denial is worth reporting again from scratch.</summary>
    public void TablesWorked(string instance) => _readsLeft.TryRemove(instance, out _);

    /// <summary>Whether the instance is currently sitting in the fallback.</summary>
    public bool InFallback(string instance) => _readsLeft.ContainsKey(instance);
}
