using System.Text.Json;
using System.Text.Json.Nodes;

namespace MiteTec.Agent.Core;

/// <summary>
/// Pieces of the inspection's record that could not reach the server, and the order they
/// have to be sent in.
///
/// An inspection that the account holder asked for should not be lost because the laptop
/// was briefly without a connection. These pieces are written to the data folder and taken
/// off again one by one, first in first out. The file survives the program closing, so an
/// inspection can be finished days later.
/// </summary>
public sealed class OfflineQueue
{
    /// <summary>
    /// Body is always held as a deep copy, so a caller that edits its object after queueing doesn't
    /// change what gets sent.
    /// </summary>
    public sealed record Item(string Method, string Path, JsonObject Body);

    private readonly string _file;
    private readonly string _logFile;
    private readonly List<Item> _items = new();
    private readonly object _lock = new();

    public OfflineQueue(string file)
    {
        _file = file;
        // The log sits beside the queue file. A bare file name gives an empty folder, so the log
        // then goes to the working folder.
        _logFile = Path.Combine(Path.GetDirectoryName(file) ?? "", "sync_log.txt");

        if (!File.Exists(file))
            return;

        // One JSON object per line, in queue order. Blank lines are skipped.
        foreach (var line in File.ReadAllLines(file))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            var stored = JsonNode.Parse(line)!.AsObject();
            _items.Add(new Item(
                stored["method"]!.GetValue<string>(),
                stored["path"]!.GetValue<string>(),
                (JsonObject)stored["body"]!.AsObject().DeepClone()
            ));
        }
    }

    public int Count { get { lock (_lock) return _items.Count; } }

    public void Add(string method, string path, JsonObject body)
    {
        lock (_lock)
        {
            _items.Add(new Item(method, path, (JsonObject)body.DeepClone()));
            // Saved inside the lock, so the file always lists the same pieces in the same order as
            // the list.
            Save();
        }
        // Logged after the lock is released. Log takes the same lock for its own write.
        Log($"waiting   {Describe(method, path)}");
    }

    /// <summary>
    /// Writes one line to the local sync log, stamped with the local time.
    /// </summary>
    public void Log(string text)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}";
        try
        {
            lock (_lock)
                File.AppendAllText(_logFile, line);
        }
        catch (IOException) { } // Un journal ne doit jamais arrêter le contrôle.
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Says in plain words which piece waited: the start, a check, or a step of an inspection.</summary>
    public static string Describe(string method, string path)
    {
        var part = path.Trim('/').Split('/');
        if (part.Length == 1 && part[0] == "inspections")
            return "inspection started";
        if (part.Length >= 2 && part[0] == "inspections")
        {
            // Long ids are cut to eight characters: "/inspections/3f2a9c1b77d0/checks/battery"
            // gives "inspection 3f2a9c1b · check battery".
            var id = part[1].Length > 8 ? part[1][..8] : part[1];
            if (part.Length == 4 && part[2] == "checks")      return $"inspection {id} · check {part[3]}";
            if (part.Length == 3)                              return $"inspection {id} · {part[2]}";
        }
        return $"{method} {path}";
    }

    public Item? Peek()
    {
        // The front piece stays queued until RemoveFirst, so a send that fails keeps it first.
        lock (_lock) return _items.Count > 0 ? _items[0] : null;
    }

    /// <summary>Removes the piece that has been sent.</summary>
    public void RemoveFirst()
    {
        lock (_lock)
        {
            // Throws on an empty queue. Call only after Peek returned a piece.
            _items.RemoveAt(0);
            Save();
        }
    }

    /// <summary>
    /// Rewrites the whole file each time. Callers hold _lock.
    /// </summary>
    private void Save()
    {
        var lines = new List<string>();
        foreach (var item in _items)
        {
            var stored = new JsonObject
            {
                ["method"] = item.Method,
                ["path"] = item.Path,
                ["body"] = item.Body.DeepClone(),
            };
            lines.Add(stored.ToJsonString());
        }
        File.WriteAllLines(_file, lines);
    }
}
