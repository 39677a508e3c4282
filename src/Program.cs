using MiteTec.Agent.Core;
using MiteTec.Agent.Platform;
using System.Windows.Forms;

namespace MiteTec.Agent;

static class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		ApplicationConfiguration.Initialize();
		// The software may restart itself just after an update, while the old window still exists.
		// Only this update handoff waits for the previous window to close ; other starts stay single.
		Mutex single = new(true, @"MiteTec.Agent.SingleInstance", out bool isFirst);
		try
		{
			// Only a start with --updated waits, and for at most 20 seconds.
			if (!isFirst && args.Contains("--updated")) isFirst = WaitForTurn(single);
			if (!isFirst)
			{
				Dialogs.Show("already_open", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			if (OperatingSystem.IsWindows() && Environment.OSVersion.Version.Major < 10)
			{
				Dialogs.Show("old_windows", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			AgentPaths paths = AgentPaths.FromExecutable();
			// The user-facing text is read before any window or error message is created.
			ProgramTexts.Load(paths);
			Updater.CleanUp(paths);
			if (!File.Exists(Path.Combine(paths.WebRoot, "index.html")))
			{
				Dialogs.Show("not_extracted", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// Must be set before any window is created. UI-thread exceptions then go to
			// ThreadException instead of ending the process.
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			Application.ThreadException += (_, exception) => LogError(paths, exception.Exception);
			TaskScheduler.UnobservedTaskException += (_, exception) =>
				{ LogError(paths, exception.Exception); exception.SetObserved(); };
			Application.Run(new MainForm(paths));
		}
		finally { single?.Dispose(); }
	}

	/// <summary>An abandoned mutex still passes ownership to this process.</summary>
	private static bool WaitForTurn(Mutex single)
	{
		// False after 20 seconds means the old copy is still open, and "already_open" is shown.
		try { return single.WaitOne(TimeSpan.FromSeconds(20)); }
		catch (AbandonedMutexException) { return true; }
	}

	/// <summary>Appends unexpected runtime failures to the error log in the data folder.</summary>
	private static void LogError(AgentPaths paths, Exception? exception)
	{
		try
		{
			// The blank line separates entries in the log.
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + exception + Environment.NewLine + Environment.NewLine;
			File.AppendAllText(Path.Combine(paths.DataFolder, "errors.log"), line);
		}
		catch (Exception) { }
	}
}
