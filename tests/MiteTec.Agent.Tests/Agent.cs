using MiteTec.Agent.Core;
using MiteTec.Agent.Platform;

namespace MiteTec.Agent.Tests;

/// <summary>
/// An agent joined as MainForm joins it: AgentSession over WindowsPlatform, on a folder of its own
/// that holds the program's files.
/// </summary>
public sealed class Agent : IDisposable
{
	public string Root { get; } = Path.Combine(Path.GetTempPath(), "mitetec_test_" + Guid.NewGuid().ToString("N"));
	public AgentPaths Paths { get; }
	public AgentSession Session { get; }
	public List<bool> FullScreen { get; } = new();
	public List<string> Languages { get; } = new();

	public Agent(string? apiUrl = null)
	{
		Directory.CreateDirectory(Path.Combine(Root, "wwwroot"));
		// Nothing here may reach the real address: an agent without a server of its own gets one
		// that nobody answers.
		File.WriteAllText(Path.Combine(Root, "config.json"),
			new JsonObject { ["api_url"] = apiUrl ?? "http://127.0.0.1:9/api/v1" }.ToJsonString());
		Paths = AgentPaths.Create(Root, Path.Combine(Root, "wwwroot"));
		Session = new AgentSession(Paths, new WindowsPlatform(Paths), FullScreen.Add, Languages.Add);
	}

	public JsonNode Ask(string action, JsonObject? payload = null) =>
		Session.Handle(action, payload ?? new JsonObject()).GetAwaiter().GetResult();

	public JsonObject AskObject(string action, JsonObject? payload = null) => Ask(action, payload).AsObject();

	public string Refused(string action, JsonObject? payload = null) =>
		Assert.Throws<AgentError>(() => Ask(action, payload)).Code;

	public void Dispose()
	{
		try { Directory.Delete(Root, true); } catch (IOException) { }
	}
}
