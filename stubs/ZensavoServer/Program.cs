// Stand-in for the product's backend, sign-in service, plan generator and inference endpoint (none can be had), written from the client's calls.
// Routes: ApiBaseUrl host (/v1/..., /realtime), AuthBaseUrl host (/login, /oauth2/...), inference.example (POST any path).
// Hosts are told apart only where needed (inference); Kestrel listens on https://127.0.0.1:443.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using ZensavoServer;

// Serves the backend, sign-in and inference routes from one in-memory store whose collections are
// read and changed only under the lock on S.Gate. A bearer-token middleware runs in front of the
// /v1 and /realtime routes. Events from writes go to every socket held in the sockets dictionary.
var baseDir = AppContext.BaseDirectory;
var S = new Store(Environment.GetEnvironmentVariable("ZENSAVO_SEED") ?? Path.Combine(baseDir, "seed.json"));
var certPath = Environment.GetEnvironmentVariable("ZENSAVO_CERT") ?? FindCert(baseDir) ?? FindCert(Directory.GetCurrentDirectory())
    ?? throw new Exception("No certificate: run stubs/ZensavoServer/setup-local.sh as root, or set ZENSAVO_CERT to a .pfx");
var cert = X509CertificateLoader.LoadPkcs12FromFile(certPath, "");

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback,
    int.TryParse(Environment.GetEnvironmentVariable("ZENSAVO_PORT"), out var port) ? port : 443, l => l.UseHttps(cert)));
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = Json.Opts.Encoder);
var app = builder.Build();
app.UseWebSockets();
var sockets = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();

// ---- bearer check for the API (sign-in, version check and action uploads are open) ----
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    var open = path.StartsWith("/v1/auth/") || path == "/v1/plugins/check_version_allowed"
               || (ctx.Request.Method == "PUT" && path.StartsWith("/v1/variants/") && path.Contains("/actions/"));
    if ((path.StartsWith("/v1/") || path == "/realtime") && !open)
    {
        string uid;
        lock (S.Gate) uid = S.UserForToken(Bearer(ctx));
        if (uid == null)
        {
            ctx.Response.StatusCode = 401;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync("{\"message\":\"Unauthorized\"}");
            return;
        }
        ctx.Items["uid"] = uid;
    }
    await next();
});

// ---- sign-in service (AuthBaseUrl) ----
app.MapGet("/login", (HttpContext ctx) =>
{
    var q = ctx.Request.Query;
    string redirect = q["redirect_uri"], state = q["state"], challenge = q["code_challenge"], method = q["code_challenge_method"];
    // When code_challenge_method is absent, the challenge is still checked as S256 at the token
    // step, whereas RFC 7636 takes an absent method to mean plain; plain itself is refused here.
    if (string.IsNullOrEmpty(redirect) || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(challenge) || (!string.IsNullOrEmpty(method) && method != "S256")
        || !Uri.TryCreate(redirect, UriKind.Absolute, out var ru) || ru.Scheme != "https" || !ru.Host.EndsWith("platform.example") || ru.AbsolutePath != "/v1/auth/callback")
        return Results.BadRequest(new { error = "invalid_request" });
    lock (S.Gate)
    {
        // No credentials are asked for: the code is issued at once for the user named by
        // login_hint or username, or for the first seeded user when none matches, where a real
        // sign-in page would authenticate the user first.
        string hint = q["login_hint"].FirstOrDefault() ?? q["username"].FirstOrDefault();
        var user = S.Users.FirstOrDefault(u => hint == null || (string)u["email"] == hint || (string)u["username"] == hint) ?? S.Users[0];
        var code = Store.RandomToken();
        S.Codes[code] = new AuthCode { Code = code, State = state, Challenge = challenge, RedirectUri = redirect, ClientId = q["client_id"],
                                      UserId = (string)user["id"], Expires = DateTime.UtcNow.AddMinutes(10) };
        return Results.Redirect($"{redirect}{(redirect.Contains('?') ? "&" : "?")}code={code}&state={Uri.EscapeDataString(state)}");
    }
});

