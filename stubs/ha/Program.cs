// Stand-in for Home Assistant (http://127.0.0.1:8123), for the calls that the client's HaClient,
// HaSocket and HaSetupForm make: the login flow (with a two-factor step), tokens, config entries
// and their flows (downloader, soltevan, options), the restart, and the WebSocket API whose
// downloader.download_file really downloads into this stand-in's config folder. Users come from
// users.json; everything else lives in memory.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string here = Directory.GetCurrentDirectory();   // stubs/ha, where stubs/setup starts it
string configDir = Path.Combine(Environment.GetEnvironmentVariable("STUB_STATE") ?? "/var/lib/soltevan-stubs", "ha-config");
Directory.CreateDirectory(Path.Combine(configDir, "ssl"));
var users = JsonNode.Parse(File.ReadAllText(Path.Combine(here, "users.json"))).AsArray();
var loginFlows = new ConcurrentDictionary<string, JsonNode>();     // flow id → user once the password passed
var codes = new ConcurrentDictionary<string, JsonNode>();          // authorization code → user
var refreshTokens = new ConcurrentDictionary<string, JsonNode>();  // refresh token → user
// Access tokens never expire in this stub, although /auth/token reports expires_in 1800, unlike
// Home Assistant, which rejects an access token once that lifetime has passed.
var accessTokens = new ConcurrentDictionary<string, string>();     // access token → refresh token
var entries = new List<JsonObject>();
var flows = new ConcurrentDictionary<string, JsonObject>();        // config and options flows
DateTime restartingUntil = DateTime.MinValue;
bool soltevanLoaded = SoltevanPresent();

bool SoltevanPresent() => File.Exists(Path.Combine(configDir, "custom_components", "soltevan", "manifest.json"));
string NewId() => Guid.NewGuid().ToString("N");
bool Restarting() => DateTime.UtcNow < restartingUntil;
JsonNode UserOf(string accessToken) =>
    accessToken != null && accessTokens.TryGetValue(accessToken, out var r) && refreshTokens.TryGetValue(r, out var u) ? u : null;
JsonObject Downloader() { lock (entries) return entries.FirstOrDefault(e => (string)e["domain"] == "downloader"); }

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders().AddSimpleConsole().SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls("http://127.0.0.1:8123");
var app = builder.Build();
app.UseWebSockets();

// While restarting everything answers 503; /api/… needs a valid bearer token.
app.Use(async (ctx, next) =>
{
    if (Restarting()) { ctx.Response.StatusCode = 503; return; }
    string path = ctx.Request.Path;
    if (path.StartsWith("/api/") && path != "/api/websocket")
    {
        string h = ctx.Request.Headers.Authorization;
        if (h == null || !h.StartsWith("Bearer ") || UserOf(h.Substring(7)) == null) { ctx.Response.StatusCode = 401; return; }
    }
    await next();
});

// The request body is ignored here, unlike Home Assistant, which requires client_id and
// redirect_uri to start a login flow.
app.MapPost("/auth/login_flow", () =>
{
    string id = NewId();
    loginFlows[id] = null;
    return Results.Json(new { type = "form", flow_id = id, handler = new object[] { "homeassistant", null }, step_id = "init", errors = new { } });
});

app.MapPost("/auth/login_flow/{id}", (string id, JsonObject input) =>
{
    if (!loginFlows.TryGetValue(id, out JsonNode user)) return Results.Json(new { message = "Invalid flow specified" }, statusCode: 404);
    if (user == null)
    {
        user = users.FirstOrDefault(u => (string)u["username"] == (string)input["username"] && (string)u["password"] == (string)input["password"]);
        if (user == null) return Results.Json(new { type = "form", flow_id = id, step_id = "init", errors = new { @base = "invalid_auth" } });
        if ((string)user["mfa_code"] != "")
        {
            loginFlows[id] = user;
            return Results.Json(new { type = "form", flow_id = id, step_id = "mfa", errors = new { } });
        }
    }
    else if ((string)input["code"] != (string)user["mfa_code"])
        return Results.Json(new { type = "form", flow_id = id, step_id = "mfa", errors = new { @base = "invalid_code" } });
    loginFlows.TryRemove(id, out _);
    string code = NewId();
    codes[code] = user;
    return Results.Json(new { type = "create_entry", flow_id = id, result = code });
});

app.MapPost("/auth/token", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    string refresh = form["refresh_token"];
    // client_id is not checked here, unlike Home Assistant, which ties authorization codes and
    // refresh tokens to the client that asked for them.
    if (form["grant_type"] == "authorization_code" && codes.TryRemove(form["code"].ToString(), out JsonNode user))
    {
        refresh = NewId();
        refreshTokens[refresh] = user;
    }
    else if (form["grant_type"] != "refresh_token" || refresh == null || !refreshTokens.ContainsKey(refresh))
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
    string access = NewId();
    accessTokens[access] = refresh;
    return form["grant_type"] == "refresh_token"
        ? Results.Json(new { access_token = access, token_type = "Bearer", expires_in = 1800 })
        : Results.Json(new { access_token = access, refresh_token = refresh, token_type = "Bearer", expires_in = 1800 });
});

