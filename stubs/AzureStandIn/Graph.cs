// Plain stand-in for the cloud services used in development/tests, not the real thing.
// graph.microsoft.com (directoryObjects/getByIds) and graph.windows.net (Azure AD Graph 1.6 users,
// groups and group members, with $top / $skiptoken paging; $filter and $expand are ignored).
using System.Text.Json.Nodes;

namespace AzureStandIn;

static class Graph
{
    public static Resp HandleMsGraph(Req r)
    {
        if (!State.Authorized(r)) return MsError(401, "InvalidAuthenticationToken", "Access token is empty or was not issued by the stand-in.");
        var l = r.LSegs;
        if (r.Method == "POST" && l.Length == 3 && l[0] == "v1.0" && l[1] == "directoryobjects" && l[2] == "getbyids")
        {
            var body = r.Json;
            var ids = (body?["ids"] as JsonArray)?.Select(x => x?.ToString()).ToList() ?? new List<string>();
            var types = (body?["types"] as JsonArray)?.Select(x => x?.ToString().ToLowerInvariant().Replace("microsoft.graph.", "").TrimStart('#')).ToList();
            var found = new List<JsonNode>();
            foreach (var id in ids)
            {
                var u = State.D.Users.FirstOrDefault(x => State.Eq(x.ObjectId, id));
                var g = State.D.Groups.FirstOrDefault(x => State.Eq(x.ObjectId, id));
                if (u != null && (types == null || types.Contains("user")))
                    found.Add(new JsonObject
                    {
                        ["@odata.type"] = "#microsoft.graph.user", ["id"] = u.ObjectId, ["businessPhones"] = new JsonArray(),
                        ["displayName"] = u.DisplayName, ["givenName"] = u.GivenName, ["jobTitle"] = null, ["mail"] = u.Mail,
                        ["mobilePhone"] = null, ["officeLocation"] = null, ["preferredLanguage"] = null, ["surname"] = u.Surname,
                        ["userPrincipalName"] = u.Upn,
                    });
                else if (g != null && (types == null || types.Contains("group")))
                    found.Add(new JsonObject
                    {
                        ["@odata.type"] = "#microsoft.graph.group", ["id"] = g.ObjectId, ["deletedDateTime"] = null,
                        ["description"] = g.Description, ["displayName"] = g.DisplayName, ["groupTypes"] = new JsonArray(),
                        ["mail"] = null, ["mailEnabled"] = false, ["mailNickname"] = g.DisplayName.Replace(" ", ""), ["securityEnabled"] = true,
                    });
            }
            return Resp.Json(new JsonObject { ["@odata.context"] = "https://graph.microsoft.com/v1.0/$metadata#directoryObjects", ["value"] = new JsonArray(found.ToArray()) });
        }
        return Resp.NotFound();
    }

    static Resp MsError(int status, string code, string message) =>
        Resp.Json(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });

    public static Resp HandleAadGraph(Req r)
    {
        var s = r.Segs;
        var l = r.LSegs;
        if (r.Method != "GET" || l.Length < 2) return Resp.NotFound();
        if (!State.Authorized(r)) return AadError(401, "Authentication_MissingOrMalformed", "Access Token missing or malformed.");
        var tenant = s[0];
        if (!State.KnownTenant(tenant)) return AadError(400, "Directory_InvalidTenantName", $"Invalid domain name in the request url: {tenant}.");
        var meta = $"https://graph.windows.net/{tenant}/$metadata#directoryObjects";
        switch (l[1])
        {
            case "users" when l.Length == 2:
                return PagedList(r, "users", meta + "/Microsoft.DirectoryServices.User", State.D.Users.Select(UserJson));
            case "users" when l.Length == 3:
                var u = State.FindUser(s[2]);
                return u == null ? AadError(404, "Request_ResourceNotFound", $"Resource '{s[2]}' does not exist.") : Single(meta + "/Microsoft.DirectoryServices.User/@Element", UserJson(u));
            case "groups" when l.Length == 2:
                return PagedList(r, "groups", meta + "/Microsoft.DirectoryServices.Group", State.D.Groups.Select(GroupJson));
            case "groups" when l.Length is 3 or 4:
                var g = State.D.Groups.FirstOrDefault(x => State.Eq(x.ObjectId, s[2]));
                if (g == null) return AadError(404, "Request_ResourceNotFound", $"Resource '{s[2]}' does not exist.");
                if (l.Length == 3) return Single(meta + "/Microsoft.DirectoryServices.Group/@Element", GroupJson(g));
                if (l[3] == "members")
                    return PagedList(r, $"groups/{g.ObjectId}/members", meta, g.Members.Select(State.FindUser).Where(x => x != null).Select(UserJson));
                break;
        }
        return Resp.NotFound();
    }

    static Resp AadError(int status, string code, string message) => Resp.Json(status, new JsonObject
    {
        ["odata.error"] = new JsonObject { ["code"] = code, ["message"] = new JsonObject { ["lang"] = "en", ["value"] = message } },
    });

    static Resp Single(string meta, JsonObject o)
    {
        var r = new JsonObject { ["odata.metadata"] = meta };
        foreach (var kv in o.ToList()) { o.Remove(kv.Key); r[kv.Key] = kv.Value; }
        return Resp.Json(r);
    }

    /// <summary>$top (default 100) items from offset $skiptoken; "odata.nextLink" is relative to the tenant root.</summary>
    static Resp PagedList(Req r, string relPath, string meta, IEnumerable<JsonObject> items)
    {
        var all = items.ToList();
        var top = int.TryParse(r.Q("$top"), out var t) && t > 0 ? Math.Min(t, 999) : 100;
        var skip = int.TryParse(r.Q("$skiptoken"), out var sk) ? Math.Max(sk, 0) : 0;
        var o = new JsonObject { ["odata.metadata"] = meta, ["value"] = new JsonArray(all.Skip(skip).Take(top).Select(x => (JsonNode)x).ToArray()) };
        if (skip + top < all.Count)
            o["odata.nextLink"] = $"{relPath}?" + (r.Q("$top") != null ? $"$top={top}&" : "") + $"$skiptoken={skip + top}";
        return Resp.Json(o);
    }

    static JsonObject UserJson(User u) => new()
    {
        ["odata.type"] = "Microsoft.DirectoryServices.User", ["objectType"] = "User", ["objectId"] = u.ObjectId,
        ["deletionTimestamp"] = null, ["accountEnabled"] = true, ["displayName"] = u.DisplayName, ["givenName"] = u.GivenName,
        ["surname"] = u.Surname, ["mail"] = u.Mail, ["mailNickname"] = u.Upn.Split('@')[0], ["otherMails"] = new JsonArray(),
        ["proxyAddresses"] = new JsonArray(), ["userPrincipalName"] = u.Upn, ["userType"] = "Member",
    };

    static JsonObject GroupJson(Group g) => new()
    {
        ["odata.type"] = "Microsoft.DirectoryServices.Group", ["objectType"] = "Group", ["objectId"] = g.ObjectId,
        ["deletionTimestamp"] = null, ["description"] = g.Description, ["displayName"] = g.DisplayName, ["mail"] = null,
        ["mailEnabled"] = false, ["mailNickname"] = g.DisplayName.Replace(" ", ""), ["securityEnabled"] = true,
        ["proxyAddresses"] = new JsonArray(),
    };
}
