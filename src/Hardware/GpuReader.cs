/*
 * Lists display adapters from Win32_VideoController as JSON objects, one for each adapter that
 * GpuChoice does not call virtual. Memory and output figures come from DXGI when an adapter of
 * exactly the same name is found there, and from the WMI row otherwise. The remaining fields are
 * formatted from the WMI row by small helpers. Find then looks up a card by that same name in the
 * list Read returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MiteTec.Agent.Core;

namespace MiteTec.Agent.Hardware;

/// <summary>
/// Every graphics adapter the computer reports, with its name, memory, driver, resolution
/// and refresh rate. Virtual adapters are left out.
/// </summary>
public static class GpuReader
{
    public static List<JsonObject> Read()
    {
        var cards = new List<JsonObject>();
        // DXGI is queried once, before the loop, and matched to each WMI row below.
        var dxgiAdapters = DxgiAdapters.Read();
        foreach (var row in Wmi.Query(
            "SELECT Name, AdapterCompatibility, VideoProcessor, AdapterDACType, AdapterRAM, DriverVersion, DriverDate, " +
            "CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate, MaxRefreshRate, CurrentBitsPerPixel, " +
            "PNPDeviceID, Status FROM Win32_VideoController",
            "root\\cimv2"))
        {
            var name = Wmi.Text(row, "Name");
            if (GpuChoice.IsVirtual(name)) continue;

            // Exact, case-sensitive name match; if two adapters share a name, both rows take the
            // first DXGI entry.
            var dxgi = dxgiAdapters.FirstOrDefault(item => item.Name == name);
            // Fallback figures: AdapterRAM in whole MB, no shared memory, total equal to
            // dedicated, and an adapter counted as driving a display when WMI reports a current
            // horizontal resolution.
            var dedicated = Wmi.Number(row, "AdapterRAM") / 1024 / 1024;
            var shared = 0L;
            var total = dedicated;
            var drawable = Wmi.Number(row, "CurrentHorizontalResolution") > 0;

            if (dxgi is not null)
            {
                dedicated = dxgi.DedicatedVideoMb;
                shared = dxgi.SharedSystemMb;
                // With DXGI, total adds dedicated video, dedicated system and shared system
                // memory: 8192 + 0 + 16304 gives 24496 MB, while vram_mb and shared_mb hold just
                // the first and last of these.
                total = dxgi.DedicatedVideoMb + dxgi.DedicatedSystemMb + dxgi.SharedSystemMb;
                // DXGI's output check replaces the resolution-based guess.
                drawable = dxgi.HasOutputs;
            }

            var displayType = drawable ? "full" : "render_only";

            cards.Add(new JsonObject
            {
                ["name"] = name,
                ["manufacturer"] = Wmi.Text(row, "AdapterCompatibility"),
                ["chip"] = Wmi.Text(row, "VideoProcessor"),
                ["dac"] = Wmi.Text(row, "AdapterDACType"),
                ["display_type"] = displayType,
                ["vram_mb"] = dedicated,
                ["shared_mb"] = shared,
                ["total_mb"] = total,
                ["driver_version"] = Wmi.Text(row, "DriverVersion"),
                ["driver_date"] = DriverDate(Wmi.Text(row, "DriverDate")),
                ["kind"] = GpuChoice.IsDedicated(name) ? "dedicated" : "integrated",
                ["resolution"] = Resolution(row),
                ["refresh_hz"] = Wmi.Number(row, "CurrentRefreshRate"),
                ["max_refresh_hz"] = Wmi.Number(row, "MaxRefreshRate"),
                ["pci_id"] = PciId(Wmi.Text(row, "PNPDeviceID")),
                ["windows_status"] = Wmi.Text(row, "Status"),
            });
        }
        return cards;
    }

    /// <summary>
    /// Turns the first eight characters into yyyy-MM-dd without checking that they are digits;
    /// shorter input gives an empty string.
    /// </summary>
    private static string DriverDate(string value)
    {
        // WMI sends 20240827000000.000000-000 : only the first eight digits are the date.
        return value.Length < 8 ? "" : $"{value[..4]}-{value.Substring(4, 2)}-{value.Substring(6, 2)}";
    }

    private static string Resolution(Dictionary<string, object?> row)
    {
        var width = Wmi.Number(row, "CurrentHorizontalResolution");
        var height = Wmi.Number(row, "CurrentVerticalResolution");
        // If either dimension is missing or zero, the result is an empty string.
        if (width <= 0 || height <= 0) return "";
        var text = $"{width} × {height}";
        // Example result: 1920 × 1080 · 32-bit; the bit depth is appended only when WMI reports
        // one above zero.
        if (Wmi.Number(row, "CurrentBitsPerPixel") > 0) text += $" · {Wmi.Number(row, "CurrentBitsPerPixel")}-bit";
        return text;
    }

    private static string PciId(string pnp)
    {
        // Reads the four-hex-digit vendor and device IDs from the PnP ID in any letter case:
        // VEN_abcd&DEV_12ef becomes ABCD:12EF, and an ID without both gives an empty string.
        var match = Regex.Match(pnp, @"VEN_([0-9A-F]{4})&DEV_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        return match.Success ? $"{match.Groups[1].Value.ToUpperInvariant()}:{match.Groups[2].Value.ToUpperInvariant()}" : "";
    }

    /// <summary>The card with the given adapter name, or null.</summary>
    public static JsonObject? Find(List<JsonObject> cards, string name)
    {
        // Linear scan that returns the first card whose name matches exactly; cards with no name
        // are passed over.
        foreach (var card in cards)
        {
            if (card["name"]?.GetValue<string>() == name) return card;
        }
        return null;
    }
}
