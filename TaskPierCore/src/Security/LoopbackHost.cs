namespace TaskPier.Core.Security;

/// <summary>The loopback hosts a connection that came in on 127.0.0.1 may claim.</summary>
public static class LoopbackHost
{
    /// <summary>Whether <paramref name="hostHeader"/> names this machine on <paramref name="port"/>.</summary>
    /// <remarks>
    /// This guards against DNS rebinding: in a browser the Host header is the origin being scripted,
    /// so a page on <c>attacker.example</c> fails here.
    /// </remarks>
    public static bool IsAllowed(string? hostHeader, int port)
    {
        // A missing or blank Host header is always refused.
        if (string.IsNullOrWhiteSpace(hostHeader))
        {
            return false;
        }

        var host = hostHeader.Trim();
        // An exact match including the port is required, so "localhost" with no port or any other
        // port is refused; only the "localhost" name is compared case-insensitively.
        return string.Equals(host, $"localhost:{port}", StringComparison.OrdinalIgnoreCase)
               || host == $"127.0.0.1:{port}"
               || host == $"[::1]:{port}";
    }
}
