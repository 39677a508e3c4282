using System.Diagnostics;
using System.Text.Json.Nodes;
using MiteTec.Agent.Hardware;

namespace MiteTec.Agent.Checks;

/// <summary>Whether the processor keeps its speed with every core under load for half a minute, as a worn
/// cooler or dried paste would not let it.</summary>
public static class CpuCheck
{
    public static async Task<CheckResult> Run(CancellationToken cancel, LiveSamples live, Func<JsonObject, Task> progress)
    {
        var result = new CheckResult();
        var maxMhz = Wmi.Number(Wmi.First("SELECT MaxClockSpeed FROM Win32_Processor"), "MaxClockSpeed");
        live.Begin("cpu");
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var workers = BoardChecks.BurnEveryCore(stop.Token);
        var speeds = new List<double>();
        var watch = Stopwatch.StartNew();
        try
        {
            while (watch.Elapsed < TimeSpan.FromSeconds(30) && !cancel.IsCancellationRequested)
            {
                await Task.Delay(1000);
                // The processor's performance counter is a percent of its rated speed, over 100 while it boosts.
                var performance = Wmi.Number(Wmi.First(
                    "SELECT PercentProcessorPerformance FROM Win32_PerfFormattedData_Counters_ProcessorInformation WHERE Name = '_Total'"),
                    "PercentProcessorPerformance");
                var mhz = Math.Round(performance * maxMhz / 100.0);
                speeds.Add(mhz);
                live.Add(new JsonObject { ["t"] = (int)Math.Round(watch.Elapsed.TotalSeconds), ["mhz"] = mhz });
                await BoardChecks.SendProgress(watch, live, progress);
            }
        }
        finally
        {
            stop.Cancel();
            foreach (var thread in workers) thread.Join(2000);
        }

        var held = CpuVerdict.HeldPercent(speeds);
        result.Data["max_mhz"] = maxMhz;
        result.Data["full_load_seconds"] = (int)watch.Elapsed.TotalSeconds;
        result.Data["held_percent"] = held;
        result.Data["samples"] = live.Copy();
        live.End();
        if (CpuVerdict.Slowed(held)) result.Status = "warning";
        result.Summary = CpuVerdict.Text(held);
        return result;
    }
}
