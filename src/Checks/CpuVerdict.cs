namespace MiteTec.Agent.Checks;

/// <summary>Whether a CPU kept its speed through a sustained load.</summary>
public static class CpuVerdict
{
    public const int SlowedBelow = 75;

    /// <summary>The speed at the end of a run as a percent of the speed early on, or 100 with too few samples.</summary>
    public static int HeldPercent(List<double> speeds)
    {
        if (speeds.Count < 10) return 100;
        // The early speed averages samples three to seven, skipping two warm-up samples. The late
        // speed averages the last six.
        var early = speeds.Skip(2).Take(5).Average();
        var late = speeds.Skip(speeds.Count - 6).Average();
        if (early <= 0) return 100;
        // The result is capped at 100. For example, 3.0 early and 2.1 late gives 70, which is
        // below 75, so it counts as slowed.
        return (int)Math.Round(Math.Min(late / early * 100, 100));
    }

    public static bool Slowed(int heldPercent) => heldPercent < SlowedBelow;

    public static string Text(int heldPercent) => Slowed(heldPercent)
        ? $"slowed to {heldPercent}% under load"
        : $"{heldPercent}% speed under load";
}