app.MapPost("/oauth2/token", async (HttpContext ctx) =>
{
    var f = await ctx.Request.ReadFormAsync();
    lock (S.Gate)
    {
        if (f["grant_type"] == "authorization_code")
        {
            // redirect_uri is compared only when the token request sends it, while RFC 6749
            // requires it there whenever the authorization request carried one.
            if (!S.Codes.TryGetValue(f["code"].ToString(), out var c) || c.Used || c.Expires < DateTime.UtcNow
                || Store.S256(f["code_verifier"].ToString()) != c.Challenge
                || (f["redirect_uri"].Count > 0 && f["redirect_uri"] != c.RedirectUri)
                || (!string.IsNullOrEmpty(c.ClientId) && f["client_id"] != c.ClientId))
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            c.Used = true;
            S.StateCodes.Remove(c.State);
            return Results.Text(S.IssueTokens(c.UserId, null).ToJsonString(Json.Opts), "application/json");
        }
        if (f["grant_type"] == "refresh_token")
        {
            var rt = f["refresh_token"].ToString();
            if (!S.RefreshTokens.TryGetValue(rt, out var uid)) return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            return Results.Text(S.IssueTokens(uid, rt).ToJsonString(Json.Opts), "application/json");
        }
        return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
    }
});

app.MapGet("/oauth2/userInfo", (HttpContext ctx) =>
{
    lock (S.Gate)
    {
        var u = S.User(S.UserForToken(Bearer(ctx)));
        // A missing or unknown token is answered only with a JSON body, without the
        // WWW-Authenticate header that RFC 6750 asks a resource server to send.
        if (u == null) return Results.Json(new { error = "invalid_token" }, statusCode: 401);
        return Results.Json(new { sub = (string)u["id"], email = (string)u["email"], username = (string)u["username"] });
    }
});

// ---- sign-in hand-over on the API host ----
app.MapGet("/v1/auth/callback", (string code, string state) =>
{
    lock (S.Gate)
    {
        if (code == null || !S.Codes.TryGetValue(code, out var c) || c.State != state || c.Used)
            return Results.Content("<html><body><h1>Sign-in failed</h1></body></html>", "text/html", statusCode: 400);
        S.StateCodes[state] = code;
    }
    return Results.Content("<html><body><h1>Signed in</h1><p>You can close this window and return to Rhino.</p></body></html>", "text/html");
});

// Test hook (POST /test/drop_code_poll "true"/"false"): while on, the sign-in poll's connection is dropped, as a network failure would.
var dropCodePoll = false;
app.MapPost("/test/drop_code_poll", async (HttpContext ctx) => { dropCodePoll = (await new StreamReader(ctx.Request.Body).ReadToEndAsync()).Trim() == "true"; return Results.Ok(); });

app.MapGet("/v1/auth/code", (string state, HttpContext ctx) =>
{
    if (dropCodePoll) { ctx.Abort(); return Results.Empty; }
    lock (S.Gate)
        return Results.Json(new { code = state != null && S.StateCodes.TryGetValue(state, out var c) ? c : null });
});

// Test hook: lets a test's own call raise the minimal plug-in version (the seed's is 0.0.0).
app.MapPost("/test/min_plugin_version", async (HttpContext ctx) =>
{
    S.MinPluginVersion = (await new StreamReader(ctx.Request.Body).ReadToEndAsync()).Trim();
    return Results.Ok();
});

// Test hook: the types of the actions uploaded to a variant, oldest first (no client reads it).
app.MapGet("/test/actions", (string variantId) =>
{
    lock (S.Gate)
        return Results.Json(S.Actions.Values.Where(a => a.VariantId == variantId && a.Type != null).Select(a => a.Type).ToList());
});

app.MapGet("/v1/plugins/check_version_allowed", (HttpContext ctx) =>
{
    var min = Ver(S.MinPluginVersion);
    var ua = ctx.Request.Headers.UserAgent.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split('/', 2)).Where(p => p.Length == 2).OrderByDescending(p => p[0].Contains("Zensavo")).FirstOrDefault();
    // A version that can't be read (a development build) counts as 0.
    var have = (ua == null ? null : Ver(ua[1])) ?? new Version(0, 0);
    if (min != null && min > new Version(0, 0, 0) && have < min)
        return Results.Json(new { allowed = false, minVersion = S.MinPluginVersion }, statusCode: 426);
    return Results.Json(new { allowed = true, minVersion = S.MinPluginVersion });
});

