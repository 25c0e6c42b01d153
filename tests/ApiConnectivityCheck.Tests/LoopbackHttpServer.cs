/*
 * A loopback HTTP server for the tests: it answers every request with one status code and keeps
 * the request line and headers of each request it received.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ApiConnectivityCheck.Tests;

/// <summary>
/// The constructor starts the listener and an unawaited serve loop, so Url works at once; the loop
/// serves one connection at a time and ends when Dispose stops the listener and the pending accept
/// throws.
/// </summary>
internal sealed class LoopbackHttpServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which Url reads back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public LoopbackHttpServer(int statusCode)
    {
        _listener.Start();
        _ = ServeAsync(statusCode);
    }

    public List<string> Requests { get; } = [];

    public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";

    private async Task ServeAsync(int statusCode)
    {
        try
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, leaveOpen: true);
                var request = new StringBuilder();
                // Reading stops at the blank line ending the headers, or at end of stream; any
                // body is left unread.
                for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                {
                    request.AppendLine(line);
                }

                // Callers may read Requests while this loop adds to it.
                lock (Requests)
                {
                    Requests.Add(request.ToString());
                }

                // Connection: close and an empty body make each connection carry exactly one
                // request.
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {statusCode} Test\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or IOException)
        {
            // The listener was stopped.
        }
    }

    public void Dispose() => _listener.Stop();
}
