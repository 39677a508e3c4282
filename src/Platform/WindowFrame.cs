using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MiteTec.Agent.Platform;

/// <summary>Gives the window's title bar and border the colours of the program menu.</summary>
public static class WindowFrame
{
	private const int BorderColor = 34;
	private const int CaptionColor = 35;
	private const int TextColor = 36;

	[DllImport("dwmapi.dll")]
	private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

	public static void Apply(Form form, Color background, Color ink, Color line)
	{
		// Windows before 11 refuses these attributes and a system without DWM has no dwmapi: either way
		// the frame keeps the system's colours.
		try
		{
			Set(form, CaptionColor, background);
			Set(form, TextColor, ink);
			Set(form, BorderColor, line);
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
	}

	private static void Set(Form form, int attribute, Color color)
	{
		// A COLORREF is 0x00BBGGRR.
		int value = color.R | color.G << 8 | color.B << 16;
		DwmSetWindowAttribute(form.Handle, attribute, ref value, sizeof(int));
	}
}
