using System.Text.Json.Nodes;
using MiteTec.Agent.Hardware;

namespace MiteTec.Agent.Checks;

/// <summary>
/// The OS-level probes behind the assisted checks (USB, charge port, presence, display).
/// The kit turns these raw facts into a pass/fail judgement; the agent only reports what
/// the OS knows.
/// </summary>
public static class AssistedProbes
{
    public static JsonObject Power()
    {
        var battery = Hardware.BatteryReader.Read();
        var status = System.Windows.Forms.SystemInformation.PowerStatus;
        bool acConnected = status.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online;
        bool isCharging = (status.BatteryChargeStatus & System.Windows.Forms.BatteryChargeStatus.Charging) != 0;

        double? watts = null;
        long? rate = battery?.RateMw;
        // Only a positive rate becomes watts; zero, negative or missing leaves charging_watts
        // null. The rate is in milliwatts: 45000 gives 45.0 W.
        if (rate is > 0 and long r)
        {
            watts = System.Math.Round(r / 1000.0, 1);
        }

        // BatteryLifePercent is a 0–1 fraction, so 0.87 gives 87, truncated rather than rounded.
        // Charging counts if either this status or the battery reader says so.
        return new JsonObject
        {
            ["ac_connected"]   = acConnected,
            ["is_charging"]    = isCharging || (battery?.IsCharging == true),
            ["charge_percent"] = (int)(status.BatteryLifePercent * 100),
            ["charging_watts"] = watts,
        };
    }

