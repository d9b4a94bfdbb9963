// Plain stand-in for the cloud services used in development/tests, not the real thing.
// The in-memory state: loaded from the data file, changed by requests, shown by GET /_state.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AzureStandIn;

class Data
{
    public string TenantId, TenantDomain;
    public List<App> Apps = new();
    public List<User> Users = new();
    public List<Group> Groups = new();
    public List<Subscription> Subscriptions = new();
    public List<Vm> Vms = new();
    public List<HostPool> HostPools = new();
    public List<V1TenantGroup> WvdV1 = new();
    public List<Workspace> LogAnalytics = new();
}

class App { public string ClientId, Secret, DisplayName; }

class User
{
    public string Upn, ObjectId, DisplayName, GivenName, Surname, Mail;
    public List<string> Groups = new();
}

class Group
{
    public string ObjectId, DisplayName, Description;
    public List<string> Members => State.D.Users.Where(u => u.Groups.Contains(ObjectId, StringComparer.OrdinalIgnoreCase)).Select(u => u.ObjectId).ToList();
}

class Subscription
{
    public string SubscriptionId, DisplayName;
    public List<ResourceGroup> ResourceGroups = new();
}

class ResourceGroup { public string Name, Location; }

class Vm
{
    public string Name, ResourceGroup, Subscription, Location, ComputerName, VmId, Size, OsType = "Windows", PowerState, PrivateIp, PublicIp;
    public Dictionary<string, string> Tags = new();
    public DateTime Changed = DateTime.UtcNow;
}

class HostPool
{
    public string Name, ResourceGroup, Subscription, Location, FriendlyName, Description, HostPoolType, LoadBalancerType, PersonalDesktopAssignmentType;
    public int MaxSessionLimit = 999999;
    public bool ValidationEnvironment;
    public int? RegistrationTokenDays;
    public RegistrationInfo RegistrationInfo = new();
    public List<SessionHost> SessionHosts = new();
}

class RegistrationInfo { public string Token, ExpirationTime, RegistrationTokenOperation = "None"; }

/// <summary>A session host of a v2 or v1 host pool; Vm is "resourceGroup/name" of its VM, if any.</summary>
class SessionHost
{
    public string Name, Vm, AssignedUser;
    public int Sessions;
    public bool AllowNewSession = true;
    [JsonIgnore] public Vm VmRef => State.FindVm(Vm);
    [JsonIgnore] public bool Running => VmRef == null || VmRef.PowerState == "running";
    public string PowerState => VmRef?.PowerState;
}

class V1TenantGroup { public string Name; public List<V1Tenant> Tenants = new(); }

class V1Tenant
{
    public string Name, FriendlyName, Description, AadTenantId, AzureSubscriptionId;
    public List<V1HostPool> HostPools = new();
}

class V1HostPool
{
    public string Name, FriendlyName, Description, LoadBalancerType;
    public bool Persistent;
    public int MaxSessionLimit = 999999;
    public Generate Generate;
    public List<SessionHost> SessionHosts = new();
}

/// <summary>Generates Count session hosts named Prefix0001.Domain ... (no VMs behind them).</summary>
class Generate { public string Prefix, Domain; public int Count; }

class Workspace { public string WorkspaceId, SharedKey; }

class IssuedToken { public string ClientId, Resource; public long ExpiresOn; }

static class State
{
    public static readonly object Sync = new();
    public static string DataPath;
    public static Data D;
    public static DateTime LoadedUtc;
    /// <summary>Issued access tokens survive a reset, so clients holding one keep working.</summary>
    public static readonly Dictionary<string, IssuedToken> Tokens = new();
    public static List<JsonObject> Received = new(), Partners = new();
    public static Dictionary<string, JsonObject> Operations = new();
    /// <summary>Added by POST /_state/fail: the next request whose host, path and query contain one
    /// is answered 500 once, as a transient error of the service.</summary>
    public static List<string> Faults = new();

    static readonly JsonSerializerOptions ReadOpts = new()
    {
        IncludeFields = true, PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
    };
    static readonly JsonSerializerOptions WriteOpts = new()
    {
        IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DictionaryKeyPolicy = null, WriteIndented = true,
    };

