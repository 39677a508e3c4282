namespace MiteTec.Agent.Tests;

/// <summary>The API's stand-in, hosted in the test on a free loopback port with stubs/api.json.</summary>
public sealed class Api : IDisposable
{
	public ApiServer.ApiServer Server { get; }
	public string Updates { get; } = Path.Combine(Path.GetTempPath(), "mitetec_updates_" + Guid.NewGuid().ToString("N"));

	/// <summary>What the program's config.json names: the address the agent adds "/agent" to.</summary>
	public string ApiUrl { get; }

	public Api()
	{
		Directory.CreateDirectory(Updates);
		var folder = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(folder, "stubs", "api.json"))) folder = Path.GetDirectoryName(folder)!;
		Server = new ApiServer.ApiServer(Path.Combine(folder, "stubs", "api.json"), Updates);
		ApiUrl = Server.Start() + "/api/v1";
	}

	/// <summary>Opens a pairing's page, as the account holder does on the website.</summary>
	public void Approve(JsonNode pairing, string? email = null)
	{
		using var http = new HttpClient();
		var url = pairing["pair_url"]!.GetValue<string>() + (email == null ? "" : "?email=" + Uri.EscapeDataString(email));
		Assert.True(http.GetAsync(url).GetAwaiter().GetResult().IsSuccessStatusCode);
	}

	public void Dispose()
	{
		Server.Dispose();
		Directory.Delete(Updates, true);
	}
}
