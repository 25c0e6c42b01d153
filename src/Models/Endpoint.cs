/*
 * Describes one configured target and the outcome of checking it. EndpointConfig turns either a
 * URL or a separate host and port into the host, port and scheme facts the checkers use, and the
 * URL wins where both are set. EndpointResult gathers the per-check results for one endpoint and
 * lets callers look one up by its type.
 */
namespace ApiConnectivityCheck.Models;

public sealed class EndpointConfig
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Category { get; set; } = "";

    public string? Url { get; set; }

    public string? Host { get; set; }

    public int? Port { get; set; }

    public string? HttpMethod { get; set; }

    public bool? AppendDiagnosticQuery { get; set; }

    public int? TimeoutSeconds { get; set; }

    public List<string> Checks { get; set; } = [];

    public List<int> ExpectedStatusCodes { get; set; } = [];

    /// <summary>
    /// True only for an absolute URL whose scheme is http or https, compared case-insensitively. A
    /// null or relative Url gives false.
    /// </summary>
    public bool IsHttpEndpoint =>
        Uri.TryCreate(Url, UriKind.Absolute, out var uri) &&
        (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
         uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));

    public bool IsHttpsEndpoint =>
        Uri.TryCreate(Url, UriKind.Absolute, out var uri) &&
        uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

    public Uri? TryGetUri()
    {
        return Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? uri : null;
    }

    public string GetHost()
    {
        // The URL's host wins over Host. With neither set, the result is an empty string.
        return TryGetUri()?.Host ?? Host ?? "";
    }

    public int GetPort()
    {
        if (TryGetUri() is null && Port is > 0)
        {
            return Port.Value;
        }

        var uri = TryGetUri();
        if (uri is null)
        {
            return 0;
        }

        if (!uri.IsDefaultPort)
        {
            return uri.Port;
        }

        return uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? 443 : 80;
    }

    public string GetDisplayTarget()
    {
        return string.IsNullOrWhiteSpace(Url) ? $"{Host}:{Port}" : Url;
    }
}

public sealed class EndpointResult
{
    public EndpointConfig Endpoint { get; set; } = new();

    public ResultKind OverallResult { get; set; } = ResultKind.Pending;

    public string Summary { get; set; } = "";

    public List<CheckResult> Checks { get; set; } = [];

    public DateTimeOffset StartedAtUtc { get; set; }

    public DateTimeOffset CompletedAtUtc { get; set; }

    public long TotalElapsedMs { get; set; }

    public string? DiagnosticRequestUri { get; set; }

    public string? FinalRequestUri { get; set; }

    /// <summary>
    /// Returns the first check whose type matches case-insensitively, or null when none does.
    /// </summary>
    public CheckResult? FindCheck(string checkType)
    {
        return Checks.FirstOrDefault(x => x.CheckType.Equals(checkType, StringComparison.OrdinalIgnoreCase));
    }
}
