using System.Text.Json.Nodes;

namespace MiteTec.Agent.Core;

/// <summary>
/// Turns the part names read by the scan into the lists of the inspection record, and
/// cleans up maker names that say nothing.
///
/// Naming the same model again raises its count rather than adding a second line.
/// </summary>
public static class PartNames
{
    /// <summary>
    /// Lists the part names so that each model appears once, in the order first seen. A model
    /// named more than once is prefixed with how many times it was named.
    /// </summary>
    public static JsonArray ToList(List<string> names)
    {
        var distinct = new List<string>();
        var counts = new Dictionary<string, int>();
        foreach (var name in names)
        {
            // Only the exact empty string is skipped, and it is neither listed nor counted.
            if (name == "") continue;                   // une fiche sans modèle lu ne nomme pas une pièce
            // Names match exactly and case-sensitively, so "ABC" and "abc" are listed apart.
            if (counts.ContainsKey(name)) counts[name]++;
            else { counts[name] = 1; distinct.Add(name); }
        }
        var list = new JsonArray();
        foreach (var n in distinct)
            list.Add(counts[n] > 1 ? $"{counts[n]} × {n}" : n);
        return list;
    }

    /// <summary>
    /// Leaves a real brand alone, and empties a value that says nothing. Windows writes
    /// "Undefined" as a board maker when no name is recorded — shown as it is, it tells
    /// the account holder nothing, which is exactly what an unnamed board means.
    /// </summary>
    public static string CleanBrand(string text)
    {
        var brand = text.Trim();
        // Checked after trimming, so " 0x10DE " is emptied too.
        if (brand.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return "";   // un identifiant, pas un fabricant
        if (brand.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || brand.Equals("Undefined", StringComparison.OrdinalIgnoreCase)) return "";
        // Fewer than four hex characters, such as "ABC", are kept.
        if (brand.Length >= 4 && brand.All(Uri.IsHexDigit)) return "";      // un identifiant PCI (10de), pas un fabricant
        return brand;
    }
}
