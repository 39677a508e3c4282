// The MiteTec API's stand-in, run on its own: mono ApiServer.exe --port 5080 --data stubs/api.json --updates DIR
namespace MiteTec.ApiServer;

static class Program
{
	static void Main(string[] args)
	{
		string Option(string name, string fallback)
		{
			var at = Array.IndexOf(args, name);
			return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
		}
		var here = AppDomain.CurrentDomain.BaseDirectory;
		using var server = new ApiServer(Option("--data", Path.Combine(here, "api.json")), Option("--updates", Path.Combine(here, "updates")));
		var url = server.Start(int.Parse(Option("--port", "5080")));
		Console.Error.WriteLine("MiteTec API stand-in on " + url + "/api/v1");
		Thread.Sleep(Timeout.Infinite);
	}
}
