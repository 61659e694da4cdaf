namespace TaskPier.Core.SqlAgent;

/// <summary>
/// The text of the queries TaskPier runs against an instance. Read-only: only <c>SELECT</c>
/// and the <c>msdb.dbo</c> help procedures.
/// </summary>
public static class SqlAgentQueries
{
    /// <summary>Service state, engine edition, edition, UTC offset and login, all in one round trip.</summary>
    public const string ServerInfo = """
        SET NOCOUNT ON;
        DECLARE @agent nvarchar(60) = NULL;
        BEGIN TRY
            SELECT @agent = status_desc FROM sys.dm_server_services WHERE servicename LIKE N'SQL Server Agent%';
        END TRY
        BEGIN CATCH
            SET @agent = NULL;
        END CATCH;
        SELECT @agent AS agent_status,
               CAST(SERVERPROPERTY('EngineEdition') AS int) AS engine_edition,
               CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS edition,
               DATEPART(TZOFFSET, SYSDATETIMEOFFSET()) AS utc_offset_minutes,
               SUSER_SNAME() AS login_name;
        """;

    /// <summary>Jobs, their newest outcome, the live running session and the next scheduled fire.</summary>
    public const string JobsFromTables = """
        SET NOCOUNT ON;
        DECLARE @session int = (SELECT MAX(session_id) FROM msdb.dbo.syssessions);
        SELECT j.job_id, j.name, j.enabled, c.name AS category, SUSER_SNAME(j.owner_sid) AS owner_name, j.description,
               lr.run_status, lr.run_date, lr.run_time, lr.run_duration, lr.message,
               a.start_execution_date, a.stop_execution_date, a.next_scheduled_run_date,
               nr.next_run_key, ISNULL(sc.enabled_schedules, 0) AS enabled_schedules
        FROM msdb.dbo.sysjobs AS j
        LEFT JOIN msdb.dbo.syscategories AS c ON c.category_id = j.category_id
        OUTER APPLY (SELECT TOP (1) h.run_status, h.run_date, h.run_time, h.run_duration, h.message
                     FROM msdb.dbo.sysjobhistory AS h
                     WHERE h.job_id = j.job_id AND h.step_id = 0
                     ORDER BY h.instance_id DESC) AS lr
        OUTER APPLY (SELECT TOP (1) ja.start_execution_date, ja.stop_execution_date, ja.next_scheduled_run_date
                     FROM msdb.dbo.sysjobactivity AS ja
                     WHERE ja.job_id = j.job_id AND ja.session_id = @session
                     ORDER BY ja.run_requested_date DESC) AS a
        OUTER APPLY (SELECT MIN(CAST(js.next_run_date AS bigint) * 1000000 + js.next_run_time) AS next_run_key
                     FROM msdb.dbo.sysjobschedules AS js
                     JOIN msdb.dbo.sysschedules AS s ON s.schedule_id = js.schedule_id
                     WHERE js.job_id = j.job_id AND s.enabled = 1 AND js.next_run_date > 0) AS nr
        OUTER APPLY (SELECT COUNT(*) AS enabled_schedules
                     FROM msdb.dbo.sysjobschedules AS js2
                     JOIN msdb.dbo.sysschedules AS s2 ON s2.schedule_id = js2.schedule_id
                     WHERE js2.job_id = j.job_id AND s2.enabled = 1) AS sc;

        """;

    /// <summary>Finished job runs strictly past a remembered point, oldest first.</summary>
    public const string HistoryFromTables = """
        SELECT TOP (5000) h.instance_id, h.job_id, h.run_status, h.run_date, h.run_time, h.run_duration, h.message
        FROM msdb.dbo.sysjobhistory AS h
        WHERE h.step_id = 0 AND h.instance_id > @since AND h.run_date >= @fromDate
        ORDER BY h.instance_id;
        """;

    /// <summary>History per job, oldest first, step 0 kept in code.</summary>
    public const string HistoryFromProcedure = """
        EXEC msdb.dbo.sp_help_jobhistory @mode = N'FULL', @step_id = 0, @start_run_date = @from, @oldest_first = 1;
        """;

    /// <summary>
    /// How far back the procedure fallback asks for history on the first poll: no further
    /// than two days before today.
    /// </summary>
    public static DateTime ProcedureHistoryFrom(long since, DateTime historyFromLocal, DateTime today)
    {
        // Example: today 10 June with a history start of 1 June gives 8 June on the first poll.
        var backstop = today.Date.AddDays(-2);
        // With a remembered point the full window is used, because the reader filters out already
        // seen rows itself.
        return since > 0
            ? historyFromLocal.Date
            : (historyFromLocal.Date < backstop ? backstop : historyFromLocal.Date);
    }
}
