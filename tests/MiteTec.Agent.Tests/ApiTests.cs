/*
 * Drives the agent's account, pairing, free-version, inspection, offline-queue, report, AI and
 * update jobs end to end. Each test hosts its own Api on loopback and builds an Agent on a fresh
 * temporary folder pointed at it. A MachineFile describes the machine's WMI answers, so replies
 * that depend on the device are fixed. Most assertions go through Agent.Ask, AskObject and
 * Refused, which block on AgentSession.Handle, so each call's effects are in place before the next
 * line runs. Offline paths are reached by stopping and restarting the server in the middle of a
 * test.
 */
using MiteTec.Agent.Core;
using static MiteTec.Agent.Tests.MachineFile;

namespace MiteTec.Agent.Tests;

/// <summary>
/// The account, inspection, sync, report, AI and update jobs against the API's stand-in. The device is read
/// through WMI, so these run with the machine tests.
/// </summary>
[Collection("machine")]
public class ApiTests
{
	/// <summary>
	/// A laptop whose model and BIOS serial come back later: "Latitude 7420" in stored inspections
	/// and searches, and "7XK2" as a prefix of the serial in group searches.
	/// </summary>
	private static readonly JsonObject Laptop = Of(new JsonObject
	{
		["Win32_ComputerSystem"] = Rows(new JsonObject { ["Manufacturer"] = "Dell Inc.", ["Model"] = "Latitude 7420" }),
		["Win32_BIOS"] = Rows(new JsonObject { ["SerialNumber"] = "7XK2Q53" }),
	});

	/// <summary>
	/// Builds the one-field payloads most jobs take, such as a check key, a note or a search term.
	/// </summary>
	private static JsonObject Payload(string key, string value) => new() { [key] = value };

	/// <summary>
	/// Signs in with the stub's known account by default and returns the reply's "ready" object. A
	/// refused sign-in makes Ask throw AgentError instead of returning.
	/// </summary>
	private static JsonObject SignIn(Agent agent, string email = "shop@example.com", string password = "inspect-2026") =>
		agent.AskObject("sign_in", new JsonObject { ["email"] = email, ["password"] = password })["ready"]!.AsObject();

	private static string Stage(JsonNode state) => state["stage"]!.GetValue<string>();

	/// <summary>
	/// Reads the sync log from the agent's data folder. The queue test matches its fixed-width
	/// "refused   " and "synced    " prefixes.
	/// </summary>
	private static string Log(Agent agent) => File.ReadAllText(Path.Combine(agent.Paths.DataFolder, "sync_log.txt"));

	[Fact]
	public void StateFollowsWhatIsStoredAndWhatCanBeReached()
	{
		using var machine = new MachineFile(Laptop);
		using var api = new Api();
		// With the stub reachable and nothing stored, the agent asks to be paired.
		using (var fresh = new Agent(api.ApiUrl))
			Assert.Equal("pair", Stage(fresh.Ask("state")));

		// Without a URL the agent gets the loopback port 9 that nobody answers. It still becomes
		// ready, but only for local, offline work.
		using (var away = new Agent())
		{
			var state = away.AskObject("state");
			Assert.Equal("ready", Stage(state));
			Assert.True(state["local"]!.GetValue<bool>());
			Assert.True(state["offline"]!.GetValue<bool>());
		}

		// A token the API no longer knows is dropped, and the screen is told the account signed out.
		using var refused = new Agent(api.ApiUrl);
		// Stores a token the stub never issued, so the first state call reaches the server and is
		// refused.
		TokenStore.ForAccount(refused.Paths).Save("a token from another server");
		var signedOut = refused.AskObject("state");
		Assert.Equal("pair", Stage(signedOut));
		Assert.True(signedOut["signed_out"]!.GetValue<bool>());
		Assert.Null(TokenStore.ForAccount(refused.Paths).Read());
	}

