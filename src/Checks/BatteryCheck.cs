/*
 * Reads the battery once, copies its figures into the result, and adds the distrust flags only
 * when the health figure is not trusted. On battery power it then samples the drain on a pool
 * thread, streaming each sample to the live feed. It turns the measured watts into hours on a full
 * charge and fails the check when BatteryDrain calls that too short.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using MiteTec.Agent.Hardware;

namespace MiteTec.Agent.Checks;

/// <summary>What the battery has left: its capacity against design, its cycles and, unplugged, how long a full
/// charge lasts at the drain it shows now.</summary>
public static class BatteryCheck
{
    public static async Task<CheckResult> Run(CancellationToken cancel, LiveSamples live)
    {
        var battery = BatteryReader.Read();
        // Without a battery the check is skipped rather than failed, and nothing else is read.
        if (battery is null) return CheckResult.Skipped("no battery");

        var result = new CheckResult();
        result.Data["design_capacity_mwh"] = battery.DesignCapacity;
        result.Data["full_charge_capacity_mwh"] = battery.FullChargeCapacity;
        result.Data["cycle_count"] = battery.CycleCount;
        // Null when the gauge's figures would lie; the flags say which of them did.
        result.Data["health_percent"] = battery.HealthPercent;
        if (!battery.HealthIsTrusted)
        {
            result.Data["design_looks_impossible"] = battery.DesignLooksImpossible;
            result.Data["gauge_looks_reset"] = battery.GaugeLooksReset;
            result.Data["capacity_above_design"] = battery.CapacityAboveDesign;
        }
        result.Data["chemistry"] = battery.Chemistry;
        result.Data["maker"] = battery.Maker;
        result.Data["serial_number"] = battery.SerialNumber;
        result.Data["charge_percent"] = battery.ChargePercent;
        result.Data["ac_connected"] = battery.AcConnected;

        // Health always leads the summary, even when unknown, and the notes are joined at the end,
        // e.g. "87% health · 312 cycles · 4.5 h on a full charge".
        var notes = new List<string> { battery.HealthPercent is { } health ? $"{health}% health" : "health unknown" };
        if (battery.CycleCount is { } cycles) notes.Add($"{cycles} cycles");

        // The drain can only be seen while the laptop runs on its battery.
        if (!battery.AcConnected)
        {
            live.Begin("battery");
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // BatteryDrain calls this sampler repeatedly and gets its watts from the mW rates the
            // sampler returns.
            var watts = await Task.Run(() => BatteryDrain.Watts(() =>
            {
                // Throwing here is how a cancelled run stops the measurement; the exception leaves
                // Run through the await.
                cancel.ThrowIfCancellationRequested();
                var power = BatteryReader.ReadPower();
                // Each live point rounds the readings, e.g. 15400 mW to 15.4 W and 11850 mV to
                // 11.85 V; a missing reading becomes null, not zero.
                live.Add(new JsonObject
                {
                    ["t"] = (int)Math.Round(watch.Elapsed.TotalSeconds),
                    ["rate_w"] = power?.RateMw is { } rate ? Math.Round(rate / 1000.0, 1) : null,
                    ["volt"] = power?.VoltageMv is { } v ? Math.Round(v / 1000.0, 2) : null,
                });
                return power?.RateMw;
            }), cancel);
            live.End();
            var hours = BatteryDrain.Hours(battery.FullChargeCapacity, watts);
            result.Data["drain_watts"] = watts;
            result.Data["hours_on_full_charge"] = hours;
            // The invariant culture keeps the decimal point a dot whatever the system language, so
            // 4.46 gives "4.5 h on a full charge".
            if (hours is { } h) notes.Add(h.ToString("0.0", CultureInfo.InvariantCulture) + " h on a full charge");
            if (BatteryDrain.DrainsFast(hours)) result.Status = "failed";
        }
        result.Summary = string.Join(" · ", notes);
        return result;
    }
}