app.MapPost("/auth/revoke", async (HttpContext ctx) =>
{
    string token = (await ctx.Request.ReadFormAsync())["token"];
    if (token != null && refreshTokens.TryRemove(token, out _))
        foreach (var kv in accessTokens.Where(kv => kv.Value == token)) accessTokens.TryRemove(kv.Key, out _);
    return Results.Ok();
});

app.MapGet("/api/", () => Results.Json(new { message = "API running." }));
app.MapGet("/api/config", () => Results.Json(new { config_dir = configDir, version = "2026.12.0", location_name = "Zuhause" }));

app.MapGet("/api/config/config_entries/entry", (string domain) =>
{
    lock (entries) return Results.Json(entries.Where(e => domain == null || (string)e["domain"] == domain).ToList());
});

app.MapDelete("/api/config/config_entries/entry/{id}", (string id) =>
{
    lock (entries)
        if (entries.RemoveAll(e => (string)e["entry_id"] == id) == 0) return Results.Json(new { message = "Invalid entry specified" }, statusCode: 404);
    // require_restart is always false here, whereas Home Assistant reports it from how the entry
    // unloaded.
    return Results.Json(new { require_restart = false });
});

JsonObject NewEntry(string domain, string title, JsonNode data)
{
    var e = new JsonObject { ["entry_id"] = NewId(), ["domain"] = domain, ["title"] = title, ["data"] = data, ["options"] = new JsonObject() };
    lock (entries) entries.Add(e);
    return e;
}

app.MapPost("/api/config/config_entries/flow", (JsonObject input) =>
{
    string handler = (string)input["handler"];
    bool advanced = (bool?)input["show_advanced_options"] ?? false;
    if (handler == "downloader" && Downloader() != null)
        return Results.Json(new { type = "abort", reason = "single_instance_allowed" });
    if (handler != "downloader" && !(handler == "soltevan" && soltevanLoaded))
        return Results.Json(new { message = "Invalid handler specified" }, statusCode: 404);
    string id = NewId();
    var fields = handler == "downloader" ? new[] { "download_dir" }
        : advanced ? new[] { "hostname", "username", "password", "server" } : new[] { "hostname", "username", "password" };
    flows[id] = new JsonObject { ["handler"] = handler, ["kind"] = "config" };
    return Results.Json(new { type = "form", flow_id = id, handler, step_id = "user", data_schema = fields.Select(f => new { name = f }), errors = new { } });
});

app.MapPost("/api/config/config_entries/flow/{id}", (string id, JsonObject input) =>
{
    if (!flows.TryRemove(id, out JsonObject flow) || (string)flow["kind"] != "config")
        return Results.Json(new { message = "Invalid flow specified" }, statusCode: 404);
    JsonObject entry;
    if ((string)flow["handler"] == "downloader")
    {
        string dir = (string)input["download_dir"] ?? "";
        if (!Directory.Exists(Path.Combine(configDir, dir)))
        {
            flows[id] = flow;
            return Results.Json(new { type = "form", flow_id = id, step_id = "user", errors = new { @base = "directory_does_not_exist" } });
        }
        entry = NewEntry("downloader", "Downloader", input.DeepClone());
    }
    else
    {
        string title = (string)input["hostname"];
        lock (entries)
            if (entries.Any(e => (string)e["domain"] == "soltevan" && string.Equals((string)e["title"], title, StringComparison.OrdinalIgnoreCase)))
                return Results.Json(new { type = "abort", flow_id = id, reason = "already_configured" });
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty((string)input["username"]) || string.IsNullOrEmpty((string)input["password"]))
        {
            flows[id] = flow;
            return Results.Json(new { type = "form", flow_id = id, step_id = "user", errors = new { @base = "invalid_auth" } });
        }
        entry = NewEntry("soltevan", title, input.DeepClone());
    }
    return Results.Json(new { type = "create_entry", flow_id = id, title = (string)entry["title"], result = entry });
});

app.MapDelete("/api/config/config_entries/flow/{id}", (string id) => { flows.TryRemove(id, out _); return Results.Json(new { }); });
app.MapDelete("/api/config/config_entries/options/flow/{id}", (string id) => { flows.TryRemove(id, out _); return Results.Json(new { }); });

app.MapPost("/api/config/config_entries/options/flow", (JsonObject input) =>
{
    string entryId = (string)input["handler"];
    lock (entries)
        if (!entries.Any(e => (string)e["entry_id"] == entryId)) return Results.Json(new { message = "Invalid handler specified" }, statusCode: 404);
    string id = NewId();
    flows[id] = new JsonObject { ["handler"] = entryId, ["kind"] = "options" };
    return Results.Json(new { type = "form", flow_id = id, handler = entryId, step_id = "init", errors = new { } });
});

