using MiteTec.Agent.Core;
using System.Windows.Forms;

namespace MiteTec.Agent.Platform;

/// <summary>The program's own message boxes, in the language chosen for the program.</summary>
public static class Dialogs
{
	public static DialogResult Show(string key, MessageBoxButtons buttons, MessageBoxIcon icon)
	{
		// Arabic is read from the right, so the text and its layout both turn.
		MessageBoxOptions options = ProgramTexts.IsRightToLeft()
			? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign
			: 0;
		return MessageBox.Show(ProgramTexts.Get(key), "MiteTec", buttons, icon, MessageBoxDefaultButton.Button1, options);
	}
}
