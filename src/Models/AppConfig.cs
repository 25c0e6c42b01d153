/*
 * The root of the settings file: the profile name, the defaults that each endpoint may override,
 * the keywords that name SSL-inspecting proxies, and the endpoints to check in order.
 */
namespace ApiConnectivityCheck.Models;

public sealed class AppConfig
{
    public string ProfileName { get; set; } = "";

    public string DefaultHttpMethod { get; set; } = "GET";

    public bool FollowRedirects { get; set; }

    public bool AppendDiagnosticQuery { get; set; }

    public int TimeoutSeconds { get; set; } = 10;

    public List<string> SslInspectionKeywords { get; set; } = [];

    public List<EndpointConfig> Endpoints { get; set; } = [];
}
