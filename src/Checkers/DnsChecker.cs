/*
 * Resolves an endpoint's host name to its IP addresses and reports the outcome as a dns
 * CheckResult. The stopwatch times only the lookup. Any returned address counts as Ok, while an
 * empty list or a thrown error counts as Ng, and cancellation by the caller's token gives
 * Canceled.
 */
using System.Diagnostics;
using System.Net;
using ApiConnectivityCheck.Models;

namespace ApiConnectivityCheck.Checkers;

public sealed class DnsChecker
{
    public async Task<CheckResult> CheckAsync(EndpointConfig endpoint, CancellationToken cancellationToken)
    {
        var host = endpoint.GetHost();
        var sw = Stopwatch.StartNew();

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
            sw.Stop();

            if (addresses.Length == 0)
            {
                return new CheckResult
                {
                    CheckType = "dns",
                    Result = ResultKind.Ng,
                    Summary = "DNS解決結果なし",
                    Detail = $"ホスト {host} のIPアドレスを取得できませんでした。",
                    ElapsedMs = sw.ElapsedMilliseconds
                };
            }

            var addressText = string.Join(", ", addresses.Select(x => $"{x.AddressFamily}:{x}"));
            return new CheckResult
            {
                CheckType = "dns",
                Result = ResultKind.Ok,
                Summary = $"DNS解決OK ({addresses.Length}件)",
                Detail = addressText,
                ElapsedMs = sw.ElapsedMilliseconds,
                Metadata = { ["host"] = host, ["addresses"] = addressText }
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation triggered by the caller's token lands here. Any other
            // OperationCanceledException falls through to the general catch and is reported as Ng.
            return Canceled("dns", sw);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new CheckResult
            {
                CheckType = "dns",
                Result = ResultKind.Ng,
                Summary = "DNS解決NG",
                Detail = ex.Message,
                Error = ex.ToString(),
                ElapsedMs = sw.ElapsedMilliseconds,
                Metadata = { ["host"] = host }
            };
        }
    }

    /// <summary>
    /// Stops the timer and builds the canceled result for the given check type.
    /// </summary>
    private static CheckResult Canceled(string checkType, Stopwatch sw)
    {
        sw.Stop();
        return new CheckResult
        {
            CheckType = checkType,
            Result = ResultKind.Canceled,
            Summary = "キャンセルされました",
            Detail = "ユーザー操作によりチェックを中止しました。",
            ElapsedMs = sw.ElapsedMilliseconds
        };
    }
}
