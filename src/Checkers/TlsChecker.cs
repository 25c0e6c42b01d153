/*
 * Opens a TCP connection and performs a TLS client handshake to grade the endpoint's certificate
 * and protocol as a tls CheckResult. The validation callback stores a certificate inspection in a
 * local variable that both the result path and the error path read. The timer covers both the
 * connect and the handshake.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using ApiConnectivityCheck.Models;
using ApiConnectivityCheck.Services;

namespace ApiConnectivityCheck.Checkers;

public sealed class TlsChecker
{
    public async Task<CheckResult> CheckAsync(EndpointConfig endpoint, AppConfig config, CancellationToken cancellationToken)
    {
        var host = endpoint.GetHost();
        var port = endpoint.GetPort();
        var sw = Stopwatch.StartNew();
        CertificateInspection? inspection = null;

        try
        {
            using var client = new TcpClient();
            // The handshake runs over this raw socket connection, so the HttpClient proxy settings
            // used by the http check do not apply here.
            await client.ConnectAsync(host, port, cancellationToken);

            await using var network = client.GetStream();
            // The false argument makes disposing the SslStream also dispose the network stream.
            // Returning false from the callback on any policy error aborts the handshake with an
            // exception.
            using var ssl = new SslStream(network, false, (_, cert, chain, errors) =>
            {
                inspection = CertificateInspector.Inspect(cert, chain, errors, config.SslInspectionKeywords);
                return errors == SslPolicyErrors.None;
            });

            // TargetHost sends the host name for SNI and is the name the certificate is checked
            // against.
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host
            }, cancellationToken);

            sw.Stop();
            return new CheckResult
            {
                CheckType = "tls",
                Result = inspection?.HasWarning ?? false ? ResultKind.Warn : ResultKind.Ok,
                Summary = inspection?.Summary ?? $"TLS接続OK ({ssl.SslProtocol})",
                Detail = $"Protocol: {ssl.SslProtocol}{Environment.NewLine}{inspection?.Detail}",
                ElapsedMs = sw.ElapsedMilliseconds,
                Metadata =
                {
                    ["host"] = host,
                    ["port"] = port.ToString(),
                    ["sslProtocol"] = ssl.SslProtocol.ToString()
                }
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            sw.Stop();
            return new CheckResult
            {
                CheckType = "tls",
                Result = ResultKind.Canceled,
                Summary = "キャンセルされました",
                Detail = "ユーザー操作によりチェックを中止しました。",
                ElapsedMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            // When the callback ran before the failure, for example on a rejected certificate, its
            // detail follows the exception message.
            var detail = inspection is null ? ex.Message : ex.Message + Environment.NewLine + inspection.Detail;
            return new CheckResult
            {
                CheckType = "tls",
                Result = ResultKind.Ng,
                Summary = "TLS接続NG",
                Detail = detail,
                Error = ex.ToString(),
                ElapsedMs = sw.ElapsedMilliseconds,
                Metadata = { ["host"] = host, ["port"] = port.ToString() }
            };
        }
    }
}
