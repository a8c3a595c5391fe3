// Stand-in for the ObriZa backend HTTP API (see README): the paths, bodies and answers ObriZa's ApiClient and
// AuthProvider use. Keeps everything in memory; users and passwords come from data/seed.json.
// Start: dotnet run --project stubs/ObriZa.Backend -- --urls http://127.0.0.1:5080
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var store = new Store(Path.Combine(AppContext.BaseDirectory, "data", "seed.json"));

// Started by the tests: stop together with the test process.
if (int.TryParse(Environment.GetEnvironmentVariable("OBRIZA_PARENT_PID"), out var parentPid))
    _ = System.Diagnostics.Process.GetProcessById(parentPid).WaitForExitAsync().ContinueWith(_ => app.Lifetime.StopApplication());

// Every answer carries the server time and the tombstone cursor of the moment the request came in.
app.Use(async (ctx, next) =>
{
    var (time, cursor) = store.Cursors();
    ctx.Response.OnStarting(() =>
    {
        ctx.Response.Headers["X-Server-Time"] = time.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        ctx.Response.Headers["X-Tombstone-Cursor"] = cursor.ToString(CultureInfo.InvariantCulture);
        return Task.CompletedTask;
    });
    await next();
});

GeoServices.Map(app);

app.MapGet("health", () => Results.Ok(new { status = "ok" }));

app.MapPost("auth/login", async (HttpRequest req) =>
{
    var body = await Store.ReadBody(req) as JsonObject;
    var (code, user) = store.Login((string?)body?["username"], (string?)body?["password"]);
    return code == 200 ? Results.Json(new JsonObject { ["token"] = store.IssueToken((string)user!["id"]!), ["user"] = user }) : Results.StatusCode(code);
});

var api = app.MapGroup("").AddEndpointFilter(async (ctx, next) =>
{
    var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
    var userId = auth.StartsWith("Bearer ") ? store.ValidateToken(auth[7..]) : null;
    if (userId == null) return Results.StatusCode(401);
    ctx.HttpContext.Items["userId"] = userId;
    return await next(ctx);
});

api.MapGet("auth/me", (HttpContext ctx) => Results.Json(store.Get("users", (string)ctx.Items["userId"]!)));

api.MapGet("settings", () => Results.Json(store.Settings()));
api.MapPut("settings", async (HttpRequest req) =>
{
    store.SaveSettings((await Store.ReadBody(req) as JsonObject)!);
    return Results.Ok();
});

api.MapPut("users/{id}/project-access", async (string id, HttpRequest req) =>
    store.Get("users", id) == null ? Results.NotFound() : Results.Json(store.Upsert("users", id, (await Store.ReadBody(req) as JsonObject)!)));
api.MapPost("users/{id}/sync-confirmation", async (string id, HttpRequest req) =>
{
    var body = await Store.ReadBody(req) as JsonObject;
    return store.Get("users", id) == null ? Results.NotFound()
        : Results.Json(store.Upsert("users", id, new JsonObject { ["lastSyncAt"] = body?["timestamp"]?.DeepClone(), ["appVersion"] = body?["appVersion"]?.DeepClone() }, stamp: false));
});

api.MapGet("addresses/deleted", () => Results.Json(store.Trash("addresses")));
api.MapGet("plans/deleted", () => Results.Json(store.Trash("plans")));
api.MapPost("{coll}/{id}/restore", (string coll, string id) => coll is "addresses" or "plans" ? Results.StatusCode(store.Restore(coll, id)) : Results.NotFound());
api.MapGet("plans/history", (string addressId) => Results.Json(store.History(addressId)));
api.MapGet("plans/hashes", (HttpRequest req) => store.List("plans", req, p => new JsonObject { ["id"] = p["id"]?.DeepClone(), ["hash"] = p["md5"]?.DeepClone() }));

