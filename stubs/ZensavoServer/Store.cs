// Stand-in for the product's backend, sign-in service, plan generator and inference endpoint (none can be had), written from the client's calls.
// Store: everything the server knows, in memory, loaded from seed.json. Callers lock Gate around reads and writes.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZensavoServer;

public class DataEntry { public JsonNode Doc; public int Rev = 1; }
public class AuthCode { public string Code, State, Challenge, RedirectUri, ClientId, UserId; public DateTime Expires; public bool Used; }
public class ActionRec { public string Id, VariantId, ClientInstanceId, UserId, Type, Status = "awaitingUpload"; public JsonNode Payload; public List<string> ChangedPaths = new(); }
public class Job { public string Id, UserId, OrgId, Status = "pending"; public double Progress; public JsonObject Request; public List<JsonObject> Results = new(); }

public class Store
{
    public readonly object Gate = new();
    public string MinPluginVersion;
    public List<JsonObject> Users, Orgs, Memberships, Projects, Variants, PlanObjectTemplates, PlanTemplates;
    public Dictionary<string, Dictionary<string, DataEntry>> Data = new();   // variantId -> data path -> document
    public Dictionary<string, AuthCode> Codes = new();                         // code -> pending sign-in
    public Dictionary<string, string> StateCodes = new();                      // state -> approved code
    public Dictionary<string, (string UserId, DateTime Expires)> AccessTokens = new();
    public Dictionary<string, string> RefreshTokens = new();                   // refresh token -> user id
    public Dictionary<string, ActionRec> Actions = new();
    public Dictionary<string, Job> Jobs = new();

    // Type tags for documents created by an action when the variant had none yet (VariantDataConverter's names).
    static readonly Dictionary<string, string> PathTypes = new()
    {
        ["inputs/building_mass"] = "array<mesh>", ["inputs/context"] = "context", ["inputs/groups"] = "array<input_group>",
        ["inputs/site_boundary"] = "site_boundary", ["inputs/plan_templates"] = "array<plan_template>",
        ["inputs/story_containers"] = "array<story_container>", ["inputs/outer_wall_width"] = "outer_wall_width",
    };

    public Store(string seedPath)
    {
        var seed = JsonNode.Parse(File.ReadAllText(seedPath)).AsObject();
        List<JsonObject> List(string k) => seed[k]?.AsArray().Select(n => n.DeepClone().AsObject()).ToList() ?? new();
        MinPluginVersion = Environment.GetEnvironmentVariable("ZENSAVO_MIN_PLUGIN_VERSION") ?? (string)seed["minPluginVersion"];
        Users = List("users"); Orgs = List("organizations"); Memberships = List("memberships"); Projects = List("projects");
        Variants = List("variants"); PlanObjectTemplates = List("planObjectTemplates"); PlanTemplates = List("planTemplates");
        foreach (var v in Variants)
        {
            var docs = new Dictionary<string, DataEntry>();
            if (v["data"] is JsonObject d)
                foreach (var kv in d) docs[kv.Key] = new DataEntry { Doc = kv.Value.DeepClone() };
            v.Remove("data");
            Data[(string)v["id"]] = docs;
        }
    }

