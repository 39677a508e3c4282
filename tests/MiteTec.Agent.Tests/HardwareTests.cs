/*
 * Checks the device summary, the probes, and the motherboard, firmware-lock, MDM and licence-drive
 * checks against machines described by MachineFile, with the MDM case written to the real
 * registry. Device and probe jobs go through a plain Agent. Automatic checks go through
 * Inspecting, which opens an inspection on an agent without a server so that run_auto can run.
 * Several tests rewrite the machine with machine.Write and ask again, which shows the answers are
 * read from the machine on each request.
 */
using Microsoft.Win32;
using MiteTec.Agent.Core;
using MiteTec.Agent.Hardware;
using MiteTec.Agent.Platform;
using static MiteTec.Agent.Tests.MachineFile;

namespace MiteTec.Agent.Tests;

/// <summary>The hardware jobs, answered by the project's readers from a machine the test describes.</summary>
[Collection("machine")]
public class HardwareTests
{
	/// <summary>
	/// Battery gives the cimv2 charge and status row. BatteryWmi gives the designed and full-charge
	/// capacities and the cycle count.
	/// </summary>
	private static JsonObject Battery(long design, long full, long cycles) => new()
	{
		["Win32_Battery"] = Rows(new JsonObject { ["Name"] = "5B10W13975", ["EstimatedChargeRemaining"] = 86, ["BatteryStatus"] = 2 }),
	};

	private static JsonObject BatteryWmi(long design, long full, long cycles) => new()
	{
		["BatteryStaticData"] = Rows(new JsonObject { ["DesignedCapacity"] = design, ["Chemistry"] = 1313818956 }),
		["BatteryFullChargedCapacity"] = Rows(new JsonObject { ["FullChargedCapacity"] = full }),
		["BatteryCycleCount"] = Rows(new JsonObject { ["CycleCount"] = cycles }),
		["BatteryStatus"] = Rows(new JsonObject { ["PowerOnline"] = true, ["ChargeRate"] = 0, ["DischargeRate"] = 0 }),
	};

	[Fact]
	public void TheDeviceIsReadFromWhatWindowsReports()
	{
		var cimv2 = Battery(50000, 42000, 312);
		cimv2["Win32_ComputerSystem"] = Rows(new JsonObject { ["Manufacturer"] = "LENOVO", ["Model"] = "20XW" });
		cimv2["Win32_ComputerSystemProduct"] = Rows(new JsonObject { ["Version"] = "ThinkPad X1 Carbon Gen 9", ["IdentifyingNumber"] = "PF3ABC12" });
		cimv2["Win32_Processor"] = Rows(new JsonObject { ["Name"] = "Intel(R) Core(TM) i9-13900H", ["NumberOfCores"] = 14 });
		// 8 GiB plus 4 GiB is 12288 MB.
		cimv2["Win32_PhysicalMemory"] = Rows(new JsonObject { ["Capacity"] = 8589934592L }, new JsonObject { ["Capacity"] = 4294967296L });
		// Only the SCSI disk counts toward storage: 512110190592 bytes is 512 GB, and the 64 GB
		// USB disk is left out.
		cimv2["Win32_DiskDrive"] = Rows(
			new JsonObject { ["Size"] = 512110190592L, ["InterfaceType"] = "SCSI" },
			new JsonObject { ["Size"] = 64000000000L, ["InterfaceType"] = "USB" });
		// The remote display adapter is dropped and the NVIDIA name is listed first, leaving two
		// names and two detail entries.
		cimv2["Win32_VideoController"] = Rows(
			new JsonObject { ["Name"] = "Intel(R) Iris(R) Xe Graphics" },
			new JsonObject { ["Name"] = "Microsoft Remote Display Adapter" },
			new JsonObject { ["Name"] = "NVIDIA GeForce MX450" });
		using var machine = new MachineFile(Of(cimv2, BatteryWmi(50000, 42000, 312)));
		using var agent = new Agent();

		var device = agent.AskObject("device");
		// LENOVO comes back as Lenovo. The model is taken from the product's version string, not
		// from the 20XW code.
		Assert.Equal("Lenovo", device["manufacturer"]!.GetValue<string>());
		Assert.Equal("ThinkPad X1 Carbon Gen 9", device["model"]!.GetValue<string>());
		Assert.Equal("PF3ABC12", device["serial_number"]!.GetValue<string>());
		Assert.Equal(12288, device["ram_total_mb"]!.GetValue<long>());
		Assert.Equal(512, device["storage_total_gb"]!.GetValue<long>());
		Assert.Equal(new[] { "NVIDIA GeForce MX450", "Intel(R) Iris(R) Xe Graphics" }, device["gpu_names"]!.AsArray().Select(n => n!.GetValue<string>()));
		Assert.Equal(2, device["gpu_details"]!.AsArray().Count);
		// 42000 of 50000 mWh is 84% health.
		Assert.Equal(84, device["battery_health_percent"]!.GetValue<int>());
		// The chip's own name wins; Windows's name is reported as changed only when the chip has one.
		var chip = CpuIdentity.RealName();
		// CpuIdentity.RealName reads the processor itself and gives an empty string where it
		// cannot, so the expectations follow whatever the test machine's chip reports.
		Assert.Equal(chip == "" ? "Intel(R) Core(TM) i9-13900H" : chip, device["cpu_name"]!.GetValue<string>());
		Assert.Equal(chip == "" ? "" : "Intel(R) Core(TM) i9-13900H", device["cpu_fake_name"]!.GetValue<string>());

		// A gauge that still reads its design capacity after a hundred cycles has not measured the pack.
		machine.Write(Of(Battery(50000, 50000, 150), BatteryWmi(50000, 50000, 150)));
		Assert.Null(agent.AskObject("device")["battery_health_percent"]);
	}

