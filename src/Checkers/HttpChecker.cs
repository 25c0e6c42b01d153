/*
 * Sends one HTTP request to an endpoint's URL and grades the reply as an http CheckResult.
 * DiagnosticQueryBuilder shapes the request URI and headers from the run context. A fresh handler
 * and client are built for each call, and they follow redirects as the config says. The TLS
 * validation callback stores a certificate inspection in a local variable that both the success
 * path and the failure path read. The status code is matched against an expected set, a
 * proxy-authentication reply then forces Ng, and a certificate warning can lower Ok to Warn.
 */
using System.Diagnostics;
using System.Net;
using ApiConnectivityCheck.Models;
using ApiConnectivityCheck.Services;

namespace ApiConnectivityCheck.Checkers;

public sealed class HttpChecker
{
    private readonly DiagnosticQueryBuilder _diagnosticQueryBuilder = new();

    public async Task<CheckResult> CheckAsync(EndpointConfig endpoint, RunContext context, CancellationToken cancellationToken)
    {
        // A URL that isn't absolute throws here, before the try block, so the exception reaches
        // the caller instead of becoming an Ng result.
        var baseUri = endpoint.TryGetUri() ?? throw new InvalidOperationException("HTTPチェックにはurlが必要です。");
        var requestUri = _diagnosticQueryBuilder.BuildUri(baseUri, endpoint, context);
        var sw = Stopwatch.StartNew();
        CertificateInspection? inspection = null;

        try
        {
            using var handler = new SocketsHttpHandler
            {
                UseProxy = true,
                AllowAutoRedirect = context.Config.FollowRedirects,
                SslOptions = new System.Net.Security.SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (_, cert, chain, errors) =>
                    {
                        // This runs only during a TLS handshake, so for plain http the inspection
                        // stays null. Returning false on any policy error makes SendAsync throw,
                        // and the catch below then appends the captured detail.
                        inspection = CertificateInspector.Inspect(cert, chain, errors, context.Config.SslInspectionKeywords);
                        return errors == System.Net.Security.SslPolicyErrors.None;
                    }
                }
            };

            using var client = new HttpClient(handler);
            // The client never times out on its own, so only the cancellation token stops a slow
            // request.
            client.Timeout = Timeout.InfiniteTimeSpan;

            using var request = new HttpRequestMessage(CreateMethod(endpoint, context.Config), requestUri);
            _diagnosticQueryBuilder.ApplyHeaders(request, endpoint, context);

            // ResponseHeadersRead returns as soon as the headers arrive, so the timing covers the
            // request up to the headers and not the body.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            sw.Stop();

            // With no configured codes, the default set treats 200, 204, 301, 302, 400, 401, 403
            // and 404 as reachable. For example, 404 gives Ok and 500 gives Ng.
            var expected = endpoint.ExpectedStatusCodes.Count == 0
                ? new HashSet<int> { 200, 204, 301, 302, 400, 401, 403, 404 }
                : endpoint.ExpectedStatusCodes.ToHashSet();

            var statusCode = (int)response.StatusCode;
            var result = expected.Contains(statusCode) ? ResultKind.Ok : ResultKind.Ng;

            // A 407 reply is Ng even when it is listed in ExpectedStatusCodes, because this check
            // comes after the set lookup.
            if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                result = ResultKind.Ng;
            }

            if (result == ResultKind.Ok && (inspection?.HasWarning ?? false))
            {
                result = ResultKind.Warn;
            }

            // After followed redirects, the response's request URI can differ from requestUri. If
            // it is missing, the URI that was sent is used.
            var finalUri = response.RequestMessage?.RequestUri?.ToString() ?? requestUri.ToString();
            var headerSummary = GetHeaderSummary(response);

            return new CheckResult
            {
                CheckType = "http",
                Result = result,
                Summary = $"HTTP {statusCode} {response.StatusCode}",
                Detail = string.Join(Environment.NewLine, new[]
                {
                    $"RequestUri: {requestUri}",
                    $"FinalUri: {finalUri}",
                    $"Status: {statusCode} {response.StatusCode}",
                    $"Version: {response.Version}",
                    headerSummary,
                    inspection?.Detail ?? ""
                }.Where(x => !string.IsNullOrWhiteSpace(x))),
                ElapsedMs = sw.ElapsedMilliseconds,
                Metadata =
                {
                    ["requestUri"] = requestUri.ToString(),
                    ["finalUri"] = finalUri,
                    ["statusCode"] = statusCode.ToString(),
                    ["httpVersion"] = response.Version.ToString()
                }
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            sw.Stop();
            return new CheckResult
            {
                CheckType = "http",
                Result = ResultKind.Canceled,
                Summary = "キャンセルされました",
                Detail = "ユーザー操作によりチェックを中止しました。",
                ElapsedMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new CheckResult
            {
                CheckType = "http",
                Result = ResultKind.Ng,
                Summary = "HTTP疎通NG",
                Detail = inspection is null ? ex.Message : ex.Message + Environment.NewLine + inspection.Detail,
                Error = ex.ToString(),
                ElapsedMs = sw.ElapsedMilliseconds,
                Metadata = { ["requestUri"] = requestUri.ToString() }
            };
        }
    }

    private static HttpMethod CreateMethod(EndpointConfig endpoint, AppConfig config)
    {
        // Only HEAD, in any letter case, maps to HEAD. Every other value, including POST, sends
        // GET.
        var value = endpoint.HttpMethod ?? config.DefaultHttpMethod;
        return value.Equals("HEAD", StringComparison.OrdinalIgnoreCase) ? HttpMethod.Head : HttpMethod.Get;
    }

    private static string GetHeaderSummary(HttpResponseMessage response)
    {
        var headerNames = new[] { "Server", "Date", "Location", "Via", "WWW-Authenticate" };
        var values = new List<string>();

        foreach (var name in headerNames)
        {
            // Content headers are searched when the response headers lack the name, and multiple
            // values are joined with "; ".
            if (response.Headers.TryGetValues(name, out var headerValues) || response.Content.Headers.TryGetValues(name, out headerValues))
            {
                values.Add($"{name}: {string.Join("; ", headerValues)}");
            }
        }

        return values.Count == 0 ? "" : string.Join(Environment.NewLine, values);
    }
}