app.MapPost("/api/config/config_entries/options/flow/{id}", (string id, JsonObject input) =>
{
    if (!flows.TryRemove(id, out JsonObject flow) || (string)flow["kind"] != "options")
        return Results.Json(new { message = "Invalid flow specified" }, statusCode: 404);
    string folder = (string)input["cert_folder"];
    if (folder != null && !Directory.Exists(folder))
    {
        flows[id] = flow;
        return Results.Json(new { type = "form", flow_id = id, step_id = "init", errors = new { cert_folder = "folder_not_found" } });
    }
    lock (entries) entries.First(e => (string)e["entry_id"] == (string)flow["handler"])["options"] = input.DeepClone();
    return Results.Json(new { type = "create_entry", flow_id = id, result = true });
});

// A restart: 503 for a few seconds; afterwards the soltevan handler exists when its files do.
app.MapPost("/api/services/homeassistant/restart", () =>
{
    restartingUntil = DateTime.UtcNow.AddSeconds(5);
    Task.Delay(5000).ContinueWith(_ => soltevanLoaded = SoltevanPresent());
    return Results.Json(new object[0]);
});

app.Map("/api/websocket", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
    async Task Send(object msg) =>
        await ws.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(msg)), WebSocketMessageType.Text, true, CancellationToken.None);
    async Task<JsonNode> Receive()
    {
        var ms = new MemoryStream();
        var buf = new byte[16384];
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(ms.ToArray());
    }

    await Send(new { type = "auth_required", ha_version = "2026.12.0" });
    JsonNode auth = await Receive();
    JsonNode user = UserOf((string)auth?["access_token"]);
    if (user == null)
    {
        await Send(new { type = "auth_invalid", message = "Invalid access token or password" });
        await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "", CancellationToken.None);
        return;
    }
    await Send(new { type = "auth_ok", ha_version = "2026.12.0" });
    var subscriptions = new Dictionary<string, int>();   // event type → subscription id
    JsonNode m;
    while ((m = await Receive()) != null)
    {
        // Message ids are not checked here, unlike Home Assistant, which answers an id that does
        // not exceed the previous one with an error.
        int id = (int)m["id"];
        object Ok(object result) => new { id, type = "result", success = true, result };
        object Fail(string code, string message) => new { id, type = "result", success = false, error = new { code, message } };
        switch ((string)m["type"])
        {
            case "auth/current_user":
                // is_owner is always false here, whereas Home Assistant reports whether the user
                // owns the instance.
                await Send(Ok(new { id = (string)user["username"], name = (string)user["username"], is_owner = false, is_admin = (bool)user["is_admin"] }));
                break;
            case "get_services":
                // Only these two services are listed, with empty descriptions, while Home
                // Assistant lists every loaded domain with its field descriptions.
                var services = new Dictionary<string, object> { ["homeassistant"] = new { restart = new { } } };
                if (Downloader() != null) services["downloader"] = new { download_file = new { } };
                await Send(Ok(services));
                break;
            case "subscribe_events":
                // A second subscription to the same event type replaces the first here, so only
                // the newest id gets events, unlike Home Assistant, which keeps each subscription
                // and delivers to all of them.
                subscriptions[(string)m["event_type"]] = id;
                await Send(Ok(null));
                break;
            case "call_service" when (string)m["domain"] == "downloader" && (string)m["service"] == "download_file" && Downloader() != null:
                // Downloads first, so the event reaches the caller before the call's result.
                JsonNode d = m["service_data"];
                string url = (string)d["url"], type = "downloader_download_completed";
                try
                {
                    string folder = Path.Combine(configDir, (string)Downloader()["data"]["download_dir"], (string)d["subdir"] ?? "");
                    string file = Path.GetFullPath(Path.Combine(folder, (string)d["filename"]));
                    if (!file.StartsWith(configDir + "/")) throw new IOException("outside the config folder");
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                    byte[] body = await http.GetByteArrayAsync(url);
                    Directory.CreateDirectory(folder);
                    if ((bool?)d["overwrite"] == true || !File.Exists(file)) File.WriteAllBytes(file, body);
                }
                catch (Exception) { type = "downloader_download_failed"; }
                if (subscriptions.TryGetValue(type, out int sub))
                    await Send(new { id = sub, type = "event", @event = new { event_type = type, data = new { url, filename = (string)d["filename"] } } });
                await Send(Ok(null));
                break;
            case "call_service":
                await Send(Fail("service_not_found", "Service " + m["domain"] + "." + m["service"] + " not found."));
                break;
            default:
                await Send(Fail("unknown_command", "Unknown command."));
                break;
        }
    }
});

app.Run();