    public static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];
    public static string RandomToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    public static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string S256(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    public JsonObject User(string id) => Users.FirstOrDefault(u => (string)u["id"] == id);
    public JsonObject Variant(string id) => Variants.FirstOrDefault(v => (string)v["id"] == id);
    public JsonObject Project(string id) => Projects.FirstOrDefault(p => (string)p["id"] == id);
    public bool IsMember(string userId, string orgId) => Memberships.Any(m => (string)m["userId"] == userId && (string)m["organizationId"] == orgId);
    public bool CanSeeProject(string userId, JsonObject p) => p != null &&
        ((string)p["ownerType"] == "user" ? (string)p["ownerId"] == userId : IsMember(userId, (string)p["ownerId"]));
    public bool CanSeeVariant(string userId, JsonObject v) => v != null && CanSeeProject(userId, Project((string)v["projectId"]));
    public bool CanSeeOwned(string userId, JsonObject o) =>
        (string)o["ownerType"] == "user" ? (string)o["ownerId"] == userId : IsMember(userId, (string)o["ownerId"]);

    public string UserForToken(string token)
    {
        if (token != null && AccessTokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow) return t.UserId;
        return null;
    }

    /// <summary>Issues an access token (and, when asked, a refresh token) in the token endpoint's shape.</summary>
    public JsonObject IssueTokens(string userId, string refreshToken)
    {
        var access = RandomToken();
        AccessTokens[access] = (userId, DateTime.UtcNow.AddSeconds(3600));
        if (refreshToken == null) { refreshToken = RandomToken(); RefreshTokens[refreshToken] = userId; }
        var u = User(userId);
        var claims = new JsonObject { ["sub"] = userId, ["email"] = (string)u["email"], ["cognito:username"] = (string)u["username"] };
        // Unlike Amazon Cognito, whose id tokens are signed with RS256, this stub builds an
        // unsigned token: a header with alg none, the claims as base64url, and an empty signature
        // after the last dot.
        var idToken = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}")) + "." + Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString(Json.Opts))) + ".";
        return new JsonObject { ["access_token"] = access, ["refresh_token"] = refreshToken, ["id_token"] = idToken, ["token_type"] = "Bearer", ["expires_in"] = 3600 };
    }

    // ---- variant data ----

    public JsonObject Manifest(string variantId)
    {
        var meta = new JsonObject();
        foreach (var kv in Data[variantId].OrderBy(k => k.Key))
            meta[kv.Key] = new JsonObject { ["filePath"] = FilePath(kv.Key, kv.Value.Rev) };
        return new JsonObject { ["engine"] = new JsonObject(), ["data"] = new JsonObject { ["metadata"] = meta } };
    }

    /// <summary>Relative file name of a data document; it changes with each revision, so client-side URL caches never serve stale data.</summary>
    public static string FilePath(string path, int rev) => $"{path}.{rev}.json";

    public JsonObject Metadata(string variantId, IEnumerable<string> paths)
    {
        var meta = new JsonObject();
        foreach (var p in paths.Distinct())
            if (Data[variantId].TryGetValue(p, out var e)) meta[p] = new JsonObject { ["filePath"] = FilePath(p, e.Rev) };
        return meta;
    }

    void SetValue(string variantId, string path, JsonNode value, List<string> changed)
    {
        if (value == null) return;
        var docs = Data[variantId];
        if (!docs.TryGetValue(path, out var e))
            docs[path] = e = new DataEntry { Doc = new JsonObject { ["type"] = PathTypes.GetValueOrDefault(path, path), ["value"] = null, ["version"] = "1" }, Rev = 0 };
        e.Doc["value"] = value.DeepClone();
        e.Rev++;
        changed.Add(path);
    }

    JsonNode Value(string variantId, string path) => Data[variantId].TryGetValue(path, out var e) ? e.Doc["value"] : null;

    void Touch(string variantId, string path, List<string> changed) { Data[variantId][path].Rev++; changed.Add(path); }

    /// <summary>
    /// Applies an uploaded action to the variant's stored documents and returns the changed paths.
    /// Inputs are replaced or edited; outputs are the planning service's work and stay as stored
    /// (except the building name, which is user data). Other action types are only recorded.
    /// </summary>
    public List<string> Apply(string variantId, string type, JsonObject payload)
    {
        var changed = new List<string>();
        if (payload == null) return changed;
        JsonNode P(string name) => Json.Get(payload, name);
        switch (type)
        {
            case "updateBuildingMass": SetValue(variantId, "inputs/building_mass", P("buildingMass"), changed); break;
            case "updateContext": SetValue(variantId, "inputs/context", P("context"), changed); break;
            case "updateInputGroups": SetValue(variantId, "inputs/groups", P("groups"), changed); break;
            case "updateSiteBoundary": SetValue(variantId, "inputs/site_boundary", P("siteBoundary"), changed); break;
            case "updateBuildingMassAndGroups":
                SetValue(variantId, "inputs/groups", P("groups"), changed);
                SetValue(variantId, "inputs/building_mass", P("buildingMass"), changed);
                break;
            case "updatePlanTemplates":
                if (P("planTemplates") is JsonArray incoming)
                {
                    var list = (Value(variantId, "inputs/plan_templates") as JsonArray)?.DeepClone().AsArray() ?? new JsonArray();
                    foreach (var t in incoming.OfType<JsonObject>())
                    {
                        var id = (string)Json.Get(t, "id");
                        var i = -1;
                        for (var k = 0; k < list.Count && id != null; k++) if ((string)list[k]?["id"] == id) { i = k; break; }
                        if (i >= 0) list[i] = t.DeepClone(); else list.Add(t.DeepClone());
                    }
                    SetValue(variantId, "inputs/plan_templates", list, changed);
                }
                break;
            case "updateStoryOuterWallWidth":
                if (P("storyIds") is JsonArray storyIds && P("outerWallWidth") is JsonValue width)
                {
                    var stories = Value(variantId, "outputs/stories") as JsonArray;
                    var containers = (Value(variantId, "inputs/story_containers") as JsonObject)?.DeepClone().AsObject() ?? new JsonObject { ["groups"] = new JsonObject() };
                    var groups = containers["groups"] as JsonObject ?? new JsonObject();
                    containers["groups"] = groups;
                    foreach (var sid in storyIds.Select(s => (string)s))
                    {
                        var pcId = (string)stories?.OfType<JsonObject>().FirstOrDefault(s => (string)s["id"] == sid)?["planContainerId"];
                        if (pcId == null) continue;
                        var c = groups.Select(g => g.Value).OfType<JsonArray>().SelectMany(a => a.OfType<JsonObject>()).FirstOrDefault(x => (string)x["id"] == pcId);
                        if (c == null)
                        {
                            if (groups.Count == 0) groups["default"] = new JsonArray();
                            c = new JsonObject { ["id"] = pcId };
                            groups.First().Value.AsArray().Add(c);
                        }
                        c["outerWallWidth"] = (double)width;
                    }
                    SetValue(variantId, "inputs/story_containers", containers, changed);
                }
                else goto case "updateOuterWallWidth";
                break;
            case "updateOuterWallWidth":
            case "main_inputs":
                if (P("outerWallWidth") is JsonValue w)
                    SetValue(variantId, "inputs/outer_wall_width", new JsonObject { ["site"] = new JsonObject { ["default"] = (double)w } }, changed);
                break;
            case "updateBuildingName":
                if (Value(variantId, "outputs/buildings") is JsonArray buildings
                    && buildings.OfType<JsonObject>().FirstOrDefault(b => (string)b["id"] == (string)P("buildingId")) is JsonObject b)
                {
                    b["name"] = (string)P("name");
                    Touch(variantId, "outputs/buildings", changed);
                }
                break;
        }
        return changed;
    }
}

public static class Json
{
    /// <summary>Plain output: "array<mesh>" stays as written instead of "\u003C" escapes.</summary>
    public static readonly System.Text.Json.JsonSerializerOptions Opts = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Case-insensitive member lookup (the client's models are camelCase, but not all of them are known here).</summary>
    public static JsonNode Get(JsonObject o, string name) =>
        o == null ? null : o.TryGetPropertyValue(name, out var v) ? v : o.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Copy of o with only the fields in select (if given) and without those in exclude.</summary>
    public static JsonObject Shape(JsonObject o, string select, string exclude, params string[] hidden)
    {
        var keep = string.IsNullOrEmpty(select) ? null : select.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        var drop = (exclude ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Concat(hidden).ToHashSet();
        var r = new JsonObject();
        foreach (var kv in o)
            if ((keep == null || keep.Contains(kv.Key)) && !drop.Contains(kv.Key)) r[kv.Key] = kv.Value?.DeepClone();
        return r;
    }

    public static bool HasAnyTag(JsonObject o, string tags)
    {
        var wanted = (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (wanted.Length == 0) return true;
        var have = (o["tags"] as JsonArray)?.Select(t => (string)t).ToHashSet() ?? new HashSet<string>();
        return wanted.Any(have.Contains);
    }
}
