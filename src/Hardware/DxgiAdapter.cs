namespace MiteTec.Agent.Hardware;

/// <summary>One graphics adapter, in the way DXGI counts it.</summary>
/// <remarks>Sizes are whole megabytes.</remarks>
public sealed record DxgiAdapter(string Name, long DedicatedVideoMb, long DedicatedSystemMb,
    long SharedSystemMb, bool HasOutputs);
