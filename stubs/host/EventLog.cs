// A plain stand-in for System.Diagnostics.Eventing.Reader, which Mono lacks: the event log is Windows's own
// service. A log's entries come from the "events" part of the machine description (Machine.cs), as
// { "Provider": "...", "EventID": 41, "TimeCreated": "2026-12-01T10:00:00Z" }, and are kept when they match
// the query's Provider[@Name='...'], EventID=N and timediff(@SystemTime) <= N. A log the description lacks
// cannot be read, as on a machine where it is closed to the program.
using System.Globalization;
using System.Management;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType
{
	LogName = 1,
	FilePath = 2,
}

public class EventLogException : Exception
{
	public EventLogException(string message) : base(message)
	{
	}
}

public sealed class EventLogQuery
{
	public EventLogQuery(string path, PathType pathType, string query)
	{
		Path = path;
		Query = query;
	}

	internal string Path { get; }
	internal string Query { get; }
}

public sealed class EventRecord : IDisposable
{
	public void Dispose()
	{
	}
}

public sealed class EventLogReader : IDisposable
{
	private readonly Queue<EventRecord> _records = new();

	public EventLogReader(EventLogQuery query)
	{
		var log = Machine.Find(Machine.Find(Machine.Read(), "events") as JsonObject, query.Path) as JsonArray
			?? throw new EventLogException("The log " + query.Path + " cannot be read");
		var provider = Regex.Match(query.Query, @"Provider\[@Name='(?<name>[^']*)'\]");
		var id = Regex.Match(query.Query, @"EventID\s*=\s*(?<id>\d+)");
		var within = Regex.Match(query.Query, @"timediff\(@SystemTime\)\s*<=\s*(?<ms>\d+)");
		foreach (var entry in log.OfType<JsonObject>())
		{
			if (provider.Success && !string.Equals(Text(entry, "Provider"), provider.Groups["name"].Value, StringComparison.OrdinalIgnoreCase)) continue;
			if (id.Success && Text(entry, "EventID") != id.Groups["id"].Value) continue;
			if (within.Success)
			{
				var created = DateTime.Parse(Text(entry, "TimeCreated"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
				if ((DateTime.UtcNow - created).TotalMilliseconds > double.Parse(within.Groups["ms"].Value, CultureInfo.InvariantCulture)) continue;
			}
			_records.Enqueue(new EventRecord());
		}
	}

	private static string Text(JsonObject entry, string name) => Machine.Value(Machine.Find(entry, name))?.ToString() ?? "";

	/// <summary>Null once every matching entry has been read.</summary>
	public EventRecord? ReadEvent() => _records.Count > 0 ? _records.Dequeue() : null;

	public void Dispose()
	{
	}
}
