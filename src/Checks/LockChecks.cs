/*
 * Reads the registry and WMI for signs that a machine is still tied to a previous owner, and turns
 * them into two check results. Mdm weighs device enrollment, provisioning and account join, and
 * FirmwareLock weighs a firmware password, a tracking agent and drive encryption. In both, later
 * conditions overwrite the status set by earlier ones, so a failure outranks a warning. Values
 * that could not be read are left out of Data rather than reported as false.
 */
using Microsoft.Win32;
using MiteTec.Agent.Hardware;

namespace MiteTec.Agent.Checks;

// Checks for ownership locks: MDM enrollment, BIOS password, Computrace, BitLocker.
public static class LockChecks {
    // Tracking agent services and files (classic Absolute/Computrace agents).
    static readonly string[] TrackingServices = ["rpcnet", "rpcnetp", "abtsvchost", "ctespersistence", "absolutepersistence"];
    /// <summary>
    /// Both the 64-bit and 32-bit system folders are listed, so the agent's executable is found
    /// under either.
    /// </summary>
    static readonly string[] TrackingFiles = [
        @"C:\Windows\System32\rpcnet.exe",
        @"C:\Windows\SysWOW64\rpcnet.exe",
        @"C:\Windows\System32\rpcnetp.exe",
        @"C:\Windows\SysWOW64\rpcnetp.exe",
    ];

    // Machine owned by a company/institution through MDM or Autopilot.
    public static CheckResult Mdm() {
        // The 64-bit view keeps a 32-bit process from being redirected to the WOW6432Node copy of
        // the hive.
        using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        var mdmProvider = MdmProvider(localMachine);
        // The helpers return an empty string, not null, when nothing is found.
        var mdm = mdmProvider != "";
        var autopilotTenant = AutopilotTenant(localMachine);
        var autopilot = autopilotTenant != "";
        var azureJoined = AzureJoined(localMachine);

        var status = "passed";
        var summary = "Not managed";
        // Order matters: the warning here is overwritten below, and the Autopilot summary replaces
        // the MDM one. For example, joined plus an Autopilot tenant "x" ends as failed with
        // "Windows Autopilot: x".
        if (azureJoined) { status = "warning"; summary = "Joined to a company account"; }
        if (mdm || autopilot) { status = "failed"; summary = "Managed by a company (MDM)"; }
        if (autopilot) summary = $"Windows Autopilot: {autopilotTenant}";

        var result = new CheckResult { Status = status, Summary = summary };
        result.Data["mdm"] = mdm;
        result.Data["autopilot"] = autopilot;
        result.Data["azure_joined"] = azureJoined;
        // Provider and tenant are only added when present, so consumers must treat them as
        // optional.
        if (mdm) result.Data["mdm_provider"] = mdmProvider;
        if (autopilot) result.Data["autopilot_tenant"] = autopilotTenant;
        return result;
    }

    // BIOS password / Computrace / BitLocker.
    public static CheckResult FirmwareLock() {
        var biosPassword = BiosPassword();
        var computrace = Computrace();
        var bitlocker = BitLocker();

        var status = "passed";
        var reasons = new List<string>();
        // Each condition adds a reason while the status escalates. BitLocker on plus a tracking
        // service gives failed and "BitLocker on · Computrace / Absolute active".
        if (bitlocker == true) { status = "warning"; reasons.Add("BitLocker on"); }
        if (biosPassword == true) { status = "failed"; reasons.Add("BIOS password set"); }
        if (computrace) { status = "failed"; reasons.Add("Computrace / Absolute active"); }

        var summary = reasons.Count > 0 ? string.Join(" · ", reasons) : "No locks found";
        var result = new CheckResult { Status = status, Summary = summary };
        // This tells "no password" apart from "could not be read", which both leave bios_password
        // false-looking otherwise.
        result.Data["bios_password_known"] = biosPassword != null;
        result.Data["computrace"] = computrace;
        if (biosPassword != null) result.Data["bios_password"] = biosPassword.Value;
        if (bitlocker != null) result.Data["bitlocker"] = bitlocker.Value;
        if (biosPassword == null) result.Note = "BIOS password could not be read on this model";
        return result;
    }

