/*
 * A loopback HTTP receiver for webhook tests, plus a way to pick an unused port. The receiver
 * binds a free port and serves requests on a background task until it is closed. A test can read
 * the bodies received and change the status answered between requests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TaskPier.Core.Tests;

/// <summary>An HTTP receiver on loopback that records each request body and answers the given status.</summary>
public sealed class HookListener : IDisposable
{
    private readonly HttpListener _listener = new();
    public List<string> Bodies { get; } = new();
    public int Status { get; set; } = 200;
    public string Url { get; }

    public HookListener()
    {
        Url = $"http://127.0.0.1:{FreePort()}/hook/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The loop ends when GetContextAsync throws, which happens once Dispose closes the
        // listener.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch (Exception) { return; }
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    var body = await reader.ReadToEndAsync();
                    // The loop runs on a pool thread while the test reads Bodies, so the add is
                    // locked.
                    lock (Bodies) Bodies.Add(body);
                }
                // The body is recorded before the status is sent, so refused requests still count.
                // Status is read per request, so a change applies from the next request on.
                ctx.Response.StatusCode = Status;
                ctx.Response.Close();
            }
        });
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port. It is released at once so the caller can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
