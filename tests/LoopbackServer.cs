/*
 * Serves an in-memory map of URL paths to bytes over HTTP on a loopback port, so tests can publish
 * manifests, files and news without a real server. The constructor picks a port, starts the
 * listener and leaves a background loop answering requests until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace TelreMex.Tests;

/// <summary>Serves fixed bytes by path on 127.0.0.1 until disposed; an unknown path answers 404.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public Dictionary<string, byte[]> Files { get; } = new();
    public string Url { get; }

    public LoopbackServer()
    {
        // Port 0 lets the OS choose a free port; the probe is stopped at once so the HttpListener
        // can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes GetContextAsync throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
