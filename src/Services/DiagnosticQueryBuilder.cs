/*
 * Marks an HTTP check's request with the run it belongs to, so the server side can find it in its
 * logs. BuildUri adds diagRunId to the query when the endpoint, or else the config, asks for it,
 * keeping any query already there. ApplyHeaders adds the run id and the endpoint id as headers
 * unless the run context turns the diagnostic identity off.
 */
using ApiConnectivityCheck.Models;

namespace ApiConnectivityCheck.Services;

public sealed class DiagnosticQueryBuilder
{
    public Uri BuildUri(Uri baseUri, EndpointConfig endpoint, RunContext context)
    {
        if (!(endpoint.AppendDiagnosticQuery ?? context.Config.AppendDiagnosticQuery))
        {
            return baseUri;
        }

        var builder = new UriBuilder(baseUri);
        var query = builder.Query.TrimStart('?');
        builder.Query = (query.Length == 0 ? "" : query + "&") + $"diagRunId={context.RunId:N}";
        return builder.Uri;
    }

    public void ApplyHeaders(HttpRequestMessage request, EndpointConfig endpoint, RunContext context)
    {
        if (!context.SendDiagnosticIdentity)
        {
            return;
        }

        request.Headers.Add("X-Diagnostic-Run-Id", context.RunId.ToString("N"));
        if (!string.IsNullOrWhiteSpace(endpoint.Id))
        {
            request.Headers.Add("X-Diagnostic-Endpoint-Id", endpoint.Id);
        }
    }
}
