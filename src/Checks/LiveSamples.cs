using System.Text.Json.Nodes;

namespace MiteTec.Agent.Checks;

// The live test's samples, kept where both the agent's long-running calls and its ordinary commands
// can reach them.
//
// Gathering inside shared state means the app can ask for the samples at any time, and shutting the
// test down can return the partial record it already has.
public sealed class LiveSamples {
    readonly object _lock = new();
    string? _key;
    JsonArray _samples = new();

    // Begins gathering for a new run, discarding whatever the previous one left.
    public void Begin(string key) {
        lock (_lock) {
            _key = key;
            // Replaced rather than cleared, so the new run starts empty.
            _samples = new();
        }
    }

    // Records one sample.
    public void Add(JsonObject sample) {
        lock (_lock) _samples.Add(sample);
    }

    // A copy of what has been gathered so far.
    public JsonArray Copy() {
        // Deep-cloned under the lock, so the caller holds its own array while Add keeps running.
        lock (_lock) return (JsonArray)_samples.DeepClone();
    }

    // A copy of what has been gathered so far and which run it belongs to.
    //
    // The key is what ties a copy that arrives later to the run that produced it — a copy of a finished
    // run's samples arriving while another run is going has to be able to be told apart from this run's.
    public JsonObject Snapshot() {
        lock (_lock) {
            // Key and samples are taken under one lock, so they always belong to the same run;
            // after End the key is null but the samples stay until the next Begin.
            return new JsonObject {
                ["key"] = _key,
                ["samples"] = _samples.DeepClone()
            };
        }
    }

    // The run has ended: there is nothing left to gather.
    public void End() {
        lock (_lock) _key = null;
    }
}
