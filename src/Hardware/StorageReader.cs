/*
 * Lists the computer's non-USB physical drives from the Windows storage WMI namespace. Read
 * queries MSFT_PhysicalDisk and turns numeric media, bus and health codes into names through the
 * lookup tables. ReadCounters then fills wear, temperature, power-on hours and uncorrected read
 * errors from the first related reliability counter. A failure while enumerating ends the scan and
 * returns the drives found so far; a missing counter leaves those fields null.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace MiteTec.Agent.Hardware;

/// <summary>
/// One physical drive. Wear and temperature are not properties of the drive but of the
/// reliability counters Windows keeps for it, which is why they are fetched separately.
/// </summary>
public sealed class DiskInfo
{
    public string Model { get; init; } = "";
    public string MediaType { get; init; } = "";
    public string Bus { get; init; } = "";
    public long SizeGb { get; init; }
    /// <summary>
    /// These stay null unless ReadCounters finds a counter carrying the value; they are assigned
    /// after construction, so they use set rather than init.
    /// </summary>
    public int? Wear { get; set; }
    public int? Temperature { get; set; }
    public long? PowerOnHours { get; set; }
    public long? ReadErrors { get; set; }
    public string HealthStatus { get; init; } = "";
}

public static class StorageReader
{
    private const string Scope = @"root\Microsoft\Windows\Storage";
    /// <summary>
    /// Read skips drives with this bus code.
    /// </summary>
    private const long BusUsb = 7;

    /// <summary>
    /// Name shows codes missing from these tables as their number, and a missing code as Unknown.
    /// </summary>
    private static readonly Dictionary<long, string> MediaTypes = new()
    {
        [0] = "Unspecified", [3] = "HDD", [4] = "SSD", [5] = "SCM",
    };
    private static readonly Dictionary<long, string> BusTypes = new()
    {
        [1] = "SCSI", [3] = "ATA", [7] = "USB", [8] = "RAID", [10] = "SAS",
        [11] = "SATA", [12] = "SD", [13] = "MMC", [17] = "NVMe",
    };
    private static readonly Dictionary<long, string> HealthStates = new()
    {
        [0] = "Healthy", [1] = "Warning", [2] = "Unhealthy", [5] = "Unknown",
    };

    public static List<DiskInfo> Read()
    {
        var list = new List<DiskInfo>();
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope, "SELECT * FROM MSFT_PhysicalDisk");
            foreach (ManagementObject disk in searcher.Get())
            {
                var bus = Number(disk, "BusType") ?? 0;
                if (bus == BusUsb) continue;

                // SizeGb divides bytes by 2^30 and rounds: 500107862016 bytes is about 465.76 and
                // is reported as 466; a missing size gives 0.
                var info = new DiskInfo
                {
                    Model = (disk["FriendlyName"]?.ToString() ?? "").Trim(),
                    MediaType = Name(MediaTypes, Number(disk, "MediaType")),
                    Bus = Name(BusTypes, bus),
                    SizeGb = (long)Math.Round((Number(disk, "Size") ?? 0) / 1073741824.0),
                    HealthStatus = Name(HealthStates, Number(disk, "HealthStatus")),
                };
                // Counters are read per disk after the record is built, so a failure there leaves
                // only those fields null.
                ReadCounters(disk, info);
                list.Add(info);
            }
        }
        catch (Exception) { }
        return list;
    }

    private static void ReadCounters(ManagementObject disk, DiskInfo info)
    {
        try
        {
            // Only the first related counter is used; the return stops the loop after it.
            foreach (ManagementBaseObject counter in disk.GetRelated("MSFT_StorageReliabilityCounter"))
            {
                // The long values are cast to int? without overflow checking; a missing value
                // stays null.
                info.Wear = (int?)Number(counter, "Wear");
                info.Temperature = (int?)Number(counter, "Temperature");
                info.PowerOnHours = Number(counter, "PowerOnHours");
                info.ReadErrors = Number(counter, "ReadErrorsUncorrected");
                return;
            }
        }
        catch (Exception) { }
    }

    private static long? Number(ManagementBaseObject item, string name)
    {
        try
        {
            // Returns null when the property is null, or when reading or converting it throws, as
            // with non-numeric text.
            return item[name] is null ? null : Convert.ToInt64(item[name]);
        }
        catch (Exception) { return null; }
    }

    private static string Name(Dictionary<long, string> names, long? value)
    {
        if (value is null) return "Unknown";
        // For example, bus 17 gives NVMe, an unlisted 9 gives "9", and null gives Unknown.
        return names.TryGetValue(value.Value, out var text) ? text : value.Value.ToString();
    }
}
