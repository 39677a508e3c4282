using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace MiteTec.Agent.Hardware;

/// <summary>Everything Windows knows about one battery.</summary>
public sealed class BatteryReader
{
    /// <summary>No laptop battery has a design capacity this small. A number below this is
    /// the battery's own gauge, not its size.</summary>
    const long SmallestLaptopBatteryMwh = 10000;

    /// <summary>No charger and no laptop battery moves this much power. A rate above it is the
    /// gauge reading its own wrap-around, not the laptop drawing that.</summary>
    const long LargestRateMw = 300000;

    public long DesignCapacity { get; init; }
    public long FullChargeCapacity { get; init; }
    public long? CycleCount { get; init; }
    public int ChargePercent { get; init; }
    public bool AcConnected { get; init; }
    public bool IsCharging { get; init; }
    public string WindowsStatus { get; init; } = "";
    public string Maker { get; init; } = "";
    public string Chemistry { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public long? RateMw { get; init; }
    public long? VoltageMv { get; init; }
    public long? RemainingMwh { get; init; }

    /// <summary>A design capacity that small is not a laptop battery - it is a wrong number,
    /// most often from a leftover smart-battery device entry.</summary>
    public bool DesignLooksImpossible
    {
        // Zero or negative is not flagged here; those count as missing and are filled from the
        // battery report. Example: a design of 4200 is flagged, 10000 is not.
        get { return DesignCapacity > 0 && DesignCapacity < SmallestLaptopBatteryMwh; }
    }

    /// <summary>The gauge at the top: full charge still equal to the design capacity with no
    /// cycle count, or a hundred cycles in. It has not measured the pack that day.</summary>
    public bool GaugeLooksReset
    {
        get
        {
            // The match must be exact, so a gauge that has measured even 1 mWh below design is not
            // taken as reset. A cycle count below 100 lets an equal figure stand as a new pack.
            return DesignCapacity > 0 && FullChargeCapacity == DesignCapacity &&
                (CycleCount == null || CycleCount >= 100);
        }
    }

    /// <summary>Full charge above design is the gauge after its reset, or a wrong design.</summary>
    public bool CapacityAboveDesign
    {
        // This uses integer math with a 5% margin. For a design of 50000 the limit is 52500, so
        // 52500 passes and 52501 is flagged.
        get { return DesignCapacity > 0 && FullChargeCapacity > DesignCapacity * 105 / 100; }
    }

    /// <summary>Whether full charge against design is a number worth printing.</summary>
    public bool HealthIsTrusted
    {
        get { return !DesignLooksImpossible && !GaugeLooksReset && !CapacityAboveDesign; }
    }

    /// <summary>Full charge against design. Null when it would lie - see HealthIsTrusted.</summary>
    public int? HealthPercent
    {
        get
        {
            // This also keeps the division below from ever dividing by zero.
            if (DesignCapacity <= 0 || FullChargeCapacity <= 0) return null;
            if (!HealthIsTrusted) return null;
            // Integer division truncates, so 42000 against 50000 gives 84. The clamp only matters
            // if the checks above change.
            return (int)Math.Min(FullChargeCapacity * 100 / DesignCapacity, 100);
        }
    }

    public static BatteryReader? Read()
    {
        var battery = Wmi.First(
            "SELECT EstimatedChargeRemaining, BatteryStatus, Status FROM Win32_Battery", @"root\cimv2");
        // With no Win32_Battery entry there is no battery, so none of the root\wmi queries run.
        if (battery == null) return null;

        var staticData = Wmi.First(
            "SELECT DesignedCapacity, ManufactureName, Chemistry, SerialNumber, DeviceName " +
                "FROM BatteryStaticData", @"root\wmi");
        var full = Wmi.First(
            "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", @"root\wmi");
        var cycles = Wmi.First("SELECT CycleCount FROM BatteryCycleCount", @"root\wmi");
        var status = Wmi.First(
            "SELECT PowerOnline, Charging, ChargeRate, DischargeRate, Voltage, " +
                "RemainingCapacity FROM BatteryStatus", @"root\wmi");

        long? cycleCount = null;
        // A cycle count of 0 is treated as unknown, so the report below gets a chance to fill it.
        if (cycles != null && Wmi.Number(cycles, "CycleCount") > 0)
            cycleCount = Wmi.Number(cycles, "CycleCount");

        long design = Wmi.Number(staticData, "DesignedCapacity");
        long fullCharge = Wmi.Number(full, "FullChargedCapacity");

        // The gauge has left a figure empty. Windows keeps its own copy, and that copy is the
        // answer.
        if (design <= 0 || fullCharge <= 0 || cycleCount == null)
        {
            // This starts powercfg and can wait up to 15 seconds, so it only runs when a figure is
            // missing.
            var report = ReadBatteryReport();
            if (report != null)
            {
                // Only gaps are filled. A report value of 0 leaves the gap as it was.
                if (design <= 0) design = report.Value.Design;
                if (fullCharge <= 0) fullCharge = report.Value.FullCharge;
                if (cycleCount == null && report.Value.Cycles > 0)
                    cycleCount = report.Value.Cycles;
            }
        }

        int charge = (int)Wmi.Number(battery, "EstimatedChargeRemaining");
        int state = (int)Wmi.Number(battery, "BatteryStatus");
        // The battery's own report comes first. Without it, 2 is on the charger and 6 to 9
        // are charging on it (which is why a machine reads CHARGING and 86% at the same
        // time - it is filling back up).
        bool ac;
        // PowerOnline is used only when the property is present. Its absence falls back to the
        // BatteryStatus codes.
        if (Wmi.Has(status, "PowerOnline"))
            ac = Wmi.Bool(status, "PowerOnline");
        else
            ac = state == 2 || state is >= 6 and <= 9;

        bool charging;
        if (Wmi.Has(status, "Charging"))
            charging = Wmi.Bool(status, "Charging");
        else
            charging = state is >= 6 and <= 9;

        // Positive while charging, negative while draining. The gauge puts the same reading
        // in whichever of the two is the moving one and writes zero in the other, which is
        // why the sign comes from which one is non-zero rather than from BatteryStatus.
        long? rate = null;
        if (Wmi.Has(status, "ChargeRate") || Wmi.Has(status, "DischargeRate"))
        {
            long chargeRate = Wmi.Number(status, "ChargeRate");
            long discharge = Wmi.Number(status, "DischargeRate");
            // When both are zero the rate is 0, not null.
            rate = chargeRate > 0 ? chargeRate : -discharge;
        }

        // A rate no charger and no battery can produce is the gauge reading its own wrap-around
        // on a machine it is not tuned for - not a reading to show anyone.
        if (rate.HasValue && Math.Abs(rate.Value) > LargestRateMw) rate = null;

        long? voltage = null;
        // The voltage is only kept when it lies strictly between 0 and 30000 mV. Anything else
        // becomes null.
        if (Wmi.Number(status, "Voltage") > 0 && Wmi.Number(status, "Voltage") < 30000)
            voltage = Wmi.Number(status, "Voltage");

        long? remaining = null;
        // A remaining capacity of 0 is reported as unknown rather than empty.
        if (Wmi.Number(status, "RemainingCapacity") > 0)
            remaining = Wmi.Number(status, "RemainingCapacity");

        return new BatteryReader
        {
            DesignCapacity = design,
            FullChargeCapacity = fullCharge,
            CycleCount = cycleCount,
            ChargePercent = charge,
            AcConnected = ac,
            IsCharging = charging,
            WindowsStatus = Wmi.Text(battery, "Status"),
            Maker = Wmi.Text(staticData, "ManufactureName"),
            Chemistry = ChemistryName(Wmi.Number(staticData, "Chemistry")),
            SerialNumber = Wmi.Text(staticData, "SerialNumber"),
            DeviceName = Wmi.Text(staticData, "DeviceName"),
            RateMw = rate,
            VoltageMv = voltage,
            RemainingMwh = remaining,
        };
    }

    /// <summary>Only the live numbers - power line, rate, voltage - for refreshing the display.</summary>
    /// <remarks>Null when there is no battery status at all.</remarks>
    public static BatteryReader? ReadPower()
    {
        var status = Wmi.First(
            "SELECT PowerOnline, ChargeRate, DischargeRate, Voltage FROM BatteryStatus",
            @"root\wmi");
        if (status == null) return null;

        // Windows's own power-line state is the fallback when the gauge has no PowerOnline.
        bool ac = SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online;
        if (Wmi.Has(status, "PowerOnline")) ac = Wmi.Bool(status, "PowerOnline");

        long? rate = null;
        if (Wmi.Has(status, "ChargeRate") || Wmi.Has(status, "DischargeRate"))
        {
            long charge = Wmi.Number(status, "ChargeRate");
            long discharge = Wmi.Number(status, "DischargeRate");
            rate = charge > 0 ? charge : -discharge;
        }
        // A rate no charger and no battery can produce is the gauge reading its own wrap-around
        // on a machine it is not tuned for - not a reading to show anyone.
        if (rate.HasValue && Math.Abs(rate.Value) > LargestRateMw) rate = null;

        long? voltage = null;
        if (Wmi.Number(status, "Voltage") > 0 && Wmi.Number(status, "Voltage") < 30000)
            voltage = Wmi.Number(status, "Voltage");

        // Capacities stay 0 here, so HealthPercent on this object is always null.
        return new BatteryReader { AcConnected = ac, RateMw = rate, VoltageMv = voltage };
    }

    /// <summary>Chemistry is four ASCII letters packed into a number.</summary>
    static string ChemistryName(long code)
    {
        if (code == 0) return "";
        // Only the low 32 bits are used. BitConverter gives them in machine byte order, which is
        // the order the letters are packed in on little-endian x86.
        var raw = BitConverter.GetBytes((uint)code);
        // Trailing NULs and spaces are trimmed before comparing, so a code shorter than four
        // letters still matches.
        string text = System.Text.Encoding.ASCII.GetString(raw).Trim('\0', ' ');
        if (text.Equals("LION", StringComparison.OrdinalIgnoreCase)) return "Li-ion";
        if (text.Equals("LI-I", StringComparison.OrdinalIgnoreCase)) return "Li-ion";
        if (text.StartsWith("LIP", StringComparison.OrdinalIgnoreCase)) return "Li-polymer";
        return text;
    }

    /// <summary>The XML report has the design capacity, the real full charge and the cycle
    /// count even when the gauge has cleared all three.</summary>
    static (long Design, long FullCharge, long Cycles)? ReadBatteryReport()
    {
        // The file name is fixed. It is deleted in the finally block whether or not reading
        // succeeded.
        string path = Path.Combine(Path.GetTempPath(), "mitetec-battery.xml");
        try
        {
            var startInfo = new ProcessStartInfo(
                "powercfg", $"/batteryreport /xml /output \"{path}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(startInfo);
            if (process == null) return null;
            // The result of the wait is not checked. A missing file returns null, and a
            // half-written one fails to load and is caught.
            process.WaitForExit(15000);
            if (!File.Exists(path)) return null;

            var document = XDocument.Load(path);
            // Matching by local name ignores the XML namespace. Only the first battery in the
            // report is read.
            var battery = document.Descendants().FirstOrDefault(
                element => element.Name.LocalName == "Battery");
            if (battery == null) return null;

            long design = ReportNumber(battery, "DesignCapacity");
            long fullCharge = ReportNumber(battery, "FullChargeCapacity");
            long cycles = ReportNumber(battery, "CycleCount");
            return (design, fullCharge, cycles);
        }
        catch { return null; }
        finally { try { File.Delete(path); } catch { } }
    }

    static long ReportNumber(XElement battery, string name)
    {
        var element = battery.Elements()
            .FirstOrDefault(child => child.Name.LocalName == name);
        if (element == null) return 0;
        // A missing or non-numeric value reads as 0, which the caller treats as a gap.
        return long.TryParse(element.Value, out long value) ? value : 0;
    }
}