// ---- users, organisations, projects, variants ----
app.MapGet("/v1/users/{id}", (HttpContext ctx, string id, string expand) =>
{
    lock (S.Gate)
    {
        if (id != Uid(ctx)) return Results.StatusCode(403);
        var u = Json.Shape(S.User(id), null, null, "username");
        if ((expand ?? "").Split(',').Contains("memberships"))
            u["memberships"] = new JsonArray(S.Memberships.Where(m => (string)m["userId"] == id).Select(m => (JsonNode)m.DeepClone()).ToArray());
        return Ok(u);
    }
});

app.MapGet("/v1/users/{id}/orgs", (HttpContext ctx, string id) =>
{
    lock (S.Gate)
    {
        if (id != Uid(ctx)) return Results.StatusCode(403);
        return Ok(Arr(S.Orgs.Where(o => S.IsMember(id, (string)o["id"]))));
    }
});

app.MapGet("/v1/users/{id}/projects", (HttpContext ctx, string id, string exclude) =>
{
    lock (S.Gate)
    {
        if (id != Uid(ctx)) return Results.StatusCode(403);
        return Ok(Arr(S.Projects.Where(p => S.CanSeeProject(id, p)).Select(p => ProjectJson(p, exclude))));
    }
});

app.MapGet("/v1/orgs/{id}/projects", (HttpContext ctx, string id, string exclude) =>
{
    lock (S.Gate)
    {
        if (!S.IsMember(Uid(ctx), id)) return Results.StatusCode(403);
        return Ok(Arr(S.Projects.Where(p => (string)p["ownerType"] == "organization" && (string)p["ownerId"] == id).Select(p => ProjectJson(p, exclude))));
    }
});

app.MapGet("/v1/projects/{id}", (HttpContext ctx, string id, string exclude) =>
{
    lock (S.Gate)
    {
        var p = S.Project(id);
        if (p == null) return NotFound();
        // A user with role "superuser" asking with ?assumeRole=superuser opens any project by its id.
        var super = ctx.Request.Query["assumeRole"] == "superuser" && (string)S.User(Uid(ctx))?["role"] == "superuser";
        if (!super && !S.CanSeeProject(Uid(ctx), p)) return Results.StatusCode(403);
        return Ok(ProjectJson(p, exclude));
    }
});

app.MapPost("/v1/projects/{id}/variants", async (HttpContext ctx, string id) =>
{
    var body = await Body(ctx) as JsonObject;
    JsonObject v;
    lock (S.Gate)
    {
        var p = S.Project(id);
        if (p == null) return NotFound();
        if (!S.CanSeeProject(Uid(ctx), p)) return Results.StatusCode(403);
        var name = (string)Json.Get(body, "name");
        if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest(new { message = "name is required" });
        v = new JsonObject { ["id"] = Store.NewId("var-"), ["name"] = name, ["projectId"] = id, ["archived"] = false };
        S.Variants.Add(v);
        S.Data[(string)v["id"]] = new();
        v = (JsonObject)v.DeepClone();
    }
    await Broadcast(new JsonObject { ["eventType"] = "resourceChanged", ["resourceType"] = "variant", ["resourceId"] = (string)v["id"] });
    return Ok(v, 201);
});

app.MapGet("/v1/variants/{id}", (HttpContext ctx, string id) =>
{
    lock (S.Gate)
    {
        var v = S.Variant(id);
        if (v == null) return NotFound();
        return S.CanSeeVariant(Uid(ctx), v) ? Ok(v.DeepClone()) : Results.StatusCode(403);
    }
});

app.MapGet("/v1/variants/{id}/data/manifest", (HttpContext ctx, string id) =>
{
    lock (S.Gate)
    {
        var v = S.Variant(id);
        if (v == null) return NotFound();
        return S.CanSeeVariant(Uid(ctx), v) ? Ok(S.Manifest(id)) : Results.StatusCode(403);
    }
});

app.MapGet("/v1/variants/{id}/data/{**file}", (HttpContext ctx, string id, string file) =>
{
    lock (S.Gate)
    {
        var v = S.Variant(id);
        if (v == null) return NotFound();
        if (!S.CanSeeVariant(Uid(ctx), v)) return Results.StatusCode(403);
        // "<path>.<rev>.json": any revision answers with the current document
        var stem = file.EndsWith(".json") ? file[..^5] : file;
        var dot = stem.LastIndexOf('.');
        var path = dot > 0 && int.TryParse(stem[(dot + 1)..], out _) ? stem[..dot] : stem;
        return S.Data[id].TryGetValue(path, out var e) ? Results.Text(e.Doc.ToJsonString(Json.Opts), "application/json") : NotFound();
    }
});

