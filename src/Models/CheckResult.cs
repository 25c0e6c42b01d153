/*
 * The outcome of one check of an endpoint: its type, grade, texts for the user, the error when one
 * was thrown, the time it took and key facts such as host and port in Metadata.
 */
namespace ApiConnectivityCheck.Models;

public sealed class CheckResult
{
    public string CheckType { get; set; } = "";

    public ResultKind Result { get; set; } = ResultKind.Pending;

    public string Summary { get; set; } = "";

    public string Detail { get; set; } = "";

    public string? Error { get; set; }

    public long ElapsedMs { get; set; }

    public Dictionary<string, string> Metadata { get; set; } = new();
}