	[Fact]
	public void TheProbesAnswerFromTheMachine()
	{
		var cimv2 = Battery(50000, 42000, 312);
		// Devices of class Camera and Biometric are what presence reports as a camera and a
		// fingerprint reader.
		cimv2["Win32_PnPEntity"] = Rows(
			new JsonObject { ["Name"] = "Integrated Camera", ["PNPClass"] = "Camera" },
			new JsonObject { ["Name"] = "Synaptics Fingerprint Sensor", ["PNPClass"] = "Biometric" });
		// GPU engines are named by process, adapter and engine type. The expected load of 55 is
		// the 30 + 25 of the 3D engines on adapter 0xA. That is above 0xB's 40, and the Copy
		// engine's 90 is not counted.
		cimv2["Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine"] = Rows(
			new JsonObject { ["Name"] = "pid_1_luid_0x0_0xA_phys_0_eng_0_engtype_3D", ["UtilizationPercentage"] = 30 },
			new JsonObject { ["Name"] = "pid_2_luid_0x0_0xA_phys_0_eng_0_engtype_3D", ["UtilizationPercentage"] = 25 },
			new JsonObject { ["Name"] = "pid_2_luid_0x0_0xA_phys_0_eng_1_engtype_Copy", ["UtilizationPercentage"] = 90 },
			new JsonObject { ["Name"] = "pid_3_luid_0x0_0xB_phys_0_eng_0_engtype_3D", ["UtilizationPercentage"] = 40 });
		var wmi = BatteryWmi(50000, 42000, 312);
		// Of the two monitors only DISPLAY\A is active, so one monitor is counted. Its connection
		// row is not taken as HDMI, so hdmi_screens is 0 and presence leaves hdmi unset.
		wmi["WmiMonitorBasicDisplayParams"] = Rows(new JsonObject { ["InstanceName"] = "DISPLAY\\A", ["Active"] = true }, new JsonObject { ["InstanceName"] = "DISPLAY\\B", ["Active"] = false });
		wmi["WmiMonitorConnectionParams"] = Rows(new JsonObject { ["InstanceName"] = "DISPLAY\\A", ["Active"] = true, ["VideoOutputTechnology"] = 2147483648L });
		using var machine = new MachineFile(Of(cimv2, wmi));
		using var agent = new Agent();

		var power = agent.AskObject("probe_power");
		Assert.Equal(86, power["charge_percent"]!.GetValue<int>());
		Assert.True(power["ac_connected"]!.GetValue<bool>());
		var displays = agent.AskObject("probe_displays");
		// screens comes from the real Windows Forms screen list, so it is compared with the count
		// on the machine running the test.
		Assert.Equal(System.Windows.Forms.Screen.AllScreens.Length, displays["screens"]!.GetValue<int>());
		Assert.Equal(1, displays["monitors"]!.GetValue<int>());
		Assert.Equal(0, displays["hdmi_screens"]!.GetValue<int>());
		var presence = agent.AskObject("presence");
		Assert.True(presence["camera"]!.GetValue<bool>());
		Assert.True(presence["fingerprint"]!.GetValue<bool>());
		Assert.Null(presence["hdmi"]);
		Assert.Equal(55, agent.AskObject("gpu_load")["load"]!.GetValue<double>());

		// An HDMI connection reported by the monitor is enough; shares over 100 are capped.
		wmi["WmiMonitorConnectionParams"] = Rows(new JsonObject { ["Active"] = true, ["VideoOutputTechnology"] = 5 });
		// A second 3D engine at 80 on adapter 0xB makes 40 + 80 = 120 there, which is capped to
		// 100.
		cimv2["Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine"]!.AsArray().Add(
			new JsonObject { ["Name"] = "pid_4_luid_0x0_0xB_phys_0_eng_0_engtype_3D", ["UtilizationPercentage"] = 80 });
		machine.Write(Of(cimv2, wmi));
		// The new connection row has no InstanceName, yet it still counts for presence and for the
		// screen count.
		Assert.True(agent.AskObject("presence")["hdmi"]!.GetValue<bool>());
		Assert.Equal(1, agent.AskObject("probe_displays")["hdmi_screens"]!.GetValue<int>());
		Assert.Equal(100, agent.AskObject("gpu_load")["load"]!.GetValue<double>());
	}

