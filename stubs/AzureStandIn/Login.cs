// Plain stand-in for the cloud services used in development/tests, not the real thing.
// login.microsoftonline.com: client-credential tokens, ADAL instance discovery, OpenID Connect
// metadata and keys, a sign-in page that posts back an id_token, and logout.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AzureStandIn;

static class Login
{
    const string Host = "https://login.microsoftonline.com";
    static string Issuer => $"https://sts.windows.net/{State.D.TenantId}/";

    public static Resp Handle(Req r)
    {
        var s = r.Segs;
        var l = r.LSegs;
        if (l.Length >= 2 && l[^2] == "discovery" && l[^1] == "instance") return Discovery(r);
        if (l.Length < 2) return Resp.NotFound();
        var tenant = s[0];
        // Treat the v2.0 forms like the v1 ones: /{t}/v2.0/.well-known/..., /{t}/oauth2/v2.0/..., /{t}/discovery/v2.0/keys
        var rest = string.Join("/", l.Skip(1).Where(x => x != "v2.0"));
        if (!State.KnownTenant(tenant))
            return rest is "oauth2/authorize"
                ? Page("Sign-in error", $"<p class=err>AADSTS90002: Tenant '{E(tenant)}' not found.</p>", 400)
                : AadError(400, "invalid_tenant", 90002, $"Tenant '{tenant}' not found.");
        switch (rest)
        {
            case ".well-known/openid-configuration" when r.Method == "GET": return Resp.Json(Metadata(tenant));
            case "discovery/keys" when r.Method == "GET": return Resp.Json(Certs.Jwks());
            case "oauth2/token" when r.Method == "POST": return Token(r);
            case "oauth2/authorize" when r.Method is "GET" or "POST": return Authorize(r, tenant);
            case "oauth2/logout" when r.Method is "GET" or "POST":
                var back = r.Q("post_logout_redirect_uri") ?? (r.Method == "POST" ? r.Form.GetValueOrDefault("post_logout_redirect_uri") : null);
                return string.IsNullOrEmpty(back) ? Page("Signed out", "<p>You have signed out of the stand-in.</p>") : Resp.Redirect(back);
        }
        return Resp.NotFound();
    }

    static Resp Discovery(Req r)
    {
        var tenant = "common";
        if (Uri.TryCreate(r.Q("authorization_endpoint") ?? "", UriKind.Absolute, out var u) && u.Segments.Length > 1)
            tenant = u.Segments[1].Trim('/');
        return Resp.Json(new JsonObject
        {
            ["tenant_discovery_endpoint"] = $"{Host}/{tenant}/.well-known/openid-configuration",
            ["api-version"] = "1.1",
            ["metadata"] = new JsonArray(new JsonObject
            {
                ["preferred_network"] = "login.microsoftonline.com",
                ["preferred_cache"] = "login.windows.net",
                ["aliases"] = new JsonArray("login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net"),
            }),
        });
    }

    static JsonObject Metadata(string tenant) => new()
    {
        ["issuer"] = Issuer,
        ["authorization_endpoint"] = $"{Host}/{tenant}/oauth2/authorize",
        ["token_endpoint"] = $"{Host}/{tenant}/oauth2/token",
        ["token_endpoint_auth_methods_supported"] = new JsonArray("client_secret_post", "client_secret_basic"),
        ["jwks_uri"] = $"{Host}/{tenant}/discovery/keys",
        ["end_session_endpoint"] = $"{Host}/{tenant}/oauth2/logout",
        ["response_modes_supported"] = new JsonArray("query", "fragment", "form_post"),
        ["response_types_supported"] = new JsonArray("id_token"),
        ["subject_types_supported"] = new JsonArray("pairwise"),
        ["scopes_supported"] = new JsonArray("openid"),
        ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
        ["claims_supported"] = new JsonArray("sub", "iss", "aud", "exp", "iat", "nbf", "nonce", "oid", "tid", "upn", "unique_name",
            "name", "given_name", "family_name", "email", "groups"),
        ["http_logout_supported"] = true,
        ["frontchannel_logout_supported"] = true,
        ["tenant_region_scope"] = "EU",
        ["cloud_instance_name"] = "microsoftonline.com",
        ["cloud_graph_host_name"] = "graph.windows.net",
        ["msgraph_host"] = "graph.microsoft.com",
    };

    static Resp AadError(int status, string error, int code, string text) => Resp.Json(status, new JsonObject
    {
        ["error"] = error,
        ["error_description"] = $"AADSTS{code}: {text}",
        ["error_codes"] = new JsonArray(code),
        ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'"),
        ["trace_id"] = Guid.NewGuid().ToString(),
        ["correlation_id"] = Guid.NewGuid().ToString(),
    });