	[Fact]
	public void ALicenceTheServerRefusesFallsBackToTheFreeVersion()
	{
		using var api = new Api();
		using var agent = new Agent(api.ApiUrl);
		// The machine is described after the agent exists, because the logical disk must carry the
		// agent's own drive letter.
		File.WriteAllText(agent.Paths.LicenseFile, new JsonObject { ["license_key"] = "KEY-1", ["usb_uuid"] = "u", ["api_url"] = api.ApiUrl }.ToJsonString());
		// The association rows chain the agent's drive letter to partition "part" and then to disk
		// "disk" on USB. The drive itself is therefore acceptable, and the refusal below can only
		// come from the licence key.
		using var machine = new MachineFile(Of(new JsonObject
		{
			["Win32_LogicalDisk"] = Rows(new JsonObject { ["DeviceID"] = agent.Paths.DriveLetter }),
			["Win32_DiskDrive"] = Rows(new JsonObject { ["DeviceID"] = "disk", ["SerialNumber"] = "4C53", ["InterfaceType"] = "USB" }),
			["Win32_DiskPartition"] = Rows(new JsonObject { ["DeviceID"] = "part" }),
			["Win32_LogicalDiskToPartition"] = Rows(new JsonObject
			{
				["Antecedent"] = "Win32_DiskPartition.DeviceID='part'", ["Dependent"] = "Win32_LogicalDisk.DeviceID='" + agent.Paths.DriveLetter + "'",
			}),
			["Win32_DiskDriveToDiskPartition"] = Rows(new JsonObject
			{
				["Antecedent"] = "Win32_DiskDrive.DeviceID='disk'", ["Dependent"] = "Win32_DiskPartition.DeviceID='part'",
			}),
		}));
		var state = agent.AskObject("state");
		Assert.Equal("license_not_recognized", state["drive_refused"]!.GetValue<string>());
		Assert.Equal("pair", Stage(state));
		// The choice holds while the file stays, and the screen may offer the drive again.
		Assert.Equal("pair", Stage(agent.Ask("state")));
		// Even after the refusal, use_drive still reports that a licence file is present.
		Assert.True(agent.AskObject("use_drive")["with_license"]!.GetValue<bool>());
	}

	[Fact]
	public void APairingIsApprovedOnTheWebsite()
	{
		using var machine = new MachineFile(Laptop);
		using var api = new Api();
		using var agent = new Agent(api.ApiUrl);
		Assert.Equal("pair", Stage(agent.Ask("state")));

		var pairing = agent.Ask("pair_start");
		// The code shown to the user has six characters. Until the website approves it, polling
		// answers "waiting".
		Assert.Equal(6, pairing["pair_code"]!.GetValue<string>().Length);
		Assert.Equal("waiting", agent.Ask("pair_poll")["state"]!.GetValue<string>());
		// Api.Approve opens pair_url as a browser would. Without an email, the approval yields the
		// shop "Laptop Corner".
		api.Approve(pairing);
		var approved = agent.AskObject("pair_poll");
		Assert.Equal("approved", approved["state"]!.GetValue<string>());
		Assert.Equal("Laptop Corner", approved["ready"]!["account"]!["shop_name"]!.GetValue<string>());
		// A pairing is consumed once approved, so a further poll is refused with no_pairing.
		Assert.Equal("no_pairing", agent.Refused("pair_poll"));

		// This kind of approval lasts one inspection.
		agent.Ask("start");
		agent.Ask("finish");
		Assert.Equal("pair", Stage(agent.Ask("state")));

		// An account pairing is kept: the next start of the program is ready at once.
		var account = agent.Ask("pair_start", new JsonObject { ["kind"] = "account" });
		api.Approve(account, "outlet@example.com");
		agent.Ask("pair_poll");
		agent.Ask("start");
		agent.Ask("finish");
		// A second Agent on a new folder stands in for the next program start. Its data folder is
		// replaced by a copy of the first agent's, so only what was stored there carries over.
		using var later = new Agent(api.ApiUrl);
		// The target is emptied first because CopyFolder's File.Copy does not overwrite: any file
		// already present would throw.
		Directory.Delete(later.Paths.DataFolder, true);
		CopyFolder(agent.Paths.DataFolder, later.Paths.DataFolder);
		var state = later.AskObject("state");
		Assert.Equal("ready", Stage(state));
		Assert.Equal("Second Hand Outlet", state["account"]!["shop_name"]!.GetValue<string>());
	}