// ---- actions ----
app.MapGet("/v1/variants/{id}/action_upload_url", (HttpContext ctx, string id, string clientInstanceId) =>
{
    lock (S.Gate)
    {
        var v = S.Variant(id);
        if (v == null) return NotFound();
        if (!S.CanSeeVariant(Uid(ctx), v)) return Results.StatusCode(403);
        var a = new ActionRec { Id = Store.NewId("act-"), VariantId = id, UserId = Uid(ctx),
                                ClientInstanceId = clientInstanceId ?? ClientInstance(ctx) };
        S.Actions[a.Id] = a;
        return Results.Json(new { actionUploadUrl = $"https://{ctx.Request.Host.Host}/v1/variants/{id}/actions/{a.Id}" });
    }
});

app.MapPut("/v1/variants/{id}/actions/{actionId}", async (HttpContext ctx, string id, string actionId) =>
{
    var body = await Body(ctx) as JsonObject;
    ActionRec a;
    JsonObject metadata;
    lock (S.Gate)
    {
        if (!S.Actions.TryGetValue(actionId, out a) || a.VariantId != id) return NotFound();
        ctx.Response.Headers["x-zensavo-action-id"] = a.Id;
        if (a.Status != "awaitingUpload") return Results.Ok();  // a retried upload: already applied
        var type = (string)Json.Get(body, "type");
        if (string.IsNullOrEmpty(type)) return Results.BadRequest(new { message = "action type is required" });
        a.Type = type;
        a.Payload = Json.Get(body, "payload")?.DeepClone();
        a.ClientInstanceId = ClientInstance(ctx) ?? a.ClientInstanceId;
        a.ChangedPaths = S.Apply(id, type, a.Payload as JsonObject);
        a.Status = "ready";
        metadata = S.Metadata(id, a.ChangedPaths);
    }
    await Broadcast(new JsonObject { ["eventType"] = "variantActionProcessingSucceeded", ["actionId"] = a.Id, ["variantId"] = id,
                                     ["clientInstanceId"] = a.ClientInstanceId, ["message"] = a.Type });
    await Broadcast(new JsonObject { ["eventType"] = "variantDataUpdated", ["actionId"] = a.Id, ["variantId"] = id,
                                     ["clientInstanceId"] = a.ClientInstanceId, ["data"] = new JsonObject { ["metadata"] = metadata } });
    return Results.Ok();
});

app.MapGet("/v1/process/{actionId}/status", (string actionId) =>
{
    lock (S.Gate)
        return S.Actions.TryGetValue(actionId, out var a) && a.Status != "awaitingUpload"
            ? Results.Json(new { processStatus = a.Status, actionType = a.Type }) : NotFound();
});

// ---- plan object templates ----
app.MapGet("/v1/users/{id}/plan_object_templates", (HttpContext ctx, string id, string select, string tags) =>
{
    lock (S.Gate)
    {
        if (id != Uid(ctx)) return Results.StatusCode(403);
        return Ok(Arr(Owned(S.PlanObjectTemplates, "user", id).Where(t => Json.HasAnyTag(t, tags)).Select(t => Json.Shape(t, select, null))));
    }
});
app.MapGet("/v1/orgs/{id}/plan_object_templates", (HttpContext ctx, string id, string select, string tags) =>
{
    lock (S.Gate)
    {
        if (!S.IsMember(Uid(ctx), id)) return Results.StatusCode(403);
        return Ok(Arr(Owned(S.PlanObjectTemplates, "organization", id).Where(t => Json.HasAnyTag(t, tags)).Select(t => Json.Shape(t, select, null))));
    }
});
app.MapPost("/v1/users/{id}/plan_object_templates", (HttpContext ctx, string id) => CreateOwned(ctx, S.PlanObjectTemplates, "user", id, "pot-", false));
app.MapPost("/v1/orgs/{id}/plan_object_templates", (HttpContext ctx, string id) => CreateOwned(ctx, S.PlanObjectTemplates, "organization", id, "pot-", false));

