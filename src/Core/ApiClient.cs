/*
 * Wraps every HTTP call to the API and turns each response into an ApiResult that tells success, a
 * retryable failure (no answer or a 5xx) and a refusal apart. All endpoint methods go through
 * Send, which attaches the bearer token and hardware serial only after UseToken has set a token.
 * SendOrQueue first drains the OfflineQueue in order and then sends the new item, so older items
 * reach the server before newer ones. FlushQueue drains the same queue under the same static lock.
 * During a drain, a refused item is logged and dropped, while an offline result stops the drain
 * and leaves that item at the head.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MiteTec.Agent.Core;

public sealed class ApiResult
{
    /// <summary>True when the server answered 2xx with the success envelope.</summary>
    public bool Ok { get; init; }

    /// <summary>True when the request should be tried again later (no answer, or a 5xx).</summary>
    public bool Offline { get; init; }

    /// <summary>HTTP status code (0 when no answer was obtained).</summary>
    public int Status { get; init; }

    /// <summary>The envelope's <c>data</c> node on success.</summary>
    public JsonNode? Data { get; init; }

    /// <summary>Machine error code on failure.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>Server-provided message on failure.</summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// The only way the agent talks to the API. Bearer + X-Usb-Serial on every
/// authenticated request, plus an offline queue for posts.
/// </summary>
public sealed class ApiClient
{
    public static readonly string Version = typeof(ApiClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Only read by the constructor, so a change affects clients created afterwards.
    /// </summary>
    public static string Platform { get; set; } = "windows";

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _hardwareSerial;
    private readonly OfflineQueue _queue;
    /// <summary>
    /// Static, so every ApiClient instance shares it and all queue work runs one at a time, even
    /// across instances.
    /// </summary>
    private static readonly SemaphoreSlim QueueLock = new(1, 1);
    private string? _token;

    public ApiClient(string baseUrl, string hardwareSerial, OfflineQueue queue)
    {
        _baseUrl = baseUrl;
        _hardwareSerial = hardwareSerial;
        _queue = queue;
        // When the 20-second timeout runs out, SendAsync throws TaskCanceledException, which Send
        // reports as offline.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.Add("X-Agent-Version", Version);
        _http.DefaultRequestHeaders.Add("X-Agent-Platform", Platform);
        UseLanguage(ProgramTexts.Language);
    }

    /// <summary>
    /// A null token makes Send leave out both Authorization and X-Usb-Serial.
    /// </summary>
    public void UseToken(string? token) => _token = token;
    public void UseLanguage(string isoCode)
    {
        // Cleared first so that only one language is ever sent.
        _http.DefaultRequestHeaders.AcceptLanguage.Clear();
        _http.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue(isoCode));
    }

    // --- Endpoints ---

    public Task<ApiResult> Activate(string licenseKey, string hardwareModel) =>
        Send(HttpMethod.Post, "/activate", new JsonObject
        {
            ["license_key"] = licenseKey, ["hardware_serial"] = _hardwareSerial,
            ["hardware_model"] = hardwareModel, ["agent_version"] = Version,
        });

    public Task<ApiResult> Me() => Send(HttpMethod.Get, "/me", null);

    // On-machine pairing, reached straight from the app.
    public Task<ApiResult> Pair(JsonObject body) =>
        Send(HttpMethod.Post, "/pair", body);

    /// <summary>
    /// The poll secret travels as a header, and a bearer token is added too if one is set.
    /// </summary>
    public Task<ApiResult> PairStatus(string sessionUuid, string pollSecret) =>
        Send(HttpMethod.Get, "/pair/" + sessionUuid, null,
            headers: new Dictionary<string, string> { ["X-Pair-Secret"] = pollSecret });

    /// <summary>The plans on offer, in the given language.</summary>
    public Task<ApiResult> Plans(string language) => Send(HttpMethod.Get, "/plans?language=" + Uri.EscapeDataString(language), null);

    public Task<ApiResult> SignIn(JsonObject body) =>
        Send(HttpMethod.Post, "/sign_in", body);

    public Task<ApiResult> SignOut() =>
        Send(HttpMethod.Post, "/sign_out", new JsonObject());

    public Task<ApiResult> FreeStart(JsonObject body) =>
        Send(HttpMethod.Post, "/free/start", body);

    public Task<ApiResult> FreeEmail(JsonObject body) =>
        Send(HttpMethod.Post, "/free/email", body);

    public Task<ApiResult> Heartbeat() => Send(HttpMethod.Post, "/heartbeat", new JsonObject());

    /// Asks the server's assistant about one check of a saved inspection.
    public Task<ApiResult> AiAssist(string inspectionUuid, string checkKey) =>
        Send(HttpMethod.Post, "/ai/assist", new JsonObject
        {
            ["inspection_uuid"] = inspectionUuid, ["check_key"] = checkKey,
        });

    /// Paginated inspection groups, account token attached by Send.
    public Task<ApiResult> InspectionGroups(int page, string search, string type) =>
        Send(HttpMethod.Get, "/account/inspection_groups?page=" + page +
             "&search=" + Uri.EscapeDataString(search) +
             "&type=" + Uri.EscapeDataString(type), null);

    /// Account-wide search.
    public Task<ApiResult> InspectionSearch(string term, int page) =>
        Send(HttpMethod.Get, "/account/search?q=" + Uri.EscapeDataString(term) +
             "&page=" + page, null);

    /// One inspection with its comparison data.
    public Task<ApiResult> InspectionCompare(string inspectionUuid) =>
        Send(HttpMethod.Get,
             "/account/inspections/" + Uri.EscapeDataString(inspectionUuid) + "/compare", null);

    /// Flushes the queue in order, then sends this item. While the network is
    /// down the item is queued instead.
    public async Task<ApiResult> SendOrQueue(HttpMethod method, string path, JsonObject body)
    {
        // The lock is held across both the drain and the send, so a concurrent SendOrQueue or
        // FlushQueue cannot slip an item in between and reorder delivery.
        await QueueLock.WaitAsync();
        try
        {
            // If the drain stops offline, the new item goes behind the remaining ones instead of
            // jumping ahead, and the caller gets Ok and Offline both true, meaning it was accepted
            // for later delivery.
            if (!await SendQueued())
            {
                _queue.Add(method.Method, path, body);
                return new ApiResult { Ok = true, Offline = true };
            }
            var result = await Send(method, path, body);
            // A 5xx or no answer queues the item and still returns the failed result, while a 4xx
            // refusal is returned to the caller and not queued.
            if (result.Offline) _queue.Add(method.Method, path, body);
            return result;
        }
        finally { QueueLock.Release(); }
    }

    /// Delivers whatever of the queue the network allows.
    public async Task<bool> FlushQueue()
    {
        await QueueLock.WaitAsync();
        try { return await SendQueued(); }
        finally { QueueLock.Release(); }
    }

    /// Sends as much of the queue as the network allows and logs every outcome;
    /// an item the server refused leaves the queue too.
    private async Task<bool> SendQueued()
    {
        // Each item is removed only after its outcome is known, so an interrupted send leaves it
        // at the head for the next attempt.
        while (_queue.Peek() is { } next)
        {
            var result = await Send(new HttpMethod(next.Method), next.Path, next.Body);
            // Leaves this item and everything after it in the queue.
            if (result.Offline) return false;
            if (result.Ok) _queue.Log($"synced    {OfflineQueue.Describe(next.Method, next.Path)}");
            else _queue.Log($"refused   {OfflineQueue.Describe(next.Method, next.Path)} · {result.ErrorCode ?? result.Status.ToString()}");
            // Refused items are removed as well, so one request the server rejects for good cannot
            // block the queue forever.
            _queue.RemoveFirst();
        }
        // True means the queue is now empty.
        return true;
    }

    public int QueueCount => _queue.Count;
    public void Log(string text) => _queue.Log(text);
    /// <summary>
    /// Appends without taking QueueLock or touching the network, so the item waits for the next
    /// SendOrQueue or FlushQueue.
    /// </summary>
    public void Queue(string method, string path, JsonObject body) => _queue.Add(method, path, body);

    public async Task<bool> IsReachable()
    {
        // A separate 5-second cap; when it runs out, the resulting TaskCanceledException turns
        // into false.
        using var waiting = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // An unauthenticated probe that bypasses Send, so no token or serial is attached.
        using var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/plans");

        try
        {
            using var response = await _http.SendAsync(request, waiting.Token);
            // Any answer below 500, including a 4xx, counts as reachable because the server
            // responded.
            return (int)response.StatusCode < 500;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }

    // --- Transport ---

    private async Task<ApiResult> Send(
        HttpMethod method, string path, JsonObject? body,
        Dictionary<string, string>? headers = null)
    {
        // The path is appended as is, so it must begin with "/".
        using var request = new HttpRequestMessage(method, _baseUrl + path);
        if (_token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            // The serial is sent only together with a token and is left out when empty.
            if (_hardwareSerial != "") request.Headers.Add("X-Usb-Serial", _hardwareSerial);
        }
        if (headers is not null)
            foreach (var (key, value) in headers) request.Headers.Add(key, value);
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        // Only transport failures and timeouts are caught here, and other exceptions propagate to
        // the caller.
        try { response = await _http.SendAsync(request); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Status stays 0 because no response was received.
            return new ApiResult { Ok = false, Offline = true, ErrorCode = "offline" };
        }

        string content = await response.Content.ReadAsStringAsync();
        JsonNode? root = null;
        // A body that is not JSON leaves root null, so the result falls through to an http_ code.
        try { root = JsonNode.Parse(content); } catch (JsonException) { /* non-JSON error body */ }

        // A 5xx is marked Offline, which makes SendOrQueue queue the item and SendQueued stop
        // draining.
        bool shouldRetry = (int)response.StatusCode >= 500;
        // Success needs both a 2xx status and "ok": true, so a 200 carrying {"ok":false} is a
        // failure with Offline false.
        if (response.IsSuccessStatusCode && root?["ok"]?.GetValue<bool>() == true)
            return new ApiResult { Ok = true, Status = (int)response.StatusCode, Data = root["data"] };

        string? code = root?["error"]?["code"]?.GetValue<string>();
        // Prefers error.message and falls back to a top-level message.
        string? message = root?["error"]?["message"]?.GetValue<string>() ?? root?["message"]?.GetValue<string>();
        // A 422 without an error code becomes "validation".
        if (code == null && response.StatusCode == HttpStatusCode.UnprocessableEntity) code = "validation";
        return new ApiResult { Ok = false, Offline = shouldRetry, Status = (int)response.StatusCode,
            ErrorCode = code ?? "http_" + (int)response.StatusCode, ErrorMessage = message };
    }
}