api.MapPut("pictograms/upsert", async (HttpRequest req) =>
{
    foreach (var p in (await Store.ReadBody(req) as JsonArray)!.OfType<JsonObject>())
        store.Upsert("pictograms", (string)Store.Field(p, "id")!, p);
    return Results.Ok();
});

api.MapGet("{coll}", (string coll, HttpRequest req) => Store.Collections.Contains(coll) ? store.List(coll, req, null) : Results.NotFound());
api.MapGet("{coll}/{id}", (string coll, string id) => Store.Collections.Contains(coll) && store.Get(coll, id) is { } row ? Results.Json(row) : Results.NotFound());
api.MapPut("{coll}/{id}", async (string coll, string id, HttpRequest req) =>
    Store.Collections.Contains(coll) && await Store.ReadBody(req) is JsonObject body ? Results.Json(store.Upsert(coll, id, body)) : Results.BadRequest());
api.MapDelete("{coll}/{id}", (string coll, string id) => Store.Collections.Contains(coll) && store.Delete(coll, [id]) ? Results.Ok() : Results.NotFound());
api.MapDelete("{coll}", async (string coll, HttpRequest req) =>
{
    if (!Store.Collections.Contains(coll) || await Store.ReadBody(req) is not JsonArray ids) return Results.BadRequest();
    store.Delete(coll, ids.Select(i => (string)i!).ToList());
    return Results.Ok();
});

app.Run();

class Row
{
    public JsonObject Data = new();
    public DateTime UpdatedAt;
    public DateTime? DeletedAt;
    public string? DeletedWith; // id of the address whose deletion took this plan into the trash
}

record Tombstone(long Serial, string Coll, string Id, DateTime DeletedAt);

class Store
{
    public static readonly HashSet<string> Collections = ["users", "agents", "projects", "addresses", "plans", "templates", "pictograms", "pictogram-folders"];
    readonly object gate = new();
    readonly Dictionary<string, Dictionary<string, Row>> rows = Collections.ToDictionary(c => c, _ => new Dictionary<string, Row>());
    readonly Dictionary<string, string> passwords = new();
    readonly Dictionary<string, string> settings = new();
    readonly List<Tombstone> tombstones = new();
    readonly List<JsonObject> history = new();
    readonly byte[] key = RandomNumberGenerator.GetBytes(32);
    static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(8);

    public Store(string seedPath)
    {
        var seed = JsonNode.Parse(File.ReadAllText(seedPath))!;
        foreach (var u in seed["users"]!.AsArray().OfType<JsonObject>())
            Upsert("users", (string)u["id"]!, u);
        foreach (var (k, v) in seed["settings"]?.AsObject() ?? new JsonObject())
            settings[k] = (string)v!;
    }

