// The MiteTec API's stand-in: the server that the agent signs in to, pairs with and sends its inspections to,
// which can't be had here. It answers the endpoints that ApiClient and Updater call, on 127.0.0.1 only, with
// the API's envelope ({"ok":true,"data":...} or a 4xx {"ok":false,"error":{"code","message"}}), from state
// kept in memory. Accounts, the check keys, the plans and the free allowance come from api.json. Nothing is
// ever paid, and the licence server's part always refuses. A pairing is approved by opening its pair_url,
// as the account holder would on the website.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MiteTec.ApiServer;

public sealed class ApiServer : IDisposable
{
	private const string Api = "/api/v1/agent/";
	private const int PageSize = 10;
	private const int PairSeconds = 600;
	private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

	private readonly JsonObject _data;
	private readonly string _updates;
	private readonly HttpListener _listener = new();
	private readonly object _lock = new();
	private readonly List<Account> _accounts = new();
	private readonly Dictionary<string, Account> _tokens = new();
	private readonly Dictionary<string, Account> _freeByDevice = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, Pairing> _pairings = new();
	private readonly List<Inspection> _inspections = new();
	private int _nextCode = 10001;

	private sealed class Account
	{
		public string Email = "";
		public string Password = "";
		public string ShopName = "";
		public bool Ai;
		public bool Free;
		public int InspectionsLeft;
		public bool EmailGiven;
		public DateTime? LastSeen;
	}

	private sealed class Pairing
	{
		public string Uuid = "";
		public string Secret = "";
		public string Code = "";
		public DateTime ExpiresAt;
		public Account? ApprovedFor;
	}

	private sealed class Inspection
	{
		public string Uuid = "";
		public string Code = "";
		public Account Owner = null!;
		public string Type = "";
		public JsonObject Body = new();
		public JsonObject Checks = new();
		public string State = "running";
		public string? FinishedAt;
	}

	private sealed record Reply(int Status, string ContentType, byte[] Body);

	public ApiServer(string dataFile, string updatesFolder)
	{
		_data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
		_updates = updatesFolder;
		foreach (var account in _data["accounts"]!.AsArray())
			_accounts.Add(new Account
			{
				Email = account!["email"]!.GetValue<string>(),
				Password = account["password"]!.GetValue<string>(),
				ShopName = account["shop_name"]!.GetValue<string>(),
				Ai = account["ai"]?.GetValue<bool>() ?? false,
			});
	}

	/// <summary>The address it answers on.</summary>
	public string Url { get; private set; } = "";