	/// <summary>
	/// Copies only the top-level files of a folder. Subfolders, such as local_inspections, are not
	/// carried over.
	/// </summary>
	private static void CopyFolder(string from, string to)
	{
		Directory.CreateDirectory(to);
		foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
	}

	[Fact]
	public void SignInKeepsOnlyAnAcceptedTokenAndSignOutForgetsTheAccount()
	{
		using var machine = new MachineFile(Laptop);
		using var api = new Api();
		using var agent = new Agent(api.ApiUrl);
		// A wrong password is refused with invalid_credentials, and no token is left behind.
		Assert.Equal("invalid_credentials", agent.Refused("sign_in", new JsonObject { ["email"] = "shop@example.com", ["password"] = "wrong" }));
		Assert.Null(TokenStore.ForAccount(agent.Paths).Read());

		Assert.Equal("ready", Stage(SignIn(agent)));
		// The next start reads the stored token and keeps the account for an offline start.
		var next = new AgentSession(agent.Paths, new Platform.WindowsPlatform(agent.Paths), _ => { }, _ => { });
		Assert.Equal("ready", Stage(next.Handle("state", new JsonObject()).GetAwaiter().GetResult()));
		// account_digital.json is the account copy kept for starting without the server. sign_out
		// must delete it together with the token.
		var cache = Path.Combine(agent.Paths.DataFolder, "account_digital.json");
		Assert.True(File.Exists(cache));

		Assert.True(next.Handle("sign_out", new JsonObject()).GetAwaiter().GetResult()["signed_out"]!.GetValue<bool>());
		Assert.False(File.Exists(cache));
		Assert.Null(TokenStore.ForAccount(agent.Paths).Read());
		Assert.Equal("pair", Stage(next.Handle("state", new JsonObject()).GetAwaiter().GetResult()));
	}

	[Fact]
	public void TheFreeVersionCountsItsInspections()
	{
		using var machine = new MachineFile(Laptop);
		using var api = new Api();
		using var agent = new Agent(api.ApiUrl);
		agent.Ask("state");
		// On a fresh device, free_start grants three inspections and marks the digital mode as
		// free.
		var ready = agent.AskObject("free_start")["ready"]!;
		Assert.Equal(3, ready["free"]!["inspections_left"]!.GetValue<int>());
		Assert.True(ready["digital"]!["free"]!.GetValue<bool>());

		// A string with no address shape is refused with validation.
		Assert.Equal("validation", agent.Refused("free_email", Payload("email", "no address")));
		agent.Ask("start");
		// While an inspection is open, the agent refuses to switch to the free version or to a
		// licence drive.
		Assert.Equal("inspecting", agent.Refused("use_free"));
		Assert.Equal("inspecting", agent.Refused("use_drive"));
		agent.Ask("finish");
		// The finished inspection used one of the three. Skipping the email leaves email_given
		// false.
		var free = agent.AskObject("free_email", new JsonObject { ["skip"] = true })["free"]!;
		Assert.Equal(2, free["inspections_left"]!.GetValue<int>());
		Assert.False(free["email_given"]!.GetValue<bool>());

		// The same device gets its own allowance back.
		using var again = new Agent(api.ApiUrl);
		// The new Agent has a new folder, yet on the same described laptop it still sees 2. The
		// count is therefore not kept in the agent's own folder.
		again.Ask("state");
		Assert.Equal(2, again.AskObject("free_start")["ready"]!["free"]!["inspections_left"]!.GetValue<int>());
	}