	/// <summary>
	/// Hardware-error log entries dated the given number of days back from now.
	/// </summary>
	private static JsonObject Whea(int daysAgo) => new()
	{
		["Provider"] = "Microsoft-Windows-WHEA-Logger", ["EventID"] = 19, ["TimeCreated"] = DateTime.UtcNow.AddDays(-daysAgo).ToString("O"),
	};

	/// <summary>An inspection kept on this computer, so automatic checks can run without an API.</summary>
	private static Agent Inspecting()
	{
		// With no apiUrl the agent points at a port nobody answers. state must report local before
		// start can open an inspection.
		var agent = new Agent();
		Assert.True(agent.AskObject("state")["local"]!.GetValue<bool>());
		agent.Ask("start");
		return agent;
	}

	private static JsonObject RunAuto(Agent agent, string key) => agent.AskObject("run_auto", new JsonObject { ["key"] = key });

	[Fact]
	public void TheMotherboardCountsHardwareErrorsOfTheLastThirtyDays()
	{
		var board = new JsonObject
		{
			["Win32_BaseBoard"] = Rows(new JsonObject { ["Manufacturer"] = "LENOVO", ["Product"] = "20XW" }),
			// An SSD slot in use (4) and two available (3).
			["Win32_SystemSlot"] = Rows(new JsonObject { ["CurrentUsage"] = 4 }, new JsonObject { ["CurrentUsage"] = 3 }, new JsonObject { ["CurrentUsage"] = 3 }),
		};
		// Errors 1, 2, 3, 4 and 29 days ago are inside 30 days, and the one 31 days ago is not.
		// Five errors fail the board.
		using var machine = new MachineFile(Of(board, events: new JsonObject { ["System"] = Rows(Whea(1), Whea(2), Whea(3), Whea(4), Whea(29), Whea(31)) }));
		using var agent = Inspecting();

		var failed = RunAuto(agent, "motherboard");
		Assert.Equal("failed", failed["status"]!.GetValue<string>());
		Assert.Equal(5, failed["data"]!["hardware_errors_30_days"]!.GetValue<long>());
		Assert.Equal(3, failed["data"]!["expansion_slots"]!.GetValue<int>());
		// Three slots in all, one of them in use.
		Assert.Equal(1, failed["data"]!["expansion_slots_used"]!.GetValue<int>());

		// One error inside 30 days, with one 40 days ago outside, only warns. The summary names
		// the board's manufacturer and product.
		machine.Write(Of(board, events: new JsonObject { ["System"] = Rows(Whea(1), Whea(40)) }));
		var warned = RunAuto(agent, "motherboard");
		Assert.Equal("warning", warned["status"]!.GetValue<string>());
		Assert.Equal("LENOVO 20XW · 1 hardware errors", warned["summary"]!.GetValue<string>());

		// A log that cannot be read is no count at all, rather than none.
		machine.Write(Of(board));
		var unread = RunAuto(agent, "motherboard");
		Assert.Equal("passed", unread["status"]!.GetValue<string>());
		// Without an events section neither count is written, and the board passes.
		Assert.False(unread["data"]!.AsObject().ContainsKey("hardware_errors_30_days"));
		Assert.False(unread["data"]!.AsObject().ContainsKey("blue_screens_30_days"));
	}

