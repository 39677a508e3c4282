using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using MiteTec.Agent.Checks;

namespace MiteTec.Agent.Core;

/// <summary>
/// Every action the inspection screen can ask for. The UI sends an action and a payload; the agent
/// answers with a payload and the screen puts it on the page. What happens in between is in the
/// code, not in the page. The screen never talks to the API and never sees a token, so nothing it
/// loads afterwards can send an inspection in the licensee's name.
/// </summary>
public sealed class AgentSession
{
    private readonly AgentPaths _paths;
    private readonly Action<bool> _setFullScreen;
    private readonly Action<string> _languageChanged;

    /// <summary>a check that does not finish on its own is stopped here, so one hanging test can't keep a checker waiting</summary>
    private const int AutoCheckLimitSeconds = 40;

    private LicenseFile? _license;
    private readonly IPlatform _platform;
    private DriveIdentity? _usb;
    private TokenStore? _tokens;
    private ApiClient? _api;
    private JsonObject? _account;
    private JsonObject? _device;
    private string? _inspectionUuid;
    // the last one started, so an insight can still be asked for once it has finished
    private string? _lastInspectionUuid;
    private System.Threading.Timer? _heartbeat;
    private bool _digital;
    private bool _withoutLicense;
    /// <summary>
    /// Set only while a RunAuto is waiting, so a "skip_auto" at any other time does nothing.
    /// </summary>
    private TaskCompletionSource<bool>? _skipAuto;
    private JsonObject? _batteryResult;
    private DateTime _batteryStartedAt;
    private DateTime _batteryPushedAt;
    private System.Threading.Timer? _batteryTimer;
    private string? _pairSession;
    private string? _pairSecret;
    private DateTime _localStartedAt;
    /// <summary>
    /// Guards the sample list and the battery fields against the sampling timer, which runs on a
    /// thread-pool thread.
    /// </summary>
    private readonly object _batteryLock = new();
    private JsonArray _batterySamples = new();
    private string _pairKind = "pair";
    /// <summary>Set when a pairing that is not an "account" one was approved: its token lasts one inspection.</summary>
    private bool _approvedForOneRun;
    private string _localCode = "";
    /// <summary>Guards the local inspection files against a sync and the heartbeat queueing them at once.</summary>
    private readonly object _localLock = new();
    private JsonObject _localChecks = new();

    /// <summary>a machine in "without an account", fully offline from the start, with no sign-in at all</summary>
    private bool IsLocal => _account?["local"]?.GetValue<bool>() ?? false;

    /// <summary>live samples shared by the automatic checks and read back by the screen</summary>
    private readonly LiveSamples _live = new();

    public AgentSession(AgentPaths paths, IPlatform platform, Action<bool> setFullScreen, Action<string> languageChanged)
    {
        _paths = paths;
        _platform = platform;
        _setFullScreen = setFullScreen;
        _languageChanged = languageChanged;
    }

    public bool IsInspecting => _inspectionUuid != null;

    public async Task<JsonNode> Handle(string action, JsonObject payload) => action switch
    {
        "state" => await State(false),
        "pair_start" => await PairStart(payload),
        "pair_poll" => await PairPoll(),
        "free_start" => await FreeStart(),
        "use_free" => UseFree(),
        "use_drive" => UseDrive(),
        "sync_status" => SyncStatus(),
        "set_volume" => SetVolume(payload),
        "gpu_load" => _platform.GpuLoad(),
        "ai_assist" => await AiAssist(payload),
        "open_sync_log" => OpenSyncLog(),
        "plans" => await Plans(),
        "sign_in" => await SignIn(payload),
        "sign_out" => await SignOut(),
        "sync" => await Sync(),
        "free_email" => await FreeEmail(payload),
        "live" => _live.Snapshot(),
        "device" => Device(),
        "start" => await Start(payload),
        "run_auto" => await RunAuto(payload),
        "skip_auto" => SkipAuto(),
        "running" => await Running(payload),
        "submit" => await Submit(payload),
        "probe_power" => _platform.ProbePower(),
        "probe_usb" => _platform.ProbeUsb(),
        "probe_displays" => _platform.ProbeDisplays(),
        "presence" => _platform.Presence(),
        "finish" => await Finish(payload),
        "cancel" => await Cancel(),
        "fullscreen" => FullScreen(payload),
        "language" => Language(payload),
        "close" => Close(),
        "preferences" => Preferences(),
        "picks" => Picks(),
        "save_picks" => SavePicks(payload),
        "save_preferences" => SavePreferences(payload),
        "open_url" => OpenUrl(payload),
        "notify" => Notify(payload),
        "set_wallpaper" => SetWallpaper(payload),
        "save_report" => SaveReport(payload),
        "connection" => await Connection(),
        "inspection_groups" => await InspectionGroups(payload),
        "inspection_compare" => await InspectionCompare(payload),
        "inspection_search" => await InspectionSearch(payload),
        _ => throw new AgentError("unknown_action"),
    };

