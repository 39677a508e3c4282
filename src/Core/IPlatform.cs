using System.Text.Json.Nodes;
using MiteTec.Agent.Checks;

namespace MiteTec.Agent.Core;

// What an operating system's answers share, so the agent's shared code never has to ask which one it
// is running on.
//
// One implementation of this is built per target system, so anything that differs between them sits
// behind it rather than in a branch.
public interface IPlatform {
    // The name of this system.
    string Name { get; }

    // What the operating system itself can say about the machine.
    JsonObject ReadDevice();

    // Runs one of the automatic checks by its key.
    Task<CheckResult> RunAuto(string key, CancellationToken cancel, LiveSamples live, Func<JsonObject, Task> progress);

    // The power-supply probe.
    JsonNode ProbePower();

    // The USB probe.
    JsonNode ProbeUsb();

    // The additional-displays probe.
    JsonNode ProbeDisplays();

    // The presence probe.
    JsonNode Presence();

    // The remaining capacity and whether the machine is on external power.
    BatteryReading ReadBattery();

    // Which drive holds the system, and how well used it is.
    DriveIdentity ReadDrive();

    // Sets the master volume. Null when the machine has no master volume to set.
    float? SetVolume(float level);

    // How hard the machine's own graphics hardware is working right now.
    JsonObject GpuLoad();

    // Puts an image on every display as the wallpaper.
    void SetWallpaper(string imagePath);

    // Opens an address in the system's own browser.
    void OpenUrl(string url);

    // Shows a notification, however the system does that.
    void Notify(string title, string text);

    // Quits the agent.
    void Exit();
}
