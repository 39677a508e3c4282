using MiteTec.Agent.Hardware;

namespace MiteTec.Agent.Checks;

/// <summary>How fast a charged battery drains under a light load, from live samples.</summary>
public static class BatteryDrain
{
    const int Seconds = 12;

    /// <summary>Average watts over a short run, sampled once a second. Only negative (discharging) rates count.</summary>
    public static double? Watts(Func<long?> readRateMw)
    {
        var rates = new List<long>();
        for (var s = 0; s < Seconds; s++)
        {
            var rate = readRateMw();
            // Null, zero and charging readings are dropped; discharge is stored as positive
            // milliwatts.
            if (rate is < 0) rates.Add(-rate.Value);
            Thread.Sleep(1000);
        }
        // Fewer than three discharging samples out of twelve gives no estimate.
        if (rates.Count < 3) return null;
        return Math.Round(rates.Average() / 1000.0, 1);
    }

    /// <summary>The hours a full charge would last at that rate.</summary>
    public static double? Hours(long fullChargeMwh, double? watts)
    {
        if (watts is null or <= 0.5 || fullChargeMwh <= 0) return null;
        // For example, 50000 mWh at 10 W gives 5.0 hours.
        return Math.Round(fullChargeMwh / 1000.0 / (double)watts, 1);
    }

    /// <summary>A battery that lasts under an hour and a half on a light load is not holding its charge.</summary>
    public static bool DrainsFast(double? hours) => hours is < 1.5;
}