    // MDM enrollment: EnrollmentState equal to 1 means enrolled.
    static string MdmProvider(RegistryKey machine) {
        using var enrollments = machine.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments");
        if (enrollments == null) return "";
        // The first enrollment with a provider and state 1 wins; the rest are not examined.
        foreach (var name in enrollments.GetSubKeyNames()) {
            using var enrollment = enrollments.OpenSubKey(name);
            if (enrollment == null) continue;
            var provider = enrollment.GetValue("ProviderID")?.ToString() ?? "";
            // Missing or unconvertible values become 0, so they never count as enrolled.
            var state = ToNumber(enrollment.GetValue("EnrollmentState"));
            if (provider != "" && state == 1) return provider;
        }
        return "";
    }

    // Windows Autopilot: tenant domain reported by the device.
    static string AutopilotTenant(RegistryKey machine) {
        using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Provisioning\Diagnostics\Autopilot");
        if (key == null) return "";
        var domain = key.GetValue("CloudAssignedTenantDomain")?.ToString() ?? "";
        if (domain != "") return domain;
        // Falls back to the tenant ID when no domain is recorded.
        return key.GetValue("CloudAssignedTenantId")?.ToString() ?? "";
    }

    // Work or school account join.
    static bool AzureJoined(RegistryKey machine) {
        using var joinInfo = machine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo");
        if (joinInfo == null) return false;
        // Any subkey at all counts as joined; its contents are not inspected.
        return joinInfo.GetSubKeyNames().Length > 0;
    }

    // BIOS setup password flag, read through each manufacturer's own WMI classes.
    static bool? BiosPassword() {
        var dell = Wmi.Query("SELECT NameId, IsPasswordSet FROM PasswordObject", @"root\dcim\sysman\wmisecurity");
        // Once a query returns rows, its answer is final and later queries are skipped; one entry
        // set to 1 is enough for true.
        if (dell.Count > 0) {
            foreach (var entry in dell)
                if (Wmi.Number(entry, "IsPasswordSet") == 1) return true;
            return false;
        }
        var hp = Wmi.Query("SELECT Name, IsSet FROM HP_BIOSPassword", @"root\HP\InstrumentedBIOS");
        if (hp.Count > 0) {
            foreach (var entry in hp)
                if (Wmi.Number(entry, "IsSet") == 1) return true;
            return false;
        }
        var lenovo = Wmi.First("SELECT PasswordState FROM Lenovo_BiosPasswordSettings", @"root\wmi");
        // Here any nonzero state counts as set.
        if (Wmi.Has(lenovo, "PasswordState")) return Wmi.Number(lenovo, "PasswordState") != 0;
        // Null means none of the three queries answered.
        return null;
    }

    // Computrace / Absolute Persistence / LoJack module present on the machine.
    static bool Computrace() {
        foreach (var entry in Wmi.Query("SELECT Name FROM Win32_Service", @"root\cimv2")) {
            // Lowercased because the service list is all lowercase.
            var name = Wmi.Text(entry, "Name").ToLowerInvariant();
            if (TrackingServices.Contains(name)) return true;
        }
        foreach (var path in TrackingFiles) {
            if (File.Exists(path)) return true;
        }
        return false;
    }

    // BitLocker on the Windows drive.
    static bool? BitLocker() {
        // Falls back to C: when the variable is unset; both sides are uppercased so "c:" matches
        // "C:".
        var windows = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").ToUpperInvariant();
        foreach (var volume in Wmi.Query("SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume", @"root\CIMV2\Security\MicrosoftVolumeEncryption")) {
            var letter = Wmi.Text(volume, "DriveLetter").ToUpperInvariant();
            // Only status 1 counts as on; a matching volume with any other value gives false, and
            // no matching volume gives null.
            if (letter == windows) return Wmi.Number(volume, "ProtectionStatus") == 1;
        }
        return null;
    }

    static int ToNumber(object? value) {
        if (value == null) return 0;
        // Conversion failures return 0 instead of throwing, so one odd registry value cannot stop
        // the scan.
        try { return Convert.ToInt32(value); } catch (Exception) { return 0; }
    }
}