app.MapGet("/v1/plan_object_templates/{id}", (HttpContext ctx, string id) =>
{
    lock (S.Gate)
    {
        var t = S.PlanObjectTemplates.FirstOrDefault(x => (string)x["id"] == id);
        if (t == null) return NotFound();
        return S.CanSeeOwned(Uid(ctx), t) ? Ok(t.DeepClone()) : Results.StatusCode(403);
    }
});

app.MapMethods("/v1/plan_object_templates/{id}", new[] { "PATCH" }, async (HttpContext ctx, string id) =>
{
    var body = await Body(ctx) as JsonObject;
    if (body == null) return Results.BadRequest(new { message = "JSON object expected" });
    string actionId;
    lock (S.Gate)
    {
        var t = S.PlanObjectTemplates.FirstOrDefault(x => (string)x["id"] == id);
        if (t == null) return NotFound();
        if (!S.CanSeeOwned(Uid(ctx), t)) return Results.StatusCode(403);
        // null members are "not given" (the client writes every member, nulls included)
        foreach (var kv in body.ToList())
            if (kv.Value != null && kv.Key is not ("id" or "type" or "ownerId" or "ownerType")) t[kv.Key] = kv.Value.DeepClone();
        var a = new ActionRec { Id = Store.NewId("act-"), UserId = Uid(ctx), ClientInstanceId = ClientInstance(ctx), Type = "updatePlanObjectTemplate", Status = "ready" };
        S.Actions[a.Id] = a;
        actionId = a.Id;
    }
    await Broadcast(new JsonObject { ["eventType"] = "resourceChanged", ["resourceType"] = "plan_object_template", ["resourceId"] = id });
    ctx.Response.Headers["x-zensavo-action-id"] = actionId;
    return Results.Ok();
});

app.MapGet("/v1/projects/{id}/plan_object_templates", (HttpContext ctx, string id, int? limit, int? offset) =>
{
    lock (S.Gate)
    {
        var p = S.Project(id);
        if (p == null) return NotFound();
        var uid = Uid(ctx);
        if (!S.CanSeeProject(uid, p)) return Results.StatusCode(403);
        // the project owner's templates, the caller's own, and any placed in one of the project's variants
        var used = S.Variants.Where(v => (string)v["projectId"] == id)
            .Select(v => S.Data[(string)v["id"]].GetValueOrDefault("outputs/plan_object_instances")?.Doc["value"] as JsonArray)
            .Where(a => a != null).SelectMany(a => a.Select(i => (string)i?["planObjectTemplateId"])).ToHashSet();
        var list = S.PlanObjectTemplates.Where(t => used.Contains((string)t["id"])
            || ((string)t["ownerType"] == (string)p["ownerType"] && (string)t["ownerId"] == (string)p["ownerId"])
            || ((string)t["ownerType"] == "user" && (string)t["ownerId"] == uid)).OrderBy(t => (string)t["id"]);
        return Ok(Arr(list.Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 25, 1, 1000))));
    }
});