	[Fact]
	public void AnInspectionGoesToTheServer()
	{
		using var machine = new MachineFile(Laptop);
		using var api = new Api();
		using var agent = new Agent(api.ApiUrl);
		// Before sign-in nothing can be started, and finish without an open inspection is refused
		// as no_inspection.
		Assert.Equal("not_ready", agent.Refused("start"));
		Assert.Equal("no_inspection", agent.Refused("finish"));
		SignIn(agent);

		// The stub hands out codes starting at MT-10001; the second inspection in the reports test
		// is MT-10002.
		var started = agent.AskObject("start", new JsonObject { ["checks"] = new JsonArray("firmware_lock", "keyboard") });
		var uuid = started["inspection_uuid"]!.GetValue<string>();
		Assert.Equal("MT-10001", started["inspection_code"]!.GetValue<string>());
		// The keyboard check is announced as running before its result is submitted.
		agent.Ask("running", Payload("key", "keyboard"));
		// firmware_lock runs on the agent itself and passes on this laptop, which describes no
		// BIOS password settings.
		Assert.Equal("passed", agent.Ask("run_auto", Payload("key", "firmware_lock"))["status"]!.GetValue<string>());
		agent.Ask("submit", new JsonObject { ["key"] = "keyboard", ["result"] = new JsonObject { ["status"] = "warning", ["summary"] = "F5 sticks" } });
		// The note goes along with finish. The reply carries the server's report link, and offline
		// is false because it was sent directly.
		var finished = agent.AskObject("finish", Payload("note", "sold as seen"));
		Assert.Equal("MT-10001", finished["inspection_code"]!.GetValue<string>());
		Assert.EndsWith("/reports/MT-10001", finished["report_url"]!.GetValue<string>());
		Assert.False(finished["offline"]!.GetValue<bool>());

		// Reads the inspection back from the server. This proves the manual result, the automatic
		// result and the model taken from the device were all stored.
		var stored = agent.AskObject("inspection_compare", Payload("inspection_uuid", uuid))["inspection"]!;
		Assert.Equal("F5 sticks", stored["checks"]!["keyboard"]!["summary"]!.GetValue<string>());
		Assert.Equal("passed", stored["checks"]!["firmware_lock"]!["status"]!.GetValue<string>());
		Assert.Equal("Latitude 7420", stored["model"]!.GetValue<string>());

		// A cancelled inspection frees the agent for the next one.
		agent.Ask("start");
		agent.Ask("cancel");
		// The next code is MT-10003, not MT-10002, because the cancelled inspection kept its code.
		Assert.Equal("MT-10003", agent.AskObject("start")["inspection_code"]!.GetValue<string>());
	}

	[Fact]
	public void WhatCouldNotBeSentWaitsInOrderUntilTheServerIsBack()
	{
		using var machine = new MachineFile(Laptop);
		using var api = new Api();
		using var agent = new Agent(api.ApiUrl);
		// Something the server will refuse is already waiting: it is dropped and written down.
		new OfflineQueue(agent.Paths.QueueFile).Add("PUT", "/inspections/gone/checks/cpu", new JsonObject());
		SignIn(agent);
		var uuid = agent.AskObject("start")["inspection_uuid"]!.GetValue<string>();
		// By the time start returns, the waiting entry has been tried. It was refused with
		// inspection_not_found and removed, so nothing is left waiting.
		Assert.Equal(0, agent.AskObject("sync_status")["waiting"]!.GetValue<int>());
		// Log lines join an inspection's short id and its step with " · ", and end with the
		// server's error code.
		Assert.Contains("refused   inspection gone · check cpu · inspection_not_found", Log(agent));

		api.Server.Stop();
		Assert.True(agent.AskObject("submit", new JsonObject { ["key"] = "screen", ["result"] = new JsonObject { ["status"] = "passed" } })["offline"]!.GetValue<bool>());
		agent.Ask("submit", new JsonObject { ["key"] = "speaker", ["result"] = new JsonObject { ["status"] = "failed" } });
		Assert.True(agent.AskObject("finish")["offline"]!.GetValue<bool>());
		// With the server stopped, two submits and the finish are queued: three entries in all.
		Assert.Equal(3, agent.AskObject("sync_status")["waiting"]!.GetValue<int>());
		// A manual sync is refused as offline while nothing answers.
		Assert.Equal("offline", agent.Refused("sync"));

		api.Server.Start();
		Assert.True(agent.AskObject("sync")["queue_sent"]!.GetValue<bool>());
		Assert.Equal(0, agent.AskObject("sync_status")["waiting"]!.GetValue<int>());
		// The log names an inspection by the first eight characters of its uuid.
		var id = uuid.Substring(0, 8);
		var log = Log(agent);
		// Finds each expected synced line, where -1 would mean it is missing. The positions must
		// already be ascending, which shows the queue went out in the order it was filled.
		var sent = new[] { "check screen", "check speaker", "finish" }.Select(step => log.IndexOf("synced    inspection " + id + " · " + step)).ToList();
		Assert.DoesNotContain(-1, sent);
		Assert.Equal(sent.OrderBy(at => at), sent);
		// Read back from the server: the queued finish and the speaker's failed result both
		// arrived.
		var stored = agent.AskObject("inspection_compare", Payload("inspection_uuid", uuid))["inspection"]!;
		Assert.Equal("finished", stored["state"]!.GetValue<string>());
		Assert.Equal("failed", stored["checks"]!["speaker"]!["status"]!.GetValue<string>());
	}

