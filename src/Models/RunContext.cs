/*
 * Carries the inputs of one run and the report it produces. RunContext must be built with its
 * config, executor details, settings path and output directory. Each new instance gets its own run
 * id and a start time taken when it is constructed. RunReport holds the collected endpoint results
 * along with environment facts. EnvironmentSnapshot records the machine state and keeps proxy
 * variables under case-insensitive keys, so names that differ only in case share one entry.
 */
namespace ApiConnectivityCheck.Models;

public sealed class RunContext
{
    public required AppConfig Config { get; init; }

    public required ExecutorInfo Executor { get; init; }

    public required string SettingsPath { get; init; }

    public required string OutputDirectory { get; init; }

    public Guid RunId { get; init; } = Guid.NewGuid();

    public DateTimeOffset StartedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public bool SendDiagnosticIdentity { get; init; } = true;
}

public sealed class RunReport
{
    public Guid RunId { get; set; }

    public string ToolVersion { get; set; } = "";

    public DateTimeOffset StartedAtUtc { get; set; }

    public DateTimeOffset CompletedAtUtc { get; set; }

    public ResultKind OverallResult { get; set; } = ResultKind.Pending;

    public string ProfileName { get; set; } = "";

    public ExecutorInfo Executor { get; set; } = new();

    public bool RedactTargetsInReport { get; set; }

    public EnvironmentSnapshot Environment { get; set; } = new();

    public string SettingsPath { get; set; } = "";

    public List<EndpointResult> Results { get; set; } = [];
}

public sealed class EnvironmentSnapshot
{
    public string MachineName { get; set; } = "";

    public string UserName { get; set; } = "";

    public string OsVersion { get; set; } = "";

    public string ProcessArchitecture { get; set; } = "";

    public string TimeZone { get; set; } = "";

    public string CurrentDirectory { get; set; } = "";

    public Dictionary<string, string> ProxyEnvironmentVariables { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
