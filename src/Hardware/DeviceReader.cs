/*
 * Builds one JSON description of the machine, mostly from single WMI rows for the computer,
 * product, BIOS, processor and operating system, plus sums over every memory module and every
 * non-USB disk. Battery health comes from BatteryReader.Read, and the CPU name from CpuIdentity,
 * which runs CPUID again on each call, so the chip is read twice per Read. GpuCardNames is queried
 * twice: once for the single chosen GPU and once for the ranked list. The RAM, disk and GPU lists
 * are built as plain strings and handed to PartNames.ToList.
 */
using System.Text.Json.Nodes;
using MiteTec.Agent.Core;

namespace MiteTec.Agent.Hardware;

public static class DeviceReader
{
    /// <summary>Windows's CPU name when the chip itself disagrees with it - otherwise nothing.</summary>
    /// <remarks>
    /// Where the two match it would be the same name twice; where they do not, Windows's name is
    /// the one that has been changed.
    /// </remarks>
    static string FakeCpuName(string windowsName)
    {
        // An empty chip name, on a processor that is not x86 or has no brand leaves, never counts
        // as a disagreement, so the field stays "".
        string real = CpuIdentity.RealName();
        return CpuIdentity.NameWasChanged(windowsName, real) ? windowsName : "";
    }

    public static JsonObject Read()
    {
        var computer = Wmi.First(
            "SELECT Manufacturer, Model, SystemFamily FROM Win32_ComputerSystem", @"root\cimv2");
        var product = Wmi.First(
            "SELECT IdentifyingNumber, UUID, Vendor, Name, Version FROM Win32_ComputerSystemProduct",
            @"root\cimv2");
        var bios = Wmi.First(
            "SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", @"root\cimv2");
        var processor = Wmi.First(
            "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", @"root\cimv2");
        var os = Wmi.First(
            "SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem", @"root\cimv2");

        // Capacity is in bytes and is summed before it is scaled down to mebibytes. For example,
        // two modules of 8589934592 bytes sum to 17179869184, which becomes 16384 in ram_total_mb.
        long ram = 0;
        foreach (var module in Wmi.Query("SELECT Capacity FROM Win32_PhysicalMemory", @"root\cimv2"))
            ram += Wmi.Number(module, "Capacity");

        long storage = 0;
        foreach (var disk in Wmi.Query(
            "SELECT Size, InterfaceType, MediaType FROM Win32_DiskDrive", @"root\cimv2"))
        {
            // USB sticks and card readers are not where Windows lives.
            if (Wmi.Text(disk, "InterfaceType") == "USB") continue;
            // Only an InterfaceType of exactly "USB" is skipped. The byte total is later divided
            // by 1000 three times, so it reads in decimal gigabytes, truncated.
            storage += Wmi.Number(disk, "Size");
        }

        // A null battery means Win32_Battery returned no row: has_battery becomes false and the
        // health field is null.
        var battery = BatteryReader.Read();

        string serial = Wmi.Text(bios, "SerialNumber");
        // When the BIOS serial is empty, the product's IdentifyingNumber is used instead.
        if (serial == "") serial = Wmi.Text(product, "IdentifyingNumber");

        string model = Wmi.Text(computer, "Model");
        string version = Wmi.Text(product, "Version");
        // When the manufacturer name starts with LENOVO and the product Version is non-empty, that
        // Version replaces Model in the output.
        if (Wmi.Text(computer, "Manufacturer").StartsWith("LENOVO",
            StringComparison.OrdinalIgnoreCase) && version != "")
            model = version;

        // cpu_name holds the chip's own brand string when there is one, while cpu_fake_name
        // carries Windows's name only when the two differ.
        return new JsonObject
        {
            ["serial_number"] = serial,
            ["system_uuid"] = Wmi.Text(product, "UUID"),
            ["manufacturer"] = CleanMaker(Wmi.Text(computer, "Manufacturer")),
            ["model"] = model,
            ["cpu_name"] = CpuIdentity.NameToShow(Wmi.Text(processor, "Name")),
            ["cpu_fake_name"] = FakeCpuName(Wmi.Text(processor, "Name")),
            ["cpu_cores"] = Wmi.Number(processor, "NumberOfCores"),
            ["cpu_threads"] = Wmi.Number(processor, "NumberOfLogicalProcessors"),
            ["ram_total_mb"] = ram / 1024 / 1024,
            ["storage_total_gb"] = storage / 1000 / 1000 / 1000,
            ["os_name"] = Wmi.Text(os, "Caption").Replace("Microsoft ", ""),
            ["os_version"] = Wmi.Text(os, "Version"),
            ["gpu_name"] = GpuChoice.Pick(GpuCardNames()),
            ["gpu_names"] = GpuNames(),
            ["gpu_details"] = new JsonArray(GpuReader.Read().Select(card => (JsonNode)card).ToArray()),
            ["ram_names"] = RamNames(),
            ["disk_names"] = DiskNames(),
            ["bios_version"] = Wmi.Text(bios, "SMBIOSBIOSVersion"),
            // null means its capacity cannot be trusted - the reset gauge or an implausible design
            ["battery_health_percent"] = battery?.HealthPercent,
            ["has_battery"] = battery != null,
            ["battery_name"] = Wmi.Text(
                Wmi.First("SELECT Name FROM Win32_Battery", @"root\cimv2"), "Name"),
        };
    }

