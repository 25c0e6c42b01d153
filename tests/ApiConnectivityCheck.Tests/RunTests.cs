/*
 * The whole run as the console start does it, against loopback servers that the test starts: the
 * settings file in, the printed results and the report file out, and the usage error paths.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ApiConnectivityCheck.Tests;

public class RunTests
{
    [Fact]
    public async Task Run_WritesReportWithEachEndpointsChecks()
    {
        using var server = new LoopbackHttpServer(200);
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var directory = Directory.CreateTempSubdirectory().FullName;
        var settings = Path.Combine(directory, "settings.json");
        File.WriteAllText(settings, JsonSerializer.Serialize(new
        {
            profileName = "test",
            endpoints = new object[]
            {
                new { name = "http", url = server.Url, checks = new[] { "DNS", "tcp", "tls", "http" } },
                new { name = "closed", host = "127.0.0.1", port = closedPort, checks = new[] { "tcp", "ping" } },
                new { name = "silent", url = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/", timeoutSeconds = 1, checks = new[] { "http" } }
            }
        }));

        var exitCode = await Program.Main([settings, "--out", Path.Combine(directory, "out"), "--person", "担当者"]);
        silent.Stop();

        Assert.Equal(0, exitCode);
        var report = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(directory, "out")).Single())).RootElement;
        string[] Results(int index) => [.. report.GetProperty("Results")[index].GetProperty("Checks").EnumerateArray().Select(x => x.GetProperty("Result").GetString()!)];
        Assert.Equal(["Ok", "Ok", "Skipped", "Ok"], Results(0));
        Assert.Equal(["Ng", "Skipped"], Results(1));
        Assert.Equal(["Ng"], Results(2));
        Assert.Equal("Ng", report.GetProperty("Results")[1].GetProperty("OverallResult").GetString());
        Assert.Contains("タイムアウト", report.GetProperty("Results")[2].GetProperty("Summary").GetString());
        Assert.Equal("Ng", report.GetProperty("OverallResult").GetString());
        Assert.Equal("担当者", report.GetProperty("Executor").GetProperty("LorvofenPerson").GetString());
        Assert.Equal(server.Url, report.GetProperty("Results")[0].GetProperty("FinalRequestUri").GetString());
    }

    [Fact]
    public async Task Run_ExitsWithOneOnMissingOrBadSettings()
    {
        var bad = Path.GetTempFileName();
        File.WriteAllText(bad, "{");

        Assert.Equal(1, await Program.Main([]));
        Assert.Equal(1, await Program.Main([bad + ".missing"]));
        Assert.Equal(1, await Program.Main([bad]));
        Assert.Equal(1, await Program.Main([bad, "--unknown", "x"]));
    }
}
