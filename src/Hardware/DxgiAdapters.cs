/*
 * Reads each hardware graphics adapter's memory sizes straight from DXGI through hand-declared COM
 * interfaces. Read creates a factory and walks adapter indices until the factory reports no more.
 * It takes each adapter's description, drops those flagged as software, and converts the three
 * memory counters from bytes to whole megabytes. HasOutputs probes whether the adapter drives any
 * output. A load or COM failure ends the walk and returns the adapters already collected, so
 * callers get an empty or partial list in that case.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MiteTec.Agent.Hardware;

/// <summary>
/// The exact adapter memory counters from DXGI. WMI rounds <c>AdapterRAM</c> to 32 bits,
/// so it reports 4 GB for a 6 or 7 GB card.
/// </summary>
public static class DxgiAdapters
{
    private const int NotFound = unchecked((int)0x887A0002);
    private const uint SoftwareAdapterFlag = 0x2;

    /// <summary>
    /// Sequential Unicode layout mirrors the native description record field by field. The name is
    /// a fixed 128-character buffer, the memory sizes are nuint so their width follows the process
    /// bitness, and the adapter LUID is split into its low and high halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDescription
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAdapter
    {
        /// <summary>
        /// COM calls through this interface go by slot order, so these members are declared only to
        /// keep EnumOutputs and GetDesc1 at their slots; none of them is called here.
        /// </summary>
        void SetPrivateData();
        void SetPrivateDataInterface();
        void GetPrivateData();
        void GetParent();
        [PreserveSig] int EnumOutputs(uint index, out nint output);
        void GetDesc();
        void CheckInterfaceSupport();
        [PreserveSig] int GetDesc1(out AdapterDescription description);
    }

    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFactory
    {
        /// <summary>
        /// As in IAdapter, these members only hold slot positions so that EnumAdapters1 lands on
        /// its slot; none is called.
        /// </summary>
        void SetPrivateData();
        void SetPrivateDataInterface();
        void GetPrivateData();
        void GetParent();
        void EnumAdapters();
        void MakeWindowAssociation();
        void GetWindowAssociation();
        void CreateSwapChain();
        void CreateSoftwareAdapter();
        [PreserveSig] int EnumAdapters1(uint index, out IAdapter adapter);
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid id, [MarshalAs(UnmanagedType.Interface)] out IFactory factory);

    /// <summary>
    /// Every hardware adapter with its own dedicated and shared memory, or an empty list
    /// when the computer has no DXGI to ask.
    /// </summary>
    public static List<DxgiAdapter> Read()
    {
        var list = new List<DxgiAdapter>();
        try
        {
            var guid = typeof(IFactory).GUID;
            // A nonzero result means there is no factory, and the empty list is returned.
            if (CreateDXGIFactory1(ref guid, out var factory) != 0) return list;

            // At most 16 indices are tried, even if more adapters exist.
            for (uint index = 0; index < 16; index++)
            {
                if (factory.EnumAdapters1(index, out var adapter) == NotFound) break;
                if (adapter.GetDesc1(out var desc) != 0) continue;
                // Adapters with the software bit set in Flags are skipped, so only hardware
                // adapters reach the list.
                if ((desc.Flags & SoftwareAdapterFlag) != 0) continue;

                list.Add(new DxgiAdapter(
                    desc.Description.Trim(),
                    ToMb(desc.DedicatedVideoMemory),
                    ToMb(desc.DedicatedSystemMemory),
                    ToMb(desc.SharedSystemMemory),
                    HasOutputs(adapter)));
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException or InvalidCastException) { }
        // After a caught DLL, entry point, COM or cast exception, this still returns the adapters
        // added before it.
        return list;
    }

    /// <summary>
    /// True when output index 0 exists; Release runs only when EnumOutputs succeeded and frees the
    /// output pointer inside the same expression.
    /// </summary>
    private static bool HasOutputs(IAdapter adapter)
    {
        // A render-only adapter has no outputs, which is the whole point of the distinction.
        return adapter.EnumOutputs(0, out var output) == 0 && Marshal.Release(output) >= 0;
    }

    /// <summary>
    /// Integer division truncates: 6442450944 bytes gives 6144 MB, and 1048575 bytes gives 0.
    /// </summary>
    private static long ToMb(nuint bytes) => (long)(bytes.ToUInt64() / 1024 / 1024);
}