// ---- plan templates ----
app.MapGet("/v1/users/{id}/plan_templates", (HttpContext ctx, string id, string select, string tags) =>
{
    lock (S.Gate)
    {
        if (id != Uid(ctx)) return Results.StatusCode(403);
        return Ok(Arr(Owned(S.PlanTemplates, "user", id).Where(t => Json.HasAnyTag(t, tags)).Select(t => Json.Shape(t, select, null))));
    }
});
app.MapGet("/v1/plan_templates", (HttpContext ctx, string orgIds, string select, string tags) =>
{
    lock (S.Gate)
    {
        var uid = Uid(ctx);
        var orgs = (orgIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Where(o => S.IsMember(uid, o)).ToHashSet();
        return Ok(Arr(S.PlanTemplates.Where(t => (string)t["ownerType"] == "organization" && orgs.Contains((string)t["ownerId"]) && Json.HasAnyTag(t, tags))
            .Select(t => Json.Shape(t, select, null))));
    }
});
app.MapGet("/v1/plan_templates/{id}", (HttpContext ctx, string id) =>
{
    lock (S.Gate)
    {
        var t = S.PlanTemplates.FirstOrDefault(x => (string)x["id"] == id);
        if (t == null) return NotFound();
        return S.CanSeeOwned(Uid(ctx), t) ? Ok(t.DeepClone()) : Results.StatusCode(403);
    }
});
app.MapPost("/v1/users/{id}/plan_templates", (HttpContext ctx, string id) => CreateOwned(ctx, S.PlanTemplates, "user", id, "ptl-", true));
app.MapPost("/v1/orgs/{id}/plan_templates", (HttpContext ctx, string id) => CreateOwned(ctx, S.PlanTemplates, "organization", id, "ptl-", true));

// ---- generate-plan jobs (no solver: each result's plan is the requested bounds as one unit) ----
app.MapPost("/v1/jobs", async (HttpContext ctx) =>
{
    var body = await Body(ctx) as JsonObject;
    var prms = Json.Get(body, "params") as JsonObject;
    var ring = Ring(Json.Get(prms, "bounds"));
    if (ring == null || ring.Count < 3) return Results.BadRequest(new { message = "params.bounds must be a polygon with at least 3 points" });
    lock (S.Gate)
    {
        var orgId = (string)Json.Get(body, "orgId");
        if (orgId != null && !S.IsMember(Uid(ctx), orgId)) return Results.StatusCode(403);
        var job = new Job { Id = Store.NewId("job-"), UserId = Uid(ctx), OrgId = orgId, Request = (JsonObject)body.DeepClone() };
        S.Jobs[job.Id] = job;
        return Ok(JobJson(job), 201);
    }
});

app.MapGet("/v1/jobs/{id}", (HttpContext ctx, string id) =>
{
    lock (S.Gate)
    {
        if (!S.Jobs.TryGetValue(id, out var job) || job.UserId != Uid(ctx)) return NotFound();
        if (job.Status == "pending") { job.Status = "generatingUnitPlans"; job.Progress = 0.5; }
        else if (job.Status == "generatingUnitPlans") { job.Status = "succeeded"; job.Progress = 1.0; job.Results = MakeResults(job); }
        return Ok(JobJson(job));
    }
});

app.MapGet("/v1/jobs/{id}/results", (HttpContext ctx, string id, string ownerId, string visibility, int? limit, int? offset) =>
{
    lock (S.Gate)
    {
        if (!S.Jobs.TryGetValue(id, out var job) || job.UserId != Uid(ctx)) return NotFound();
        var rs = job.Results.Where(r => !string.IsNullOrEmpty(ownerId) ? (string)r["ownerId"] == ownerId : (string)r["visibility"] == (visibility ?? "public"));
        return Ok(Arr(rs.Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 16, 1, 256))));
    }
});

app.MapGet("/v1/jobs/{id}/results/{resultId}", (HttpContext ctx, string id, string resultId) =>
{
    lock (S.Gate)
    {
        if (!S.Jobs.TryGetValue(id, out var job) || job.UserId != Uid(ctx)) return NotFound();
        var r = job.Results.FirstOrDefault(x => (string)x["id"] == resultId);
        return r == null ? NotFound() : Ok(r.DeepClone());
    }
});

// ---- realtime: the server only sends; every open socket gets every event ----
app.Map("/realtime", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    sockets[ws] = new SemaphoreSlim(1, 1);
    var buf = new byte[4096];
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buf, ctx.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); break; }
        }
    }
    catch (Exception) { }
    finally { sockets.TryRemove(ws, out _); }
});

// ---- inference endpoint (https://inference.example/<endpoint>): images derived from the request, no model ----
app.MapPost("/{**endpoint}", async (HttpContext ctx, string endpoint) =>
{
    var body = await Body(ctx) as JsonObject;
    if (body == null || Json.Get(body, "prompt") == null) return Results.BadRequest(new { message = "prompt is required" });
    var n = (int?)Json.Get(body, "num_results_per_prompt") ?? 1;
    var images = new JsonArray();
    for (var i = 0; i < Math.Clamp(n, 0, 16); i++)
    {
        var seed = SHA256.HashData(Encoding.UTF8.GetBytes($"{endpoint}|{body["prompt"]}|{body["image"]}|{body["mask_image"]}|{body["num_inference_steps"]}|{body["guidance_scale"]}|{i}"));
        images.Add(Convert.ToBase64String(Png(4, 4, seed[0], seed[1], seed[2])));
    }
    return Ok(new JsonObject { ["generated_images"] = images });
}).RequireHost("inference.example");

app.Run();

// ---------------- helpers ----------------

