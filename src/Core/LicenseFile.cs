using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiteTec.Agent.Core;

public sealed record DriveIdentity(string Serial, string Model);

public sealed record BatteryReading(
    int ChargePercent, long? RateMw, bool AcConnected,
    long? VoltageMv = null, long? RemainingMwh = null);

/// <summary>
/// The license file: license key, USB id and the server's API URL.
/// Files without a key or an API URL are not used.
/// </summary>
public sealed class LicenseFile
{
    [JsonPropertyName("license_key")] public string LicenseKey { get; set; } = "";
    [JsonPropertyName("usb_uuid")] public string UsbUuid { get; set; } = "";
    [JsonPropertyName("api_url")] public string ApiUrl { get; set; } = "";

    /// null when the file is missing or lacks a key or API URL.
    public static LicenseFile? Read(AgentPaths paths)
    {
        if (!File.Exists(paths.LicenseFile)) return null;
        // A malformed file throws JsonException here rather than returning null. A file holding
        // just null gives a null license.
        var license = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(paths.LicenseFile));
        if (license is null || string.IsNullOrWhiteSpace(license.LicenseKey) ||
            string.IsNullOrWhiteSpace(license.ApiUrl)) return null;
        // Paths start with "/", so a trailing slash is removed to avoid doubled slashes, e.g.
        // ".../api/" + "/me".
        license.ApiUrl = license.ApiUrl.TrimEnd('/');
        return license;
    }
}
