/*
 * Drives the page's actions through a disposable Agent and checks what each one leaves behind:
 * files in the data or user folder, the shared program language, or calls recorded for the window.
 * The language texts are process-wide, so the class sits in the "program state" collection. Every
 * test that changes the language restores the earlier one in finally. One test also runs a real
 * Windows Forms window on its own thread.
 */
using System.Windows.Forms;
using MiteTec.Agent.Core;

namespace MiteTec.Agent.Tests;

/// <summary>The page's own actions, through AgentSession as the window joins it.</summary>
[Collection("program state")]
public class SessionTests
{
	[Fact]
	public void AnUnknownActionIsRefused()
	{
		using var agent = new Agent();
		// An action name with no handler is answered with the unknown_action code.
		Assert.Equal("unknown_action", agent.Refused("no_such_action"));
	}

	[Fact]
	public void LanguageIsSavedAndTheWindowIsTold()
	{
		using var agent = new Agent();
		var before = ProgramTexts.Language;
		try
		{
			agent.Ask("language", new JsonObject { ["iso"] = "de" });
			Assert.Equal("de", ProgramTexts.Language);
			Assert.Equal("Programm", ProgramTexts.Get("menu_program"));
			Assert.Equal("de", File.ReadAllText(Path.Combine(agent.Paths.DataFolder, "language.txt")));
			// A language the program has no words for changes nothing, though the window is still told.
			agent.Ask("language", new JsonObject { ["iso"] = "fr" });
			Assert.Equal("de", ProgramTexts.Language);
			// Languages records each language the window was told of, including the one that
			// changed nothing.
			Assert.Equal(new[] { "de", "fr" }, agent.Languages);
		}
		finally { ProgramTexts.Save(agent.Paths, before); }
	}

	[Fact]
	public void TheChosenLanguageIsLoadedAtTheNextStart()
	{
		using var agent = new Agent();
		var before = ProgramTexts.Language;
		try
		{
			// The trailing newline in the saved file does not stop Load from picking the language
			// up.
			File.WriteAllText(Path.Combine(agent.Paths.DataFolder, "language.txt"), "ar\n");
			ProgramTexts.Load(agent.Paths);
			Assert.True(ProgramTexts.IsRightToLeft());
			Assert.Equal("خروج", ProgramTexts.Get("menu_exit"));
			// Save overwrites this hand-written value, so the next Load sees en.
			File.WriteAllText(Path.Combine(agent.Paths.DataFolder, "language.txt"), "AR");
			ProgramTexts.Save(agent.Paths, "en");
			ProgramTexts.Load(agent.Paths);
			Assert.Equal("en", ProgramTexts.Language);
		}
		finally { ProgramTexts.Save(agent.Paths, before); }
	}

	[Fact]
	public void PlansAreNamedInTheProgramsLanguage()
	{
		using var api = new Api();
		// The plan list is fetched from the local Api, so the agent is pointed at its address.
		using var agent = new Agent(api.ApiUrl);
		var before = ProgramTexts.Language;
		try
		{
			agent.Ask("language", new JsonObject { ["iso"] = "ar" });
			var plans = agent.Ask("plans")["plans"]!.AsArray().Select(plan => plan!["name"]!.GetValue<string>());
			// A plan with no Arabic name keeps its English one.
			Assert.Equal(new[] { "البداية", "المتجر", "Unlimited" }, plans);
		}
		finally { ProgramTexts.Save(agent.Paths, before); }
	}

	[Fact]
	public void PreferencesAndPicksKeepOnlyTheirKeys()
	{
		using var agent = new Agent();
		// The preferences file lives in the real user folder, so its content is kept here and put
		// back in finally.
		var file = Path.Combine(AgentPaths.UserFolder, "preferences.json");
		var saved = File.Exists(file) ? File.ReadAllText(file) : null;
		try
		{
			if (saved != null) File.Delete(file);
			// The token key is not kept. The second save changes only the theme and leaves the
			// language in place.
			agent.Ask("save_preferences", new JsonObject { ["language"] = "ar", ["theme"] = "dark", ["token"] = "x" });
			agent.Ask("save_preferences", new JsonObject { ["theme"] = "light" });
			Assert.Equal("{\"language\":\"ar\",\"theme\":\"light\"}", agent.Ask("preferences").ToJsonString());

			// The unknown key is dropped, and the missing templates list reads back as an empty
			// array.
			agent.Ask("save_picks", new JsonObject { ["last"] = new JsonArray("battery"), ["other"] = 1 });
			Assert.Equal("{\"last\":[\"battery\"],\"templates\":[]}", agent.Ask("picks").ToJsonString());
		}
		finally
		{
			if (saved != null) File.WriteAllText(file, saved);
			else File.Delete(file);
		}
	}

	[Fact]
	public void AReportIsSavedUnderASafeNameAndASecondIsNumbered()
	{
		using var agent = new Agent();
		var image = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47 });
		// The name carries parent-folder steps, both kinds of slash and a colon. The random part
		// keeps a run from meeting reports left by earlier runs.
		var name = "..\\..//shop: " + Guid.NewGuid().ToString("N");
		var first = agent.Ask("save_report", new JsonObject { ["image"] = image, ["name"] = name })["path"]!.GetValue<string>();
		var second = agent.Ask("save_report", new JsonObject { ["image"] = image, ["name"] = name })["path"]!.GetValue<string>();
		try
		{
			// Only the separators and the colon are removed, so the dots and the space stay in the
			// file name.
			var safe = name.Replace("\\", "").Replace("/", "").Replace(":", "");
			Assert.Equal(safe + ".png", Path.GetFileName(first));
			Assert.Equal(safe + " (2).png", Path.GetFileName(second));
			// The report lands two folder levels below a folder named MiteTec Reports.
			Assert.Equal("MiteTec Reports", Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(first))));
			Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(second));
		}
		finally { File.Delete(first); File.Delete(second); }
	}

	[Fact]
	public void FullScreenIsPassedToTheWindow()
	{
		using var agent = new Agent();
		agent.Ask("fullscreen", new JsonObject { ["on"] = true });
		// Without an on value, fullscreen reaches the window as false.
		agent.Ask("fullscreen");
		Assert.Equal(new[] { true, false }, agent.FullScreen);
	}

	[Fact]
	public void CloseClosesTheMainWindow()
	{
		using var agent = new Agent();
		using var shown = new ManualResetEventSlim();
		using var closed = new ManualResetEventSlim();
		var window = new Thread(() =>
		{
			using var form = new Form();
			form.Shown += (_, _) => shown.Set();
			form.FormClosed += (_, _) => closed.Set();
			Application.Run(form);
		});
		// Windows Forms needs a single-threaded apartment thread with its own message loop. The
		// test waits for Shown so that close has an open window to act on.
		window.SetApartmentState(ApartmentState.STA);
		window.Start();
		Assert.True(shown.Wait(TimeSpan.FromSeconds(20)));
		agent.Ask("close");
		Assert.True(closed.Wait(TimeSpan.FromSeconds(20)));
		// Join returns once Application.Run ends after the form has closed.
		window.Join();
	}
}