    static JsonArray GpuNames()
    {
        // Every card, in the order GpuChoice ranks them.
        return PartNames.ToList(GpuChoice.Ordered(GpuCardNames()));
    }

    static List<string> GpuCardNames()
    {
        var cards = new List<string>();
        foreach (var video in Wmi.Query("SELECT Name FROM Win32_VideoController", @"root\cimv2"))
        {
            cards.Add(Wmi.Text(video, "Name"));
        }
        return cards;
    }

    static JsonArray RamNames()
    {
        // Every memory module, named one by one.
        var rams = new List<string>();
        foreach (var module in Wmi.Query(
            "SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, Manufacturer, " +
                "PartNumber FROM Win32_PhysicalMemory", @"root\cimv2"))
        {
            rams.Add(RamName(module));
        }
        return PartNames.ToList(rams);
    }

    static string RamName(Dictionary<string, object> module)
    {
        // Integer division truncates, so a module under 1 GiB reads "0 GB". For example,
        // 17179869184 bytes becomes 16.
        long gb = Wmi.Number(module, "Capacity") / 1024 / 1024 / 1024;
        string name = $"{gb} GB";
        string type = RamType(Wmi.Number(module, "SMBIOSMemoryType"));
        if (type != "") name += " " + type;

        long speed = Wmi.Number(module, "ConfiguredClockSpeed");
        // ConfiguredClockSpeed is preferred. If it is zero, Speed is used, and if both are zero
        // the MHz part is left out.
        if (speed == 0) speed = Wmi.Number(module, "Speed");
        if (speed > 0) name += $" {speed} MHz";

        string maker = PartNames.CleanBrand(Wmi.Text(module, "Manufacturer"));
        string part = PartNames.CleanBrand(Wmi.Text(module, "PartNumber"));
        string brand = (maker + " " + part).Trim();
        if (brand != "") name += " · " + brand;
        return name;
    }

    /// <summary>
    /// Maps the SMBIOS memory type code to a name. Any code not listed gives "", and RamName then
    /// omits the type.
    /// </summary>
    public static string RamType(long code) => code switch
    {
        18 => "DDR",
        19 => "DDR2",
        24 => "DDR3",
        26 => "DDR4",
        29 => "LPDDR3",
        30 => "LPDDR4",
        34 => "DDR5",
        35 => "LPDDR5",
        _ => ""
    };

    static JsonArray DiskNames()
    {
        var disks = new List<string>();
        foreach (var disk in StorageReader.Read())
        {
            disks.Add(DiskName(disk));
        }
        return PartNames.ToList(disks);
    }

    static string DiskName(DiskInfo disk)
    {
        // Decimal gigabytes, the way the sticker and the disk manufacturer both count.
        long gb = disk.SizeGb * 1074 / 1000;
        // As a worked example, a SizeGb of 500 gives 500 * 1074 / 1000 = 537 GB.
        string size = $"{gb} GB";
        // 931 scales to 999 and stays "999 GB", while 932 scales to 1000 and becomes "1 TB",
        // rounded to one decimal.
        if (gb >= 1000) size = $"{Math.Round(gb / 1000.0, 1)} TB";

        var name = disk.Model + " · " + size;
        if (disk.MediaType != "" && disk.MediaType != "Unspecified") name += " · " + disk.MediaType;
        // Only the NVMe and SATA buses are appended; any other bus value is left out of the name.
        if (disk.Bus == "NVMe" || disk.Bus == "SATA") name += " " + disk.Bus;
        return name;
    }

    static string CleanMaker(string maker)
    {
        // Matching is by upper-cased prefix. A maker with no match is returned with its original
        // casing.
        var up = maker.ToUpperInvariant();
        if (up.StartsWith("HEWLETT") || up == "HP") return "HP";
        if (up.StartsWith("LENOVO")) return "Lenovo";
        if (up.StartsWith("DELL")) return "Dell";
        if (up.StartsWith("ASUSTEK")) return "ASUS";
        if (up.StartsWith("ACER")) return "Acer";
        if (up.StartsWith("MICROSOFT")) return "Microsoft";
        return maker;
    }
}
