/*
 * Pins down the rules the jobs rest on. Most checks are pure static calls. The token and queue
 * tests use the file paths of a disposable Agent and read their data back through new instances,
 * which shows it survived on disk.
 */
using MiteTec.Agent.Checks;
using MiteTec.Agent.Core;

namespace MiteTec.Agent.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
	[Fact]
	public void ATokenReadsBackOnlyUnderItsOwnKey()
	{
		using var agent = new Agent();
		// The token is stored under a key made from a drive serial and a second value, and only
		// the same pair reads it back.
		new TokenStore(agent.Paths, "SERIAL1", "KEY").Save("a token");
		Assert.Equal("a token", new TokenStore(agent.Paths, "SERIAL1", "KEY").Read());
		// Another drive's serial makes another key: the file no longer decrypts.
		Assert.Null(new TokenStore(agent.Paths, "SERIAL2", "KEY").Read());
		// Altered bytes fail the tag.
		var bytes = File.ReadAllBytes(agent.Paths.TokenFile);
		// Flipping one bit of the last byte is enough for Read to return null instead of altered
		// text.
		bytes[bytes.Length - 1] ^= 1;
		File.WriteAllBytes(agent.Paths.TokenFile, bytes);
		Assert.Null(new TokenStore(agent.Paths, "SERIAL1", "KEY").Read());
	}

	[Fact]
	public void TheQueueKeepsItsOrderAcrossARestart()
	{
		using var agent = new Agent();
		var queue = new OfflineQueue(agent.Paths.QueueFile);
		queue.Add("POST", "/inspections", new JsonObject { ["n"] = 1 });
		queue.Add("PUT", "/inspections/abc/checks/cpu", new JsonObject { ["n"] = 2 });
		queue.Add("POST", "/inspections/abc/finish", new JsonObject { ["n"] = 3 });
		// The removal must reach the file as well, or the reload below would still count three
		// entries.
		queue.RemoveFirst();

		var reloaded = new OfflineQueue(agent.Paths.QueueFile);
		Assert.Equal(2, reloaded.Count);
		Assert.Equal("/inspections/abc/checks/cpu", reloaded.Peek()!.Path);
		Assert.Equal(2, reloaded.Peek()!.Body["n"]!.GetValue<int>());
		Assert.Equal("inspection abc · check cpu", OfflineQueue.Describe("PUT", "/inspections/abc/checks/cpu"));
		// The first Add, a POST to /inspections, is logged as waiting under the words "inspection
		// started".
		Assert.Contains("waiting   inspection started", File.ReadAllText(Path.Combine(agent.Paths.DataFolder, "sync_log.txt")));
	}

	[Fact]
	public void GraphicsCardsAreRankedDedicatedFirstWithoutVirtualOnes()
	{
		var names = new[] { "Intel(R) Iris(R) Xe Graphics", "Microsoft Remote Display Adapter", "NVIDIA GeForce RTX 3050 Laptop GPU", "" };
		// The empty name and the remote display adapter are dropped, and the dedicated card comes
		// before the integrated one.
		Assert.Equal(new[] { "NVIDIA GeForce RTX 3050 Laptop GPU", "Intel(R) Iris(R) Xe Graphics" }, GpuChoice.Ordered(names));
		Assert.True(GpuChoice.IsDedicated("Intel(R) Arc(TM) A370M Graphics"));
		Assert.False(GpuChoice.IsDedicated("Intel(R) Iris(R) Xe Graphics"));
		// When nothing better is left, Pick still returns the basic adapter rather than the empty
		// name.
		Assert.Equal("Microsoft Basic Display Adapter", GpuChoice.Pick(new[] { "", "Microsoft Basic Display Adapter" }));
	}

	[Fact]
	public void PartNamesCountRepeatsAndDropEmptyMakers()
	{
		// A repeated name is counted at its first place, and the empty entry is dropped.
		Assert.Equal(new[] { "2 × 8 GB DDR4", "16 GB DDR5" },
			PartNames.ToList(new List<string> { "8 GB DDR4", "", "16 GB DDR5", "8 GB DDR4" }).Select(name => name!.GetValue<string>()));
		// CleanBrand trims, and it turns the placeholder word and the code-like values into an
		// empty brand.
		Assert.Equal("", PartNames.CleanBrand(" Undefined "));
		Assert.Equal("", PartNames.CleanBrand("80AD"));
		Assert.Equal("", PartNames.CleanBrand("0x2C00"));
		Assert.Equal("ABC", PartNames.CleanBrand("ABC"));
		Assert.Equal("Samsung", PartNames.CleanBrand(" Samsung "));
	}

	[Fact]
	public void ACheckResultCutsItsSummaryAndLeavesOutWhatIsUnset()
	{
		var result = new CheckResult { Status = "warning", Summary = new string('x', 300) };
		result.Data["cycles"] = 312;
		var json = result.ToJson();
		// Changed after ToJson, so the 312 asserted below shows that the JSON keeps its own copy
		// of Data.
		result.Data["cycles"] = 1;
		Assert.Equal(250, json["summary"]!.GetValue<string>().Length);
		Assert.Equal(312, json["data"]!["cycles"]!.GetValue<int>());
		Assert.False(json.ContainsKey("score"));
		Assert.False(json.ContainsKey("note"));
		Assert.Equal("{\"status\":\"skipped\",\"data\":{},\"note\":\"no battery\"}", CheckResult.Skipped("no battery").ToJson().ToJsonString());
	}

	[Fact]
	public void ACpuThatLosesAQuarterOfItsSpeedHasSlowed()
	{
		var speeds = new List<double> { 1, 1, 3, 3, 3, 3, 3, 2.5, 2.1, 2.1, 2.1, 2.1, 2.1, 2.1 };
		// The expected 70 is 2.1, held at the end, against the peak of 3. With only the first nine
		// samples the test expects 100.
		Assert.Equal(70, CpuVerdict.HeldPercent(speeds));
		Assert.True(CpuVerdict.Slowed(70));
		Assert.Equal("slowed to 70% under load", CpuVerdict.Text(70));
		Assert.Equal("100% speed under load", CpuVerdict.Text(CpuVerdict.HeldPercent(speeds.Take(9).ToList())));
		Assert.False(CpuVerdict.Slowed(75));
	}

	[Fact]
	public void ABatteryThatLastsUnderAnHourAndAHalfDrainsFast()
	{
		// 50000 divided by 10 and then by 1000 gives 5.0. A rate of 0.5 or an empty capacity gives
		// no estimate.
		Assert.Equal(5.0, BatteryDrain.Hours(50000, 10));
		Assert.Null(BatteryDrain.Hours(50000, 0.5));
		Assert.Null(BatteryDrain.Hours(0, 10));
		// The cut is at 1.5 hours: below it drains fast, exactly 1.5 does not, and a missing
		// estimate never does.
		Assert.True(BatteryDrain.DrainsFast(1.4));
		Assert.False(BatteryDrain.DrainsFast(1.5));
		Assert.False(BatteryDrain.DrainsFast(null));
	}

	[Fact]
	public void OnlyAHigherVersionIsNewer()
	{
		// Version parts compare as numbers, so 10 beats 9, and a version with a text suffix is
		// never newer.
		Assert.True(Updater.IsNewer("1.10.0", "1.9.0"));
		Assert.False(Updater.IsNewer("1.0.0", "1.0.0"));
		Assert.False(Updater.IsNewer("2.0-beta", "1.0.0"));
	}
}
