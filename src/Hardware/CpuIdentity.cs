using System.Runtime.Intrinsics.X86;
using System.Text;

namespace MiteTec.Agent.Hardware;

/// <summary>The real CPU name, read off the chip itself.</summary>
public static class CpuIdentity
{
    /// <summary>
    /// This leaf returns in EAX the highest extended leaf the chip supports.
    /// </summary>
    const uint HighestExtendedLeaf = 0x80000000;
    /// <summary>
    /// The name leaves run from 0x80000002 to 0x80000004, giving 3 × 16 = 48 bytes.
    /// </summary>
    const uint FirstNameLeaf = HighestExtendedLeaf + 2;
    const uint LastNameLeaf = HighestExtendedLeaf + 4;

    /// <summary>The name the chip reports about itself.</summary>
    /// <remarks>
    /// Reading is one CPUID call per leaf. The brand string lives in three extended leaves,
    /// sixteen bytes each, and reads as text from the first byte of EAX. A processor that is not
    /// x86, or has no such leaf, reads as an empty name, and the caller keeps whatever its own
    /// source said.
    /// </remarks>
    public static string RealName()
    {
        if (!X86Base.IsSupported) return "";
        // The cast to uint makes the comparison unsigned.
        if ((uint)X86Base.CpuId(unchecked((int)HighestExtendedLeaf), 0).Eax < LastNameLeaf) return "";

        var name = new List<byte>();
        for (uint leaf = FirstNameLeaf; leaf <= LastNameLeaf; leaf++)
        {
            var (a, b, c, d) = X86Base.CpuId((int)leaf, 0);
            // Bytes go in register order EAX, EBX, ECX, EDX, each little-endian.
            name.AddRange(BitConverter.GetBytes(a));
            name.AddRange(BitConverter.GetBytes(b));
            name.AddRange(BitConverter.GetBytes(c));
            name.AddRange(BitConverter.GetBytes(d));
        }
        // NULs are removed and runs of spaces collapse to single spaces, so padding in the 48
        // bytes does not reach the name.
        return Simple(Encoding.ASCII.GetString(name.ToArray()).Replace("\0", ""));
    }

    /// <returns>The chip's own name, or Windows's when the chip does not record one.</returns>
    public static string NameToShow(string windowsName)
    {
        string chip = RealName();
        return chip == "" ? windowsName : chip;
    }

    /// <summary>Whether two names for the same chip disagree.</summary>
    /// <remarks>
    /// Spacing and letter case do not count as a disagreement; an empty name never disagrees.
    /// </remarks>
    public static bool NameWasChanged(string windowsName, string realName)
    {
        if (windowsName == "" || realName == "") return false;
        return !string.Equals(Simple(windowsName), Simple(realName), StringComparison.OrdinalIgnoreCase);
    }

    static string Simple(string name)
    {
        // Only spaces are split on. Tabs or other whitespace would still count as a difference.
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", words);
    }
}
