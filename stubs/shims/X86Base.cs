// Stands in for System.Runtime.Intrinsics.X86.X86Base, which .NET Framework lacks. Only the processor
// brand-string leaves are answered, from the "model name" line the kernel gives in /proc/cpuinfo; where
// there is no such line (another system, or not an x86 machine) it is not supported.
using System.Runtime.InteropServices;
using System.Text;

namespace System.Runtime.Intrinsics.X86;

internal static class X86Base
{
	private const uint HighestExtendedLeaf = 0x80000000;
	private const uint FirstNameLeaf = 0x80000002;
	private const uint LastNameLeaf = 0x80000004;

	private static readonly Lazy<byte[]?> Brand = new(ReadBrand);

	public static bool IsSupported => Brand.Value != null;

	public static (int Eax, int Ebx, int Ecx, int Edx) CpuId(int functionId, int subFunctionId)
	{
		var brand = Brand.Value ?? throw new PlatformNotSupportedException();
		var leaf = (uint)functionId;
		if (leaf == HighestExtendedLeaf) return (unchecked((int)LastNameLeaf), 0, 0, 0);
		if (leaf < FirstNameLeaf || leaf > LastNameLeaf) return (0, 0, 0, 0);
		// Sixteen bytes a leaf, in register order, each register little-endian.
		var start = (int)(leaf - FirstNameLeaf) * 16;
		return (BitConverter.ToInt32(brand, start), BitConverter.ToInt32(brand, start + 4),
			BitConverter.ToInt32(brand, start + 8), BitConverter.ToInt32(brand, start + 12));
	}

	/// <summary>The 48 bytes of the name, padded with NULs as the chip pads them.</summary>
	private static byte[]? ReadBrand()
	{
		var arch = RuntimeInformation.ProcessArchitecture;
		if (arch != Architecture.X64 && arch != Architecture.X86) return null;
		try
		{
			var line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"));
			if (line == null) return null;
			var name = Encoding.ASCII.GetBytes(line.Substring(line.IndexOf(':') + 1).Trim());
			var brand = new byte[48];
			Array.Copy(name, brand, Math.Min(name.Length, 47));
			return brand;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
	}
}
