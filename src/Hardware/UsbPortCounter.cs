/*
 * Counts a machine's user-connectable USB ports through SetupAPI and the USB hub driver's IOCTLs,
 * and separately maps each present USB device instance to its location. Count first builds a map
 * from lower-cased driver key to removable flag, then walks the hub device interfaces, turns each
 * into a path with DevicePath and hands it to RootHubPorts. RootHubPorts queries the hub, and for
 * each port calls Protocols and HoldsBuiltInDevice, all through one 512-byte unmanaged buffer that
 * Clear zeroes before every request. A port counts when it is user-connectable, supports USB 1.1
 * or 2.0 and holds no device known to be non-removable. PortOfEachDevice works on its own, reading
 * location properties per device.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MiteTec.Agent.Hardware;

/// Counts the user-connectable USB ports of the root hubs, leaving out
/// ports that hold a built-in (non-removable) device.
public static class UsbPortCounter {
    /// <summary>
    /// DigcfPresent limits a set to devices present now; DigcfDeviceInterface makes the GUID an
    /// interface class, which Count needs in order to get device paths for the hubs.
    /// </summary>
    const int DigcfPresent = 0x02;
    const int DigcfDeviceInterface = 0x10;
    /// <summary>
    /// CreateFile opens an existing hub for writing with write sharing; OpenExisting makes the open
    /// fail rather than create anything.
    /// </summary>
    const uint GenericWrite = 0x40000000;
    const uint ShareWrite = 0x02;
    const uint OpenExisting = 3;

    // IOCTL codes of the USB hub driver
    const uint IoctlUsbGetDriverKeyName = 0x220420;
    const uint IoctlUsbGetDeviceInformationEx = 0x220448;
    const uint IoctlUsbGetHubInformationEx = 0x220454;
    const uint IoctlUsbGetPortConnectorProperties = 0x220458;
    const uint IoctlUsbGetConnectionInformationV2 = 0x22045C;

    // supported protocol bits
    const uint Usb11 = 0x01;
    const uint Usb20 = 0x02;
    const uint Usb30 = 0x04;

    // byte offsets in the IOCTL buffers
    const int OffHubType = 0;
    /// <summary>
    /// Offsets are shared between request kinds: the port number goes at 0 in every per-port
    /// request, the connector status and the driver key name both start at 8 in their replies, and
    /// the length and protocol fields fill the 16-byte ConnectionInformationV2 request.
    /// </summary>
    const int OffPortCount = 4;
    const int OffPort = 0;
    const int OffStatus = 8;
    const int OffDeviceStatus = 31;
    const int OffName = 8;
    const int OffLength = 4;
    const int OffSupportedUsbProtocols = 8;
    const int ConnectionInformationV2Size = 16;

    // device property ids
    const int SpdrpCapabilities = 0x0000000F;
    /// <summary>
    /// Bit in a device's capabilities word that RemovableByDriverKey tests to decide whether the
    /// device is removable.
    /// </summary>
    const uint CmDevCapRemovable = 0x00000004;

    // device connection state
    const int DeviceConnected = 1;
    /// <summary>
    /// RootHub is compared with the hub type in the hub information reply; UserConnectable is the
    /// bit tested in a port's connector status.
    /// </summary>
    const int RootHub = 1; // USB_HUB_TYPE
    const uint UserConnectable = 0x01;

    /// <summary>
    /// Size must be set to Marshal.SizeOf of the struct before each SetupAPI call, as is done
    /// wherever these records are created.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct DeviceInfoData { public int Size; public Guid ClassGuid; public int DevInst; public IntPtr Reserved; }

    [StructLayout(LayoutKind.Sequential)]
    struct InterfaceData { public int Size; public Guid ClassGuid; public int Flags; public IntPtr Reserved; }

    [DllImport("setupapi.dll", SetLastError = true)]
    static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string? enumerator, IntPtr parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetupDiGetDeviceInstanceIdW(IntPtr set, ref DeviceInfoData data, IntPtr buffer, int size, out int required);
    [DllImport("setupapi.dll", SetLastError = true)]
    static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref DeviceInfoData data);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref DeviceInfoData data, int property, out int type, IntPtr buffer, int size, out int required);

    [DllImport("setupapi.dll", SetLastError = true)]
    static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr info, ref Guid classGuid, int index, ref InterfaceData data);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr set, ref InterfaceData data, IntPtr detail, int size, out int required, IntPtr info);

    [DllImport("setupapi.dll")]
    static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr input, int inputSize, IntPtr output, int outputSize, out int returned, IntPtr overlapped);

    /// How many USB ports this machine has.
    /// Returns 0 when the hubs cannot be enumerated.
    public static int Count() {
        int ports = 0;
        // The removable map is built before the hubs are walked so that every port check can look
        // up its device by driver key; if it comes back empty, no port is taken as holding a
        // built-in device.
        var removable = RemovableByDriverKey();
        try {
            var hubGuid = HubInterface;
            IntPtr set = SetupDiGetClassDevs(ref hubGuid, IntPtr.Zero, IntPtr.Zero,
                DigcfPresent | DigcfDeviceInterface);
            // SetupAPI reports failure as INVALID_HANDLE_VALUE (-1); zero is rejected as well.
            if (set == IntPtr.Zero || set == new IntPtr(-1))
                return 0;
            try {
                // At most 64 hub interfaces are visited; the loop stops at the first index
                // SetupDiEnumDeviceInterfaces rejects, and a hub whose path cannot be read adds
                // nothing.
                for (int index = 0; index < 64; index++) {
                    var iface = new InterfaceData { Size = Marshal.SizeOf<InterfaceData>() };
                    if (!SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref hubGuid, index, ref iface))
                        break;
                    string? path = DevicePath(set, ref iface);
                    if (path != null)
                        ports += RootHubPorts(path, removable);
                }
            } finally { SetupDiDestroyDeviceInfoList(set); }
        } catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) {
            return 0;
        }
        return ports;
    }

    static string? DevicePath(IntPtr set, ref InterfaceData data) {
        // This first call passes no buffer and is made only to learn the required byte size, so
        // its false return is ignored.
        SetupDiGetDeviceInterfaceDetail(set, ref data, IntPtr.Zero, 0, out int required, IntPtr.Zero);
        if (required <= 0)
            return null;
        // the detail structure is a cbSize field followed by the path
        var buffer = Marshal.AllocHGlobal(required);
        try {
            // cbSize: 8 on 64 bit systems, 6 on 32 bit systems
            Marshal.WriteInt32(buffer, IntPtr.Size == 8 ? 8 : 6);
            if (!SetupDiGetDeviceInterfaceDetail(set, ref data, buffer, required, out _, IntPtr.Zero))
                return null;
            // Skips the 4-byte cbSize field so the string read starts at the device path.
            return Marshal.PtrToStringUni(buffer + 4);
        } finally { Marshal.FreeHGlobal(buffer); }
    }

    /// Device interface class of USB hubs.
    static readonly Guid HubInterface = new("f18a0e88-c30c-11d0-8815-00a0c906bed8");

    /// Ports of a root hub that a user can connect to and that hold no built-in device.
    static int RootHubPorts(string path, Dictionary<string, bool> removable) {
        // Each hub is opened by its interface path; if the open fails, the hub adds 0 ports, and
        // the handle is closed when the method returns.
        using var device = CreateFile(path, GenericWrite, ShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (device.IsInvalid)
            return 0;

        var buffer = Marshal.AllocHGlobal(512);
        try {
            // The same buffer serves as input and output, so it is zeroed before the hub
            // information request.
            Clear(buffer, 512);
            if (!DeviceIoControl(device, IoctlUsbGetHubInformationEx, buffer, 512, buffer, 512, out _, IntPtr.Zero))
                return 0;

            int hubType = Marshal.ReadInt32(buffer, OffHubType);
            // The port count is read as an unsigned 16-bit value, so it is never negative; a hub
            // reporting zero ports adds nothing.
            int portCount = (ushort)Marshal.ReadInt16(buffer, OffPortCount);
            // Only root hubs contribute ports; ports of hubs plugged in behind them are not
            // counted.
            if (hubType != RootHub || portCount <= 0)
                return 0;

            int present = 0;
            for (int port = 1; port <= portCount; port++) {
                Clear(buffer, 512);
                Marshal.WriteInt32(buffer, OffPort, port);
                if (!DeviceIoControl(device, IoctlUsbGetPortConnectorProperties, buffer, 512, buffer, 512, out _, IntPtr.Zero))
                    continue;
                // The status is read here, before Protocols and HoldsBuiltInDevice run, because
                // both of them overwrite the shared buffer.
                int status = Marshal.ReadInt32(buffer, OffStatus);
                if ((status & UserConnectable) == 0)
                    continue;
                // the port must speak USB 1.1 or 2.0
                if ((Protocols(device, buffer, port) & (Usb11 | Usb20)) == 0)
                    continue;
                // A port whose connected device's driver key maps to false (not removable) is left
                // out; every other port that passed the checks above adds one.
                if (HoldsBuiltInDevice(device, buffer, port, removable))
                    continue;
                present++;
            }
            return present;
        } finally { Marshal.FreeHGlobal(buffer); }
    }

    /// Is what is in this port a device that is not removable (fitted at the factory)?
    static bool HoldsBuiltInDevice(SafeFileHandle device, IntPtr buffer, int port,
        Dictionary<string, bool> removable) {
        // The port must first report a connected device; if any request here fails, the port is
        // treated as holding no built-in device and still counts.
        Clear(buffer, 512);
        Marshal.WriteInt32(buffer, OffPort, port);
        if (!DeviceIoControl(device, IoctlUsbGetDeviceInformationEx, buffer, 512, buffer, 512,
                out _, IntPtr.Zero))
            return false;
        // nothing is connected to the port
        if (Marshal.ReadInt32(buffer, OffDeviceStatus) != DeviceConnected)
            return false;

        Clear(buffer, 512);
        Marshal.WriteInt32(buffer, OffPort, port);
        if (!DeviceIoControl(device, IoctlUsbGetDriverKeyName, buffer, 512, buffer, 512,
                out _, IntPtr.Zero))
            return false;
        // The driver key name follows the port number and length fields; it is lower-cased to
        // match the keys that RemovableByDriverKey stored.
        string key = Marshal.PtrToStringUni(buffer + OffName) ?? "";
        // a driver key not among the enumerated USB devices counts as not built in
        return removable.TryGetValue(key.ToLowerInvariant(), out bool isRemovable) && !isRemovable;
    }

    /// Whether each USB device is removable, per driver key (lower case).
    static Dictionary<string, bool> RemovableByDriverKey() {
        var result = new Dictionary<string, bool>();
        // Enumerates every present device under the USB enumerator across all classes, so that
        // composite and child devices are included.
        IntPtr set = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero,
            DigcfPresent | DigcfAllClasses);
        if (set == IntPtr.Zero || set == new IntPtr(-1))
            return result;
        var buffer = Marshal.AllocHGlobal(1024);
        try {
            // At most 512 devices are read; a device without a readable driver key is skipped, and
            // a later device with the same key overwrites the earlier entry.
            for (int index = 0; index < 512; index++) {
                var data = new DeviceInfoData { Size = Marshal.SizeOf<DeviceInfoData>() };
                if (!SetupDiEnumDeviceInfo(set, index, ref data))
                    break;
                Clear(buffer, 1024);
                if (!SetupDiGetDeviceRegistryPropertyW(set, ref data, SpdrpDriver, out _, buffer, 1024, out _))
                    continue;
                string key = (Marshal.PtrToStringUni(buffer) ?? "").ToLowerInvariant();
                Clear(buffer, 1024);
                // a device whose capabilities cannot be read stays unknown
                if (!SetupDiGetDeviceRegistryPropertyW(set, ref data, SpdrpCapabilities, out _, buffer, 1024, out _))
                    continue;
                // For example, capabilities 0x06 has the 0x04 bit set, so that key maps to true
                // (removable).
                uint capabilities = (uint)Marshal.ReadInt32(buffer);
                result[key] = (capabilities & CmDevCapRemovable) != 0;
            }
        } finally { Marshal.FreeHGlobal(buffer); SetupDiDestroyDeviceInfoList(set); }
        return result;
    }

    const int DigcfAllClasses = 0x04;
    const int SpdrpDriver = 0x00000009; // the driver key

    /// Per USB device instance id: its location path, or its location information
    /// when no path is known.
    public static Dictionary<string, string> PortOfEachDevice() {
        // Instance ids are looked up case-insensitively.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IntPtr set = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero, DigcfPresent | DigcfAllClasses);
        if (set == IntPtr.Zero || set == new IntPtr(-1))
            return result;
        var buffer = Marshal.AllocHGlobal(2048);
        try {
            for (int index = 0; index < 512; index++) {
                var data = new DeviceInfoData { Size = Marshal.SizeOf<DeviceInfoData>() };
                if (!SetupDiEnumDeviceInfo(set, index, ref data))
                    break;
                Clear(buffer, 2048);
                // The size here is counted in characters, so 1024 UTF-16 characters fill the
                // 2048-byte buffer; the property reads in ReadText pass the size in bytes instead.
                if (!SetupDiGetDeviceInstanceIdW(set, ref data, buffer, 1024, out _))
                    continue;
                string instance = Marshal.PtrToStringUni(buffer) ?? "";
                string path = ReadText(set, ref data, buffer, SpdrpLocationPaths);
                // the plural property holds the hub chain ("USB(8)#USBMI(0)"); the
                // singular one holds only the port and the hub
                if (path == "")
                    path = ReadText(set, ref data, buffer, SpdrpLocationInformation);
                // Devices with no readable instance id, or with no location in either property,
                // are left out.
                if (instance != "" && path != "")
                    result[instance] = path;
            }
        } catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) {
            // A missing setupapi.dll or entry point inside the loop returns the entries gathered
            // so far; the finally block still frees the buffer and the device set.
            return result;
        } finally { Marshal.FreeHGlobal(buffer); SetupDiDestroyDeviceInfoList(set); }
        return result;
    }

    const int SpdrpLocationInformation = 0x0000000D; // “Port_#0008.Hub_#0001”, the port and the hub
    const int SpdrpLocationPaths = 0x00000023;       // “ACPI(_SB_)#ACPI(PC03)#USB(8)#USBMI(0)”, the whole chain

    /// A text property of the device, or "" when it cannot be read
    static string ReadText(IntPtr set, ref DeviceInfoData data, IntPtr buffer, int property) {
        // The whole buffer is zeroed so that the string read after the call ends where the
        // property's text ends.
        Clear(buffer, 2048);
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref data, property, out _, buffer, 2048, out _))
            return "";
        return Marshal.PtrToStringUni(buffer) ?? "";
    }

    static uint Protocols(SafeFileHandle device, IntPtr buffer, int port) {
        Clear(buffer, 512);
        Marshal.WriteInt32(buffer, OffPort, port);
        // The 16-byte request carries the port number, the structure length and the protocol bits
        // being asked about; the reply puts the port's supported bits in that same field.
        Marshal.WriteInt32(buffer, OffLength, ConnectionInformationV2Size);
        // Every version is asked about.
        Marshal.WriteInt32(buffer, OffSupportedUsbProtocols, (int)(Usb11 | Usb20 | Usb30));
        if (!DeviceIoControl(device, IoctlUsbGetConnectionInformationV2, buffer, ConnectionInformationV2Size,
                buffer, ConnectionInformationV2Size, out _, IntPtr.Zero))
            return Usb20;
        return (uint)Marshal.ReadInt32(buffer, OffSupportedUsbProtocols);
    }

    static void Clear(IntPtr buffer, int size) {
        // Writes zero four bytes at a time, so size must be a multiple of 4; every buffer here is
        // 512, 1024 or 2048 bytes.
        for (int i = 0; i < size; i += 4)
            Marshal.WriteInt32(buffer, i, 0);
    }
}
