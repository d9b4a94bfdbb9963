// Plain stand-in for the cloud services used in development/tests, not the real thing.
// rdbroker.wvd.microsoft.com: the WVD v1 ("Fall update") RdsManagement reads, with the broker's
// PageSize / LastEntry / SortField / IsDescending / InitialSkip paging.
using System.Text.Json.Nodes;

namespace AzureStandIn;

static class Broker
{
    public static Resp Handle(Req r)
    {
        if (!State.Authorized(r)) return Error(401, "UnauthorizedAccess", "The bearer token is missing or was not issued by the stand-in.");
        var s = r.Segs;
        var l = r.LSegs;
        if (r.Method != "GET" || l.Length < 4 || l[0] != "rdsmanagement" || l[1] != "v1" || l[2] != "tenantgroups") return Resp.NotFound();
        var tg = State.D.WvdV1.FirstOrDefault(g => State.Eq(g.Name, s[3]));
        if (tg == null) return Error(404, "TenantGroupNotFound", $"Tenant group '{s[3]}' not found.");
        if (l.Length == 4) return Resp.Json(TenantGroupJson(tg));
        if (l[4] != "tenants") return Resp.NotFound();
        if (l.Length == 5) return Page(r, tg.Tenants.Select(t => TenantJson(tg, t)), "TenantName");

        var tenant = tg.Tenants.FirstOrDefault(t => State.Eq(t.Name, s[5]));
        if (tenant == null) return Error(404, "TenantNotFound", $"Tenant '{s[5]}' not found.");
        if (l.Length == 6) return Resp.Json(TenantJson(tg, tenant));
        if (l[6] != "hostpools") return Resp.NotFound();
        if (l.Length == 7) return Page(r, tenant.HostPools.Select(p => PoolJson(tg, tenant, p)), "HostPoolName");

        var pool = tenant.HostPools.FirstOrDefault(p => State.Eq(p.Name, s[7]));
        if (pool == null) return Error(404, "HostPoolNotFound", $"Host pool '{s[7]}' not found.");
        if (l.Length == 8) return Resp.Json(PoolJson(tg, tenant, pool));
        switch (l[8])
        {
            case "sessionhosts" when l.Length == 9:
                return Page(r, pool.SessionHosts.Select(h => HostJson(tg, tenant, pool, h)), "SessionHostName");
            case "sessionhosts" when l.Length == 10:
                var host = pool.SessionHosts.FirstOrDefault(h => State.Eq(h.Name, s[9]));
                return host == null ? Error(404, "SessionHostNotFound", $"Session host '{s[9]}' not found.") : Resp.Json(HostJson(tg, tenant, pool, host));
            case "sessions" when l.Length == 9:
                return Page(r, pool.SessionHosts.SelectMany(h => Sessions(tg, tenant, pool, h)), "UserPrincipalName");
            case "appgroups" when l.Length == 9:
                // App groups always come back as an empty list here, whereas the real broker lists
                // the host pool's app groups.
                return Page(r, Enumerable.Empty<JsonObject>(), "AppGroupName");
        }
        return Resp.NotFound();
    }

    static Resp Error(int status, string code, string message) =>
        Resp.Json(status, new JsonObject { ["ErrorCode"] = code, ["Message"] = message });

    /// <summary>Sorts by SortField (JSON name with a lower-case first letter), keeps entries strictly after
    /// LastEntry, skips InitialSkip and returns at most PageSize entries as a JSON array.</summary>
    static Resp Page(Req r, IEnumerable<JsonObject> items, string defaultSort)
    {
        var sort = r.Q("SortField");
        if (string.IsNullOrEmpty(sort)) sort = defaultSort;
        var key = char.ToLowerInvariant(sort[0]) + sort.Substring(1);
        var desc = State.Eq(r.Q("IsDescending"), "true");
        string K(JsonObject o) => o[key]?.ToString() ?? "";
        var list = items.OrderBy(K, StringComparer.OrdinalIgnoreCase).ToList();
        if (desc) list.Reverse();
        var last = r.Q("LastEntry");
        if (!string.IsNullOrEmpty(last))
            list = list.Where(o => (desc ? -1 : 1) * string.Compare(K(o), last, StringComparison.OrdinalIgnoreCase) > 0).ToList();
        var skip = int.TryParse(r.Q("InitialSkip"), out var sk) ? sk : 0;
        var size = int.TryParse(r.Q("PageSize"), out var ps) && ps > 0 ? ps : 1000;
        return Resp.Json(new JsonArray(list.Skip(skip).Take(size).Select(o => (JsonNode)o).ToArray()));
    }

