/*
 * Reads board identity, chipset, slots, USB controllers and TPM state through WMI, then grades the
 * board by counting problem devices and System log WHEA and bug-check events from the last thirty
 * days. PowerSupply is a separate thirty-second load test. It writes a flag file to the temp
 * folder before starting and deletes it only in its finally block, so a flag found at the start
 * means an earlier run never reached that cleanup. While BurnEveryCore keeps one background thread
 * per logical processor busy, the loop stores a power sample about once a second in LiveSamples,
 * and SendProgress forwards the samples on seconds divisible by five. CountEvents returns -1 on
 * failure, and callers then leave that key out.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Numerics;
using System.Text.Json.Nodes;
using MiteTec.Agent.Hardware;

namespace MiteTec.Agent.Checks;

/// <summary>Checks of the board itself.</summary>
public static class BoardChecks
{
    const long ThirtyDaysMs = 30L * 24 * 3600 * 1000;

    /// <summary>Board model, chipset, slots and a count of hardware errors.</summary>
    public static CheckResult Motherboard()
    {
        var board = Wmi.First("SELECT Manufacturer, Product, Version, SerialNumber FROM Win32_BaseBoard");
        var result = new CheckResult();
        result.Data["board_maker"] = Wmi.Text(board, "Manufacturer");
        result.Data["board_model"] = Wmi.Text(board, "Product");
        result.Data["board_version"] = Wmi.Text(board, "Version");
        result.Data["board_serial"] = Wmi.Text(board, "SerialNumber");
        var chipset = ChipsetName();
        // The key is added only when some matching device name was found.
        if (chipset != "") result.Data["chipset"] = chipset;
        AddSlots(result);
        result.Data["usb_controllers"] = Wmi.Query("SELECT Name FROM Win32_USBController").Count;
        AddTpm(result);

        var broken = BrokenDevices();
        var whea = CountEvents("System", $"*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and TimeCreated[timediff(@SystemTime) <= {ThirtyDaysMs}]]]");
        // Event 1001 from this provider is what gets counted as a blue screen.
        var bugChecks = CountEvents("System", $"*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and (EventID=1001) and TimeCreated[timediff(@SystemTime) <= {ThirtyDaysMs}]]]");
        result.Data["devices_with_errors"] = broken.Count;
        if (broken.Count > 0) result.Data["broken_devices"] = broken;
        if (whea >= 0) result.Data["hardware_errors_30_days"] = whea;
        if (bugChecks >= 0) result.Data["blue_screens_30_days"] = bugChecks;

        // Five or more hardware errors or three or more blue screens fail; any single error or
        // broken device warns. A -1 from a failed query triggers neither, so whea = 2 with
        // bugChecks = -1 gives a warning.
        if (whea >= 5 || bugChecks >= 3) result.Status = "failed";
        else if (whea > 0 || bugChecks > 0 || broken.Count > 0) result.Status = "warning";

        var maker = (Wmi.Text(board, "Manufacturer") + " " + Wmi.Text(board, "Product")).Trim();
        var notes = new List<string>();
        if (broken.Count > 0) notes.Add($"{broken.Count} device errors");
        if (whea > 0) notes.Add($"{whea} hardware errors");
        if (bugChecks > 0) notes.Add($"{bugChecks} blue screens");
        // For example, "Maker Model · 2 device errors · 1 hardware errors", or "Maker Model · no
        // errors" when every count is zero or -1.
        result.Summary = maker + (notes.Count > 0 ? " · " + string.Join(" · ", notes) : " · no errors");
        return result;
    }

    /// <summary>Holds every core under load for half a minute while sampling the
    /// battery's power draw and voltage, and counts sudden shutdowns. A flag file
    /// left behind by an earlier run means the device turned off during that test.</summary>
    public static async Task<CheckResult> PowerSupply(
        CancellationToken cancel,
        LiveSamples live,
        Func<JsonObject, Task> progress)
    {
        var result = new CheckResult();
        // Kernel-Power event 41 is read as an unexpected shutdown; this count covers the thirty
        // days before the test starts.
        var crashed = CountEvents("System", $"*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41) and TimeCreated[timediff(@SystemTime) <= {ThirtyDaysMs}]]]");
        var flag = Path.Combine(Path.GetTempPath(), "mitetec_power_test.flag");
        var crashedBefore = File.Exists(flag);
        // Written before any load starts, so if the device turns off mid-test the file survives
        // and sets crashedBefore on the next run.
        File.WriteAllText(flag, DateTime.UtcNow.ToString("O"));

        // This reading is the baseline: whether a battery exists and whether AC was connected
        // before the load began.
        var battery = BatteryReader.Read();
        var noBattery = battery is null;
        result.Data["device_kind"] = noBattery ? "desktop" : "laptop";
        live.Begin("power");
        // Linked, so the workers stop either when the caller cancels or when the finally block
        // calls stop.Cancel.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var workers = BurnEveryCore(stop.Token);
        var watch = Stopwatch.StartNew();
        var lostUnderLoad = false;
        try
        {
            // Ends after thirty seconds or on cancellation, giving roughly one sample per second.
            while (watch.Elapsed < TimeSpan.FromSeconds(30) && !cancel.IsCancellationRequested)
            {
                await Task.Delay(1000);
                var power = BatteryReader.ReadPower();
                double? watts = null;
                // Milliwatts become watts to one decimal, e.g. 45,678 mW becomes 45.7.
                if (power?.RateMw is { } rate) watts = Math.Round(rate / 1000.0, 1);
                // Loss is recorded only when AC was connected at the start and a later reading
                // explicitly reports it disconnected; a null reading does not count.
                if (!noBattery && battery!.AcConnected && power is { AcConnected: false })
                {
                    lostUnderLoad = true;
                }
                live.Add(new JsonObject
                {
                    ["t"] = (int)Math.Round(watch.Elapsed.TotalSeconds),
                    ["rate_w"] = watts,
                    ["volt"] = power?.VoltageMv is { } v ? Math.Round(v / 1000.0, 2) : null,
                });
                await SendProgress(watch, live, progress);
            }
        }
        finally
        {
            // Cancel comes before the joins so each Burn loop can see the token; each join waits
            // up to two seconds, and background threads still running will not keep the process
            // alive.
            stop.Cancel();
            foreach (var thread in workers) thread.Join(2000);
            File.Delete(flag);
        }

        result.Data["crashed_during_last_test"] = crashedBefore;
        if (crashed >= 0) result.Data["unexpected_shutdowns_30_days"] = crashed;
        result.Data["full_load_seconds"] = (int)watch.Elapsed.TotalSeconds;
        result.Data["stayed_on_under_load"] = true;
        result.Data["power_lost_under_load"] = lostUnderLoad;
        // The copy is taken before End is called on the live samples.
        result.Data["samples"] = live.Copy();
        live.End();

        // Losing power under load, a leftover flag, or three or more recent shutdowns fail; one or
        // two shutdowns only warn.
        if (lostUnderLoad || crashedBefore || crashed >= 3) result.Status = "failed";
        else if (crashed > 0) result.Status = "warning";
        result.Summary = crashed > 0 ? $"stable under load · {crashed} sudden shutdowns in 30 days" : "stable under full load · no sudden shutdowns";
        // Later assignments overwrite earlier ones, so a leftover flag beats charger loss, which
        // beats the shutdown-count text.
        if (lostUnderLoad) result.Summary = "the charger cut out under load";
        if (crashedBefore) result.Summary = "the device turned off during the last power test";
        return result;
    }

    /// <summary>Something that names the chipset for a CPU or LPC bridge.</summary>
    static string ChipsetName()
    {
        // Rows come back in WMI order, so when several devices match, the first with a non-empty
        // name wins.
        var rows = Wmi.Query("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%LPC%' OR Name LIKE '%eSPI%' OR Name LIKE '%Chipset%' OR Name LIKE '%SMBus%'");
        foreach (var row in rows)
        {
            var name = Wmi.Text(row, "Name");
            if (name != "") return name;
        }
        return "";
    }

    /// <summary>Expansion slots, with how many are in use.</summary>
    static void AddSlots(CheckResult result)
    {
        var slots = Wmi.Query("SELECT SlotDesignation, CurrentUsage FROM Win32_SystemSlot");
        // With no slot rows, both slot keys are left out rather than set to zero.
        if (slots.Count == 0) return;
        // Rows whose CurrentUsage is 4 are counted as used.
        var used = slots.Count(slot => Wmi.Number(slot, "CurrentUsage") == 4);
        result.Data["expansion_slots"] = slots.Count;
        result.Data["expansion_slots_used"] = used;
    }

    /// <summary>Whether a TPM is enabled, and the spec version it implements.</summary>
    static void AddTpm(CheckResult result)
    {
        // the security provider namespace needs admin rights, so a failure is normal and silent
        try
        {
            var tpm = Wmi.First("SELECT IsEnabled_InitialValue, SpecVersion FROM Win32_Tpm", "root\\CIMV2\\Security\\MicrosoftTpm");
            // A query in this namespace that returns no row is reported as no TPM.
            if (tpm is null) { result.Data["tpm"] = false; return; }
            // Only the first comma-separated entry is kept, e.g. "2.0, 0, 1.38" becomes "2.0".
            var spec = Wmi.Text(tpm, "SpecVersion").Split(',')[0].Trim();
            // The value is either a string such as "TPM 2.0" or false, never true.
            result.Data["tpm"] = Wmi.Bool(tpm, "IsEnabled_InitialValue") ? "TPM " + spec : false;
        }
        catch (Exception) { }
    }

    /// <summary>Devices that are installed but reporting problems, ignoring disabled ones.</summary>
    static JsonArray BrokenDevices()
    {
        var result = new JsonArray();
        // The WHERE clause already drops healthy devices, so each remaining row has a non-zero
        // code.
        var rows = Wmi.Query("SELECT Name, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
        foreach (var row in rows)
        {
            var code = Wmi.Number(row, "ConfigManagerErrorCode");
            if (code is 22 or 45) continue;     // disabled or unplugged on purpose
            result.Add(new JsonObject
            {
                ["name"] = Wmi.Text(row, "Name"),
                ["type"] = Wmi.Text(row, "PNPClass"),
                ["error_code"] = code,
            });
        }
        return result;
    }

    /// <summary>A count of entries in an event log, or -1 when the query fails.</summary>
    static long CountEvents(string log, string query)
    {
        try
        {
            using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, query));
            long total = 0;
            // Counting walks every matching event and disposes each one, so the cost grows with
            // the number of events.
            while (reader.ReadEvent() is { } evt) { evt.Dispose(); total++; }
            return total;
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            // Only these two exception types become -1; any other error propagates to the caller.
            return -1;
        }
    }

    /// <summary>The samples so far, as a running result, on every fifth second of a live run.</summary>
    internal static async Task SendProgress(Stopwatch watch, LiveSamples live, Func<JsonObject, Task> progress)
    {
        // Elapsed seconds are truncated, and the loop waits about a second between calls, so drift
        // can skip a multiple of five or hit one twice.
        if ((int)watch.Elapsed.TotalSeconds % 5 == 0)
            await progress(new JsonObject
            {
                ["status"] = "running",
                ["data"] = new JsonObject { ["samples"] = live.Copy() },
            });
    }

    /// <summary>Starts Burn on every logical processor; the caller joins the threads once it has stopped them.</summary>
    internal static List<Thread> BurnEveryCore(CancellationToken stop)
    {
        var workers = new List<Thread>();
        // One thread per logical processor, e.g. eight on a four-core, eight-thread CPU.
        for (var i = 0; i < Environment.ProcessorCount; i++)
        {
            // Below-normal priority keeps the sampling loop responsive, and background threads do
            // not block process exit.
            var thread = new Thread(() => Burn(stop)) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            thread.Start();
            workers.Add(thread);
        }
        return workers;
    }

    /// <summary>Vector work on every core until asked to stop, a short rest each cycle.</summary>
    static void Burn(CancellationToken stop)
    {
        var a = new Vector<double>(1.0001);
        var b = new Vector<double>(1.0000001);
        // Rest is called once before each batch of vector work.
        var pace = new StressPace();
        while (!stop.IsCancellationRequested)
        {
            pace.Rest();
            // The token is checked only between batches, so stopping can take up to one rest plus
            // 50,000 multiply-adds.
            for (var i = 0; i < 50000; i++) a = a * b + b;
            if (a[0] == 42.4242) Console.Write(a[0]);   // keep the loop from being optimised away
        }
    }
}