    /// <summary>
    /// Where the agent stands: a license file on the drive means the USB version, anything else the
    /// digital one. A drive the API refuses falls back to the free version.
    /// </summary>
    private async Task<JsonNode> State(bool activatedAgain)
    {
        var language = ProgramTexts.Language;
        // After "use_free" the license file is not read at all, so a drive that is still plugged
        // in doesn't pull the agent back into the USB version.
        _license = _withoutLicense ? null : LicenseFile.Read(_paths);
        if (_license == null) return await DigitalState(language);
        // The drive is read only once per session, because of ??=. UseDrive and UseFree set it
        // back to null to force a new read.
        try { _usb ??= _platform.ReadDrive(); }
        catch (AgentError ex) when (ex.Code == "not_on_usb") { return await FreeInstead(language, ex.Code); }
        _tokens = new TokenStore(_paths, _usb.Serial, _license.LicenseKey);
        // An address that already ends in "/agent" is used as it is, and any other has "/agent"
        // added, so the suffix is never doubled.
        _api ??= new ApiClient(_license.ApiUrl + (_license.ApiUrl.EndsWith("/agent") ? "" : "/agent"), _usb.Serial, new OfflineQueue(_paths.QueueFile));
        var token = _tokens.Read();
        if (token == null)
        {
            ApiResult activated = await _api.Activate(_license.LicenseKey, _usb.Model);
            // Same order as with /me: a "license_" code falls back to the free version. Any other
            // failure stops on a stage, "offline_first_run" when the API could not be reached.
            if (!activated.Ok && IsDriveRefusal(activated.ErrorCode)) return await FreeInstead(language, activated.ErrorCode);
            if (!activated.Ok) return Stage(activated.Offline ? "offline_first_run" : "refused", language, activated.ErrorCode, activated.ErrorMessage);
            token = activated.Data!["token"]!.GetValue<string>();
            _tokens.Save(token);
        }
        _api.UseToken(token);
        ApiResult me = await _api.Me();
        // activatedAgain allows only one retry. A second 401 after a fresh activation falls
        // through to the refusal checks below instead of looping.
        if (!me.Ok && me.Status == 401 && !activatedAgain)
        {
            // the stored token is no longer accepted: activate once more
            _tokens.Clear();
            // With the token cleared, the rerun takes the token == null branch and activates
            // again.
            return await State(true);
        }
        // Drive refusals are tested before the general refusal so that they fall back to the free
        // version instead of stopping on "refused". An offline answer passes both tests and goes
        // on to the cached account.
        if (!me.Ok && !me.Offline && IsDriveRefusal(me.ErrorCode)) return await FreeInstead(language, me.ErrorCode);
        if (!me.Ok && !me.Offline) return Stage("refused", language, me.ErrorCode, me.ErrorMessage);
        // the last account seen, so an offline start still knows what it may do
        var accountFile = Path.Combine(_paths.DataFolder, "account.json");
        if (me.Ok)
        {
            _account = me.Data!.AsObject();
            // Written on every successful /me, so an offline start later on still has the last
            // account that was seen.
            File.WriteAllText(accountFile, _account.ToJsonString());
        }
        else if (File.Exists(accountFile))
        {
            _account = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(accountFile))!.AsObject();
        }
        else
        {
            // Offline, and no account has ever been seen on this machine: there is nothing to work
            // from.
            return Stage("offline_first_run", language);
        }
        StartHeartbeat();
        return ReadyState(language, me.Offline);
    }

    /// <summary>
    /// Only codes starting with "license_" count as the API turning the drive down. A null code
    /// never does.
    /// </summary>
    private static bool IsDriveRefusal(string? code) => code != null && code.StartsWith("license_");

    private async Task<JsonNode> FreeInstead(string language, string? code)
    {
        UseFree();
        var state = await DigitalState(language);
        state["drive_refused"] = code;
        return state;
    }

    private JsonNode UseDrive()
    {
        if (IsInspecting) throw new AgentError("inspecting");
        // The heartbeat is disposed and set to null so that the next StartHeartbeat's ??= makes a
        // new timer once the drive's _api has been rebuilt.
        _heartbeat?.Dispose();
        _heartbeat = null;
        _withoutLicense = false;
        _digital = false;
        _license = null;
        _usb = null;
        _tokens = null;
        // Set to null so the next State builds the client again from the license file's address
        // and drive serial.
        _api = null;
        _account = null;
        return new JsonObject { ["with_license"] = true };
    }

    private JsonNode UseFree()
    {
        if (IsInspecting) throw new AgentError("inspecting");
        _withoutLicense = true;
        _license = null;
        _usb = null;
        _tokens = null;
        // Set to null so DigitalState builds a client from the program's own settings instead of
        // reusing the drive's.
        _api = null;
        _account = null;
        return new JsonObject { ["without_license"] = true };
    }

    /// <summary>
    /// The digital version: a signed-in account first, then the free version's token, and with
    /// neither the pairing screen, or working on this computer alone when the API can't be reached.
    /// </summary>
    private async Task<JsonNode> DigitalState(string language)
    {
        _digital = true;
        _api ??= new ApiClient(ProgramConfig.Read(_paths).ApiUrl + "/agent", "", new OfflineQueue(_paths.QueueFile));
        // working offline last time is no reason not to ask again now
        if (IsLocal) _account = null;
        if (_account != null)
        {
            ApiResult refreshed = await _api.Me();
            if (refreshed.Ok) _account = refreshed.Data!.AsObject();
            // A failed refresh keeps the account already held and still reports it as online.
            return ReadyState(language, false);
        }
        var pair = Stage("pair", language);
        pair["mode"] = "digital";
        var accountTokens = TokenStore.ForAccount(_paths);
        var accountToken = accountTokens.Read();
        if (accountToken != null)
        {
            _api.UseToken(accountToken);
            ApiResult me = await _api.Me();
            if (me.Ok)
            {
                _account = me.Data!.AsObject();
                SaveDigitalCache();
                StartHeartbeat();
                return ReadyState(language, false);
            }
            // Offline, with a cached account, is treated as a ready state that is offline. Offline
            // with no cache means working locally. Any other failure means the token was refused,
            // so it is cleared.
            if (me.Offline && ReadDigitalCache())
            {
                StartHeartbeat();
                return ReadyState(language, true);
            }
            // Dropped before going on, so the local state or the free token check never runs with
            // a token that was refused.
            _api.UseToken(null);
            if (me.Offline) return LocalState(language);
            accountTokens.Clear();
            pair["signed_out"] = true;
        }
        var freeTokens = TokenStore.ForFreeVersion(_paths);
        var freeToken = freeTokens.Read();
        if (freeToken == null)
        {
            // No free token either: an API that can't be reached means working locally, and a
            // reachable one means the pairing screen.
            if (!await _api.IsReachable()) return LocalState(language);
            return pair;
        }
        _api.UseToken(freeToken);
        ApiResult free = await _api.Me();
        if (free.Ok)
        {
            _account = free.Data!.AsObject();
            SaveDigitalCache();
            StartHeartbeat();
            return ReadyState(language, false);
        }
        if (free.Offline && ReadDigitalCache())
        {
            StartHeartbeat();
            return ReadyState(language, true);
        }
        _api.UseToken(null);
        if (free.Offline) return LocalState(language);
        freeTokens.Clear();
        return pair;
    }

    private string DigitalCacheFile => Path.Combine(_paths.DataFolder, "account_digital.json");

    private void SaveDigitalCache()
    {
        try { File.WriteAllText(DigitalCacheFile, _account!.ToJsonString()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private bool ReadDigitalCache()
    {
        try
        {
            if (!File.Exists(DigitalCacheFile)) return false;
            _account = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(DigitalCacheFile))!.AsObject();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>no account and no network: everything is kept on this computer until one signs in</summary>
    private JsonNode LocalState(string language)
    {
        // Holds the "account" and "checks" keys that ReadyState reads with !, so building the
        // ready state from this placeholder doesn't throw.
        _account = new JsonObject
        {
            ["local"] = true,
            ["account"] = new JsonObject { ["shop_name"] = "" },
            ["checks"] = new JsonArray(),
        };
        var state = ReadyState(language, true);
        state["local"] = true;
        return state;
    }

    private async Task<JsonNode> Connection()
    {
        _api ??= new ApiClient(ProgramConfig.Read(_paths).ApiUrl + "/agent", "", new OfflineQueue(_paths.QueueFile));
        return new JsonObject { ["online"] = await _api.IsReachable() };
    }

    /// <summary>the last choices and the ready messages, kept on this computer</summary>
    private JsonNode Picks()
    {
        // A missing or unreadable file gives an empty object instead of an error.
        try { if (File.Exists(PicksFile)) return System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(PicksFile)) ?? new JsonObject(); } catch (Exception) { }
        return new JsonObject();
    }
    private JsonNode SavePicks(JsonObject payload)
    {
        // Only "last" and "templates" are stored. A missing one is saved as an empty array, and
        // any other key is dropped.
        var picks = new JsonObject { ["last"] = payload["last"]?.DeepClone() ?? new JsonArray(), ["templates"] = payload["templates"]?.DeepClone() ?? new JsonArray() };
        try { File.WriteAllText(PicksFile, picks.ToJsonString()); } catch (Exception) { }
        return new JsonObject();
    }

    /// <summary>a report picture, saved as PNG from the base64 bytes inside <c>image</c></summary>
    private System.Text.Json.Nodes.JsonNode SaveReport(JsonObject payload) =>
        new JsonObject { ["path"] = SaveImage(payload) };

    private static string SaveImage(JsonObject payload)
    {
        var image = payload["image"]?.GetValue<string>() ?? "";
        var name = payload["name"]?.GetValue<string>() ?? "report";
        // a report name typed by hand goes back into a part of the computer, so anything that could
        // walk out of the folder or break the save is taken out first
        var forbidden = System.IO.Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
        // A name that is left empty once the characters are taken out is saved as "report".
        var safe = string.Concat(name.Where(c => !forbidden.Contains(c))).Trim();
        if (safe == "") safe = "report";
        // One folder per local date, under Documents.
        var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MiteTec Reports", DateTime.Now.ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(folder);
        // a second save the same day doesn't throw the first one away
        var path = System.IO.Path.Combine(folder, safe + ".png");
        var n = 2;
        while (System.IO.File.Exists(path))
        {
            // Numbering starts at 2: report.png, then "report (2).png", then "report (3).png".
            path = System.IO.Path.Combine(folder, safe + " (" + n + ").png");
            n++;
        }
        File.WriteAllBytes(path, Convert.FromBase64String(image));
        return path;
    }

    private JsonNode OpenUrl(JsonObject payload)
    {
        var url = payload["url"]?.GetValue<string>() ?? "";
        _platform.OpenUrl(url);
        return new JsonObject();
    }

    private static string PreferencesFile => Path.Combine(AgentPaths.UserFolder, "preferences.json");
    private string PicksFile => Path.Combine(_paths.DataFolder, "picks.json");

    private static JsonObject Preferences()
    {
        try { if (File.Exists(PreferencesFile)) return System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(PreferencesFile))?.AsObject() ?? new JsonObject(); } catch (Exception) { }
        return new JsonObject();
    }

    private static JsonNode SavePreferences(JsonObject payload)
    {
        var preferences = Preferences();
        // Only language and theme are taken from the payload. Every other key already in the file
        // is kept as it was.
        foreach (var key in new[] { "language", "theme" })
        {
            var value = payload[key]?.GetValue<string>();
            if (value != null) preferences[key] = value;
        }
        try { Directory.CreateDirectory(AgentPaths.UserFolder); File.WriteAllText(PreferencesFile, preferences.ToJsonString()); } catch (Exception) { }
        return new JsonObject();
    }

    /// <summary>a notification asked for by the page, shown by the platform</summary>
    private JsonNode Notify(JsonObject payload)
    {
        var title = payload["title"]?.GetValue<string>() ?? "MiteTec";
        var text = payload["text"]?.GetValue<string>() ?? "";
        // A notification that can't be shown is ignored, so the page's action still succeeds.
        try { _platform.Notify(title, text); } catch (Exception) { }
        return new JsonObject();
    }

    private JsonNode Close()
    {
        _platform.Exit();
        return new JsonObject();
    }

    private string LocalFolder => Path.Combine(_paths.DataFolder, "local_inspections");

    /// <summary>an inspection run without signing in first, finished when a way to send it comes back</summary>
    private JsonNode StartLocal()
    {
        _inspectionUuid = Guid.NewGuid().ToString();
        // The first six characters of the Guid, in upper case. A Guid starting 3f2a9c1d-… gives
        // LOCAL-3F2A9C, which is also the saved file's name.
        _localCode = "LOCAL-" + _inspectionUuid[..6].ToUpperInvariant();
        _localChecks = new JsonObject();
        _localStartedAt = DateTime.UtcNow;
        StartBatterySampling();
        return new JsonObject { ["inspection_uuid"] = _inspectionUuid, ["inspection_code"] = _localCode, ["offline"] = true, ["local"] = true };
    }

    private JsonNode FinishLocal()
    {
        SaveLocalInspection();
        _inspectionUuid = null;
        return new JsonObject { ["offline"] = true, ["local"] = true, ["inspection_code"] = _localCode };
    }

    private void SaveLocalInspection()
    {
        var document = new JsonObject
        {
            ["inspection_uuid"] = _inspectionUuid,
            ["inspection_code"] = _localCode,
            ["started_at"] = _localStartedAt.ToString("O"),
            ["finished_at"] = DateTime.UtcNow.ToString("O"),
            ["device"] = _device?.DeepClone(),
            ["checks"] = _localChecks.DeepClone(),
        };
        try
        {
            Directory.CreateDirectory(LocalFolder);
            File.WriteAllText(Path.Combine(LocalFolder, _localCode + ".json"), document.ToJsonString());
            _api?.Log("saved     " + _localCode + " · without internet, waits for an account");
        }
        // The inspection stays open, so finishing it again can still save it.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new AgentError("save_failed", ex.Message); }
    }

    /// <summary>
    /// what the inspection screen asks its agent now, instead of asking the API itself. One step here
    /// means the insight uses the right inspection without the screen saying so.
    /// </summary>
    private async Task<JsonNode> AiAssist(JsonObject payload)
    {
        var key = payload["key"]?.GetValue<string>() ?? "";
        // Falls back to the last inspection, so an insight can be asked for after Finish has
        // cleared the current one.
        var uuid = _inspectionUuid ?? _lastInspectionUuid;
        if (_api == null || uuid == null || IsLocal) throw new AgentError("ai_not_available");
        // the server has to have every check before it can speak about them
        await _api.FlushQueue();
        ApiResult asked = await _api.AiAssist(uuid, key);
        if (!asked.Ok) throw new AgentError(asked.Offline ? "offline" : asked.ErrorCode ?? "ai_failed", asked.ErrorMessage);
        return asked.Data!.DeepClone();
    }

    /// <summary>sets the system volume for a sound check and answers with the level it had before</summary>
    private JsonNode SetVolume(JsonObject payload)
    {
        // With no level given, full volume (1.0) is used.
        var raw = payload["level"]?.GetValue<double>() ?? 1.0;
        var before = _platform.SetVolume((float)raw);
        return new JsonObject { ["before"] = before };
    }

    /// <summary>
    /// What the "where are my inspections" note on the checking window reads: how many are saved on
    /// this computer waiting to be sent, and how many are waiting to leave it.
    /// </summary>
    private JsonNode SyncStatus()
    {
        var savedHere = 0;
        // Counts only the top folder, so inspections already moved into "sent" no longer count as
        // waiting.
        if (Directory.Exists(LocalFolder)) savedHere = Directory.GetFiles(LocalFolder, "*.json").Length;
        var queued = _api?.QueueCount ?? 0;
        return new JsonObject { ["waiting"] = queued, ["local"] = savedHere };
    }

    /// <summary>
    /// Opens the sync log in the computer's text editor. The file is made first if there is no sync
    /// yet, so the window never opens on an error instead of the record of one.
    /// </summary>
    private JsonNode OpenSyncLog()
    {
        var path = Path.Combine(_paths.DataFolder, "sync_log.txt");
        // The first line gives the new file some content and the time the log began.
        if (!File.Exists(path)) File.WriteAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  log started" + Environment.NewLine);
        // On macOS, "open -t" opens the file in the text editor. Elsewhere the shell opens it with
        // whatever is set up for .txt files.
        if (OperatingSystem.IsMacOS()) System.Diagnostics.Process.Start("open", "-t \"" + path + "\"");
        else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        return new JsonObject();
    }

    /// <summary>
    /// A machine in "without an account" sits fully offline with nothing to send into until one signs
    /// in. This is asked on every sync and every heartbeat, so whatever was saved here is uploaded
    /// as soon as there is an account to send it into.
    /// </summary>
    private bool CanUploadLocal()
    {
        // Never while an inspection is running, and never into a local placeholder account. A USB
        // account is always enough. A digital one must be free or signed in.
        if (_account == null || IsLocal || IsInspecting) return false;
        if (_account["usb"] != null) return true;
        var digital = _account["digital"];
        return digital != null && (digital["free"]?.GetValue<bool>() == true || digital["signed_in"]?.GetValue<bool>() == true);
    }

    private void QueueLocalInspections()
    {
        if (!CanUploadLocal() || !Directory.Exists(LocalFolder)) return;
        // GetFiles looks only at the top folder, so files already moved into "sent" are never
        // picked up again. The heartbeat runs on a pool thread: one run at a time, so a file is
        // moved before the other run lists the folder.
        lock (_localLock)
        foreach (var file in Directory.GetFiles(LocalFolder, "*.json"))
        {
            // A value of the wrong JSON kind throws InvalidOperationException from AsObject or
            // GetValue and is caught here with the read errors.
            try { QueueLocalInspection(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                // one file that won't read isn't a reason to hold back the rest behind it
                _api!.Log("refused   " + Path.GetFileName(file) + " · " + ex.Message);
            }
        }
    }

    private void QueueLocalInspection(string file)
    {
        var document = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        var uuid = document["inspection_uuid"]!.GetValue<string>();
        var code = document["inspection_code"]?.GetValue<string>() ?? uuid;
        var device = document["device"]?.AsObject() ?? new JsonObject();
        var checks = document["checks"]?.AsObject() ?? new JsonObject();
        var keys = new JsonArray();
        // The start body lists exactly the checks that were saved, taken from the keys of the
        // stored checks.
        foreach (var (key, _) in checks) keys.Add(key);
        // A missing timestamp falls back to the time of upload.
        var startedAt = document["started_at"]?.GetValue<string>() ?? DateTime.UtcNow.ToString("O");
        var finishedAt = document["finished_at"]?.GetValue<string>() ?? DateTime.UtcNow.ToString("O");
        _api!.Log("uploading " + code);
        // Queued in the same order a live inspection sends them: the inspection first, then each
        // check, then the finish.
        _api.Queue("POST", "/inspections", StartBody(uuid, device, keys, startedAt));
        foreach (var (key, value) in checks)
        {
            // Entries that are not objects are left out of the upload.
            if (value is JsonObject body) _api.Queue("PUT", "/inspections/" + uuid + "/checks/" + key, (JsonObject)body.DeepClone());
        }
        _api.Queue("POST", "/inspections/" + uuid + "/finish", new JsonObject { ["finished_at"] = finishedAt });
        // moved aside rather than deleted, so it isn't queued a second time on the next poll
        var sent = Path.Combine(LocalFolder, "sent");
        Directory.CreateDirectory(sent);
        // overwrite: true, so an earlier file of the same name in "sent" doesn't stop the move.
        File.Move(file, Path.Combine(sent, Path.GetFileName(file)), overwrite: true);
    }

    private async Task<JsonNode> Plans()
    {
        _api ??= new ApiClient(ProgramConfig.Read(_paths).ApiUrl + "/agent", "", new OfflineQueue(_paths.QueueFile));
        ApiResult result = await _api.Plans(ProgramTexts.Language);
        if (!result.Ok) throw new AgentError(result.Offline ? "offline" : result.ErrorCode ?? "plans_failed", result.ErrorMessage);
        return result.Data!.DeepClone();
    }

    private async Task<JsonNode> SignIn(JsonObject payload)
    {
        if (IsInspecting) throw new AgentError("inspecting");
        _api ??= new ApiClient(ProgramConfig.Read(_paths).ApiUrl + "/agent", "", new OfflineQueue(_paths.QueueFile));
        var body = DeviceBody() ?? new JsonObject();
        body["email"] = payload["email"]?.GetValue<string>() ?? "";
        body["password"] = payload["password"]?.GetValue<string>() ?? "";
        ApiResult signed = await _api.SignIn(body);
        if (!signed.Ok) throw new AgentError(signed.Offline ? "offline" : signed.ErrorCode ?? "sign_in_failed", signed.ErrorMessage);
        var token = signed.Data!["token"]!.GetValue<string>();
        _api.UseToken(token);
        ApiResult me = await _api.Me();
        if (!me.Ok)
        {
            _api.UseToken(null);
            throw new AgentError(me.Offline ? "offline" : me.ErrorCode ?? "sign_in_failed", me.ErrorMessage);
        }
        // Stored only once /me has accepted it, so a token that doesn't work is never kept.
        TokenStore.ForAccount(_paths).Save(token);
        _account = me.Data!.AsObject();
        _digital = true;
        StartHeartbeat();
        return new JsonObject { ["ready"] = ReadyState(ProgramTexts.Language, false) };
    }

    private async Task<JsonNode> SignOut()
    {
        if (IsInspecting) throw new AgentError("inspecting");
        await _api!.SignOut();
        TokenStore.ForAccount(_paths).Clear();
        _api.UseToken(null);
        _account = null;
        // gone, not emptied: an offline start must never be able to reopen this account from the cache
        try { File.Delete(DigitalCacheFile); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return new JsonObject { ["signed_out"] = true };
    }

    private async Task<JsonNode> Sync()
    {
        RequireReady();
        // Local inspections are queued first, so this same flush uploads them.
        QueueLocalInspections();
        var queueEmpty = await _api!.FlushQueue();
        ApiResult me = await _api.Me();
        if (!me.Ok) throw new AgentError(me.Offline ? "offline" : me.ErrorCode ?? "sync_failed", me.ErrorMessage);
        _account = me.Data!.AsObject();
        return new JsonObject { ["ready"] = ReadyState(ProgramTexts.Language, false), ["queue_sent"] = queueEmpty };
    }

    /// <summary>
    /// The free version: no drive and no signing in; the API hands this device a token of its own.
    /// </summary>
    private async Task<JsonNode> FreeStart()
    {
        ApiResult response = await _api!.FreeStart(DeviceBody()!);
        if (!response.Ok) throw new AgentError(response.Offline ? "offline" : response.ErrorCode ?? "free_failed", response.ErrorMessage);
        var token = response.Data!["token"]!.GetValue<string>();
        _api.UseToken(token);
        // the account, not just the token, so the screen has everything it would have had from sign-in
        ApiResult me = await _api.Me();
        if (!me.Ok)
        {
            _api.UseToken(null);
            throw new AgentError(me.Offline ? "offline" : me.ErrorCode ?? "free_failed", me.ErrorMessage);
        }
        // only once /me answered, and into the free version's own store, apart from a signed-in account
        TokenStore.ForFreeVersion(_paths).Save(token);
        _account = me.Data!.AsObject();
        StartHeartbeat();
        return new JsonObject { ["ready"] = ReadyState(ProgramTexts.Language, false) };
    }

    /// <summary>one page of reports, under the same name the website's own list uses</summary>
    private async Task<JsonNode> InspectionGroups(JsonObject payload)
    {
        RequireReady();
        var page = payload["page"]?.GetValue<int>() ?? 1;
        var search = payload["search"]?.GetValue<string>() ?? "";
        var type = payload["type"]?.GetValue<string>() ?? "";
        ApiResult response = await _api!.InspectionGroups(page, search, type);
        if (!response.Ok) throw new AgentError(response.Offline ? "offline" : response.ErrorCode ?? "reports_failed", response.ErrorMessage);
        return response.Data!.DeepClone();
    }

    /// <summary>two machines side by side, under the name the website's own comparison holds its words under</summary>
    private async Task<JsonNode> InspectionCompare(JsonObject payload)
    {
        RequireReady();
        var id = payload["inspection_uuid"]?.GetValue<string>() ?? "";
        ApiResult response = await _api!.InspectionCompare(id);
        if (!response.Ok) throw new AgentError(response.Offline ? "offline" : response.ErrorCode ?? "reports_failed", response.ErrorMessage);
        return response.Data!.DeepClone();
    }

    /// <summary>reports found by a search term, one page at a time</summary>
    private async Task<JsonNode> InspectionSearch(JsonObject payload)
    {
        RequireReady();
        var term = payload["term"]?.GetValue<string>() ?? "";
        var page = payload["page"]?.GetValue<int>() ?? 1;
        ApiResult response = await _api!.InspectionSearch(term, page);
        if (!response.Ok) throw new AgentError(response.Offline ? "offline" : response.ErrorCode ?? "reports_failed", response.ErrorMessage);
        return response.Data!.DeepClone();
    }

    /// <summary>
    /// The email step of a free inspection: an address, or a skip, and then the account's free
    /// allowance as it stands now. Skipping is as good a finish as typing.
    /// </summary>
    private async Task<JsonNode> FreeEmail(JsonObject payload)
    {
        RequireReady();
        var skip = payload["skip"]?.GetValue<bool>() ?? false;
        var body = new JsonObject { ["skip"] = skip };
        if (!skip) body["email"] = payload["email"]?.GetValue<string>() ?? "";
        ApiResult response = await _api!.FreeEmail(body);
        if (!response.Ok) throw new AgentError(response.Offline ? "offline" : response.ErrorCode ?? "free_failed", response.ErrorMessage);
        // the screen unlocks from what the account says now
        ApiResult me = await _api.Me();
        if (me.Ok) _account = me.Data!.AsObject();
        // If the refresh failed, the free allowance comes from the account held before.
        return new JsonObject { ["free"] = _account!["free"]?.DeepClone() };
    }

    private JsonObject? DeviceBody()
    {
        // The device is read once and reused. The "device" action reads it again.
        _device ??= _platform.ReadDevice();
        // only what identifies the machine; the full specs go along with an inspection
        return new JsonObject
        {
            ["host_name"] = Environment.MachineName,
            ["agent_version"] = ApiClient.Version,
            ["device"] = new JsonObject
            {
                ["manufacturer"] = _device["manufacturer"]?.DeepClone(),
                ["model"] = _device["model"]?.DeepClone(),
                ["serial_number"] = _device["serial_number"]?.DeepClone(),
            },
        };
    }

    /// <summary>
    /// The digital version starts a pairing and leaves it waiting; the inspection window calls
    /// <c>pair_poll</c> to ask again, and the agent reads the API's answers, and the token they
    /// bring, so the inspection page never has to talk to the network directly.
    /// </summary>
    private async Task<JsonNode> PairStart(JsonObject payload)
    {
        if (IsInspecting) throw new AgentError("inspecting");
        // no license file in the digital version, so the address comes from the program's own settings
        _api ??= new ApiClient(ProgramConfig.Read(_paths).ApiUrl + "/agent", "", new OfflineQueue(_paths.QueueFile));
        // Anything other than "account" is treated as an ordinary pairing.
        var kind = payload["kind"]?.GetValue<string>() == "account" ? "account" : "pair";
        var body = DeviceBody() ?? new System.Text.Json.Nodes.JsonObject();
        body["kind"] = kind;
        ApiResult started = await _api.Pair(body);
        if (!started.Ok) throw new AgentError(started.Offline ? "offline" : started.ErrorCode ?? "pair_failed", started.ErrorMessage);
        var data = started.Data!.AsObject();
        _pairSession = data["session_uuid"]!.GetValue<string>();
        _pairSecret = data["poll_secret"]!.GetValue<string>();
        _pairKind = kind;
        return new JsonObject { ["pair_code"] = data["pair_code"]?.DeepClone(), ["pair_url"] = data["pair_url"]?.DeepClone(), ["connect_url"] = data["connect_url"]?.DeepClone(), ["expires_in"] = data["expires_in"]?.DeepClone(), ["poll_every"] = data["poll_every"]?.DeepClone() };
    }

    private async Task<JsonNode> PairPoll()
    {
        if (_pairSession == null || _pairSecret == null) throw new AgentError("no_pairing");
        ApiResult polled = await _api!.PairStatus(_pairSession, _pairSecret);
        // A failed poll is not an error. The screen is told it is still waiting, or offline, and
        // polls again.
        if (!polled.Ok) return new JsonObject { ["state"] = polled.Offline ? "offline" : "waiting" };
        var data = polled.Data!.AsObject();
        var state = data["state"]!.GetValue<string>();
        var token = data["token"]?.GetValue<string>();
        // Until there is both an approval and a token, only the state and the time left are passed
        // on.
        if (state != "approved" || token == null) return new JsonObject { ["state"] = state, ["expires_in"] = data["expires_in"]?.DeepClone() };
        _api.UseToken(token);
        ApiResult me = await _api.Me();
        if (!me.Ok) throw new AgentError(me.ErrorCode ?? "pair_failed", me.ErrorMessage);
        // only the digital pairing's own token outlives the code; the free flow's is just this one run's
        if (_pairKind == "account")
        {
            TokenStore.ForAccount(_paths).Save(token);
            _digital = true;
        }
        _approvedForOneRun = _pairKind != "account";
        _account = me.Data!.AsObject();
        // Cleared, so a further poll answers "no_pairing" instead of reusing a session that has
        // been used up.
        _pairSession = _pairSecret = null;
        _pairKind = "pair";
        StartHeartbeat();
        return new JsonObject { ["state"] = "approved", ["ready"] = ReadyState(ProgramTexts.Language, false) };
    }

    /// <summary>the whole "what can we do here" answer, for both versions</summary>
    private JsonObject ReadyState(string language, bool offline)
    {
        var state = Stage("ready", language);
        state["offline"] = offline;
        state["mode"] = _digital ? "digital" : "usb";
        // Needs _account with "account" and "checks" keys, and a non-null _api. Every caller sets
        // both before it gets here.
        state["account"] = _account!["account"]!.DeepClone();
        state["usb"] = _account["usb"]?.DeepClone();
        state["free"] = _account["free"]?.DeepClone();
        state["digital"] = _account["digital"]?.DeepClone();
        state["checks"] = _account["checks"]!.DeepClone();
        state["queue"] = _api!.QueueCount;
        // True only when the user chose the free version while a license file is still on the
        // drive, so the screen can offer to switch back.
        state["drive_file"] = _withoutLicense && LicenseFile.Read(_paths) != null;
        // the account's AI switch: the reason an insight button isn't there when the account isn't
        // allowed to spend on one
        state["ai"] = _account["ai"]?.DeepClone();
        return state;
    }

    private JsonNode Device()
    {
        _device = _platform.ReadDevice();
        return _device.DeepClone();
    }

    private async Task<JsonNode> Start(JsonObject payload)
    {
        RequireReady();
        _device ??= _platform.ReadDevice();
        // No account at all, nothing to send into anywhere; everything is kept on this computer
        // instead and uploaded the next time someone signs in on it.
        if (IsLocal) return StartLocal();
        _inspectionUuid = Guid.NewGuid().ToString();
        // Kept only for inspections that go to the API. AiAssist refuses local ones anyway.
        _lastInspectionUuid = _inspectionUuid;
        JsonArray? checks = payload["checks"] as JsonArray;
        JsonObject body = StartBody(_inspectionUuid, _device, checks, DateTime.UtcNow.ToString("O"));

        // An API that can't be reached is not a failure here: the request is queued and the answer
        // only says Offline.
        ApiResult response = await _api!.SendOrQueue(HttpMethod.Post, "/inspections", body);
        if (!response.Ok)
        {
            // Cleared before throwing, so a failed start doesn't leave IsInspecting true and block
            // sign-in, pairing or a later start.
            _inspectionUuid = null;
            throw new AgentError(response.ErrorCode ?? "start_failed", response.ErrorMessage);
        }
        StartBatterySampling();
        return new JsonObject
        {
            ["inspection_uuid"] = _inspectionUuid,
            ["inspection_code"] = response.Data?["inspection_code"]?.DeepClone(),
            ["offline"] = response.Offline,
        };
    }

    private static JsonObject StartBody(string inspectionUuid, JsonObject device, JsonArray? checks, string startedAt)
    {
        var body = new JsonObject
        {
            ["inspection_uuid"] = inspectionUuid,
            ["host_name"] = Environment.MachineName,
            ["started_at"] = startedAt,
            ["device"] = new JsonObject
            {
                ["serial_number"] = device["serial_number"]?.DeepClone(),
                ["system_uuid"] = device["system_uuid"]?.DeepClone(),
                ["manufacturer"] = device["manufacturer"]?.DeepClone(),
                ["model"] = device["model"]?.DeepClone(),
                ["cpu_name"] = device["cpu_name"]?.DeepClone(),
                ["ram_total_mb"] = device["ram_total_mb"]?.DeepClone(),
                ["storage_total_gb"] = device["storage_total_gb"]?.DeepClone(),
                ["os_name"] = device["os_name"]?.DeepClone(),
                ["specs"] = device.DeepClone(),
            },
        };
        // the checks this inspection holds, when they are given
        if (checks != null) body["checks"] = checks.DeepClone();
        return body;
    }

    /// <summary>
    /// Run one check under its time limit, reporting what it is doing along the way so the check
    /// window can switch over to the right camera at the right moment. Three window ends are
    /// possible: it ran out of its own accord, the inspector pressed Skip, or the time limit ran
    /// out first. A check that never finishes (a GPU load that won't stop, a microphone that never
    /// opens) is stopped and written down as skipped or as a warning, so one broken item can't keep
    /// the session from finishing.
    /// </summary>
    private async Task<JsonNode> RunAuto(JsonObject payload)
    {
        var key = payload["key"]!.GetValue<string>();
        await Running(payload);
        var cancel = new CancellationTokenSource();
        var timedOut = false;
        // the check runs behind a task rather than on this one: one thread here couldn't hear
        // SkipAuto's answer or its own time limit while it was also doing the checking
        var check = Task.Run(() => _platform.RunAuto(key, cancel.Token, _live, async running =>
        {
            if (!timedOut) await SendCheck(key, running);
        }));
        var limit = Task.Delay(TimeSpan.FromSeconds(AutoCheckLimitSeconds));
        // Continuations run asynchronously so that SkipAuto's TrySetResult returns at once instead
        // of carrying on with the rest of RunAuto on the caller's thread.
        var skip = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _skipAuto = skip;
        var finished = await Task.WhenAny(check, limit, skip.Task);
        // Cleared as soon as one of the three ends has won, so a Skip pressed after this point
        // completes nothing.
        _skipAuto = null;
        CheckResult result;
        if (finished == skip.Task)
        {
            timedOut = true;
            cancel.Cancel();
            _live.End();
            result = new CheckResult { Status = "skipped", Note = "skipped by the inspector" };
        }
        else if (finished == limit)
        {
            timedOut = true;
            cancel.Cancel();
            _live.End();
            result = new CheckResult { Status = "warning", Note = $"stopped automatically after {AutoCheckLimitSeconds} seconds: the check did not finish in time" };
        }
        else
        {
            // A check that throws is written down as a warning with its message rather than
            // failing the action, so the session can still finish.
            try { result = await check; }
            catch (Exception ex) { _live.End(); result = new CheckResult { Status = "warning", Note = "could not be read: " + ex.Message }; }
        }
        var json = result.ToJson();
        if (key == "battery")
        {
            // the samples taken over the session go along with the result
            _batteryResult = (JsonObject)json.DeepClone();
            json = BatteryWithSamples();
        }
        await SendCheck(key, json);
        // Not forced: it sends only when more than thirty seconds have passed since the last
        // battery push.
        await PushBattery(force: false);
        return json;
    }

    /// <summary>Skip what the check window is waiting in right now</summary>
    private JsonNode SkipAuto()
    {
        _skipAuto?.TrySetResult(true);
        return new JsonObject();
    }

    private async Task<JsonNode> Running(JsonObject payload)
    {
        var key = payload["key"]!.GetValue<string>();
        await SendCheck(key, new JsonObject { ["status"] = "running" });
        return new JsonObject();
    }

    private async Task<JsonNode> Submit(JsonObject payload)
    {
        var key = payload["key"]!.GetValue<string>();
        var result = (JsonObject)payload["result"]!.DeepClone();
        ApiResult sent = await SendCheck(key, result);
        await PushBattery(force: false);
        return new JsonObject { ["offline"] = sent.Offline };
    }

    private async Task<JsonNode> Finish(JsonObject payload)
    {
        RequireInspection();
        // Forced, and before stopping and before the local branch, so the final samples reach both
        // the API and the locally saved checks.
        await PushBattery(force: true);
        StopBatterySampling();
        if (IsLocal) return FinishLocal();
        var body = new JsonObject { ["finished_at"] = DateTime.UtcNow.ToString("O") };
        if (payload["note"] is { } note) body["note"] = note.DeepClone();

        ApiResult response = await _api!.SendOrQueue(HttpMethod.Post, "/inspections/" + _inspectionUuid + "/finish", body);
        // Cleared whatever the API answered, so the next start isn't blocked.
        _inspectionUuid = null;
        ForgetDigitalApproval();
        var result = new JsonObject { ["offline"] = response.Offline, ["queue"] = _api.QueueCount };
        if (response.Data is JsonObject data)
        {
            // The server's fields are copied over "offline" and "queue", so a key of the same name
            // from the server replaces the local one.
            foreach (var (key, value) in data) result[key] = value?.DeepClone();
        }
        return result;
    }

    private async Task<JsonNode> Cancel()
    {
        // Cancelling when no inspection is running does nothing.
        if (_inspectionUuid == null) return new JsonObject();
        StopBatterySampling();
        if (!IsLocal) await _api!.SendOrQueue(HttpMethod.Post, "/inspections/" + _inspectionUuid + "/cancel", new JsonObject());
        _inspectionUuid = null;
        ForgetDigitalApproval();
        return new JsonObject();
    }

    private void ForgetDigitalApproval()
    {
        if (!_approvedForOneRun) return;
        // As UseDrive does: the next "state" starts again from what is stored.
        _approvedForOneRun = false;
        _heartbeat?.Dispose();
        _heartbeat = null;
        _api!.UseToken(null);
        _account = null;
    }

    /// <summary>
    /// Samples the battery every ten seconds through the inspection, so its result carries the
    /// curve over the session rather than a single reading.
    /// </summary>
    private void StartBatterySampling()
    {
        // Stopped first so that a second start never leaves two timers sampling into the same
        // list.
        StopBatterySampling();
        lock (_batteryLock)
        {
            _batterySamples = new JsonArray();
            _batteryResult = null;
            _batteryStartedAt = DateTime.UtcNow;
            _batteryPushedAt = DateTime.UtcNow;
        }
        // The first sample is taken at once (TimeSpan.Zero), then one every ten seconds. The third
        // sample therefore carries a t of about 20.
        _batteryTimer = new System.Threading.Timer(_ => SampleBattery(), null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
    }

    private void StopBatterySampling()
    {
        _batteryTimer?.Dispose();
        _batteryTimer = null;
    }

    private void SampleBattery()
    {
        try
        {
            var reading = _platform.ReadBattery();
            if (reading == null) return;
            lock (_batteryLock)
            {
                _batterySamples.Add(new JsonObject
                {
                    ["t"] = (int)(DateTime.UtcNow - _batteryStartedAt).TotalSeconds,
                    ["charge"] = reading.ChargePercent,
                    ["rate_w"] = reading.RateMw.HasValue ? Math.Round(reading.RateMw.Value / 1000.0, 1) : null,
                    ["volt"] = reading.VoltageMv.HasValue ? Math.Round(reading.VoltageMv.Value / 1000.0, 2) : null,
                    ["stored_wh"] = reading.RemainingMwh.HasValue ? Math.Round(reading.RemainingMwh.Value / 1000.0, 1) : null,
                    ["ac"] = reading.AcConnected,
                });
            }
        }
        catch (Exception)
        {
            // a sample that doesn't materialise is one number fewer, not a crashed check
        }
    }

    private JsonObject BatteryWithSamples()
    {
        lock (_batteryLock)
        {
            var result = (JsonObject)_batteryResult!.DeepClone();
            // A result without a "data" object is given one, so the samples always have a place to
            // go.
            if (result["data"] is not JsonObject data)
            {
                data = new JsonObject();
                result["data"] = data;
            }
            data["samples"] = _batterySamples.DeepClone();
            return result;
        }
    }

    /// <summary>sends the battery result with its samples so far, at most every thirty seconds unless forced</summary>
    private async Task PushBattery(bool force)
    {
        // Nothing is sent until the battery check itself has produced a result, or when no
        // inspection is running.
        if (_batteryResult == null || _inspectionUuid == null) return;
        // The limit uses <=. If the last push was at 0 s, a submit at 25 s or exactly 30 s sends
        // nothing, and one at 31 s sends.
        if (!force && DateTime.UtcNow - _batteryPushedAt <= TimeSpan.FromSeconds(30)) return;
        _batteryPushedAt = DateTime.UtcNow;
        await SendCheck("battery", BatteryWithSamples());
    }

    private async Task<ApiResult> SendCheck(string key, JsonObject body)
    {
        RequireInspection();
        if (IsLocal)
        {
            // Only the last body for each key is kept, so a "running" entry is replaced by the
            // final result.
            _localChecks[key] = body.DeepClone();
            return new ApiResult { Ok = true, Offline = true };
        }
        return await _api!.SendOrQueue(HttpMethod.Put, "/inspections/" + _inspectionUuid + "/checks/" + key, body);
    }

    private JsonNode FullScreen(JsonObject payload)
    {
        var on = payload["on"]?.GetValue<bool>() ?? false;
        _setFullScreen(on);
        return new JsonObject();
    }

    private JsonNode Language(JsonObject payload)
    {
        var iso = payload["iso"]?.GetValue<string>() ?? "en";
        // _api may not exist yet before the first state.
        _api?.UseLanguage(iso);
        ProgramTexts.Save(_paths, iso);
        _languageChanged(iso);
        return new JsonObject();
    }

    private JsonNode SetWallpaper(JsonObject payload)
    {
        var path = SaveImage(payload);
        _platform.SetWallpaper(path);
        return new JsonObject { ["path"] = path };
    }

    private void StartHeartbeat()
    {
        // ??= keeps it to one timer. The first run comes after three seconds and the next ones
        // every thirty. Local inspections are queued before the flush so they go out in the same
        // run.
        _heartbeat ??= new System.Threading.Timer(async _ =>
        {
            try
            {
                QueueLocalInspections();
                await _api!.FlushQueue();
                await _api.Heartbeat();
            }
            catch (Exception)
            {
                // a heartbeat that doesn't go is retried in thirty seconds
            }
        }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(30));
    }

    private void RequireReady()
    {
        if (_api == null || _account == null) throw new AgentError("not_ready");
    }

    private void RequireInspection()
    {
        if (_inspectionUuid == null) throw new AgentError("no_inspection");
    }

    private static JsonObject Stage(string stage, string language, string? errorCode = null, string? errorMessage = null) =>
        new()
        {
            ["stage"] = stage,
            ["language"] = language,
            ["error_code"] = errorCode,
            ["error_message"] = errorMessage,
            ["version"] = ApiClient.Version,
        };
}