	[Fact]
	public void ASetBiosPasswordFailsTheFirmwareLock()
	{
		// The Lenovo BIOS password settings class with PasswordState 2 is reported as a set
		// password.
		using var machine = new MachineFile(Of(wmi: new JsonObject { ["Lenovo_BiosPasswordSettings"] = Rows(new JsonObject { ["PasswordState"] = 2 }) }));
		using var agent = Inspecting();
		var locked = RunAuto(agent, "firmware_lock");
		Assert.Equal("failed", locked["status"]!.GetValue<string>());
		Assert.Equal("BIOS password set", locked["summary"]!.GetValue<string>());
	}

	[Fact]
	public void AnMdmEnrollmentFailsTheCheck()
	{
		using var machine = new MachineFile(Of());
		using var agent = Inspecting();
		// A real key under HKLM, named by a fresh GUID so it cannot clash with an existing
		// enrollment. Writing there needs administrator rights.
		var name = @"SOFTWARE\Microsoft\Enrollments\" + Guid.NewGuid().ToString("B").ToUpperInvariant();
		using (var enrollment = Registry.LocalMachine.CreateSubKey(name))
		{
			enrollment.SetValue("ProviderID", "MS DM Server");
			// The mdm check reads this provider name back as the managing service and fails the
			// device.
			enrollment.SetValue("EnrollmentState", 1, RegistryValueKind.DWord);
		}
		try
		{
			var managed = RunAuto(agent, "mdm");
			Assert.Equal("failed", managed["status"]!.GetValue<string>());
			Assert.Equal("MS DM Server", managed["data"]!["mdm_provider"]!.GetValue<string>());
		}
		finally { Registry.LocalMachine.DeleteSubKeyTree(name); }
	}

	/// <summary>The program's own drive, behind its partition, on a disk of the given interface.</summary>
	private static JsonObject Drive(AgentPaths paths, string interfaceType) => new()
	{
		["Win32_LogicalDisk"] = Rows(new JsonObject { ["DeviceID"] = paths.DriveLetter }),
		["Win32_DiskPartition"] = Rows(new JsonObject { ["DeviceID"] = "Disk #1, Partition #0" }),
		["Win32_DiskDrive"] = Rows(new JsonObject
		{
			["DeviceID"] = @"\\.\PHYSICALDRIVE1", ["Model"] = "SanDisk Ultra", ["SerialNumber"] = " 4C5300012305 ",
			["InterfaceType"] = interfaceType, ["MediaType"] = "Fixed hard disk media",
		}),
		["Win32_LogicalDiskToPartition"] = Rows(new JsonObject
		{
			["Antecedent"] = "Win32_DiskPartition.DeviceID='Disk #1, Partition #0'", ["Dependent"] = "Win32_LogicalDisk.DeviceID='" + paths.DriveLetter + "'",
		}),
		["Win32_DiskDriveToDiskPartition"] = Rows(new JsonObject
		{
			["Antecedent"] = @"Win32_DiskDrive.DeviceID='\\\\.\\PHYSICALDRIVE1'", ["Dependent"] = "Win32_DiskPartition.DeviceID='Disk #1, Partition #0'",
		}),
	};

	[Fact]
	public void TheLicenceDriveMustBeOnUsb()
	{
		using var agent = new Agent();
		// The licence's api_url is the unanswered port, so activation can never reach a server.
		File.WriteAllText(agent.Paths.LicenseFile, "{\"license_key\":\"KEY-1\",\"usb_uuid\":\"u\",\"api_url\":\"http://127.0.0.1:9/api/v1\"}");
		using var machine = new MachineFile(Of(Drive(agent.Paths, "USB")));

		// ReadDrive follows the drive letter through the partition to the disk, and trims the
		// spaces around the WMI serial.
		Assert.Equal(new DriveIdentity("4C5300012305", "SanDisk Ultra"), new WindowsPlatform(agent.Paths).ReadDrive());
		// Read as a USB drive, it goes on to activate, which needs the server.
		Assert.Equal("offline_first_run", agent.AskObject("state")["stage"]!.GetValue<string>());

		// The same disk reported on SCSI. A new agent given the licence is refused with not_on_usb
		// and falls back to local use.
		machine.Write(Of(Drive(agent.Paths, "SCSI")));
		using var fixedDisk = new Agent();
		File.Copy(agent.Paths.LicenseFile, fixedDisk.Paths.LicenseFile);
		var state = fixedDisk.AskObject("state");
		Assert.Equal("not_on_usb", state["drive_refused"]!.GetValue<string>());
		Assert.True(state["local"]!.GetValue<bool>());
	}
}
