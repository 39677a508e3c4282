namespace MiteTec.Agent.Checks;

/// <summary>Sequential write and read speed in MB/s and random reads in IOPS.</summary>
public sealed record DiskSpeedResult(long WriteMbs, long ReadMbs, long RandomReadIops);
