// Stand-in for Microsoft's sign-in (login.microsoftonline.com), which GraphAuth signs Microsoft 365 /
// Outlook.com accounts in through, with MSAL and the system browser. It serves what MSAL asks for: instance
// discovery, the authorize page (a form that posts the code straight back to MSAL's loopback redirect, as
// if the person had signed in), and the token endpoint for the authorization_code and refresh_token grants,
// plus the password grant so a script can have a token for a user (README). Who signs in is the login
// hint, or else the user the stand-in was started with (--user, default user@example.test); nobody is
// asked for a password. A client ID that isn't a GUID is refused as Microsoft refuses an unregistered
// app (AADSTS700016); a refresh for a scope the user hasn't consented to as Microsoft does (AADSTS65001),
// which the authorize page then grants. Tokens are unsigned JWTs; the access token stands for its user,
// the same on every refresh, and Graph.cs reads who it is from it.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ThreadWeaver.Stubs;

public static class SignIn
{
    private const string Tenant = "7d3c5a2e-1b4f-4c6d-9e8a-0f1b2c3d4e5f";
    private static readonly string[] Reserved = { "openid", "profile", "offline_access" };
    private static readonly Dictionary<string, (string Client, string User)> Codes = new(), RefreshTokens = new();
    private static readonly Dictionary<(string Client, string User), HashSet<string>> Consented = new();

    public static void Map(WebApplication app, string defaultUser)
    {
        app.MapGet("/common/discovery/instance", () => Results.Json(new JsonObject
        {
            ["tenant_discovery_endpoint"] = "https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration",
            ["api-version"] = "1.1",
            ["metadata"] = new JsonArray(new JsonObject
            {
                ["preferred_network"] = "login.microsoftonline.com", ["preferred_cache"] = "login.windows.net",
                ["aliases"] = new JsonArray("login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net"),
            }),
        }));
        app.MapGet("/{tenant}/oauth2/v2.0/authorize", (HttpRequest r) => Authorize(r.Query, defaultUser));
        app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest r) => Token(await r.ReadFormAsync()));
    }

    /// <summary>The user Graph.cs serves for a bearer token the stand-in issued, or null for any other.</summary>
    public static (string Name, string Address)? UserOf(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var claims = JsonNode.Parse(Convert.FromBase64String(Pad(parts[1].Replace('-', '+').Replace('_', '/'))));
            return claims?["upn"]?.GetValue<string>() is { } upn ? (claims["name"]!.GetValue<string>(), upn) : null;
        }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }

    private static IResult Authorize(IQueryCollection q, string defaultUser)
    {
        string client = q["client_id"].ToString(), user = q["login_hint"].ToString();
        if (user.Length == 0) user = defaultUser;
        var answer = new Dictionary<string, string> { ["state"] = q["state"].ToString() };
        if (!Guid.TryParse(client, out _))
        {
            answer["error"] = "unauthorized_client";
            answer["error_description"] = "AADSTS700016: Application with identifier '" + client + "' was not found in the directory 'Microsoft Accounts'.";
        }
        else
        {
            var code = Guid.NewGuid().ToString("N");
            lock (Codes)
            {
                Grant(Codes[code] = (client, user.ToLowerInvariant()), Scopes(q["scope"]));
            }
            answer["code"] = code;
            answer["client_info"] = Base64Url(new JsonObject { ["uid"] = Oid(user), ["utid"] = Tenant });
        }
        var form = new StringBuilder("<!DOCTYPE html><html><body onload=\"document.forms[0].submit()\">")
            .Append("<form method=\"post\" action=\"").Append(WebUtility.HtmlEncode(q["redirect_uri"].ToString())).Append("\">\n");
        foreach (var (name, value) in answer)
            form.Append("<input type=\"hidden\" name=\"").Append(name).Append("\" value=\"").Append(WebUtility.HtmlEncode(value)).Append("\">\n");
        return Results.Content(form.Append("</form></body></html>").ToString(), "text/html");
    }

    private static IResult Token(IFormCollection f)
    {
        string client = f["client_id"].ToString(), grant = f["grant_type"].ToString();
        var asked = Scopes(f["scope"]);
        (string Client, string User) who;
        string refreshToken;
        lock (Codes)
        {
            if (grant == "authorization_code" && Codes.Remove(f["code"].ToString(), out var fromCode) && fromCode.Client == client)
                who = fromCode;
            else if (grant == "refresh_token" && RefreshTokens.TryGetValue(f["refresh_token"].ToString(), out var fromRefresh) && fromRefresh.Client == client)
            {
                who = fromRefresh;
                if (!asked.IsSubsetOf(Consented[who]))
                    return Error("invalid_grant", "AADSTS65001: The user or administrator has not consented to use the application.", "consent_required");
            }
            else if (grant == "password" && Guid.TryParse(client, out _) && f["username"].ToString() is { Length: > 0 } user)
                Grant(who = (client, user.ToLowerInvariant()), asked);
            else
                return Error("invalid_grant", "AADSTS70000: The provided grant is invalid or has expired.", null);
            RefreshTokens[refreshToken = Guid.NewGuid().ToString("N")] = who;
        }
        var name = NameOf(who.User);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Results.Json(new JsonObject
        {
            ["token_type"] = "Bearer",
            ["scope"] = f["scope"].ToString(),
            ["expires_in"] = 3600,
            ["ext_expires_in"] = 3600,
            ["access_token"] = Jwt(new JsonObject { ["aud"] = "https://graph.microsoft.com", ["tid"] = Tenant, ["oid"] = Oid(who.User), ["upn"] = who.User, ["name"] = name }),
            ["refresh_token"] = refreshToken,
            ["id_token"] = Jwt(new JsonObject
            {
                ["aud"] = client, ["iss"] = "https://login.microsoftonline.com/" + Tenant + "/v2.0", ["tid"] = Tenant, ["oid"] = Oid(who.User),
                ["preferred_username"] = who.User, ["name"] = name, ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600, ["ver"] = "2.0",
            }),
            ["client_info"] = Base64Url(new JsonObject { ["uid"] = Oid(who.User), ["utid"] = Tenant }),
        });
    }

    private static void Grant((string Client, string User) who, HashSet<string> scopes)
    {
        if (!Consented.TryGetValue(who, out var granted)) Consented[who] = granted = new(StringComparer.OrdinalIgnoreCase);
        granted.UnionWith(scopes);
    }

    private static HashSet<string> Scopes(string? scope) =>
        (scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Except(Reserved).ToHashSet(StringComparer.OrdinalIgnoreCase);

    // The same object id for the same address, so a user signing in again is the same account.
    private static string Oid(string user) =>
        new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(user.ToLowerInvariant()))).ToString();

    // "ann.lee@example.test" is "Ann Lee".
    private static string NameOf(string user) => string.Join(' ', user.Split('@')[0].Split('.', '_', '-')
        .Where(w => w.Length > 0).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    private static IResult Error(string error, string description, string? suberror) =>
        Results.Json(new { error, error_description = description, suberror }, statusCode: 400);

    private static string Jwt(JsonObject claims) => Base64Url(new JsonObject { ["typ"] = "JWT", ["alg"] = "none" }) + "." + Base64Url(claims) + ".";

    private static string Base64Url(JsonNode json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Pad(string s) => s + new string('=', (4 - s.Length % 4) % 4);
}
