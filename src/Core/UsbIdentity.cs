namespace MiteTec.Agent.Core;

/// <summary>
/// The verifiable identity of the USB key's block device — what was plugged in, not which letter
/// it was last on (letters get reused). Serial number if the device reports one, else the PNP
/// device id. Requires the volume to actually live on a removable / USB interface.
/// </summary>
public static class UsbIdentity
{
    public static DriveIdentity Read(string driveLetter)
    {
        // Doubles backslashes and escapes quotes so the letter fits inside a WQL string literal;
        // "E:" passes through unchanged. A null letter becomes empty, matches nothing and ends in
        // not_on_usb.
        string letter = (driveLetter ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        using var parts = new System.Management.ManagementObjectSearcher(
            $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{letter}'}} WHERE AssocClass = Win32_LogicalDiskToPartition");

        foreach (System.Management.ManagementObject partition in parts.Get())
        {
            using var disks = new System.Management.ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition");

            foreach (System.Management.ManagementObject disk in disks.Get())
            {
                string serial = ((disk["SerialNumber"] as string) ?? "").Trim();
                string model = ((disk["Model"] as string) ?? "").Trim();
                string iface = ((disk["InterfaceType"] as string) ?? "").Trim();
                string media = ((disk["MediaType"] as string) ?? "").Trim();

                bool onUsb = iface.Equals("USB", System.StringComparison.OrdinalIgnoreCase)
                          || media.Contains("Removable", System.StringComparison.OrdinalIgnoreCase)
                          || media.Contains("External", System.StringComparison.OrdinalIgnoreCase);

                // Only the first disk behind the first partition decides: a non-USB disk throws
                // here instead of moving on to another partition.
                if (!onUsb)
                {
                    throw new AgentError("not_on_usb");
                }

                // A key that reports no serial still gets an identity, taken from its device id.
                if (serial == "")
                {
                    serial = ((disk["PNPDeviceID"] as string) ?? "").Trim();
                }

                return new DriveIdentity(serial, model);
            }
        }

        // A letter with no partition or disk behind it also counts as not on USB.
        throw new AgentError("not_on_usb");
    }
}