    public static async Task<JsonNode?> ReadBody(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body); }
        catch (JsonException) { return null; }
    }

    public static JsonNode? Field(JsonObject o, string name) =>
        o.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    static string CamelCase(string name) => name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];

    public (DateTime, long) Cursors()
    {
        lock (gate) return (DateTime.UtcNow, tombstones.Count == 0 ? 0 : tombstones[^1].Serial);
    }

    // ---- sign-in: JWT-shaped HMAC token with sub and exp ----
    public (int, JsonObject?) Login(string? username, string? password)
    {
        lock (gate)
        {
            var row = rows["users"].Values.FirstOrDefault(r => r.DeletedAt == null && string.Equals((string?)r.Data["username"], username, StringComparison.OrdinalIgnoreCase));
            if (row == null || password == null || !passwords.TryGetValue((string)row.Data["id"]!, out var stored) || stored != Hash(password))
                return (401, null);
            return (200, Shape("users", row));
        }
    }

    static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] UnB64(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

    public string IssueToken(string userId)
    {
        var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var payload = B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = userId, exp = DateTimeOffset.UtcNow.Add(TokenLifetime).ToUnixTimeSeconds() }));
        return $"{head}.{payload}.{B64(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(head + "." + payload)))}";
    }

    public string? ValidateToken(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3 || !CryptographicOperations.FixedTimeEquals(UnB64(parts[2]), HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]))))
                return null;
            var claims = JsonNode.Parse(UnB64(parts[1]))!;
            if ((long)claims["exp"]! < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            var id = (string)claims["sub"]!;
            lock (gate) return rows["users"].TryGetValue(id, out var u) && u.DeletedAt == null ? id : null;
        }
        catch (FormatException) { return null; }
    }

    // ---- collections ----
    public JsonObject Upsert(string coll, string id, JsonObject body, bool stamp = true)
    {
        lock (gate)
        {
            var now = DateTime.UtcNow;
            if (!rows[coll].TryGetValue(id, out var row))
            {
                row = new Row { Data = new JsonObject { ["createdAt"] = now } };
                rows[coll][id] = row;
            }
            else if (coll == "plans" && row.DeletedAt == null)
            {
                var snapshot = row.Data.DeepClone().AsObject();
                snapshot["updatedAt"] = row.UpdatedAt;
                history.Add(snapshot);
            }
            foreach (var (k, v) in body)
            {
                if (k.Equals("password", StringComparison.OrdinalIgnoreCase))
                {
                    if (v is JsonValue pv && pv.TryGetValue<string>(out var pw) && pw.Length > 0) passwords[id] = Hash(pw);
                    continue;
                }
                if (k.Equals("updatedAt", StringComparison.OrdinalIgnoreCase) || k.Equals("addressCount", StringComparison.OrdinalIgnoreCase)) continue;
                row.Data[CamelCase(k)] = v?.DeepClone();
            }
            row.Data["id"] = id;
            if (coll == "plans" && string.IsNullOrEmpty((string?)row.Data["md5"]))
                row.Data["md5"] = (string?)row.Data["data"] is { } data ? Convert.ToHexString(MD5.HashData(Convert.FromBase64String(data))).ToLowerInvariant() : null;
            if (stamp || row.UpdatedAt == default) row.UpdatedAt = now;
            return Shape(coll, row);
        }
    }

    public JsonObject? Get(string coll, string id)
    {
        lock (gate) return rows[coll].TryGetValue(id, out var row) && row.DeletedAt == null ? Shape(coll, row) : null;
    }

    JsonObject Shape(string coll, Row row)
    {
        var o = row.Data.DeepClone().AsObject();
        o["updatedAt"] = row.UpdatedAt;
        if (coll == "users") o["isDeactivated"] ??= false;
        if (coll == "plans") o["revision"] = (int?)o["revisionNumber"] ?? 0;
        if (coll == "projects")
            o["addressCount"] = rows["addresses"].Values.Count(a => a.DeletedAt == null && (string?)a.Data["projectId"] == (string?)o["id"]);
        return o;
    }

    // Plain array without cursors, {changed, deleted} with them; 400 for an unreadable cursor, 409 for one this server never gave out.
    public IResult List(string coll, HttpRequest req, Func<JsonObject, JsonObject>? project)
    {
        project ??= o => o;
        var q = req.Query;
        lock (gate)
        {
            var live = rows[coll].Values.Where(r => r.DeletedAt == null
                && (!q.ContainsKey("projectId") || (string?)r.Data["projectId"] == q["projectId"].ToString())
                && (!q.ContainsKey("addressId") || (string?)r.Data["addressId"] == q["addressId"].ToString()));
            if (!q.ContainsKey("changedSince") && !q.ContainsKey("deletedSince"))
                return Results.Json(new JsonArray(live.Select(r => (JsonNode)project(Shape(coll, r))).ToArray()));

            if (!DateTimeOffset.TryParse(q["changedSince"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var changedSince)
                || !long.TryParse(q["deletedSince"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var deletedSince))
                return Results.BadRequest(new { error = "invalid cursor" });
            if (deletedSince > (tombstones.Count == 0 ? 0 : tombstones[^1].Serial))
                return Results.Conflict(new { error = "unknown cursor" });
            return Results.Json(new JsonObject
            {
                ["changed"] = new JsonArray(live.Where(r => r.UpdatedAt >= changedSince.UtcDateTime).Select(r => (JsonNode)project(Shape(coll, r))).ToArray()),
                ["deleted"] = new JsonArray(tombstones.Where(t => t.Coll == coll && t.Serial > deletedSince)
                    .Select(t => (JsonNode)new JsonObject { ["id"] = t.Id, ["tombstoneId"] = t.Serial, ["deletedAt"] = t.DeletedAt }).ToArray()),
            });
        }
    }

    public bool Delete(string coll, List<string> ids)
    {
        lock (gate)
        {
            bool any = false;
            foreach (var id in ids)
            {
                if (!rows[coll].TryGetValue(id, out var row) || row.DeletedAt != null) continue;
                SoftDelete(coll, id, row, null);
                any = true;
                if (coll == "addresses")
                    foreach (var (planId, plan) in rows["plans"].Where(p => p.Value.DeletedAt == null && (string?)p.Value.Data["addressId"] == id).ToList())
                        SoftDelete("plans", planId, plan, id);
            }
            return any;
        }
    }

    void SoftDelete(string coll, string id, Row row, string? with)
    {
        row.DeletedAt = DateTime.UtcNow;
        row.DeletedWith = with;
        tombstones.Add(new Tombstone(tombstones.Count + 1, coll, id, row.DeletedAt.Value));
    }

    // A restore bumps updatedAt, so the next delta reports the row as changed again.
    public int Restore(string coll, string id)
    {
        lock (gate)
        {
            if (!rows[coll].TryGetValue(id, out var row) || row.DeletedAt == null) return 404;
            if (coll == "plans" && rows["addresses"].TryGetValue((string?)row.Data["addressId"] ?? "", out var address) && address.DeletedAt != null) return 409;
            row.DeletedAt = null;
            row.UpdatedAt = DateTime.UtcNow;
            if (coll == "addresses")
                foreach (var plan in rows["plans"].Values.Where(p => p.DeletedWith == id))
                {
                    plan.DeletedAt = null;
                    plan.DeletedWith = null;
                    plan.UpdatedAt = row.UpdatedAt;
                }
            return 200;
        }
    }

    public JsonArray Trash(string coll)
    {
        lock (gate)
            return new JsonArray(rows[coll].Values.Where(r => r.DeletedAt != null).Select(r => (JsonNode)new JsonObject
            {
                ["id"] = r.Data["id"]?.DeepClone(),
                ["label"] = coll == "addresses" ? AddressLabel(r.Data)
                    : $"{r.Data["name"]} – {(rows["addresses"].TryGetValue((string?)r.Data["addressId"] ?? "", out var a) ? AddressLabel(a.Data) : "")}",
                ["deletedAt"] = r.DeletedAt,
            }).ToArray());
    }

    static string AddressLabel(JsonObject a) => $"{a["street"]} {a["number"]}, {a["postCode"]} {a["municipality"]}".Trim(' ', ',');

    public JsonArray History(string addressId)
    {
        lock (gate)
            return new JsonArray(history.Where(h => (string?)h["addressId"] == addressId)
                .OrderByDescending(h => (DateTime)h["updatedAt"]!).Select(h => h.DeepClone()).ToArray());
    }

    public JsonArray Settings()
    {
        lock (gate) return new JsonArray(settings.Select(kv => (JsonNode)new JsonObject { ["key"] = kv.Key, ["value"] = kv.Value }).ToArray());
    }

    public void SaveSettings(JsonObject body)
    {
        lock (gate)
            foreach (var (k, v) in body) settings[k] = (string?)v ?? "";
    }
}
