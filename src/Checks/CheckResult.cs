/*
 * Holds one check's outcome and turns it into JSON. Status starts as passed, and Skipped builds a
 * skipped result with a note. ToJson deep-clones Data so later edits do not change output already
 * built, leaves out null optional fields, and cuts Summary to 250 characters.
 */
using System.Text.Json.Nodes;

namespace MiteTec.Agent.Checks;

public sealed class CheckResult
{
    public string Status { get; set; } = "passed";   // skipped | passed | warning | failed
    public int? Score { get; set; }
    public JsonObject Data { get; set; } = new();
    public string? Summary { get; set; }
    public string? Note { get; set; }

    public JsonObject ToJson()
    {
        var result = new JsonObject { ["status"] = Status, ["data"] = Data.DeepClone() };
        if (Score is not null) result["score"] = Score;
        if (Summary is not null) result["summary"] = Summary.Length > 250 ? Summary[..250] : Summary;
        if (Note is not null) result["note"] = Note;
        return result;
    }

    public static CheckResult Skipped(string note) => new() { Status = "skipped", Note = note };
}