    static JsonObject TenantGroupJson(V1TenantGroup g) => new() { ["tenantGroupName"] = g.Name, ["friendlyName"] = g.Name, ["description"] = null };

    static JsonObject TenantJson(V1TenantGroup g, V1Tenant t) => new()
    {
        ["tenantGroupName"] = g.Name, ["aadTenantId"] = t.AadTenantId ?? State.D.TenantId, ["tenantName"] = t.Name,
        ["description"] = t.Description, ["friendlyName"] = t.FriendlyName, ["ssoAdfsAuthority"] = null, ["ssoClientId"] = null,
        ["ssoClientSecret"] = null, ["azureSubscriptionId"] = t.AzureSubscriptionId ?? State.D.Subscriptions.FirstOrDefault()?.SubscriptionId,
        ["logAnalyticsWorkspaceId"] = null, ["logAnalyticsPrimaryKey"] = null,
    };

    static JsonObject PoolJson(V1TenantGroup g, V1Tenant t, V1HostPool p) => new()
    {
        ["tenantName"] = t.Name, ["tenantGroupName"] = g.Name, ["hostPoolName"] = p.Name, ["friendlyName"] = p.FriendlyName,
        ["description"] = p.Description, ["persistent"] = p.Persistent, ["customRdpProperty"] = null,
        ["maxSessionLimit"] = p.MaxSessionLimit, ["loadBalancerType"] = p.LoadBalancerType,
        ["assignmentType"] = p.Persistent ? "Automatic" : null, ["validationEnv"] = false, ["ring"] = null,
    };

    static JsonObject HostJson(V1TenantGroup g, V1Tenant t, V1HostPool p, SessionHost h) => new()
    {
        ["sessionHostName"] = h.Name, ["tenantName"] = t.Name, ["tenantGroupName"] = g.Name, ["hostPoolName"] = p.Name,
        ["allowNewSession"] = h.AllowNewSession, ["sessions"] = h.Running ? h.Sessions : 0,
        ["lastHeartBeat"] = State.Iso(h.Running ? DateTime.UtcNow : h.VmRef?.Changed ?? State.LoadedUtc),
        ["agentVersion"] = "1.0.1800.1600", ["assignedUser"] = h.AssignedUser, ["osVersion"] = "10.0.18363",
        ["sxSStackVersion"] = "rdp-sxs200107001", ["status"] = h.Running ? "Available" : "Unavailable",
        ["updateState"] = "Succeeded", ["lastUpdateTime"] = State.Iso(State.LoadedUtc), ["updateErrorMessage"] = "",
    };

    static IEnumerable<JsonObject> Sessions(V1TenantGroup g, V1Tenant t, V1HostPool p, SessionHost h) =>
        Enumerable.Range(1, h.Running && h.AssignedUser != null ? h.Sessions : 0).Select(i => new JsonObject
        {
            ["tenantGroupName"] = g.Name, ["tenantName"] = t.Name, ["hostPoolName"] = p.Name, ["sessionHostName"] = h.Name,
            ["userPrincipalName"] = h.AssignedUser, ["adUserName"] = "CONTOSO\\" + h.AssignedUser.Split('@')[0],
            ["createTime"] = State.Iso(State.LoadedUtc), ["sessionId"] = i, ["applicationType"] = "Desktop", ["sessionState"] = "Active",
        });
}
