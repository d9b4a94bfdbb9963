// Plain stand-in for the cloud services used in development/tests, not the real thing.
// management.azure.com: subscriptions, resource groups, resources by type, WVD v2 host pools and
// session hosts, the partner link, and the Compute/Network calls of the Azure Management Fluent SDK.
using System.Text.Json.Nodes;

namespace AzureStandIn;

static class Arm
{
    const string Mgmt = "https://management.azure.com";

    static string SubId(string sid) => $"/subscriptions/{sid}";
    static string RgId(string sid, string rg) => $"/subscriptions/{sid}/resourceGroups/{rg}";
    static string VmId(Vm v) => RgId(v.Subscription, v.ResourceGroup) + "/providers/Microsoft.Compute/virtualMachines/" + v.Name;
    static string NicId(Vm v) => RgId(v.Subscription, v.ResourceGroup) + "/providers/Microsoft.Network/networkInterfaces/" + v.Name + "-nic";
    static string PipId(Vm v) => RgId(v.Subscription, v.ResourceGroup) + "/providers/Microsoft.Network/publicIPAddresses/" + v.Name + "-pip";
    static string VnetId(string sid, string rg) => RgId(sid, rg) + "/providers/Microsoft.Network/virtualNetworks/vnet-" + rg;
    static string PoolId(HostPool p) => RgId(p.Subscription, p.ResourceGroup) + "/providers/Microsoft.DesktopVirtualization/hostpools/" + p.Name;

    static JsonArray Arr(IEnumerable<JsonNode> items) => new(items.ToArray());
    /// <summary>
    /// Every list comes back as a single page with nextLink set to null. Azure pages long lists and
    /// sets nextLink to the next page.
    /// </summary>
    static JsonObject List(IEnumerable<JsonNode> items) => new() { ["value"] = Arr(items), ["nextLink"] = null };
    static Resp Missing(string what) => Resp.ArmError(404, "ResourceNotFound", $"The Resource '{what}' was not found.");

