/*
 * Runs the automatic battery, cpu, power and disks checks through WindowsPlatform.RunAuto on
 * machines described by MachineFile, and checks the status, summary and data each one produces.
 * The RunAuto helper makes a throwaway Agent only for its paths, passes a LiveSamples buffer and a
 * progress callback, and blocks on the result's JSON. One battery test runs through a full local
 * inspection instead. The cpu test rewrites the machine file while the check is still sampling.
 */
using MiteTec.Agent.Checks;
using MiteTec.Agent.Platform;
using static MiteTec.Agent.Tests.MachineFile;

namespace MiteTec.Agent.Tests;

/// <summary>The automatic checks battery, cpu and disks, on machines the tests describe.</summary>
[Collection("machine")]
public class CheckTests
{
	/// <summary>
	/// An unplugged laptop at 64% charge whose pack holds 48000 of its designed 57000 mWh after 312
	/// cycles. Only the discharge rate, in mW, differs between tests.
	/// </summary>
	private static JsonObject Unplugged(long dischargeMw) => Of(
		new JsonObject { ["Win32_Battery"] = Rows(new JsonObject { ["EstimatedChargeRemaining"] = 64, ["BatteryStatus"] = 1 }) },
		new JsonObject
		{
			["BatteryStaticData"] = Rows(new JsonObject { ["DesignedCapacity"] = 57000 }),
			["BatteryFullChargedCapacity"] = Rows(new JsonObject { ["FullChargedCapacity"] = 48000 }),
			["BatteryCycleCount"] = Rows(new JsonObject { ["CycleCount"] = 312 }),
			["BatteryStatus"] = Rows(new JsonObject { ["PowerOnline"] = false, ["ChargeRate"] = 0, ["DischargeRate"] = dischargeMw, ["Voltage"] = 15100 }),
		});

	/// <summary>
	/// The progress callback only records each running notice and completes at once, so the check
	/// never waits on it.
	/// </summary>
	private static JsonObject RunAuto(string key, LiveSamples? live = null, List<JsonObject>? progress = null)
	{
		using var agent = new Agent();
		return new WindowsPlatform(agent.Paths).RunAuto(key, CancellationToken.None, live ?? new LiveSamples(), running =>
		{
			progress?.Add(running);
			return Task.CompletedTask;
		}).GetAwaiter().GetResult().ToJson();
	}

	[Fact]
	public void ABatteryThatEmptiesInUnderAnHourAndAHalfFails()
	{
		using var machine = new MachineFile(Unplugged(40000));
		var live = new LiveSamples();
		// 48000 / 57000 gives 84% health, and 40000 mW is 40 W of drain. 48000 mWh at 40 W lasts
		// 1.2 h, under the hour and a half, so the battery fails.
		var result = RunAuto("battery", live);
		Assert.Equal("failed", result["status"]!.GetValue<string>());
		Assert.Equal("84% health · 312 cycles · 1.2 h on a full charge", result["summary"]!.GetValue<string>());
		Assert.Equal(40.0, result["data"]!["drain_watts"]!.GetValue<double>());
		// The readings also land in the LiveSamples passed in; twelve are expected.
		Assert.Equal(12, live.Copy().Count);
	}

	[Fact]
	public void TheBatteryResultOfAnInspectionCarriesItsSamples()
	{
		// Unplugged but not discharging: there is nothing to estimate from.
		using var machine = new MachineFile(Unplugged(0));
		// This time the check runs inside an inspection opened on a local agent, and its samples
		// come back in the result's data.
		using var agent = new Agent();
		agent.Ask("state");
		agent.Ask("start");
		var result = agent.AskObject("run_auto", new JsonObject { ["key"] = "battery" });
		Assert.Equal("passed", result["status"]!.GetValue<string>());
		// With a zero discharge rate no runtime is computed, so hours_on_full_charge is absent and
		// the battery passes.
		Assert.Null(result["data"]!["hours_on_full_charge"]);
		var sample = result["data"]!["samples"]!.AsArray()[0]!;
		Assert.Equal(64, sample["charge"]!.GetValue<int>());
		Assert.False(sample["ac"]!.GetValue<bool>());
		agent.Ask("cancel");
	}

	[Fact]
	public void ACpuThatSlowsUnderLoadWarns()
	{
		// Only the _Total row counts: 2000 MHz at 150% is 3000 MHz, and the per-core row's 10% is
		// ignored.
		JsonObject Speed(int percent) => Of(new JsonObject
		{
			["Win32_Processor"] = Rows(new JsonObject { ["MaxClockSpeed"] = 2000 }),
			["Win32_PerfFormattedData_Counters_ProcessorInformation"] = Rows(
				new JsonObject { ["Name"] = "0,0", ["PercentProcessorPerformance"] = 10 },
				new JsonObject { ["Name"] = "_Total", ["PercentProcessorPerformance"] = percent }),
		});
		using var machine = new MachineFile(Speed(150));
		var progress = new List<JsonObject>();
		// The check runs on a worker thread so the test can rewrite the machine file while it
		// samples.
		var check = Task.Run(() => RunAuto("cpu", progress: progress));
		// Half way through, the processor throttles to half its boost.
		Thread.Sleep(15500);
		machine.Write(Speed(75));
		var result = check.GetAwaiter().GetResult();

		var samples = result["data"]!["samples"]!.AsArray().Select(s => s!["mhz"]!.GetValue<double>()).ToList();
		Assert.Equal(3000, samples[0]);
		// After the rewrite, 2000 MHz at 75% gives 1500 MHz. Against the first sample of 3000,
		// that is 50% held, which warns.
		Assert.Equal(1500, samples[samples.Count - 1]);
		// held_percent must equal what CpuVerdict.HeldPercent computes from the samples the check
		// reports.
		Assert.Equal(CpuVerdict.HeldPercent(samples), result["data"]!["held_percent"]!.GetValue<int>());
		Assert.Equal(50, result["data"]!["held_percent"]!.GetValue<int>());
		Assert.Equal("warning", result["status"]!.GetValue<string>());
		Assert.Equal("slowed to 50% under load", result["summary"]!.GetValue<string>());
		// Progress goes out about every five seconds of the thirty.
		Assert.InRange(progress.Count, 3, 7);
	}

