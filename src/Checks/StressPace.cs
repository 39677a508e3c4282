using System.Diagnostics;

namespace MiteTec.Agent.Checks;

// Keeps a CPU-loading loop doing real work without crowding out the rest of the agent.
//
// A stress test pins every processor at once so heat and power draw show up — but the agent shares its
// one thread with every command it answers, including the stop command for that very test. A test that
// never pauses holds that thread busy and can keep its own answer back for as long as it is willing to
// carry on, which is forever.
//
// Working for 140 milliseconds and then resting for 15 (under a tenth of the time) is invisible on a
// dial, and it leaves the agent room to finish what it is doing and to answer the button asking it to
// stop.
public sealed class StressPace {
    const int WorkMilliseconds = 140;
    const int RestMilliseconds = 15;

    readonly Stopwatch _watch = Stopwatch.StartNew();

    // Rests when enough has been worked since the last rest.
    public void Rest() {
        // Cheap enough to call on every loop iteration; it sleeps only once 140 ms have passed.
        if (_watch.ElapsedMilliseconds < WorkMilliseconds) return;
        Thread.Sleep(RestMilliseconds);
        // Restarted after the sleep, so the rest is not counted as work: 140 ms on, 15 ms off,
        // just under a tenth idle.
        _watch.Restart();
    }
}