    static Resp Token(Req r)
    {
        var f = r.Form;
        string clientId = f.GetValueOrDefault("client_id"), secret = f.GetValueOrDefault("client_secret");
        var basic = r.H("Authorization");
        if (clientId == null && basic != null && basic.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic.Substring(6).Trim())).Split(':', 2);
            clientId = WebUtility.UrlDecode(pair[0]);
            secret = pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : null;
        }
        if (f.GetValueOrDefault("grant_type") != "client_credentials")
            return AadError(400, "unsupported_grant_type", 70003, "The app requested an unsupported grant type; the stand-in only issues client_credentials tokens.");
        var app = State.D.Apps.FirstOrDefault(a => State.Eq(a.ClientId, clientId));
        if (app == null)
            return AadError(401, "unauthorized_client", 700016, $"Application with identifier '{clientId}' was not found in the directory.");
        if (app.Secret != secret)
            return AadError(401, "invalid_client", 7000215, "Invalid client secret provided.");
        var resource = f.GetValueOrDefault("resource");
        if (string.IsNullOrEmpty(resource))
            return AadError(400, "invalid_request", 900144, "The request body must contain the following parameter: 'resource'.");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var token = State.NewSecret("standin");
        State.Tokens[token] = new IssuedToken { ClientId = app.ClientId, Resource = resource, ExpiresOn = now + 3599 };
        return Resp.Json(new JsonObject
        {
            ["token_type"] = "Bearer",
            ["expires_in"] = "3599",
            ["ext_expires_in"] = "3599",
            ["expires_on"] = (now + 3599).ToString(),
            ["not_before"] = now.ToString(),
            ["resource"] = resource,
            ["access_token"] = token,
        });
    }

    /// <summary>GET shows the user choice (or answers at once for a known login_hint); POST signs the chosen user in.</summary>
    static Resp Authorize(Req r, string tenant)
    {
        var p = new Dictionary<string, string>(r.QueryAll, StringComparer.OrdinalIgnoreCase);
        if (r.Method == "POST") foreach (var kv in r.Form) p[kv.Key] = kv.Value;
        var app = State.D.Apps.FirstOrDefault(a => State.Eq(a.ClientId, p.GetValueOrDefault("client_id")));
        if (app == null)
            return Page("Sign-in error", $"<p class=err>AADSTS700016: Application with identifier '{E(p.GetValueOrDefault("client_id"))}' was not found.</p>", 400);
        if (string.IsNullOrEmpty(p.GetValueOrDefault("redirect_uri")))
            return Page("Sign-in error", "<p class=err>AADSTS900144: The request must contain the parameter 'redirect_uri'.</p>", 400);
        if (!(p.GetValueOrDefault("response_type") ?? "").Split(' ').Contains("id_token"))
            return Page("Sign-in error", "<p class=err>AADSTS700054: The stand-in only answers response_type=id_token.</p>", 400);

        var upn = p.GetValueOrDefault("login_hint");
        if (string.IsNullOrWhiteSpace(upn)) upn = p.GetValueOrDefault("upn");
        if (string.IsNullOrWhiteSpace(upn))
            return ChoosePage(r, tenant, p, null);
        var user = State.FindUser(upn.Trim());
        if (user == null)
            return ChoosePage(r, tenant, p, $"AADSTS50034: The user account '{upn}' does not exist in the directory.");

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new JsonObject
        {
            ["aud"] = app.ClientId, ["iss"] = Issuer, ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
            ["amr"] = new JsonArray("pwd"),
            ["family_name"] = user.Surname, ["given_name"] = user.GivenName, ["name"] = user.DisplayName,
            ["email"] = user.Mail ?? user.Upn,
            ["groups"] = new JsonArray(user.Groups.Select(g => (JsonNode)g).ToArray()),
            ["oid"] = user.ObjectId,
            ["sub"] = Certs.B64Url(SHA256.HashData(Encoding.UTF8.GetBytes(user.ObjectId + "|" + app.ClientId))).Substring(0, 43),
            ["tid"] = State.D.TenantId, ["unique_name"] = user.Upn, ["upn"] = user.Upn, ["ver"] = "1.0",
        };
        if (p.GetValueOrDefault("nonce") is string nonce) claims["nonce"] = nonce;
        var fields = $"<input type=\"hidden\" name=\"id_token\" value=\"{E(Certs.Jwt(claims))}\"/>";
        if (p.GetValueOrDefault("state") is string st) fields += $"<input type=\"hidden\" name=\"state\" value=\"{E(st)}\"/>";
        return Resp.Html(200, "<html><head><title>Working...</title></head><body onload=\"document.forms[0].submit()\">" +
                              $"<form method=\"post\" action=\"{E(p["redirect_uri"])}\">{fields}" +
                              "<noscript><p>Script is disabled. Click Submit to continue.</p><input type=\"submit\" value=\"Submit\"/></noscript>" +
                              "</form></body></html>");
    }

    static Resp ChoosePage(Req r, string tenant, Dictionary<string, string> p, string error)
    {
        var sb = new StringBuilder();
        if (error != null) sb.Append($"<p class=err>{E(error)}</p>");
        sb.Append($"<form method=\"post\" action=\"/{E(tenant)}/oauth2/authorize\">");
        foreach (var kv in p.Where(kv => kv.Key is not ("login_hint" or "upn")))
            sb.Append($"<input type=\"hidden\" name=\"{E(kv.Key)}\" value=\"{E(kv.Value)}\"/>");
        sb.Append("<p>Choose a user of the stand-in directory:</p>");
        foreach (var u in State.D.Users)
            sb.Append($"<p><button type=\"submit\" name=\"login_hint\" value=\"{E(u.Upn)}\">{E(u.DisplayName)} ({E(u.Upn)})</button></p>");
        sb.Append("<p>or type a user name: <input type=\"text\" name=\"upn\" placeholder=\"someone@" + E(State.D.TenantDomain) + "\"/> " +
                  "<button type=\"submit\">Sign in</button></p></form>");
        return Page("Sign in (stand-in)", sb.ToString(), error == null ? 200 : 400);
    }

    static Resp Page(string title, string body, int status = 200) =>
        Resp.Html(status, $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{E(title)}</title>" +
                          "<style>body{font-family:sans-serif;margin:2em}.err{color:#b00}</style></head><body>" +
                          $"<h1>{E(title)}</h1><p><small>AzureStandIn: a plain stand-in for the directory sign-in, not the real thing.</small></p>{body}</body></html>");

    static string E(string s) => WebUtility.HtmlEncode(s ?? "");
}
