/// <summary>
/// Sets process-wide Windows Forms display defaults; call Initialize before creating any window, or
/// these settings fail.
/// </summary>
internal static class ApplicationConfiguration
{
	public static void Initialize()
	{
		System.Windows.Forms.Application.EnableVisualStyles();
		System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
		// PerMonitorV2 rescales windows moved between screens with different scaling.
		System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
	}
}