    public static void Load()
    {
        var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(DataPath), ReadOpts);
        var sub0 = d.Subscriptions.FirstOrDefault()?.SubscriptionId;
        foreach (var v in d.Vms)
        {
            v.Subscription ??= sub0;
            v.ComputerName ??= v.Name;
            // A VM without a location takes its resource group's location, or else the fixed
            // "westeurope". Real Azure resources always carry their own location.
            v.Location ??= Rg(d, v.Subscription, v.ResourceGroup)?.Location ?? "westeurope";
            v.PowerState = (v.PowerState ?? "running").ToLowerInvariant();
            v.Tags = new Dictionary<string, string>(v.Tags, StringComparer.OrdinalIgnoreCase);
        }
        foreach (var p in d.HostPools)
        {
            p.Subscription ??= sub0;
            p.Location ??= Rg(d, p.Subscription, p.ResourceGroup)?.Location ?? "westeurope";
            if (p.RegistrationTokenDays is int days)
                p.RegistrationInfo = new RegistrationInfo { Token = NewSecret("reg"), ExpirationTime = Iso(DateTime.UtcNow.AddDays(days)), RegistrationTokenOperation = "Update" };
        }
        foreach (var hp in d.WvdV1.SelectMany(g => g.Tenants).SelectMany(t => t.HostPools).Where(h => h.Generate != null))
            for (var i = 1; i <= hp.Generate.Count; i++)
                hp.SessionHosts.Add(new SessionHost { Name = $"{hp.Generate.Prefix}{i:D4}.{hp.Generate.Domain}" });
        D = d;
        LoadedUtc = DateTime.UtcNow;
        Received = new(); Partners = new(); Operations = new(); Faults = new();
    }

    public static Resp TakeFault(Req r)
    {
        var target = Uri.UnescapeDataString(r.Host + r.Path + "?" + r.Query);
        var fault = r.Host == "self" ? null : Faults.FirstOrDefault(f => target.Contains(f, StringComparison.OrdinalIgnoreCase));
        if (fault == null) return null;
        Faults.Remove(fault);
        return Resp.ArmError(500, "InternalServerError", "A transient error (POST /_state/fail).");
    }

    static ResourceGroup Rg(Data d, string sub, string rg) =>
        d.Subscriptions.FirstOrDefault(s => Eq(s.SubscriptionId, sub))?.ResourceGroups.FirstOrDefault(r => Eq(r.Name, rg));

    public static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public static string Iso(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
    public static string NewSecret(string prefix) => prefix + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static Vm FindVm(string reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        var p = reference.Split('/');
        return p.Length == 2
            ? D.Vms.FirstOrDefault(v => Eq(v.ResourceGroup, p[0]) && Eq(v.Name, p[1]))
            : D.Vms.FirstOrDefault(v => Eq(v.Name, reference));
    }

    public static User FindUser(string idOrUpn) =>
        D.Users.FirstOrDefault(u => Eq(u.ObjectId, idOrUpn) || Eq(u.Upn, idOrUpn));

    public static bool KnownTenant(string t) =>
        Eq(t, D.TenantId) || Eq(t, D.TenantDomain) || Eq(t, "common") || Eq(t, "organizations") || Eq(t, "myorganization");

    /// <summary>True when the request carries a bearer token this stand-in issued and that has not expired.</summary>
    public static bool Authorized(Req r) =>
        r.Bearer is string t && Tokens.TryGetValue(t, out var tok) && tok.ExpiresOn > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Sets the VM's power state; a VM that stops loses the sessions of its session hosts (v1 and v2).</summary>
    public static void SetPower(Vm vm, string state)
    {
        vm.PowerState = state;
        vm.Changed = DateTime.UtcNow;
        if (state is "deallocated" or "stopped")
            foreach (var h in D.HostPools.SelectMany(p => p.SessionHosts)
                         .Concat(D.WvdV1.SelectMany(g => g.Tenants).SelectMany(t => t.HostPools).SelectMany(p => p.SessionHosts))
                         .Where(h => h.VmRef == vm))
                h.Sessions = 0;
    }

    public static JsonObject Snapshot()
    {
        var o = JsonSerializer.SerializeToNode(D, WriteOpts)!.AsObject();
        o["dataFile"] = Path.GetFileName(DataPath);
        o["loadedUtc"] = Iso(LoadedUtc);
        o["dataCollector"] = new JsonArray(Received.Select(x => (JsonNode)x.DeepClone()).ToArray());
        o["partners"] = new JsonArray(Partners.Select(x => (JsonNode)x.DeepClone()).ToArray());
        o["operations"] = new JsonArray(Operations.Values.Select(x => (JsonNode)x.DeepClone()).ToArray());
        o["tokens"] = new JsonArray(Tokens.Select(t => (JsonNode)new JsonObject
        {
            ["clientId"] = t.Value.ClientId, ["resource"] = t.Value.Resource,
            ["expiresOn"] = Iso(DateTimeOffset.FromUnixTimeSeconds(t.Value.ExpiresOn).UtcDateTime),
        }).ToArray());
        return o;
    }
}