	/// <summary>Port 0 takes a free one. Started again after Stop, it answers on the same address with what it held.</summary>
	public string Start(int port = 0)
	{
		if (Url == "")
		{
			if (port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			Url = "http://127.0.0.1:" + port;
			_listener.Prefixes.Add(Url + "/");
		}
		_listener.Start();
		Task.Run(Serve);
		return Url;
	}

	/// <summary>Unreachable until started again.</summary>
	public void Stop() => _listener.Stop();

	public void Dispose()
	{
		if (_listener.IsListening) _listener.Stop();
		_listener.Close();
	}

	private async Task Serve()
	{
		while (_listener.IsListening)
		{
			HttpListenerContext context;
			try { context = await _listener.GetContextAsync(); }
			catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
			_ = Task.Run(() => Answer(context));
		}
	}

	private void Answer(HttpListenerContext context)
	{
		Reply reply;
		try
		{
			lock (_lock) reply = Route(context.Request);
		}
		catch (Exception ex)
		{
			reply = Error(500, "server_error", ex.Message);
		}
		try
		{
			context.Response.StatusCode = reply.Status;
			context.Response.ContentType = reply.ContentType;
			context.Response.ContentLength64 = reply.Body.Length;
			context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
		}
		catch (Exception ex) when (ex is HttpListenerException or IOException) { }
		finally { context.Response.Close(); }
	}

	private Reply Route(HttpListenerRequest request)
	{
		var path = request.Url!.AbsolutePath;
		if (path.StartsWith("/pair/") && request.HttpMethod == "GET") return ApprovePage(path.Substring(6), request.QueryString["email"]);
		if (path.StartsWith("/updates/") && request.HttpMethod == "GET") return UpdateFile(path.Substring(9));
		if (!path.StartsWith(Api)) return Error(404, "not_found", "No such page.");

		var parts = path.Substring(Api.Length).Trim('/').Split('/');
		var route = request.HttpMethod + " " + string.Join("/", parts);
		var body = ReadBody(request);
		switch (route)
		{
			case "POST activate": return Error(403, "license_not_recognized", "This licence is not recognised for this drive.");
			case "POST sign_in": return SignIn(body);
			case "POST pair": return Pair(body);
			case "GET plans": return Plans(request.QueryString["language"] ?? "en");
			case "POST free/start": return FreeStart(body);
			case "GET update": return Update(request.Headers["X-Agent-Version"]);
		}
		if (request.HttpMethod == "GET" && parts.Length == 2 && parts[0] == "pair") return PairStatus(parts[1], request.Headers["X-Pair-Secret"]);

		var token = (request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
		if (!_tokens.TryGetValue(token, out var account)) return Error(401, "unauthorized", "Sign in first.");
		switch (route)
		{
			case "POST sign_out":
				_tokens.Remove(token);
				return Ok(new JsonObject());
			case "GET me": return Ok(Me(account));
			case "POST free/email": return FreeEmail(account, body);
			case "POST heartbeat":
				account.LastSeen = DateTime.UtcNow;
				return Ok(new JsonObject());
			case "POST inspections": return StartInspection(account, body, request.Headers["X-Usb-Serial"] != null);
			case "POST ai/assist": return AiAssist(account, body);
			case "GET account/inspection_groups": return Groups(account, request.QueryString);
			case "GET account/search": return Search(account, request.QueryString);
		}

		// inspections/{uuid}/... and account/inspections/{uuid}/compare
		var (uuid, action) = parts.Length >= 3 && parts[0] == "inspections" ? (parts[1], string.Join("/", parts.Skip(2)))
			: parts.Length == 4 && parts[0] == "account" && parts[1] == "inspections" ? (parts[2], parts[3])
			: ((string?)null, "");
		if (uuid == null) return Error(404, "not_found", "No such endpoint.");
		var inspection = _inspections.FirstOrDefault(item => item.Uuid == uuid && item.Owner == account);
		if (inspection == null) return Error(404, "inspection_not_found", "No such inspection.");
		switch (request.HttpMethod + " " + action)
		{
			case var put when put.StartsWith("PUT checks/") && parts.Length == 4:
				inspection.Checks[parts[3]] = body.DeepClone();
				return Ok(new JsonObject());
			case "POST finish": return Finish(inspection, body);
			case "POST cancel":
				inspection.State = "cancelled";
				return Ok(new JsonObject());
			case "GET compare":
				return Ok(new JsonObject { ["inspection"] = Full(inspection), ["previous"] = Previous(inspection) is { } previous ? Full(previous) : null });
		}
		return Error(404, "not_found", "No such endpoint.");
	}

	private static JsonObject ReadBody(HttpListenerRequest request)
	{
		if (!request.HasEntityBody) return new JsonObject();
		using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
		var text = reader.ReadToEnd();
		return text.Trim() == "" ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
	}

	private static string Text(JsonNode? node, string name) => node?[name] is JsonValue value && value.TryGetValue(out string? text) ? text : "";

	private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

	private string Issue(Account account)
	{
		var token = NewToken();
		_tokens[token] = account;
		return token;
	}

	// --- Accounts ---

	private Reply SignIn(JsonObject body)
	{
		var account = _accounts.FirstOrDefault(item => item.Email.Equals(Text(body, "email"), StringComparison.OrdinalIgnoreCase));
		if (account == null || account.Password != Text(body, "password"))
			return Error(401, "invalid_credentials", "The email or the password is wrong.");
		return Ok(new JsonObject { ["token"] = Issue(account) });
	}

	private JsonObject Me(Account account)
	{
		var me = new JsonObject
		{
			["account"] = new JsonObject { ["shop_name"] = account.ShopName, ["email"] = account.Email },
			["digital"] = account.Free ? new JsonObject { ["free"] = true } : new JsonObject { ["signed_in"] = true },
			["checks"] = _data["checks"]!.DeepClone(),
			["ai"] = new JsonObject { ["enabled"] = account.Ai },
		};
		if (account.Free) me["free"] = new JsonObject { ["inspections_left"] = account.InspectionsLeft, ["email_given"] = account.EmailGiven };
		return me;
	}

	/// <summary>The free version is one account per device, so a device gets its own allowance back.</summary>
	private Reply FreeStart(JsonObject body)
	{
		var device = Text(body["device"], "serial_number");
		if (!_freeByDevice.TryGetValue(device, out var account))
		{
			account = new Account { Free = true, InspectionsLeft = _data["free_inspections"]!.GetValue<int>() };
			_freeByDevice[device] = account;
		}
		return Ok(new JsonObject { ["token"] = Issue(account) });
	}

	private Reply FreeEmail(Account account, JsonObject body)
	{
		if (body["skip"]?.GetValue<bool>() == true) return Ok(new JsonObject());
		var email = Text(body, "email").Trim();
		// A validation failure carries a message and no code, as the API's form errors do.
		if (!email.Contains("@")) return new Reply(422, "application/json",
			Encoding.UTF8.GetBytes(new JsonObject { ["ok"] = false, ["error"] = new JsonObject { ["message"] = "Please enter a valid email address." } }.ToJsonString()));
		account.Email = email;
		account.EmailGiven = true;
		return Ok(new JsonObject());
	}

	private Reply Plans(string language)
	{
		var plans = new JsonArray();
		foreach (var plan in _data["plans"]!.AsArray())
		{
			var names = plan!["name"]!.AsObject();
			plans.Add(new JsonObject
			{
				["key"] = plan["key"]!.DeepClone(),
				["name"] = (names[language] ?? names["en"])!.DeepClone(),
				["price_eur"] = plan["price_eur"]?.DeepClone(),
				["inspections"] = plan["inspections"]?.DeepClone(),
			});
		}
		return Ok(new JsonObject { ["language"] = language, ["plans"] = plans });
	}

	// --- Pairing ---

	private Reply Pair(JsonObject body)
	{
		var random = new Random();
		var pairing = new Pairing
		{
			Uuid = Guid.NewGuid().ToString(),
			Secret = NewToken(),
			Code = new string(Enumerable.Range(0, 6).Select(_ => CodeLetters[random.Next(CodeLetters.Length)]).ToArray()),
			ExpiresAt = DateTime.UtcNow.AddSeconds(PairSeconds),
		};
		_pairings[pairing.Uuid] = pairing;
		var url = Url + "/pair/" + pairing.Code;
		return Ok(new JsonObject
		{
			["session_uuid"] = pairing.Uuid, ["poll_secret"] = pairing.Secret, ["pair_code"] = pairing.Code,
			["pair_url"] = url, ["connect_url"] = url, ["expires_in"] = PairSeconds, ["poll_every"] = 3,
		});
	}

	private Reply PairStatus(string uuid, string? secret)
	{
		if (!_pairings.TryGetValue(uuid, out var pairing)) return Error(404, "pairing_not_found", "No such pairing.");
		if (pairing.Secret != secret) return Error(403, "wrong_secret", "This is not the device that asked.");
		var left = (int)Math.Ceiling((pairing.ExpiresAt - DateTime.UtcNow).TotalSeconds);
		if (pairing.ApprovedFor != null)
		{
			// The token is handed over once; the pairing is used up with it.
			_pairings.Remove(uuid);
			return Ok(new JsonObject { ["state"] = "approved", ["token"] = Issue(pairing.ApprovedFor) });
		}
		if (left <= 0) return Ok(new JsonObject { ["state"] = "expired" });
		return Ok(new JsonObject { ["state"] = "waiting", ["expires_in"] = left });
	}

	/// <summary>The website's approval: the account holder opens the link and the device is theirs.</summary>
	private Reply ApprovePage(string code, string? email)
	{
		var pairing = _pairings.Values.FirstOrDefault(item => item.Code.Equals(code.Trim('/'), StringComparison.OrdinalIgnoreCase));
		var account = email == null ? _accounts.FirstOrDefault() : _accounts.FirstOrDefault(item => item.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
		if (pairing == null || pairing.ExpiresAt < DateTime.UtcNow) return Page(404, "This pairing code is unknown or has expired.");
		if (account == null) return Page(404, "There is no account " + email + ".");
		pairing.ApprovedFor = account;
		return Page(200, "Paired with " + account.ShopName + " (" + account.Email + "). You can go back to the laptop.");
	}

	// --- Inspections ---

	private Reply StartInspection(Account account, JsonObject body, bool usb)
	{
		var uuid = Text(body, "inspection_uuid");
		if (uuid == "") return Error(422, "inspection_uuid_missing", "An inspection needs its uuid.");
		// A queued start sent again is the same inspection.
		var inspection = _inspections.FirstOrDefault(item => item.Uuid == uuid && item.Owner == account);
		if (inspection == null)
		{
			inspection = new Inspection { Uuid = uuid, Code = "MT-" + _nextCode++, Owner = account, Type = usb ? "usb" : "digital", Body = body };
			_inspections.Add(inspection);
		}
		return Ok(new JsonObject { ["inspection_code"] = inspection.Code });
	}

	private Reply Finish(Inspection inspection, JsonObject body)
	{
		if (inspection.State != "finished")
		{
			inspection.State = "finished";
			inspection.FinishedAt = Text(body, "finished_at") is { Length: > 0 } at ? at : DateTime.UtcNow.ToString("O");
			if (body["note"] != null) inspection.Body["note"] = body["note"]!.DeepClone();
			if (inspection.Owner.Free && inspection.Owner.InspectionsLeft > 0) inspection.Owner.InspectionsLeft--;
		}
		return Ok(new JsonObject { ["inspection_code"] = inspection.Code, ["report_url"] = Url + "/reports/" + inspection.Code });
	}

	private Reply AiAssist(Account account, JsonObject body)
	{
		if (!account.Ai) return Error(403, "ai_not_allowed", "This account has no AI insights.");
		var inspection = _inspections.FirstOrDefault(item => item.Uuid == Text(body, "inspection_uuid") && item.Owner == account);
		var key = Text(body, "check_key");
		if (inspection?.Checks[key] is not JsonObject check) return Error(404, "check_not_found", "The inspection has no such check.");
		var status = Text(check, "status");
		var text = new StringBuilder($"The {key} check " + status switch
		{
			"failed" => "failed", "warning" => "gave a warning", "passed" => "passed", "skipped" => "was skipped", _ => "has no result",
		});
		if (Text(check, "summary") != "") text.Append(": " + Text(check, "summary"));
		text.Append(". ");
		if (Text(check, "note") != "") text.Append("Note: " + Text(check, "note") + ". ");
		text.Append(status switch
		{
			"failed" => "This needs repairing, or saying plainly, before the laptop is sold.",
			"warning" => "Worth a second look, and worth mentioning to the buyer.",
			"passed" => "Nothing here to hold the sale back.",
			_ => "Run it again to have something to go on.",
		});
		return Ok(new JsonObject { ["text"] = text.ToString() });
	}

	private static string Device(Inspection inspection, string name) => Text(inspection.Body["device"], name);

	private JsonObject Summary(Inspection inspection) => new()
	{
		["inspection_uuid"] = inspection.Uuid,
		["inspection_code"] = inspection.Code,
		["type"] = inspection.Type,
		["state"] = inspection.State,
		["started_at"] = Text(inspection.Body, "started_at"),
		["finished_at"] = inspection.FinishedAt,
		["manufacturer"] = Device(inspection, "manufacturer"),
		["model"] = Device(inspection, "model"),
		["serial_number"] = Device(inspection, "serial_number"),
	};

	private JsonObject Full(Inspection inspection)
	{
		var full = Summary(inspection);
		full["device"] = inspection.Body["device"]?.DeepClone();
		full["checks"] = inspection.Checks.DeepClone();
		return full;
	}

	/// <summary>The same device's inspection finished before this one.</summary>
	private Inspection? Previous(Inspection inspection) =>
		Finished(inspection.Owner).TakeWhile(item => item != inspection)
			.LastOrDefault(item => Device(item, "serial_number") == Device(inspection, "serial_number"));

	/// <summary>The account's finished inspections, oldest first.</summary>
	private IEnumerable<Inspection> Finished(Account account) =>
		_inspections.Where(item => item.Owner == account && item.State == "finished").OrderBy(item => item.FinishedAt, StringComparer.Ordinal);

	private IEnumerable<Inspection> Matching(Account account, string term) =>
		Finished(account).Reverse().Where(item => term == "" || new[] { item.Code, Device(item, "model"), Device(item, "serial_number") }
			.Any(text => text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0));

	private static (int Page, int Pages, List<T> Items) PageOf<T>(List<T> all, string? requested)
	{
		var pages = Math.Max(1, (all.Count + PageSize - 1) / PageSize);
		var page = Math.Min(Math.Max(int.TryParse(requested, out var asked) ? asked : 1, 1), pages);
		return (page, pages, all.Skip((page - 1) * PageSize).Take(PageSize).ToList());
	}

	private Reply Groups(Account account, System.Collections.Specialized.NameValueCollection query)
	{
		var type = query["type"] ?? "";
		var groups = Matching(account, query["search"] ?? "")
			.Where(item => type is not ("usb" or "digital") || item.Type == type)
			.GroupBy(item => Device(item, "serial_number"))
			.Select(group => new JsonObject
			{
				["serial_number"] = group.Key,
				["manufacturer"] = Device(group.First(), "manufacturer"),
				["model"] = Device(group.First(), "model"),
				["count"] = group.Count(),
				["inspections"] = new JsonArray(group.Select(item => (JsonNode)Summary(item)).ToArray()),
			}).ToList();
		var (page, pages, items) = PageOf(groups, query["page"]);
		return Ok(new JsonObject { ["groups"] = new JsonArray(items.ToArray<JsonNode>()), ["page"] = page, ["pages"] = pages });
	}

	private Reply Search(Account account, System.Collections.Specialized.NameValueCollection query)
	{
		var (page, pages, items) = PageOf(Matching(account, query["q"] ?? "").Select(Summary).ToList(), query["page"]);
		return Ok(new JsonObject { ["results"] = new JsonArray(items.ToArray<JsonNode>()), ["page"] = page, ["pages"] = pages });
	}

	// --- Updates ---

	/// <summary>The newest &lt;version&gt;.zip in the updates folder, when it is newer than the asking agent.</summary>
	private Reply Update(string? agentVersion)
	{
		Version.TryParse(agentVersion, out var current);
		var newest = (Directory.Exists(_updates) ? Directory.GetFiles(_updates, "*.zip") : [])
			.Select(file => (File: file, Version: Version.TryParse(Path.GetFileNameWithoutExtension(file), out var version) ? version : null))
			.Where(item => item.Version != null && (current == null || item.Version > current))
			.OrderByDescending(item => item.Version).FirstOrDefault();
		if (newest.File == null) return Ok(new JsonObject());
		using var sha = SHA256.Create();
		return Ok(new JsonObject
		{
			["version"] = newest.Version!.ToString(),
			["sha256"] = Convert.ToHexString(sha.ComputeHash(File.ReadAllBytes(newest.File))).ToLowerInvariant(),
			["url"] = Url + "/updates/" + Uri.EscapeDataString(Path.GetFileName(newest.File)),
		});
	}

	private Reply UpdateFile(string name)
	{
		var file = Path.Combine(_updates, Path.GetFileName(Uri.UnescapeDataString(name)));
		return File.Exists(file) ? new Reply(200, "application/zip", File.ReadAllBytes(file)) : Error(404, "not_found", "No such file.");
	}

	// --- Envelope ---

	private static Reply Ok(JsonNode data) =>
		new(200, "application/json", Encoding.UTF8.GetBytes(new JsonObject { ["ok"] = true, ["data"] = data }.ToJsonString()));

	private static Reply Error(int status, string code, string message) =>
		new(status, "application/json", Encoding.UTF8.GetBytes(new JsonObject
		{
			["ok"] = false, ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
		}.ToJsonString()));

	private static Reply Page(int status, string text) =>
		new(status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<!DOCTYPE html><meta charset=\"utf-8\"><title>MiteTec</title><p>" + WebUtility.HtmlEncode(text) + "</p>"));
}