	[Fact]
	public void AnInspectionMadeWithoutAnAccountIsUploadedAfterSigningIn()
	{
		using var machine = new MachineFile(Laptop);
		using var api = new Api();
		using var agent = new Agent(api.ApiUrl);
		// The server is stopped before the first state call. The agent therefore starts local and
		// gives the inspection a LOCAL- code of its own.
		api.Server.Stop();
		Assert.True(agent.AskObject("state")["local"]!.GetValue<bool>());
		var code = agent.AskObject("start")["inspection_code"]!.GetValue<string>();
		Assert.StartsWith("LOCAL-", code);
		agent.Ask("submit", new JsonObject { ["key"] = "keyboard", ["result"] = new JsonObject { ["status"] = "passed" } });
		// A file in the folder's place: the save fails, and the inspection stays open to be finished again.
		var folder = Path.Combine(agent.Paths.DataFolder, "local_inspections");
		File.WriteAllText(folder, "");
		Assert.Equal("save_failed", agent.Refused("finish"));
		// Once the blocking file is removed, the same open inspection can be finished.
		File.Delete(folder);
		Assert.True(agent.AskObject("finish")["local"]!.GetValue<bool>());
		// A local inspection is counted apart from the queue's waiting entries.
		Assert.Equal(1, agent.AskObject("sync_status")["local"]!.GetValue<int>());

		api.Server.Start();
		// Signing in gives the local inspection an account. sync then uploads it and moves its
		// file under local_inspections/sent, keeping the LOCAL- name.
		SignIn(agent);
		Assert.True(agent.AskObject("sync")["queue_sent"]!.GetValue<bool>());
		var status = agent.AskObject("sync_status");
		Assert.Equal(0, status["local"]!.GetValue<int>());
		Assert.Equal(0, status["waiting"]!.GetValue<int>());
		Assert.True(File.Exists(Path.Combine(agent.Paths.DataFolder, "local_inspections", "sent", code + ".json")));
		// Search ignores case: "latitude" finds the uploaded Latitude 7420, and its uuid leads
		// back to the keyboard result.
		var found = agent.AskObject("inspection_search", Payload("term", "latitude"))["results"]!.AsArray();
		Assert.Equal("passed", agent.AskObject("inspection_compare", Payload("inspection_uuid", found[0]!["inspection_uuid"]!.GetValue<string>()))
			["inspection"]!["checks"]!["keyboard"]!["status"]!.GetValue<string>());
	}