    public static JsonObject UsbDevices(string? ownDriveLetter)
    {
        // Raw device ids, composite-device interface entries stripped — the kit classifies them.
        var ids = new JsonArray();
        var names = new JsonArray();
        var devicePorts = new JsonArray();

        // A device's own classification transfers to its physical port — see UsbPortCounter.
        // A device that can't be traced to a port gets an empty port rather than a guessed one.
        var portOfDevice = UsbPortCounter.PortOfEachDevice();

        // Skip "MI_" (multi-interface) children: a composite device enumerates one
        // Win32_PnPEntity per interface, so counting them would list one device many times.
        foreach (var d in Wmi.Query(
                     "SELECT DeviceID, Name FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\VID%'"))
        {
            // The doubled backslashes in the query reach WQL as one escaped backslash, so it
            // matches ids that start with a literal USB\VID.
            string id = Wmi.Text(d, "DeviceID");
            if (id.Contains("&MI_", System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A device with no known port still adds an empty entry, so ids, names and
            // device_ports stay index-aligned with one entry per device.
            portOfDevice.TryGetValue(id, out string? port);
            ids.Add(id);
            names.Add(Wmi.Text(d, "Name"));
            devicePorts.Add(port ?? "");
        }

        // Only the number of controllers is reported, not their names.
        var controllers = Wmi.Query("SELECT Name FROM Win32_USBController");

        // Physical USB port count of this unit — see PhysicalUsbPorts.
        int? ports = PhysicalUsbPorts();

        return new JsonObject
        {
            ["ids"]          = ids,
            ["names"]        = names,
            ["device_ports"] = devicePorts,
            ["controllers"]  = controllers.Count,
            ["ports"]        = ports,
            ["own_drive"]    = ownDriveLetter,
        };
    }

    /// <summary>
    /// Memoises the physical USB port count. Read once per run: the port count is a
    /// fact about THIS unit's PC and does not change between two readings in the same
    /// agent run. A 0 reading on a failed walk is cached too — re-running the WMI walk
    /// would just fail the same way a second time.
    /// </summary>
    private static int? _physicalUsbPorts;

    private const int MostBelievablePorts = 16;

    /// <summary>
    /// Counts the unit's physical USB ports by walking controllers to their ports; only
    /// when the walk finds nothing does it fall back to counting connectors that
    /// Win32_PortConnector reports as USB. Counts above the believable maximum are
    /// reported as unknown.
    /// </summary>
    private static int? PhysicalUsbPorts()
    {
        // A cached 0 means an earlier reading failed or was implausible; it returns null again
        // without walking a second time.
        if (_physicalUsbPorts is { } cached)
        {
            return cached is > 0 ? _physicalUsbPorts : null;
        }

        int walked = UsbPortCounter.Count();
        // Caching 0 here makes every later call in the run return null as well.
        if (walked > MostBelievablePorts)
        {
            // Sanity: that many ports is a virtual hub/mux farm, not a real unit;
            // report unknown rather than nonsense.
            _physicalUsbPorts = 0;
            return null;
        }

        if (walked > 0)
        {
            _physicalUsbPorts = walked;
            return walked;
        }

        // The walk found nothing — count connectors whose PortType lists USB (16 in
        // Win32_PortConnector).
        int physical = 0;
        foreach (var c in Wmi.Query("SELECT PortType FROM Win32_PortConnector"))
        {
            // PortType is an array of codes. A connector counts once if any of its codes is USB,
            // and one with no array value is skipped.
            if (c.TryGetValue("PortType", out var pt) && pt is ushort[] a && a.Contains((ushort)16))
            {
                physical++;
            }
        }

        if (physical > MostBelievablePorts)
        {
            // same sanity bound as the controller-walk branch above: a >16-port
            // "motherboard footprint" is a virtualization artefact, not a real unit.
            physical = 0;
        }

        _physicalUsbPorts = physical;
        // 0 is stored so the fallback is not repeated, but callers get null, never 0.
        return physical > 0 ? physical : null;
    }

    public static JsonObject Presence()
    {
        var fingerprint = Wmi.Query(
            "SELECT Name FROM Win32_PnPEntity WHERE PNPClass = 'Biometric'");
        var camera = Wmi.Query(
            "SELECT Name FROM Win32_PnPEntity WHERE PNPClass = 'Camera' OR PNPClass = 'Image'");

        // HDMI is present only when the OS positively reports it (an HDMI PnP device, or a
        // monitor connected with VideoOutputTechnology = 5); absent otherwise so the check
        // can stay human-confirmed.
        bool? hdmi = null;
        var hdmiDevices = Wmi.Query("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%HDMI%'");
        var hdmiConnections = Wmi.Query("SELECT VideoOutputTechnology FROM WmiMonitorConnectionParams WHERE VideoOutputTechnology = 5", "root\\wmi");
        // hdmi is only ever true or null, never false, so a missing reading is not taken as
        // absence.
        if (hdmiDevices.Count > 0
            || hdmiConnections.Count > 0)
        {
            hdmi = true;
        }

        // Fingerprint and camera are plain booleans: when nothing is found they report false,
        // unlike hdmi.
        return new JsonObject
        {
            ["fingerprint"] = fingerprint.Count > 0,
            ["camera"]      = camera.Count > 0,
            ["hdmi"]        = hdmi,
        };
    }

    public static JsonObject Displays()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        var resolutions = new JsonArray();
        foreach (var s in screens)
        {
            // Each resolution is written as width×height of the screen bounds, for example
            // "1920×1080".
            resolutions.Add($"{s.Bounds.Width}×{s.Bounds.Height}");
        }

        // screens counts desktop screens from Windows Forms, while monitors counts active monitors
        // from WMI. Mirrored displays can make the two differ.
        var activeMonitors = Wmi.Query(
            "SELECT InstanceName FROM WmiMonitorBasicDisplayParams WHERE Active = TRUE", "root\\wmi");
        var hdmiMonitors = Wmi.Query(
            "SELECT InstanceName FROM WmiMonitorConnectionParams WHERE Active = TRUE AND VideoOutputTechnology = 5", "root\\wmi");

        return new JsonObject
        {
            ["screens"]      = screens.Length,
            ["monitors"]     = activeMonitors.Count,
            ["hdmi_screens"] = hdmiMonitors.Count,
            ["resolutions"]  = resolutions,
        };
    }
}