    public static Resp Handle(Req r)
    {
        if (!State.Authorized(r))
            return Resp.ArmError(401, "AuthenticationFailed", "Authentication failed. The 'Authorization' header is missing or holds no token issued by the stand-in.");
        var s = r.Segs;
        var l = r.LSegs;
        var get = r.Method == "GET";

        // PUT /providers/Microsoft.ManagementPartner/partners/{id}
        if (l.Length == 4 && l[0] == "providers" && l[1] == "microsoft.managementpartner" && l[2] == "partners" && r.Method is "PUT" or "GET")
            return Partner(r, s[3]);

        if (l.Length == 0 || l[0] != "subscriptions") return Resp.NotFound();
        if (l.Length == 1) return get ? Resp.Json(List(State.D.Subscriptions.Select(SubJson))) : Resp.NotFound();
        var sub = State.D.Subscriptions.FirstOrDefault(x => State.Eq(x.SubscriptionId, s[1]));
        if (sub == null) return Resp.ArmError(404, "SubscriptionNotFound", $"The subscription '{s[1]}' could not be found.");
        var sid = sub.SubscriptionId;

        if (l.Length == 2 && get) return Resp.Json(SubJson(sub));
        if (l.Length == 3 && l[2] == "resourcegroups" && get) return Resp.Json(List(sub.ResourceGroups.Select(g => RgJson(sid, g))));
        if (l.Length == 3 && l[2] == "resources" && get) return Resources(r, sid);
        if (l.Length == 4 && l[2] == "resourcegroups" && get)
        {
            var g = sub.ResourceGroups.FirstOrDefault(x => State.Eq(x.Name, s[3]));
            return g == null ? Resp.ArmError(404, "ResourceGroupNotFound", $"Resource group '{s[3]}' could not be found.") : Resp.Json(RgJson(sid, g));
        }
        // /subscriptions/{sid}/providers/...
        if (l.Length >= 3 && l[2] == "providers")
        {
            var t = string.Join("/", l.Skip(3));
            if (t == "microsoft.compute/virtualmachines" && get)
                return Resp.Json(List(State.D.Vms.Where(v => State.Eq(v.Subscription, sid)).Select(v => VmJson(v, false))));
            if (l.Length == 8 && l[3] == "microsoft.compute" && l[4] == "locations" && l[6] == "operations" && get)
                return Operation(r, s[7]);
            return Resp.NotFound();
        }
        // /subscriptions/{sid}/resourceGroups/{rg}/providers/{ns}/{type}/...
        if (l.Length >= 7 && l[2] == "resourcegroups" && l[4] == "providers")
        {
            var rg = s[3];
            var type = l[5] + "/" + l[6];
            switch (type)
            {
                case "microsoft.compute/virtualmachines": return Compute(r, sid, rg, s, l);
                case "microsoft.network/networkinterfaces" when l.Length == 8 && get:
                    var nv = State.D.Vms.FirstOrDefault(v => State.Eq(v.Subscription, sid) && State.Eq(v.ResourceGroup, rg) && State.Eq(v.Name + "-nic", s[7]));
                    return nv == null ? Missing(s[7]) : Resp.Json(NicJson(nv));
                case "microsoft.network/publicipaddresses" when l.Length == 8 && get:
                    var pv = State.D.Vms.FirstOrDefault(v => State.Eq(v.Subscription, sid) && State.Eq(v.ResourceGroup, rg) && v.PublicIp != null && State.Eq(v.Name + "-pip", s[7]));
                    return pv == null ? Missing(s[7]) : Resp.Json(PipJson(pv));
                case "microsoft.network/virtualnetworks" when get && State.Eq(s[7], "vnet-" + rg) && State.D.Vms.Any(v => State.Eq(v.ResourceGroup, rg)):
                    if (l.Length == 8) return Resp.Json(VnetJson(sid, rg));
                    if (l.Length == 10 && l[8] == "subnets" && l[9] == "default") return Resp.Json(SubnetJson(sid, rg));
                    break;
                case "microsoft.desktopvirtualization/hostpools": return HostPools(r, sid, rg, s, l);
            }
        }
        return Resp.NotFound();
    }

    static JsonObject SubJson(Subscription s) => new()
    {
        ["id"] = SubId(s.SubscriptionId), ["authorizationSource"] = "RoleBased", ["subscriptionId"] = s.SubscriptionId,
        ["tenantId"] = State.D.TenantId, ["displayName"] = s.DisplayName, ["state"] = "Enabled",
        ["subscriptionPolicies"] = new JsonObject { ["locationPlacementId"] = "Public_2014-09-01", ["quotaId"] = "PayAsYouGo_2014-09-01", ["spendingLimit"] = "Off" },
        ["managedByTenants"] = new JsonArray(),
    };

    static JsonObject RgJson(string sid, ResourceGroup g) => new()
    {
        ["id"] = RgId(sid, g.Name), ["name"] = g.Name, ["type"] = "Microsoft.Resources/resourceGroups", ["location"] = g.Location,
        ["properties"] = new JsonObject { ["provisioningState"] = "Succeeded" },
    };