	[Fact]
	public void PowerHoldsUnderFullLoadAndCountsSuddenShutdowns()
	{
		// Shutdown events dated the given number of days back from now.
		JsonObject Shutdown(int daysAgo) => new()
		{
			["Provider"] = "Microsoft-Windows-Kernel-Power", ["EventID"] = 41, ["TimeCreated"] = DateTime.UtcNow.AddDays(-daysAgo).ToString("O"),
		};
		// The shutdowns 2, 9 and 20 days ago fall inside 30 days, and the one 45 days ago does
		// not. That makes 3, and the result fails even though power held under load.
		using var machine = new MachineFile(Of(
			new JsonObject { ["Win32_Battery"] = Rows(new JsonObject { ["EstimatedChargeRemaining"] = 90, ["BatteryStatus"] = 2 }) },
			new JsonObject { ["BatteryStatus"] = Rows(new JsonObject { ["PowerOnline"] = true, ["ChargeRate"] = 45000, ["Voltage"] = 17100 }) },
			events: new JsonObject { ["System"] = Rows(Shutdown(2), Shutdown(9), Shutdown(20), Shutdown(45)) }));
		var result = RunAuto("power");
		Assert.Equal("failed", result["status"]!.GetValue<string>());
		Assert.Equal("stable under load · 3 sudden shutdowns in 30 days", result["summary"]!.GetValue<string>());
		Assert.Equal("laptop", result["data"]!["device_kind"]!.GetValue<string>());
		Assert.False(result["data"]!["power_lost_under_load"]!.GetValue<bool>());
		// A ChargeRate of 45000 mW is reported as 45 W.
		Assert.Equal(45.0, result["data"]!["samples"]![0]!["rate_w"]!.GetValue<double>());

		// The page can't be told any more, as when the window closes: the test ends without a flag
		// that would say at the next run that the device turned off.
		using var agent = new Agent();
		// A progress callback that throws ObjectDisposedException stands in for the closed window.
		// The exception must reach the caller rather than be swallowed.
		Assert.Throws<ObjectDisposedException>(() => new WindowsPlatform(agent.Paths).RunAuto("power", CancellationToken.None, new LiveSamples(),
			_ => throw new ObjectDisposedException("window")).GetAwaiter().GetResult());
		Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "mitetec_power_test.flag")));
	}

	[Fact]
	public void AnUnhealthyDriveFailsAndTheSpeedIsMeasured()
	{
		// Disk 0 is linked through the association row to a reliability counter with 12% wear.
		// Disk 1 has no counter, and disk 2 has no size or media type.
		using var machine = new MachineFile(Of(storage: new JsonObject
		{
			["MSFT_PhysicalDisk"] = Rows(
				new JsonObject { ["DeviceId"] = "0", ["FriendlyName"] = "WDC PC SN530", ["MediaType"] = 4, ["BusType"] = 17, ["Size"] = 256060514304L, ["HealthStatus"] = 1 },
				new JsonObject { ["DeviceId"] = "1", ["FriendlyName"] = "ST1000LM035", ["MediaType"] = 3, ["BusType"] = 11, ["Size"] = 1000204886016L, ["HealthStatus"] = 2 },
				new JsonObject { ["DeviceId"] = "2", ["FriendlyName"] = "USB stick", ["BusType"] = 7, ["HealthStatus"] = 2 }),
			["MSFT_StorageReliabilityCounter"] = Rows(new JsonObject { ["DeviceId"] = "0", ["Wear"] = 12, ["ReadErrorsUncorrected"] = 0 }),
			["MSFT_PhysicalDiskToStorageReliabilityCounter"] = Rows(new JsonObject
			{
				["PhysicalDisk"] = "MSFT_PhysicalDisk.DeviceId='0'", ["StorageReliabilityCounter"] = "MSFT_StorageReliabilityCounter.DeviceId='0'",
			}),
		}));
		var result = RunAuto("disks");
		Assert.Equal("failed", result["status"]!.GetValue<string>());
		var drives = result["data"]!["drives"]!.AsArray();
		// Only two drives are reported, so the third row, the USB stick, is left out.
		Assert.Equal(2, drives.Count);
		Assert.Equal(12, drives[0]!["wear"]!.GetValue<int>());
		Assert.Null(drives[1]!["wear"]);
		Assert.Equal("Unhealthy", drives[1]!["health"]!.GetValue<string>());
		// The summary opens with disk 0, whose HealthStatus 1 reads as Warning, followed by its
		// wear. Disk 1's HealthStatus 2 reads as Unhealthy, and the check is failed.
		Assert.StartsWith("WDC PC SN530 · Warning · 12% worn · ", result["summary"]!.GetValue<string>());
		// The speeds are measured on the machine running the test, so only their units are
		// checked.
		Assert.EndsWith(" MB/s", result["data"]!["disk_read_speed"]!.GetValue<string>());
		Assert.EndsWith(" IOPS", result["data"]!["disk_random_iops"]!.GetValue<string>());
	}

	[Fact]
	public void AnyOtherKeyIsSkipped()
	{
		// A key with no automatic check, such as speaker, comes back skipped rather than refused.
		Assert.Equal("skipped", RunAuto("speaker")["status"]!.GetValue<string>());
	}
}
