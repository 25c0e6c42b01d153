/*
 * Console start: reads the settings file named by the first argument, runs its checks with the
 * executor details given as options, prints each endpoint's and each check's result, and writes
 * the run report into the output directory. Ctrl+C cancels the checks not yet done; the report is
 * still written. A missing argument or an unreadable settings file exits with 1.
 */
using System.Text.Json;
using ApiConnectivityCheck.Models;
using ApiConnectivityCheck.Services;

namespace ApiConnectivityCheck;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var options = new Dictionary<string, string>
        {
            ["--out"] = "reports", ["--customer"] = "", ["--contact"] = "", ["--person"] = "", ["--memo"] = ""
        };
        var valid = args.Length % 2 == 1;
        for (var i = 1; valid && i < args.Length; i += 2)
        {
            valid = options.ContainsKey(args[i]);
            options[args[i]] = args[i + 1];
        }

        if (!valid)
        {
            Console.Error.WriteLine("使い方: ApiConnectivityCheck <settings.json> [--out DIR] [--customer NAME] [--contact NAME] [--person NAME] [--memo TEXT]");
            return 1;
        }

        AppConfig config;
        try
        {
            config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(args[0]), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new JsonException("設定が空です。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Console.Error.WriteLine($"設定ファイルを読み込めません: {args[0]}: {ex.Message}");
            return 1;
        }

        var context = new RunContext
        {
            Config = config,
            Executor = new ExecutorInfo
            {
                CustomerName = options["--customer"],
                CustomerContactName = options["--contact"],
                LorvofenPerson = options["--person"],
                Memo = options["--memo"]
            },
            SettingsPath = Path.GetFullPath(args[0]),
            OutputDirectory = options["--out"]
        };

        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += onCancel;
        var report = await new ConnectivityCheckRunner().RunAsync(context, cancellation.Token);
        Console.CancelKeyPress -= onCancel;

        foreach (var result in report.Results)
        {
            Console.WriteLine($"[{result.OverallResult}] {result.Endpoint.Name} {result.Endpoint.GetDisplayTarget()} {result.Summary}");
            foreach (var check in result.Checks)
            {
                Console.WriteLine($"    {check.CheckType}: {check.Result} ({check.ElapsedMs} ms) {check.Summary}");
            }
        }

        Console.WriteLine($"レポート: {ConnectivityCheckRunner.WriteReport(report, context.OutputDirectory)}");
        return 0;
    }
}