static string FindCert(string dir)
{
    for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
    {
        if (File.Exists(Path.Combine(d.FullName, "ZensavoServer.csproj")))
            return File.Exists(Path.Combine(d.FullName, ".local", "server.pfx")) ? Path.Combine(d.FullName, ".local", "server.pfx") : null;
        var sub = Path.Combine(d.FullName, "stubs", "ZensavoServer", ".local", "server.pfx");
        if (File.Exists(sub)) return sub;
    }
    return null;
}

static string Bearer(HttpContext ctx)
{
    var h = ctx.Request.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
}

static string Uid(HttpContext ctx) => ctx.Items["uid"] as string;

// the client may send the header twice ("id, id")
static string ClientInstance(HttpContext ctx) =>
    ctx.Request.Headers["x-amz-meta-client-instance-id"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();

static Version Ver(string s)
{
    if (string.IsNullOrWhiteSpace(s) || !char.IsDigit(s[0])) return null;
    var parts = new string(s.TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray()).Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
    while (parts.Count < 2) parts.Add("0");
    return Version.TryParse(string.Join('.', parts.Take(4)), out var v) ? v : null;
}

static async Task<JsonNode> Body(HttpContext ctx)
{
    try { return JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
    catch (Exception) { return null; }
}

static IResult Ok(JsonNode n, int status = 200) => Results.Text(n.ToJsonString(Json.Opts), "application/json", Encoding.UTF8, status);
static IResult NotFound() => Results.Json(new { message = "Not found" }, statusCode: 404);
static JsonArray Arr(IEnumerable<JsonObject> items) => new(items.Select(i => (JsonNode)i.DeepClone()).ToArray());
static IEnumerable<JsonObject> Owned(List<JsonObject> list, string ownerType, string ownerId) =>
    list.Where(t => (string)t["ownerType"] == ownerType && (string)t["ownerId"] == ownerId);

JsonObject ProjectJson(JsonObject p, string exclude)
{
    var r = Json.Shape(p, null, exclude);
    var id = (string)p["id"];
    r["variants"] = Arr(S.Variants.Where(v => (string)v["projectId"] == id));
    return r;
}

async Task<IResult> CreateOwned(HttpContext ctx, List<JsonObject> list, string ownerType, string ownerId, string prefix, bool withAction)
{
    var body = await Body(ctx) as JsonObject;
    if (body == null || string.IsNullOrWhiteSpace((string)Json.Get(body, "name"))) return Results.BadRequest(new { message = "name is required" });
    JsonObject created;
    lock (S.Gate)
    {
        var uid = Uid(ctx);
        if (ownerType == "user" ? ownerId != uid : !S.IsMember(uid, ownerId)) return Results.StatusCode(403);
        created = (JsonObject)body.DeepClone();
        var id = (string)created["id"];
        if (id == null || list.Any(t => (string)t["id"] == id)) created["id"] = Store.NewId(prefix);
        created["ownerType"] = ownerType;
        created["ownerId"] = ownerId;
        list.Add(created);
        created = (JsonObject)created.DeepClone();
        if (withAction)
        {
            var a = new ActionRec { Id = Store.NewId("act-"), UserId = uid, ClientInstanceId = ClientInstance(ctx), Type = "createPlanTemplate", Status = "ready" };
            S.Actions[a.Id] = a;
            ctx.Response.Headers["x-zensavo-action-id"] = a.Id;
        }
    }
    return Ok(created, 201);
}

async Task Broadcast(JsonObject message)
{
    var bytes = Encoding.UTF8.GetBytes(message.ToJsonString(Json.Opts));
    foreach (var (ws, gate) in sockets.ToArray())
    {
        await gate.WaitAsync();
        try { if (ws.State == WebSocketState.Open) await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception) { sockets.TryRemove(ws, out _); }
        finally { gate.Release(); }
    }
}

static JsonObject JobJson(Job j) => new()
{
    ["id"] = j.Id, ["status"] = j.Status, ["progress"] = j.Progress, ["isTerminal"] = j.Status is "succeeded" or "failed",
    ["orgId"] = j.OrgId, ["resultCount"] = j.Results.Count,
};

// first ring of a polygon geometry, as [x,y] points without the closing repeat
static List<double[]> Ring(JsonNode polygon)
{
    var pts = (Json.Get(Json.Get(polygon as JsonObject, "polylines")?.AsArray().FirstOrDefault() as JsonObject, "points") as JsonArray)
        ?.Select(p => p is JsonArray a && a.Count >= 2 ? new[] { (double)a[0], (double)a[1] } : null).Where(p => p != null).ToList();
    if (pts != null && pts.Count > 1 && pts[0][0] == pts[^1][0] && pts[0][1] == pts[^1][1]) pts.RemoveAt(pts.Count - 1);
    return pts;
}

static List<JsonObject> MakeResults(Job job)
{
    var prms = Json.Get(job.Request, "params") as JsonObject;
    var bounds = Json.Get(prms, "bounds");
    var ring = Ring(bounds);
    double area2 = 0, perim = 0;
    for (var i = 0; i < ring.Count; i++)
    {
        var (a, b) = (ring[i], ring[(i + 1) % ring.Count]);
        area2 += a[0] * b[1] - b[0] * a[1];
        perim += Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2));
    }
    var areaM2 = Math.Abs(area2) / 2 / 1e6;
    var compact = perim > 0 ? 4 * Math.PI * Math.Abs(area2) / 2 / (perim * perim) : 0;
    var scopes = new List<(string owner, string visibility)> { (job.UserId, "private") };
    if (job.OrgId != null) scopes.Add((job.OrgId, "private"));
    if (((string)Json.Get(prms, "visibility") ?? "public") == "public") scopes.Add((null, "public"));
    var templateIds = Json.Get(prms, "templateIds")?.DeepClone();
    return scopes.Select((s, k) =>
    {
        var id = Store.NewId("res-");
        double Score(double x) => Math.Round(Math.Clamp(x, 0, 1), 3);
        return new JsonObject
        {
            ["id"] = id, ["jobId"] = job.Id, ["ownerId"] = s.owner, ["visibility"] = s.visibility,
            ["bedroomCount"] = Math.Max(1, (int)(areaM2 / 25)), ["bathroomCount"] = Math.Max(1, (int)(areaM2 / 60)),
            ["scores"] = new JsonObject
            {
                ["combinedScore"] = new JsonObject { ["planScore"] = Score((compact + Math.Min(1, areaM2 / 100)) / 2 - 0.01 * k) },
                ["adaptivityScore"] = new JsonObject { ["planScore"] = Score(compact) },
                ["daylightEfficiency"] = new JsonObject { ["planScore"] = Score(perim / 1000 / Math.Max(1, areaM2)) },
                ["spaceEfficiency"] = new JsonObject { ["planScore"] = Score(Math.Min(1, areaM2 / 100)) },
                ["co2Efficiency"] = new JsonObject { ["planScore"] = Score(1 - areaM2 / 1000) },
            },
            ["planTemplate"] = new JsonObject
            {
                ["id"] = "pt-" + id, ["type"] = "plan_template", ["name"] = $"Generated plan {areaM2:0.#} m2", ["templateIds"] = templateIds?.DeepClone(),
                ["bounds"] = bounds.DeepClone(),
                ["units"] = new JsonArray(new JsonObject { ["id"] = "u0", ["polygon"] = bounds.DeepClone() }),
                ["windows"] = new JsonArray(), ["balconies"] = new JsonArray(),
            },
        };
    }).ToList();
}

// A tiny RGB PNG of one colour.
static byte[] Png(int w, int h, byte r, byte g, byte b)
{
    var raw = new MemoryStream();
    for (var y = 0; y < h; y++) { raw.WriteByte(0); for (var x = 0; x < w; x++) { raw.WriteByte(r); raw.WriteByte(g); raw.WriteByte(b); } }
    var z = new MemoryStream();
    using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw.ToArray());
    var png = new MemoryStream();
    png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
    void Chunk(string type, byte[] data)
    {
        var t = Encoding.ASCII.GetBytes(type);
        png.Write(BE(data.Length)); png.Write(t); png.Write(data); png.Write(BE((int)Crc(t.Concat(data).ToArray())));
    }
    Chunk("IHDR", BE(w).Concat(BE(h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
    Chunk("IDAT", z.ToArray());
    Chunk("IEND", Array.Empty<byte>());
    return png.ToArray();
}

static byte[] BE(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

static uint Crc(byte[] data)
{
    var c = 0xFFFFFFFFu;
    foreach (var d in data)
    {
        c ^= d;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
    }
    return c ^ 0xFFFFFFFFu;
}
