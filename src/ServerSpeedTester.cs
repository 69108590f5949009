/*
 * Probes servers concurrently over one shared HttpClient and returns the quickest.
 * TestCategoryAsync starts a ProbeAsync for each filtered entry and awaits them all; each probe
 * stores its milliseconds, or -1, in the entry's LastValidityPeriodTestTimeMS, and the selection
 * loop reads the current best entry's time back from there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// 服务器测速：同时探测一类服务器，选出最快的
/// </summary>
public static class ServerSpeedTester
{
    /// <summary>
    /// The client never times out on its own, so each probe's CancellationTokenSource alone bounds
    /// the wait.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// 同时探测 entries 中通过 filter 的服务器，返回最快有应答者在 entries 中的索引；没有符合条件或都无应答时返回 -1
    /// </summary>
    public static async Task<int> TestCategoryAsync(List<ServerEntry> entries, Func<ServerEntry, bool> filter, int testTimeoutSec, Action<string> onProgress)
    {
        var indices = Enumerable.Range(0, entries.Count).Where(i => filter(entries[i])).ToList();
        var times = await Task.WhenAll(indices.Select(i => ProbeAsync(entries[i], testTimeoutSec, onProgress)));

        int best = -1;
        for (int k = 0; k < indices.Count; k++)
        {
            // Strict less-than keeps the earlier entry on a tie. Example: filtered indices 0, 2, 3
            // with times 120, -1, 80 give best 0, then skip -1, then 80 < 120 gives 3.
            if (times[k] >= 0 && (best < 0 || times[k] < entries[best].LastValidityPeriodTestTimeMS))
                best = indices[k];
        }
        return best;
    }

    /// <summary>
    /// 向服务器根地址发一次请求，任何 HTTP 应答都算可达；返回耗时毫秒，不可达为 -1
    /// </summary>
    private static async Task<long> ProbeAsync(ServerEntry entry, int testTimeoutSec, Action<string> onProgress)
    {
        var root = SystemConfig.GetRoot(entry);
        var watch = Stopwatch.StartNew();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(testTimeoutSec));
            using var response = await Http.GetAsync(root + "/", cts.Token);
            // GetAsync waits for the whole response body by default, so the time includes
            // downloading the body.
            entry.LastValidityPeriodTestTimeMS = watch.ElapsedMilliseconds;
            onProgress?.Invoke($"{root} 应答 {(int)response.StatusCode}，耗时 {entry.LastValidityPeriodTestTimeMS} ms");
        }
        catch (Exception ex)
        {
            // A timeout arrives as a cancellation exception and is handled here like any other
            // failure.
            entry.LastValidityPeriodTestTimeMS = -1;
            onProgress?.Invoke($"{root} 不可达: {ex.Message}");
        }
        return entry.LastValidityPeriodTestTimeMS;
    }
}
