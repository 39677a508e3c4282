/*
 * Builds a JSON snapshot of current GPU activity from Windows performance counters, then lets
 * nvidia-smi add or override fields when it is installed. Read fills load from the busiest
 * adapter's summed 3D engine share and memory_mb from the largest dedicated-memory usage. It
 * leaves either key out when the counters give nothing. AddNvidia runs last, so its load value
 * replaces the counter-based one. Every source is optional, so the result may be an empty object.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace MiteTec.Agent.Hardware;

/// <summary>
/// What the graphics processor is doing right now, or nothing when the computer does not say.
/// </summary>
public static class GpuLoad
{
    /// <summary>
    /// Only the copy in the Windows system directory is looked for; no PATH search happens.
    /// </summary>
    private static readonly string NvidiaTool = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");

    public static JsonObject Read()
    {
        var answer = new JsonObject();
        var load = EngineLoad();
        // Summed per-process shares can pass 100, so the value is capped before rounding: 60 plus
        // 55 on one adapter is reported as 100.
        if (load >= 0) answer["load"] = System.Math.Round(System.Math.Min(load, 100));
        var memory = DedicatedMemoryMb();
        if (memory > 0) answer["memory_mb"] = memory;
        // Must stay after the counter fields so that nvidia-smi's utilization overwrites the load
        // set above.
        AddNvidia(answer);
        return answer;
    }

    /// <summary>
    /// The 3D load of the busiest adapter. Windows keeps one counter per process and engine,
    /// named <c>pid_..._luid_0x..._phys_..._engtype_3D</c>, so the shares are summed per LUID.
    /// </summary>
    private static double EngineLoad()
    {
        var loadPerAdapter = new System.Collections.Generic.Dictionary<string, double>();
        foreach (var row in Wmi.Query(
            "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine",
            "root\\cimv2"))
        {
            var name = Wmi.Text(row, "Name");
            // Only 3D engine rows count; rows for any other engine type are ignored.
            if (!name.Contains("engtype_3D", System.StringComparison.OrdinalIgnoreCase)) continue;
            var phys = name.IndexOf("_phys", System.StringComparison.OrdinalIgnoreCase);
            var luid = name.IndexOf("luid_", System.StringComparison.OrdinalIgnoreCase);
            // The key runs from "luid_" up to "_phys":
            // pid_42_luid_0x0_0x1A2B_phys_0_eng_0_engtype_3D gives luid_0x0_0x1A2B. Names missing
            // either marker, or with _phys before luid_, all pool under the key "all".
            var owner = luid >= 0 && phys > luid ? name[luid..phys] : "all";
            // TryGetValue leaves sum at 0 for a new key, so the first row starts the total.
            loadPerAdapter.TryGetValue(owner, out var sum);
            loadPerAdapter[owner] = sum + Wmi.Number(row, "UtilizationPercentage");
        }
        // -1 signals that no rows matched, so Read leaves load out; otherwise the highest
        // per-adapter total wins.
        return loadPerAdapter.Count == 0 ? -1 : loadPerAdapter.Values.Max();
    }

    /// <summary>
    /// Dedicated memory in use on the adapter that uses the most.
    /// </summary>
    private static long DedicatedMemoryMb()
    {
        long bytes = 0;
        foreach (var row in Wmi.Query(
            "SELECT DedicatedUsage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUAdapterMemory",
            "root\\cimv2"))
        {
            // The largest single row is kept, not a sum across adapters.
            bytes = System.Math.Max(bytes, Wmi.Number(row, "DedicatedUsage"));
        }
        // Truncates to whole megabytes; no rows gives 0, which Read treats as absent.
        return bytes / 1024 / 1024;
    }

    private static void AddNvidia(JsonObject answer)
    {
        if (!File.Exists(NvidiaTool)) return;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(NvidiaTool,
                "--query-gpu=temperature.gpu,utilization.gpu,clocks.gr,power.draw --format=csv,noheader,nounits")
            { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true });
            // Process.Start can return null when no new process was started.
            if (process is null) return;
            // Only the first output line is read, so only the first GPU nvidia-smi lists is
            // reported. ReadLine blocks until that line or the end of output, so the 3000 ms wait
            // below only bounds the time after it.
            var line = process.StandardOutput.ReadLine() ?? "";
            process.WaitForExit(3000);
            var parts = line.Split(',');
            // Fewer than four comma-separated fields means output in another shape, and nothing is
            // added.
            if (parts.Length < 4) return;
            // Each field parses on its own with the invariant culture, so a value that is not a
            // number leaves just that key unset. For example, "65, 40, 1530, 85.23" gives temp 65,
            // load 40, clock_mhz 1530 and power_w 85.2.
            if (double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var temperature))
                answer["temp"] = System.Math.Round(temperature);
            if (double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var load))
                answer["load"] = System.Math.Round(load);
            if (double.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var clock))
                answer["clock_mhz"] = System.Math.Round(clock);
            if (double.TryParse(parts[3].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var power))
                answer["power_w"] = System.Math.Round(power, 1);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException) { }
    }
}
