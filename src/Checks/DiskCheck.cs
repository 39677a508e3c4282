using System.Text.Json.Nodes;
using MiteTec.Agent.Hardware;

namespace MiteTec.Agent.Checks;

/// <summary>Every internal drive with the health, wear and errors Windows keeps for it, then the speed of the
/// drive in use.</summary>
public static class DiskCheck
{
    public static CheckResult Run()
    {
        var result = new CheckResult();
        var disks = StorageReader.Read();
        var drives = new JsonArray();
        foreach (var disk in disks)
        {
            drives.Add(new JsonObject
            {
                ["model"] = disk.Model,
                ["media"] = disk.MediaType,
                ["bus"] = disk.Bus,
                ["size_gb"] = disk.SizeGb,
                ["health"] = disk.HealthStatus,
                ["wear"] = disk.Wear,
                ["temperature"] = disk.Temperature,
                ["power_on_hours"] = disk.PowerOnHours,
                ["read_errors"] = disk.ReadErrors,
            });
            // A failing drive fails the check; a warning or an error it could not correct only warns.
            if (disk.HealthStatus == "Unhealthy") result.Status = "failed";
            else if ((disk.HealthStatus == "Warning" || disk.ReadErrors > 0) && result.Status == "passed") result.Status = "warning";
        }
        result.Data["drives"] = drives;
        result.Summary = disks.Count == 0 ? "no drive reported" : $"{disks[0].Model} · {disks[0].HealthStatus}";
        if (disks.Count > 0 && disks[0].Wear is { } wear) result.Summary += $" · {wear}% worn";
        DiskSpeed.AddTo(result);
        return result;
    }
}
