// Stand-in for the account backend (Supabase: its auth and the RPC functions the launcher calls)
// and for the status page, answering from a data file (backend.json). Only what the launcher calls
// is here; the shop only reports an account's state, nothing is bought.
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrarix.Launcher.Stubs;

public sealed class BackendStub
{
    readonly object sync = new();
    readonly JObject data;
    readonly TimeSpan lifetime;
    readonly Dictionary<string, (JObject Account, DateTimeOffset Expires)> access = new();
    readonly Dictionary<string, JObject> refresh = new();

    BackendStub(JObject data)
    {
        this.data = data;
        lifetime = TimeSpan.FromSeconds((int?)data["token_lifetime_seconds"] ?? 3600);
    }

    /// <summary>Adds the auth, RPC and status routes, answering from <paramref name="dataFile"/> (read once; state then lives in memory).</summary>
    public static void Map(WebApplication app, string dataFile)
    {
        var stub = new BackendStub(JObject.Parse(File.ReadAllText(dataFile)));
        app.MapPost("/auth/v1/token", stub.Token);
        app.MapGet("/auth/v1/health", () => Json(200, new JObject { ["name"] = "auth-stand-in", ["description"] = "ok" }));
        app.MapPost("/rest/v1/rpc/{function}", stub.Rpc);
        app.MapGet("/api/status", () => Json(200, stub.data["status"] ?? new JObject()));
    }

    async Task<IResult> Token(HttpRequest request)
    {
        if (!KeyOk(request)) return Json(401, new JObject { ["message"] = "Invalid API key" });
        var body = await Body(request);
        lock (sync)
        {
            JObject? account;
            if (request.Query["grant_type"] == "password")
            {
                account = Accounts().FirstOrDefault(a => string.Equals((string?)a["email"], (string?)body["email"], StringComparison.OrdinalIgnoreCase)
                                                         && (string?)a["password"] == (string?)body["password"]);
                if (account == null) return AuthError("invalid_credentials", "Invalid login credentials");
                if ((bool?)account["confirmed"] != true) return AuthError("email_not_confirmed", "Email not confirmed");
            }
            else if (request.Query["grant_type"] == "refresh_token")
            {
                // Refresh tokens are used once: the old one is gone when the new one is issued.
                if (!refresh.Remove((string?)body["refresh_token"] ?? "", out account))
                    return AuthError("refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
            }
            else return AuthError("unsupported_grant_type", "Unsupported grant type");

            // Both tokens are random base64url strings in this stub, unlike Supabase auth, whose
            // access tokens are signed JWTs.
            string accessToken = NewToken(), refreshToken = NewToken();
            var expires = DateTimeOffset.UtcNow + lifetime;
            access[accessToken] = (account, expires);
            refresh[refreshToken] = account;
            return Json(200, new JObject
            {
                ["access_token"] = accessToken,
                ["token_type"] = "bearer",
                ["expires_in"] = (int)lifetime.TotalSeconds,
                ["expires_at"] = expires.ToUnixTimeSeconds(),
                ["refresh_token"] = refreshToken,
                ["user"] = new JObject { ["id"] = account["id"], ["email"] = account["email"] }
            });
        }
    }

    async Task<IResult> Rpc(string function, HttpRequest request)
    {
        if (!KeyOk(request)) return Json(401, new JObject { ["message"] = "Invalid API key" });
        var args = await Body(request);
        if (function == "bp_news_v1")
        {
            int limit = (int?)args["p_limit"] ?? 20;
            return Json(200, new JObject { ["items"] = new JArray((data["news"] as JArray ?? new JArray()).Take(Math.Max(0, limit))) });
        }
        if (function is not ("bp_friends_v1" or "bp_launcher_party_v1" or "bp_shop_client_v1" or "bp_auth_sso_handoff_v1"))
            return Json(404, new JObject { ["code"] = "PGRST202", ["message"] = "Could not find the function public." + function });

        string bearer = request.Headers.Authorization.ToString();
        lock (sync)
        {
            if (!bearer.StartsWith("Bearer ") || !access.TryGetValue(bearer[7..], out var session) || session.Expires < DateTimeOffset.UtcNow)
                return Json(401, new JObject { ["code"] = "PGRST301", ["message"] = "JWT expired or invalid" });
            var account = session.Account;
            string action = (string?)args["p_action"] ?? "";
            return (function, action) switch
            {
                ("bp_friends_v1", "list") => Json(200, new JObject { ["ok"] = true, ["friends"] = account["friends"] ?? new JArray(), ["counts"] = account["counts"] }),
                ("bp_launcher_party_v1", "state") => Party(account),
                ("bp_launcher_party_v1", "group_accept" or "room_prepare" or "decline") => Answer(account, action, (string?)args["p_command"]?["id"] ?? ""),
                ("bp_launcher_party_v1", "bye") => Json(200, new JObject { ["ok"] = true }),
                ("bp_shop_client_v1", "snapshot") => Json(200, new JObject { ["ok"] = true, ["state"] = account["shop"] ?? new JObject() }),
                ("bp_auth_sso_handoff_v1", "create_handoff_token") => Json(200, new JObject { ["ok"] = true, ["token"] = NewToken(), ["expires_in"] = args["p_ttl_seconds"] }),
                _ => Json(200, new JObject { ["ok"] = false, ["code"] = "unknown_action" })
            };
        }
    }

    /// <summary>Accepting, preparing or declining an invite drops it; a group accept must name a group invite, a room prepare a room invite.</summary>
    static IResult Answer(JObject account, string action, string id)
    {
        var invite = (account["invites"] as JArray)?.OfType<JObject>().FirstOrDefault(i => (string?)i["id"] == id);
        string? kind = (string?)invite?["kind"];
        if (invite == null || (action == "group_accept" && kind != "group") || (action == "room_prepare" && kind != "room"))
            return Json(200, new JObject { ["ok"] = false, ["code"] = "invite_not_found" });
        invite.Remove();
        return Party(account);
    }

    static IResult Party(JObject account) =>
        Json(200, new JObject { ["ok"] = true, ["state"] = new JObject { ["invites"] = account["invites"] ?? new JArray() } });

    static IResult AuthError(string code, string message) =>
        Json(400, new JObject { ["code"] = 400, ["error_code"] = code, ["msg"] = message });

    bool KeyOk(HttpRequest request) => request.Headers["apikey"] == (string?)data["publishable_key"];

    IEnumerable<JObject> Accounts() => (data["accounts"] as JArray)?.OfType<JObject>() ?? [];

    static async Task<JObject> Body(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        // A malformed body is read as an empty object in this stub, whereas the real services
        // answer such a request with a 400 error.
        try { return JObject.Parse(await reader.ReadToEndAsync()); }
        catch (JsonException) { return new JObject(); }
    }

    static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');

    static IResult Json(int status, JToken body) => Results.Text(body.ToString(Formatting.None), "application/json", null, status);
}