    /// <summary>GET /subscriptions/{sid}/resources, optionally with $filter=resourceType eq '...'.</summary>
    static Resp Resources(Req r, string sid)
    {
        var all = new List<(string id, string name, string type, string location)>();
        foreach (var p in State.D.HostPools.Where(p => State.Eq(p.Subscription, sid)))
            all.Add((PoolId(p), p.Name, "Microsoft.DesktopVirtualization/hostpools", p.Location));
        foreach (var v in State.D.Vms.Where(v => State.Eq(v.Subscription, sid)))
        {
            all.Add((VmId(v), v.Name, "Microsoft.Compute/virtualMachines", v.Location));
            all.Add((NicId(v), v.Name + "-nic", "Microsoft.Network/networkInterfaces", v.Location));
            if (v.PublicIp != null) all.Add((PipId(v), v.Name + "-pip", "Microsoft.Network/publicIPAddresses", v.Location));
        }
        var filter = r.Q("$filter");
        if (!string.IsNullOrEmpty(filter))
        {
            var m = System.Text.RegularExpressions.Regex.Match(filter, @"resourceType\s+eq\s+'([^']*)'", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // This stub accepts only the resourceType filter and answers 400 to anything else.
            // Azure's resource list also filters on other fields, such as location or tags.
            if (!m.Success) return Resp.ArmError(400, "InvalidFilterInQueryString", "The stand-in only understands $filter=resourceType eq '...'.");
            all = all.Where(x => State.Eq(x.type, m.Groups[1].Value)).ToList();
        }
        return Resp.Json(List(all.Select(x => (JsonNode)new JsonObject { ["id"] = x.id, ["name"] = x.name, ["type"] = x.type, ["location"] = x.location })));
    }

    static Resp Partner(Req r, string partnerId)
    {
        var existing = State.Partners.FirstOrDefault(p => State.Eq((string)p["partnerId"], partnerId));
        if (r.Method == "GET") return existing == null ? Missing(partnerId) : Resp.Json(existing.DeepClone());
        var now = State.Iso(DateTime.UtcNow);
        var tok = State.Tokens[r.Bearer];
        var o = new JsonObject
        {
            ["id"] = "/providers/microsoft.managementpartner/partners/" + partnerId, ["name"] = partnerId,
            ["type"] = "Microsoft.ManagementPartner/partner", ["etag"] = 1,
            ["properties"] = new JsonObject
            {
                ["partnerId"] = partnerId, ["partnerName"] = "Partner " + partnerId, ["tenantId"] = State.D.TenantId,
                ["objectId"] = tok.ClientId, ["version"] = 1, ["createdTime"] = (string)existing?["properties"]?["createdTime"] ?? now,
                ["updatedTime"] = now, ["state"] = "Active",
            },
            ["partnerId"] = partnerId,
        };
        if (existing != null) State.Partners.Remove(existing);
        State.Partners.Add(o);
        return Resp.Json(o.DeepClone());
    }

    // ---- Compute ----

    static Resp Compute(Req r, string sid, string rg, string[] s, string[] l)
    {
        var inRg = State.D.Vms.Where(v => State.Eq(v.Subscription, sid) && State.Eq(v.ResourceGroup, rg));
        if (l.Length == 7) return r.Method == "GET" ? Resp.Json(List(inRg.Select(v => VmJson(v, false)))) : Resp.NotFound();
        var vm = inRg.FirstOrDefault(v => State.Eq(v.Name, s[7]));
        if (l.Length == 8 && r.Method == "GET")
            return vm == null ? Missing(s[7]) : Resp.Json(VmJson(vm, (r.Q("$expand") ?? "").Contains("instanceView", StringComparison.OrdinalIgnoreCase)));
        if (l.Length == 9 && l[8] == "instanceview" && r.Method == "GET")
            return vm == null ? Missing(s[7]) : Resp.Json(InstanceView(vm));
        if (l.Length == 9 && r.Method == "POST" && l[8] is "start" or "deallocate" or "restart" or "poweroff")
        {
            if (vm == null) return Missing(s[7]);
            // This stub applies the power change at once and stores the operation as already
            // Succeeded, with Retry-After 0. On Azure, the 202 starts a long-running operation
            // whose status reads InProgress until the VM reaches the new state.
            State.SetPower(vm, l[8] switch { "deallocate" => "deallocated", "poweroff" => "stopped", _ => "running" });
            var opId = Guid.NewGuid().ToString();
            var now = State.Iso(DateTime.UtcNow);
            State.Operations[opId] = new JsonObject
            {
                ["name"] = opId, ["status"] = "Succeeded", ["startTime"] = now, ["endTime"] = now,
                ["action"] = l[8], ["vm"] = VmId(vm), ["powerState"] = vm.PowerState,
            };
            var op = $"{Mgmt}/subscriptions/{sid}/providers/Microsoft.Compute/locations/{vm.Location}/operations/{opId}";
            return Resp.Empty(202)
                .With("Azure-AsyncOperation", op + "?api-version=2019-07-01")
                .With("Location", op + "?monitor=true&api-version=2019-07-01")
                .With("Retry-After", "0");
        }
        return Resp.NotFound();
    }

    /// <summary>The async-operation status; with ?monitor=true (the Location poll) an empty 200.</summary>
    static Resp Operation(Req r, string opId)
    {
        if (!State.Operations.TryGetValue(opId, out var op)) return Missing(opId);
        if (r.Q("monitor") != null) return Resp.Empty(200);
        return Resp.Json(new JsonObject { ["startTime"] = op["startTime"]!.DeepClone(), ["endTime"] = op["endTime"]!.DeepClone(), ["status"] = "Succeeded", ["name"] = opId });
    }

    static JsonObject VmJson(Vm v, bool withInstanceView)
    {
        var rgId = RgId(v.Subscription, v.ResourceGroup);
        // This stub reports the same image, disk size and type, admin name and VM agent settings
        // for every VM, except the size, which falls back to a fixed one. Azure returns each VM's
        // own values.
        var props = new JsonObject
        {
            ["vmId"] = v.VmId,
            ["hardwareProfile"] = new JsonObject { ["vmSize"] = v.Size ?? "Standard_D2s_v3" },
            ["storageProfile"] = new JsonObject
            {
                ["imageReference"] = new JsonObject { ["publisher"] = "MicrosoftWindowsDesktop", ["offer"] = "Windows-10", ["sku"] = "20h2-evd", ["version"] = "latest" },
                ["osDisk"] = new JsonObject
                {
                    ["osType"] = v.OsType, ["name"] = v.Name + "_OsDisk", ["createOption"] = "FromImage", ["caching"] = "ReadWrite",
                    ["managedDisk"] = new JsonObject { ["storageAccountType"] = "Premium_LRS", ["id"] = rgId + "/providers/Microsoft.Compute/disks/" + v.Name + "_OsDisk" },
                    ["diskSizeGB"] = 128,
                },
                ["dataDisks"] = new JsonArray(),
            },
            ["osProfile"] = new JsonObject
            {
                ["computerName"] = v.ComputerName, ["adminUsername"] = "localadmin",
                ["windowsConfiguration"] = new JsonObject { ["provisionVMAgent"] = true, ["enableAutomaticUpdates"] = true },
                ["secrets"] = new JsonArray(), ["allowExtensionOperations"] = true,
            },
            ["networkProfile"] = new JsonObject
            {
                ["networkInterfaces"] = new JsonArray(new JsonObject { ["id"] = NicId(v), ["properties"] = new JsonObject { ["primary"] = true } }),
            },
            ["provisioningState"] = "Succeeded",
        };
        if (withInstanceView) props["instanceView"] = InstanceView(v);
        return new JsonObject
        {
            ["name"] = v.Name, ["id"] = VmId(v), ["type"] = "Microsoft.Compute/virtualMachines", ["location"] = v.Location,
            ["tags"] = new JsonObject(v.Tags.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value))),
            ["properties"] = props,
        };
    }

    static JsonObject InstanceView(Vm v)
    {
        var display = v.PowerState switch
        {
            "running" => "VM running", "deallocated" => "VM deallocated", "stopped" => "VM stopped",
            "starting" => "VM starting", "deallocating" => "VM deallocating", var x => "VM " + x,
        };
        var time = State.Iso(v.Changed);
        return new JsonObject
        {
            ["computerName"] = v.PowerState == "running" ? v.ComputerName : null,
            ["osName"] = v.PowerState == "running" ? "Windows 10 Enterprise multi-session" : null,
            ["statuses"] = new JsonArray(
                new JsonObject { ["code"] = "ProvisioningState/succeeded", ["level"] = "Info", ["displayStatus"] = "Provisioning succeeded", ["time"] = time },
                new JsonObject { ["code"] = "PowerState/" + v.PowerState, ["level"] = "Info", ["displayStatus"] = display }),
        };
    }

    // ---- Network ----

    static JsonObject NicJson(Vm v)
    {
        var ipProps = new JsonObject
        {
            ["provisioningState"] = "Succeeded", ["privateIPAddress"] = v.PrivateIp, ["privateIPAllocationMethod"] = "Dynamic",
            ["privateIPAddressVersion"] = "IPv4", ["primary"] = true,
            ["subnet"] = new JsonObject { ["id"] = VnetId(v.Subscription, v.ResourceGroup) + "/subnets/default" },
        };
        if (v.PublicIp != null) ipProps["publicIPAddress"] = new JsonObject { ["id"] = PipId(v) };
        return new JsonObject
        {
            ["name"] = v.Name + "-nic", ["id"] = NicId(v), ["type"] = "Microsoft.Network/networkInterfaces", ["location"] = v.Location,
            ["properties"] = new JsonObject
            {
                ["provisioningState"] = "Succeeded", ["primary"] = true, ["enableIPForwarding"] = false, ["enableAcceleratedNetworking"] = false,
                ["virtualMachine"] = new JsonObject { ["id"] = VmId(v) },
                ["ipConfigurations"] = new JsonArray(new JsonObject
                {
                    ["name"] = "ipconfig1", ["id"] = NicId(v) + "/ipConfigurations/ipconfig1",
                    ["type"] = "Microsoft.Network/networkInterfaces/ipConfigurations", ["properties"] = ipProps,
                }),
                ["dnsSettings"] = new JsonObject { ["dnsServers"] = new JsonArray(), ["appliedDnsServers"] = new JsonArray() },
            },
        };
    }

    static JsonObject PipJson(Vm v) => new()
    {
        ["name"] = v.Name + "-pip", ["id"] = PipId(v), ["type"] = "Microsoft.Network/publicIPAddresses", ["location"] = v.Location,
        ["sku"] = new JsonObject { ["name"] = "Standard" },
        ["properties"] = new JsonObject
        {
            ["provisioningState"] = "Succeeded", ["ipAddress"] = v.PublicIp, ["publicIPAllocationMethod"] = "Static",
            ["publicIPAddressVersion"] = "IPv4", ["idleTimeoutInMinutes"] = 4,
            ["ipConfiguration"] = new JsonObject { ["id"] = NicId(v) + "/ipConfigurations/ipconfig1" },
        },
    };

    static JsonObject SubnetJson(string sid, string rg) => new()
    {
        ["name"] = "default", ["id"] = VnetId(sid, rg) + "/subnets/default", ["type"] = "Microsoft.Network/virtualNetworks/subnets",
        ["properties"] = new JsonObject
        {
            ["provisioningState"] = "Succeeded", ["addressPrefix"] = "10.0.0.0/24",
            ["ipConfigurations"] = Arr(State.D.Vms.Where(v => State.Eq(v.Subscription, sid) && State.Eq(v.ResourceGroup, rg))
                .Select(v => (JsonNode)new JsonObject { ["id"] = NicId(v) + "/ipConfigurations/ipconfig1" })),
        },
    };

    static JsonObject VnetJson(string sid, string rg) => new()
    {
        ["name"] = "vnet-" + rg, ["id"] = VnetId(sid, rg), ["type"] = "Microsoft.Network/virtualNetworks",
        ["location"] = State.D.Subscriptions.First(x => State.Eq(x.SubscriptionId, sid)).ResourceGroups.FirstOrDefault(g => State.Eq(g.Name, rg))?.Location ?? "westeurope",
        ["properties"] = new JsonObject
        {
            ["provisioningState"] = "Succeeded",
            ["addressSpace"] = new JsonObject { ["addressPrefixes"] = new JsonArray("10.0.0.0/16") },
            ["subnets"] = new JsonArray(SubnetJson(sid, rg)),
        },
    };

    // ---- WVD v2 (Microsoft.DesktopVirtualization) ----

    static Resp HostPools(Req r, string sid, string rg, string[] s, string[] l)
    {
        if (l.Length < 8) return Resp.NotFound();
        var pool = State.D.HostPools.FirstOrDefault(p => State.Eq(p.Subscription, sid) && State.Eq(p.ResourceGroup, rg) && State.Eq(p.Name, s[7]));
        // A PUT to a pool that doesn't exist gets 404 in this stub. On Azure, PUT creates the host
        // pool.
        if (pool == null) return Missing(s[7]);
        if (l.Length == 8)
        {
            if (r.Method == "GET") return Resp.Json(PoolJson(pool));
            if (r.Method is "PUT" or "PATCH") { UpdatePool(pool, r.Json); return Resp.Json(PoolJson(pool)); }
            return Resp.NotFound();
        }
        if (l[8] == "usersessions" && l.Length == 9 && r.Method == "GET")
            return Resp.Json(List(pool.SessionHosts.SelectMany(h => UserSessions(pool, h))));
        if (l[8] != "sessionhosts") return Resp.NotFound();
        if (l.Length == 9) return r.Method == "GET" ? Resp.Json(List(pool.SessionHosts.Select(h => HostJson(pool, h)))) : Resp.NotFound();
        var host = pool.SessionHosts.FirstOrDefault(h => State.Eq(h.Name, s[9]));
        if (host == null) return Missing(s[9]);
        if (l.Length == 10 && r.Method == "GET") return Resp.Json(HostJson(pool, host));
        if (l.Length == 10 && r.Method == "PATCH")
        {
            var p = r.Json?["properties"];
            if (p?["allowNewSession"] is JsonValue a && a.TryGetValue<bool>(out var allow)) host.AllowNewSession = allow;
            if (p?["assignedUser"] is JsonValue u && u.TryGetValue<string>(out var user)) host.AssignedUser = user.Length == 0 ? null : user;
            return Resp.Json(HostJson(pool, host));
        }
        if (l.Length == 11 && l[10] == "usersessions" && r.Method == "GET") return Resp.Json(List(UserSessions(pool, host)));
        return Resp.NotFound();
    }

    static void UpdatePool(HostPool pool, JsonNode body)
    {
        var p = body?["properties"];
        if (p == null) return;
        if (p["friendlyName"] is JsonValue fn) pool.FriendlyName = fn.ToString();
        if (p["description"] is JsonValue de) pool.Description = de.ToString();
        if (p["maxSessionLimit"] is JsonValue ms && ms.TryGetValue<int>(out var max)) pool.MaxSessionLimit = max;
        var reg = p["registrationInfo"];
        if (reg == null) return;
        var op = reg["registrationTokenOperation"]?.ToString();
        var reset = reg["resetToken"] is JsonValue rt && rt.TryGetValue<bool>(out var b) && b;
        if (State.Eq(op, "Delete"))
            pool.RegistrationInfo = new RegistrationInfo { RegistrationTokenOperation = "Delete" };
        else if (State.Eq(op, "Update") || reset)
        {
            // A missing or unparsable expiration defaults to one day ahead, and no range is
            // checked. Azure rejects registration expiration times outside its allowed window.
            var exp = DateTime.TryParse(reg["expirationTime"]?.ToString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var e) ? e : DateTime.UtcNow.AddDays(1);
            pool.RegistrationInfo = new RegistrationInfo { Token = State.NewSecret("reg"), ExpirationTime = State.Iso(exp), RegistrationTokenOperation = "Update" };
        }
    }

    static JsonObject PoolJson(HostPool p) => new()
    {
        ["id"] = PoolId(p), ["name"] = p.Name, ["type"] = "Microsoft.DesktopVirtualization/hostpools", ["location"] = p.Location,
        ["properties"] = new JsonObject
        {
            ["friendlyName"] = p.FriendlyName, ["description"] = p.Description, ["hostPoolType"] = p.HostPoolType,
            ["personalDesktopAssignmentType"] = p.PersonalDesktopAssignmentType, ["customRdpProperty"] = "",
            ["maxSessionLimit"] = p.MaxSessionLimit, ["loadBalancerType"] = p.LoadBalancerType,
            ["validationEnvironment"] = p.ValidationEnvironment, ["ring"] = null,
            ["registrationInfo"] = new JsonObject
            {
                ["expirationTime"] = p.RegistrationInfo.ExpirationTime, ["token"] = p.RegistrationInfo.Token,
                ["registrationTokenOperation"] = p.RegistrationInfo.RegistrationTokenOperation,
            },
            ["vmTemplate"] = null, ["preferredAppGroupType"] = "Desktop", ["startVMOnConnect"] = false,
            ["applicationGroupReferences"] = new JsonArray(),
        },
    };

    static JsonObject HostJson(HostPool p, SessionHost h)
    {
        var vm = h.VmRef;
        var running = h.Running;
        var changed = State.Iso(vm?.Changed ?? State.LoadedUtc);
        // This stub reports status as only Available or Shutdown, taken from whether the VM runs,
        // and always gives empty health-check results. Azure also reports states such as
        // Unavailable or Upgrading, based on the agent's heartbeat.
        return new JsonObject
        {
            ["id"] = PoolId(p) + "/sessionHosts/" + h.Name, ["name"] = p.Name + "/" + h.Name,
            ["type"] = "Microsoft.DesktopVirtualization/hostpools/sessionhosts",
            ["properties"] = new JsonObject
            {
                ["lastHeartBeat"] = running ? State.Iso(DateTime.UtcNow) : changed,
                ["sessions"] = running ? h.Sessions : 0,
                ["agentVersion"] = "1.0.2944.1400", ["allowNewSession"] = h.AllowNewSession, ["assignedUser"] = h.AssignedUser,
                ["resourceId"] = vm == null ? null : VmId(vm), ["virtualMachineId"] = vm?.VmId,
                ["status"] = running ? "Available" : "Shutdown", ["statusTimestamp"] = changed,
                ["osVersion"] = "10.0.19042", ["sxSStackVersion"] = "rdp-sxs210317003",
                ["updateState"] = "Succeeded", ["lastUpdateTime"] = State.Iso(State.LoadedUtc), ["updateErrorMessage"] = "",
                ["sessionHostHealthCheckResults"] = new JsonArray(),
            },
        };
    }

    static IEnumerable<JsonNode> UserSessions(HostPool p, SessionHost h) =>
        Enumerable.Range(1, h.Running && h.AssignedUser != null ? h.Sessions : 0).Select(i => (JsonNode)new JsonObject
        {
            ["id"] = PoolId(p) + "/sessionHosts/" + h.Name + "/userSessions/" + i, ["name"] = $"{p.Name}/{h.Name}/{i}",
            ["type"] = "Microsoft.DesktopVirtualization/hostpools/sessionhosts/usersessions",
            ["properties"] = new JsonObject
            {
                ["userPrincipalName"] = h.AssignedUser, ["applicationType"] = "Desktop", ["sessionState"] = "Active",
                ["activeDirectoryUserName"] = "CONTOSO\\" + h.AssignedUser.Split('@')[0], ["createTime"] = State.Iso(State.LoadedUtc),
            },
        });
}
