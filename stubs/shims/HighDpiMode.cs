// Stands in for Application.SetHighDpiMode and HighDpiMode, which .NET Framework's Windows Forms lacks.
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace System.Windows.Forms
{
	/// <summary>How a window follows the display's scaling; only the mode the program asks for is here.</summary>
	internal enum HighDpiMode
	{
		PerMonitorV2,
	}
}

namespace System
{
	internal static class HighDpiModeShim
	{
		// DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
		private static readonly IntPtr PerMonitorAwareV2 = new(-4);

		[DllImport("user32.dll")]
		private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

		extension(Application)
		{
			/// <summary>False where the system has no user32 or no such awareness.</summary>
			public static bool SetHighDpiMode(HighDpiMode mode)
			{
				try { return SetProcessDpiAwarenessContext(PerMonitorAwareV2); }
				catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
			}
		}
	}
}
