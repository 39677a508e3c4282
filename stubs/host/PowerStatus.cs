// A plain stand-in for Windows Forms' SystemInformation.PowerStatus, which Mono does not implement: the power
// line and charge are Windows's own answer. Here they are read from the battery that the WMI stand-in
// describes (Win32_Battery), with Windows's meanings: BatteryStatus 2 is on the charger and 6 to 9 are
// charging on it; a machine without a battery is on the mains with an unknown (255) charge.
using System.Management;

namespace System.Windows.Forms;

public static class SystemInformation
{
	public static PowerStatus PowerStatus
	{
		get
		{
			using var searcher = new ManagementObjectSearcher("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery");
			var battery = searcher.Get().FirstOrDefault();
			if (battery == null) return new PowerStatus(PowerLineStatus.Online, BatteryChargeStatus.NoSystemBattery, 255);
			var charge = Convert.ToInt32(battery["EstimatedChargeRemaining"] ?? 255);
			var state = Convert.ToInt32(battery["BatteryStatus"] ?? 0);
			var level = charge > 66 ? BatteryChargeStatus.High : charge < 33 ? BatteryChargeStatus.Low : 0;
			return new PowerStatus(state == 2 || state is >= 6 and <= 9 ? PowerLineStatus.Online : PowerLineStatus.Offline,
				state is >= 6 and <= 9 ? level | BatteryChargeStatus.Charging : level, charge);
		}
	}
}

public sealed class PowerStatus
{
	internal PowerStatus(PowerLineStatus line, BatteryChargeStatus charge, int percent)
	{
		PowerLineStatus = line;
		BatteryChargeStatus = charge;
		BatteryLifePercent = percent / 100f;
	}

	public PowerLineStatus PowerLineStatus { get; }
	public BatteryChargeStatus BatteryChargeStatus { get; }

	/// <summary>A fraction: 0.86 for 86%.</summary>
	public float BatteryLifePercent { get; }
}
