using MiteTec.Agent.Checks;
using MiteTec.Agent.Core;
using MiteTec.Agent.Hardware;
using NAudio.CoreAudioApi;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace MiteTec.Agent.Platform;

/// <summary>What Windows answers: WMI, the registry, the event log, Core Audio and the shell.</summary>
public sealed class WindowsPlatform : IPlatform
{
	private const int SetDesktopWallpaper = 0x14;
	private const int UpdateIniFile = 0x01;
	private const int SendChange = 0x02;

	private readonly AgentPaths _paths;

	public WindowsPlatform(AgentPaths paths) => _paths = paths;

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool SystemParametersInfo(int action, int param, string value, int winIni);

	public string Name => "windows";

	public JsonObject ReadDevice() => DeviceReader.Read();

	public Task<CheckResult> RunAuto(string key, CancellationToken cancel, LiveSamples live, Func<JsonObject, Task> progress) => key switch
	{
		"motherboard" => Task.FromResult(BoardChecks.Motherboard()),
		"power" => BoardChecks.PowerSupply(cancel, live, progress),
		"mdm" => Task.FromResult(LockChecks.Mdm()),
		"firmware_lock" => Task.FromResult(LockChecks.FirmwareLock()),
		"battery" => BatteryCheck.Run(cancel, live),
		"cpu" => CpuCheck.Run(cancel, live, progress),
		"disks" => Task.FromResult(DiskCheck.Run()),
		_ => Task.FromResult(CheckResult.Skipped("no automatic check named " + key + " on this system")),
	};

	public JsonNode ProbePower() => AssistedProbes.Power();

	public JsonNode ProbeUsb() => AssistedProbes.UsbDevices(_paths.DriveLetter);

	public JsonNode ProbeDisplays() => AssistedProbes.Displays();

	public JsonNode Presence() => AssistedProbes.Presence();

	/// <summary>Null without a battery: the session's sampler then takes no sample.</summary>
	public BatteryReading? ReadBattery()
	{
		BatteryReader? battery = BatteryReader.Read();
		if (battery == null) return null;
		return new BatteryReading(battery.ChargePercent, battery.RateMw, battery.AcConnected, battery.VoltageMv, battery.RemainingMwh);
	}

	public DriveIdentity ReadDrive() => UsbIdentity.Read(_paths.DriveLetter);

	public float? SetVolume(float level)
	{
		// No output device, or no Core Audio at all: there is no master volume to set.
		try
		{
			using MMDeviceEnumerator devices = new();
			using MMDevice speaker = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
			float before = speaker.AudioEndpointVolume.MasterVolumeLevelScalar;
			speaker.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(level, 0f, 1f);
			return before;
		}
		catch (Exception ex) when (ex is COMException or DllNotFoundException or EntryPointNotFoundException) { return null; }
	}

	public JsonObject GpuLoad() => Hardware.GpuLoad.Read();

	public void SetWallpaper(string imagePath)
	{
		SystemParametersInfo(SetDesktopWallpaper, 0, imagePath, UpdateIniFile | SendChange);
	}

	/// <summary>The same rule as the window's own links: only http, https and mailto reach the shell.</summary>
	public void OpenUrl(string url) => MainForm.OpenInBrowser(url);

	public void Notify(string title, string text)
	{
		// The balloon belongs to the window's thread, and the tray icon goes once it has been shown.
		OnWindowThread(() =>
		{
			NotifyIcon icon = new() { Icon = System.Drawing.SystemIcons.Information, Visible = true };
			icon.BalloonTipClosed += (_, _) => icon.Dispose();
			icon.BalloonTipClicked += (_, _) => icon.Dispose();
			icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
		});
	}

	/// <summary>Closes the main window as the user would, so an inspection that is running still asks first.</summary>
	public void Exit() => OnWindowThread(() => Application.OpenForms[0]?.Close());

	private static void OnWindowThread(Action action)
	{
		if (Application.OpenForms.Count == 0) return;
		Application.OpenForms[0].BeginInvoke(action);
	}
}