	[Fact]
	public void ReportsAndInsightsComeFromTheAccount()
	{
		using var machine = new MachineFile(Laptop);
		using var api = new Api();
		using var agent = new Agent(api.ApiUrl);
		// AI help is refused as ai_not_available before sign-in.
		Assert.Equal("ai_not_available", agent.Refused("ai_assist", Payload("key", "battery")));
		SignIn(agent);
		// Two inspections of the same laptop: the first is finished empty, the second with a
		// failed battery result.
		var first = agent.AskObject("start")["inspection_uuid"]!.GetValue<string>();
		agent.Ask("finish");
		var second = agent.AskObject("start")["inspection_uuid"]!.GetValue<string>();
		agent.Ask("submit", new JsonObject { ["key"] = "battery", ["result"] = new JsonObject { ["status"] = "failed", ["summary"] = "61% health" } });
		agent.Ask("finish");

		// The last inspection, after it has finished.
		var insight = agent.Ask("ai_assist", Payload("key", "battery"))["text"]!.GetValue<string>();
		// The insight opens by restating the last inspection's battery status and summary.
		Assert.StartsWith("The battery check failed: 61% health.", insight);
		// A check the last inspection never had is refused as check_not_found.
		Assert.Equal("check_not_found", agent.Refused("ai_assist", Payload("key", "camera")));

		// Searching the serial prefix "7XK2" gives one page. Its first group holds both
		// inspections of this laptop, while type usb has no groups at all.
		var groups = agent.AskObject("inspection_groups", new JsonObject { ["page"] = 1, ["search"] = "7XK2", ["type"] = "digital" });
		Assert.Equal(1, groups["pages"]!.GetValue<int>());
		Assert.Equal(2, groups["groups"]![0]!["count"]!.GetValue<int>());
		Assert.Empty(agent.AskObject("inspection_groups", new JsonObject { ["type"] = "usb" })["groups"]!.AsArray());
		// Code search ignores case. MT-10002 is the second inspection of this test.
		Assert.Equal("MT-10002", agent.AskObject("inspection_search", Payload("term", "mt-10002"))["results"]![0]!["inspection_code"]!.GetValue<string>());
		var compared = agent.AskObject("inspection_compare", Payload("inspection_uuid", second));
		// Compare links the second inspection to the first. The first has no predecessor, so its
		// previous field is absent or null.
		Assert.Equal(first, compared["previous"]!["inspection_uuid"]!.GetValue<string>());
		Assert.Null(agent.AskObject("inspection_compare", Payload("inspection_uuid", first))["previous"]);

		using var outlet = new Agent(api.ApiUrl);
		// The outlet account can run inspections but is refused AI help as ai_not_allowed.
		SignIn(outlet, "outlet@example.com", "outlet-2026");
		outlet.Ask("start");
		outlet.Ask("finish");
		Assert.Equal("ai_not_allowed", outlet.Refused("ai_assist", Payload("key", "battery")));

		// connection checks reachability on each call: true while the stub runs, false once it
		// stops.
		Assert.True(agent.AskObject("connection")["online"]!.GetValue<bool>());
		api.Server.Stop();
		Assert.False(agent.AskObject("connection")["online"]!.GetValue<bool>());
	}

	[Fact]
	public void AnUpdateIsOfferedOnlyWhenItIsNewer()
	{
		using var api = new Api();
		using var agent = new Agent(api.ApiUrl);
		// Update packages are zip files named by version in the stub's updates folder. 0.9.0 is
		// not offered, yet reached is true.
		File.WriteAllBytes(Path.Combine(api.Updates, "0.9.0.zip"), new byte[] { 1 });
		Assert.Equal((null, true), Updater.Check(agent.Paths).GetAwaiter().GetResult());

		// 9.1.0 is offered. The offer carries its version, the SHA-256 of the three bytes written,
		// and a URL that Download fetches back byte for byte.
		File.WriteAllBytes(Path.Combine(api.Updates, "9.1.0.zip"), new byte[] { 1, 2, 3 });
		var (update, reached) = Updater.Check(agent.Paths).GetAwaiter().GetResult();
		Assert.True(reached);
		Assert.Equal("9.1.0", update!.Version);
		Assert.Equal("039058c6f2c0cb492c533b0a4d14ef77cc0f78abccced5287d84a1a2011cfb81", update.Sha256);
		Assert.Equal(new byte[] { 1, 2, 3 }, Updater.Download(update.Url, null).GetAwaiter().GetResult());

		api.Server.Stop();
		// With the server stopped, Check answers (null, false). Reached false tells an unreachable
		// server apart from having nothing newer.
		Assert.Equal((null, false), Updater.Check(agent.Paths).GetAwaiter().GetResult());

		// A download that fails leaves the front-end alone, even beside one an earlier update left.
		File.WriteAllText(Path.Combine(agent.Paths.WebRoot, "index.html"), "current");
		Directory.CreateDirectory(agent.Paths.WebRoot + ".old");
		File.WriteAllText(Path.Combine(agent.Paths.WebRoot + ".old", "index.html"), "earlier");
		// Apply with no server fails at the download and returns false. The current index.html
		// stays, and the leftover .old folder's copy does not take its place.
		Assert.False(Updater.Apply(agent.Paths, update).GetAwaiter().GetResult());
		Assert.Equal("current", File.ReadAllText(Path.Combine(agent.Paths.WebRoot, "index.html")));
	}
}
