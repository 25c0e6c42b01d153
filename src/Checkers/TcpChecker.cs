/*
 * Tests whether a TCP connection to the endpoint's host and port can be opened, and reports it as
 * a tcp CheckResult. The connection closes as soon as it succeeds, because the client is disposed
 * on return. A connect failure gives Ng with the exception text, and cancellation by the caller's
 * token gives Canceled.
 */
using System.Diagnostics;
using System.Net.Sockets;
using ApiConnectivityCheck.Models;

namespace ApiConnectivityCheck.Checkers;

public sealed class TcpChecker
{
    public async Task<CheckResult> CheckAsync(EndpointConfig endpoint, CancellationToken cancellationToken)
    {
        var host = endpoint.GetHost();
        // GetPort falls back to 443 or 80 from the URL scheme, or to 0 when there is no URL and no
        // positive Port.
        var port = endpoint.GetPort();
        var sw = Stopwatch.StartNew();

        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cancellationToken);
            sw.Stop();

            return new CheckResult
            {
                CheckType = "tcp",
                Result = ResultKind.Ok,
                Summary = $"TCP接続OK ({host}:{port})",
                Detail = $"TCP接続に成功しました: {host}:{port}",
                ElapsedMs = sw.ElapsedMilliseconds,
                Metadata = { ["host"] = host, ["port"] = port.ToString() }
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            sw.Stop();
            return new CheckResult
            {
                CheckType = "tcp",
                Result = ResultKind.Canceled,
                Summary = "キャンセルされました",
                Detail = "ユーザー操作によりチェックを中止しました。",
                ElapsedMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            // Host and port are kept in the metadata on failure too, so the result still shows
            // which target was tried.
            sw.Stop();
            return new CheckResult
            {
                CheckType = "tcp",
                Result = ResultKind.Ng,
                Summary = $"TCP接続NG ({host}:{port})",
                Detail = ex.Message,
                Error = ex.ToString(),
                ElapsedMs = sw.ElapsedMilliseconds,
                Metadata = { ["host"] = host, ["port"] = port.ToString() }
            };
        }
    }
}
