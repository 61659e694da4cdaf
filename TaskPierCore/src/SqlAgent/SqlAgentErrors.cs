namespace TaskPier.Core.SqlAgent;

/// <summary>
/// Turns a failed msdb read into something worth putting in front of the person at the machine.
/// The common cases are configuration (a login that cannot read msdb, an encrypted connection
/// whose certificate is not trusted); a raw stack trace explains neither of them.
/// </summary>
public static class SqlAgentErrors
{
    /// <summary>
    /// <c>number</c> is <see cref="Microsoft.Data.SqlClient.SqlException.Number"/>, which is <c>0</c>
    /// for a client-side failure. A missing certificate is client-side, so it is matched on the
    /// wording the driver uses rather than on a number.
    /// </summary>
    public static string Describe(int number, string? message, string instance, string account)
    {
        // A null message is treated as empty so the matching below and the fallback text still
        // work.
        var text = (message ?? "").Trim();

        // Client-side failures have number 0. The driver reports these verbatim, including
        // the certificate one.
        if (text.Contains("certificate", StringComparison.OrdinalIgnoreCase))
        {
            return $"{instance}: the server's certificate is not trusted by this computer ({text}). " +
                   "Tick \"Trust server certificate\" for this instance, or install a certificate this computer trusts.";
        }

        switch (number)
        {
            // These permission errors end up here, including 229 once the procedure fallback also
            // fails.
            case 229:
            case 230:
            case 297:
            case 300:
                return $"{instance}: {account} may not read the SQL Agent job information ({text}). " +
                       "In msdb, add its user to the role SQLAgentReaderRole (read-only).";

            case 18456:
                return $"{instance}: SQL Server refused the login of {account}. " +
                       $"Add {account} as a Windows login on the instance, map it to a user in msdb and add that user to the msdb role SQLAgentReaderRole (read-only).";

            case 4060:
                return $"{instance}: {account} cannot open msdb ({text}). Map the login to a user in msdb and add it to SQLAgentReaderRole.";

            // -1, 2, 53, 26 and 40 cover network or instance-lookup failures; 10060, 10061 and
            // 11001 are socket errors for timeout, refusal and unknown host.
            case -1:
            case 2:
            case 53:
            case 10060:
            case 10061:
            case 11001:
            case 26:
            case 40:
                return $"{instance}: could not connect ({text}). Check the instance name, that SQL Server is running and accepts remote connections, and the firewall (TCP 1433 or the instance's port; UDP 1434 for a named instance through SQL Browser).";

            // -2 is the timeout number the client reports.
            case -2:
                return instance + ": the query timed out. The server may be very busy; raise the SQL command timeout on the Rules tab if this keeps happening.";
        }

        // Anything unmatched keeps the raw text and number, so no error is hidden.
        return $"{instance}: {text} (SQL error {number}).";
    }
}
