using System.Text.RegularExpressions;

namespace MiteTec.Agent.Core;

public static class GpuChoice
{
    private static readonly string[] VirtualWords =
        ["basic", "remote", "virtual", "vmware", "parallels", "citrix", "microsoft hyper-v"];

    private static readonly string[] DedicatedWords =
        ["nvidia", "geforce", "quadro", "radeon rx", "radeon pro", "firepro"];

    public static bool IsVirtual(string name) =>
        VirtualWords.Any(name.ToLowerInvariant().Contains);

    public static bool IsDedicated(string name)
    {
        var lower = name.ToLowerInvariant();
        if (DedicatedWords.Any(lower.Contains)) return true;
        // Any Intel Arc (Iris Xe excluded by the literal) and Radeon HD/M-line mobile.
        return Regex.IsMatch(lower, @"\barc(\(tm\))?\s+(pro\s+)?[ab]\d{3}")
            || Regex.IsMatch(lower, @"radeon.*\b(r[5-9]\s*m\d{3}|hd\s*\d{4}m?|\d{3}x?)\b");
    }

    /// <summary>
    /// Dedicated adapters first, then integrated. Virtual adapters (RDP, VMware, …) don't count at all,
    /// so a remote machine shows no GPU rather than "Microsoft Remote Display Adapter".
    /// </summary>
    public static List<string> Ordered(IEnumerable<string> names)
    {
        var dedicated = new List<string>();
        var integrated = new List<string>();
        foreach (var name in names)
        {
            // Empty names are skipped along with virtual ones.
            if (name == "" || IsVirtual(name)) continue;
            (IsDedicated(name) ? dedicated : integrated).Add(name);
        }
        // Dedicated adapters keep their input order, and integrated ones follow in theirs.
        dedicated.AddRange(integrated);
        return dedicated;
    }

    /// <summary>
    /// The real card when there is one; otherwise what was reported at all — a virtual
    /// display adapter is still better than nothing.
    /// </summary>
    public static string Pick(IEnumerable<string> names)
    {
        var all = names.ToList();
        var ordered = Ordered(all);
        if (ordered.Count > 0) return ordered[0];
        // Falls back to the first non-empty name even if virtual. Returns "" when nothing usable
        // was reported.
        return all.FirstOrDefault(name => name != "") ?? "";
    }
}
