/*
 * Each checker against this machine only: the name localhost, loopback listeners and servers that
 * the tests start themselves. Also the host and port rules of EndpointConfig that they rest on.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ApiConnectivityCheck.Checkers;
using ApiConnectivityCheck.Models;
using ApiConnectivityCheck.Services;

namespace ApiConnectivityCheck.Tests;

public class CheckerTests
{
    private static RunContext Context(AppConfig? config = null, bool sendIdentity = true) => new()
    {
        Config = config ?? new AppConfig(),
        Executor = new ExecutorInfo(),
        SettingsPath = "",
        OutputDirectory = "",
        SendDiagnosticIdentity = sendIdentity
    };

    [Fact]
    public void EndpointConfig_TakesHostAndPortFromUrlBeforeHostAndPort()
    {
        var both = new EndpointConfig { Url = "https://localhost/api", Host = "other", Port = 8443 };
        Assert.Equal("localhost", both.GetHost());
        Assert.Equal(443, both.GetPort());
        Assert.Equal(8443, new EndpointConfig { Host = "localhost", Port = 8443 }.GetPort());
        Assert.Equal(443, new EndpointConfig { Url = "https://localhost/" }.GetPort());
        Assert.Equal(80, new EndpointConfig { Url = "http://localhost/" }.GetPort());
        Assert.Equal(8080, new EndpointConfig { Url = "http://localhost:8080/" }.GetPort());
        var neither = new EndpointConfig();
        Assert.Equal("", neither.GetHost());
        Assert.Equal(0, neither.GetPort());
    }

    [Fact]
    public async Task Dns_GradesLookup()
    {
        var checker = new DnsChecker();
        Assert.Equal(ResultKind.Ok, (await checker.CheckAsync(new EndpointConfig { Host = "localhost" }, CancellationToken.None)).Result);
        Assert.Equal(ResultKind.Ng, (await checker.CheckAsync(new EndpointConfig { Host = new string('a', 256) }, CancellationToken.None)).Result);
        Assert.Equal(ResultKind.Canceled, (await checker.CheckAsync(new EndpointConfig { Host = "localhost" }, new CancellationToken(true))).Result);
    }

    [Fact]
    public async Task Tcp_OkWhileListeningAndNgOnceClosed()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var endpoint = new EndpointConfig { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };

        var open = await new TcpChecker().CheckAsync(endpoint, CancellationToken.None);
        listener.Stop();
        var closed = await new TcpChecker().CheckAsync(endpoint, CancellationToken.None);

        Assert.Equal(ResultKind.Ok, open.Result);
        Assert.Equal("127.0.0.1", open.Metadata["host"]);
        Assert.Equal(endpoint.Port.ToString(), open.Metadata["port"]);
        Assert.Equal(ResultKind.Ng, closed.Result);
    }

    [Fact]
    public async Task Tls_RejectsSelfSignedCertificateAndNamesItsIssuer()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Loopback Test Issuer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var ssl = new SslStream(client.GetStream());
            try
            {
                await ssl.AuthenticateAsServerAsync(certificate);
            }
            catch (Exception)
            {
                // The client aborts the handshake.
            }
        });
        var endpoint = new EndpointConfig { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };

        var result = await new TlsChecker().CheckAsync(endpoint, new AppConfig(), CancellationToken.None);
        await server;
        listener.Stop();

        Assert.Equal(ResultKind.Ng, result.Result);
        Assert.Contains("CN=Loopback Test Issuer", result.Detail);

        var inspection = CertificateInspector.Inspect(certificate, null, SslPolicyErrors.None, ["proxy", "test issuer"]);
        Assert.True(inspection.HasWarning);
        Assert.Contains("test issuer", inspection.Summary);
    }

    [Theory]
    [InlineData(404, new int[0], ResultKind.Ok)]
    [InlineData(500, new int[0], ResultKind.Ng)]
    [InlineData(407, new[] { 407 }, ResultKind.Ng)]
    public async Task Http_GradesStatusCode(int statusCode, int[] expected, ResultKind kind)
    {
        using var server = new LoopbackHttpServer(statusCode);
        var endpoint = new EndpointConfig { Url = server.Url, ExpectedStatusCodes = [.. expected] };

        var result = await new HttpChecker().CheckAsync(endpoint, Context(), CancellationToken.None);

        Assert.Equal(kind, result.Result);
        Assert.Equal(statusCode.ToString(), result.Metadata["statusCode"]);
    }

    [Fact]
    public async Task Http_SendsDiagnosticQueryAndHeadersOnlyWhenEnabled()
    {
        using var server = new LoopbackHttpServer(200);
        var endpoint = new EndpointConfig { Id = "api-1", Url = server.Url + "path?a=1" };
        var enabled = Context(new AppConfig { AppendDiagnosticQuery = true });

        await new HttpChecker().CheckAsync(endpoint, enabled, CancellationToken.None);
        await new HttpChecker().CheckAsync(endpoint, Context(sendIdentity: false), CancellationToken.None);

        var runId = enabled.RunId.ToString("N");
        Assert.StartsWith($"GET /path?a=1&diagRunId={runId} ", server.Requests[0]);
        Assert.Contains($"X-Diagnostic-Run-Id: {runId}", server.Requests[0]);
        Assert.Contains("X-Diagnostic-Endpoint-Id: api-1", server.Requests[0]);
        Assert.StartsWith("GET /path?a=1 ", server.Requests[1]);
        Assert.DoesNotContain("X-Diagnostic", server.Requests[1]);
    }
}
