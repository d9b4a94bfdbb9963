/*
 * Keeps the shared list WvdStarter.SessionHosts of personally assigned session hosts current, then
 * checks their VM power states and may deallocate idle ones. RefreshData first decides whether to
 * reload; a reload calls GetAzureResources and then, as FeatureMode selects, merges hosts from
 * classic tenants, from v2 host pools and from VMs tagged RDS.User, matching existing entries by
 * Uuid. The reload is guarded by _refreshLock, _isInRefreshMode and the WvdStarter.LastUpdateUtc
 * cache stamp, which also marks power states set during the pass. A second phase then runs on
 * every call, reading VM power states through AzRes.Vms and issuing deallocations.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.ResourceManager.Fluent.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using static WVDStarter.Models.WVD;

namespace WVDStarter.Models
{
    public partial class WVD
    {
        /// <summary>
        /// upn picks whose session hosts get a power-state check in the second phase, and
        /// checkShutdown forces a reload and turns on automatic deallocation. The two phases sit in
        /// separate try blocks, so the power-state phase still runs over the cached list when the
        /// reload fails or is skipped.
        /// </summary>
        public static async Task RefreshData(string upn = null, bool checkShutdown = false)
        {
            Log.Info(Tools.GetCurrentMethod() + " - RefreshData starts       " + upn);
            // True while this call holds _refreshLock, so the catch below releases only a lock it
            // took.
            bool reloading = false;
            // An exception anywhere in the reload lands in the catch below, which sets the cache
            // stamp to DateTime.MinValue so the next call reloads regardless of
            // _cacheSecondsWvdSchema.
            try
            {

                // Only a forced call pauses here. A plain call that finds a refresh running goes
                // straight to the power-state phase and works on the list as it stands.
                if (_isInRefreshMode & checkShutdown)
                {
                    //Refresh already running, wait for 30 seconds and then refresh session host overview
                    await Task.Delay(30000);
                }

                // && binds tighter than ||, so checkShutdown forces a reload even when the cache
                // is fresh or another refresh is running. Otherwise a reload happens only when the
                // cache age is over _cacheSecondsWvdSchema and no refresh is in progress. A reload
                // holds _refreshLock, so two never change the list at once: a forced reload waits
                // up to _secondsRefreshLock for a running one, a plain one does not wait.
                if ((WvdStarter.LastUpdateUtc.AddSeconds(_cacheSecondsWvdSchema) < DateTime.UtcNow && !_isInRefreshMode || checkShutdown)
                    && (reloading = await _refreshLock.WaitAsync(checkShutdown ? _secondsRefreshLock * 1000 : 0)))
                {
                    //Update wvd stuff
                    WvdStarter.LastUpdateUtc = DateTime.UtcNow;
                    // LastUpdateUtc is stamped before any work so other plain callers see a fresh
                    // cache and skip the reload. The same stamp marks power states assumed during
                    // this pass, which the merges below compare against to tell them from older
                    // values.
                    _isInRefreshMode = true;
                    Log.Info(Tools.GetCurrentMethod() + " - Refreshing WvdStarter schema       " + upn);
                    // Runs before any source is read, because the v2 and RDS steps and the
                    // power-state phase look up VMs in AzRes.Vms.
                    await GetAzureResources();
                    // Classic tenants are read in every mode that includes Wvd: WvdOnly, Wvd_Wvd2,
                    // Wvd_Wvd2_Rds and Wvd_Rds.
                    if (FeatureMode == FeatureModes.WvdOnly || FeatureMode == FeatureModes.Wvd_Wvd2 || FeatureMode == FeatureModes.Wvd_Wvd2_Rds || FeatureMode == FeatureModes.Wvd_Rds)
                    {
                        Log.Info(Tools.GetCurrentMethod() + " - Working with WVD Fall Update       " + upn);
                        // A null tenant list skips the classic source entirely, while the host
                        // pool list from GetRdsHostPools is enumerated without a null check.
                        var wvdTenants = GetRdsTenants();
                        if (wvdTenants != null)
                        {
                            //Loop through RDS Tenants
                            foreach (RdsTenant wvdTenant in wvdTenants)
                            {
                                // Each tenant's host pools are fetched by tenant name and then
                                // filtered to persistent pools.
                                Log.Info("Working on wvd tenant " + wvdTenant.tenantName + "       " + upn);
                                //Update host pool
                                var wvdHostPools = GetRdsHostPools(wvdTenant.tenantName);
                                // Only pools whose LoadBalancerType is Persistent are kept; a
                                // missing value falls back to the enum's default and is compared
                                // as that.
                                foreach (HostPool wvdHostPool in wvdHostPools)
                                {
                                    if (wvdHostPool.LoadBalancerType.GetValueOrDefault() == SessionHostLoadBalancingAlgorithm.Persistent)
                                    {
                                        Log.Info(Tools.GetCurrentMethod() + " - Working on wvd host pool " + wvdHostPool.HostPoolName + "       " + upn);
                                        // The persistent pool is recorded on the tenant object
                                        // returned by GetRdsTenants before its hosts are read.
                                        wvdTenant.HostPools.Add(wvdHostPool);

                                        //Update session hosts
                                        List<SessionHost> wvdSessionHosts = await GetRdsSessionHostsAsync(wvdTenant.tenantName, wvdHostPool.HostPoolName);
                                        // A null result is logged and then treated as an empty
                                        // list, so one unreadable pool does not stop the other
                                        // pools.
                                        if (wvdSessionHosts == null)
                                            Log.Warning(Tools.GetCurrentMethod() + " - Couldn't read session hosts from " + wvdTenant.tenantName + " " + wvdHostPool.HostPoolName);
                                        foreach (SessionHost wvdSessionHost in wvdSessionHosts ?? new List<SessionHost>())
                                        {
                                            // The display name falls back to the internal pool
                                            // name when the pool has no friendly name.
                                            if (string.IsNullOrEmpty(wvdHostPool.FriendlyName))
                                                wvdSessionHost.FriendlyHostPoolName = wvdHostPool.HostPoolName;
                                            else
                                                wvdSessionHost.FriendlyHostPoolName = wvdHostPool.FriendlyName;
                                            // Any live session restarts the idle clock that the
                                            // power-state phase measures against
                                            // autoDeallocateMinutes.
                                            if (wvdSessionHost.Sessions > 0)
                                                wvdSessionHost.LastSessionSeen = DateTime.UtcNow;

                                            //Update power state of session hosts with user session
                                            if (wvdSessionHost.LastPowerStateUpdateUtc.AddSeconds(_cacheSecondsSessionHost) < DateTime.UtcNow && wvdSessionHost.Status == SessionHostStatus.Available)
                                            {
                                                // An Available host whose power-state stamp is older
                                                // than _cacheSecondsSessionHost is assumed Running
                                                // without asking Azure. Example: with 300 seconds
                                                // and a stamp 10 minutes old, it becomes Running,
                                                // stamped with this pass's LastUpdateUtc.
                                                wvdSessionHost.LastPowerState = PowerState.Running.Value;
                                                wvdSessionHost.LastPowerStateUpdateUtc = WvdStarter.LastUpdateUtc;
                                            }

                                            //Update session hosts with user sessions
                                            if (!string.IsNullOrEmpty(wvdSessionHost.AssignedUser))
                                            {
                                                // Only hosts with an assigned user are kept in the
                                                // shared list; hosts without one are dropped here. A
                                                // host is matched to its cached entry by Uuid.
                                                int myIndex = WvdStarter.SessionHosts.FindIndex(n => n.Uuid == wvdSessionHost.Uuid);
                                                if (myIndex < 0)
                                                {
                                                    // A host new to the list starts its idle clock now,
                                                    // so it gets the full autoDeallocateMinutes before
                                                    // it can be deallocated.
                                                    wvdSessionHost.LastSessionSeen = DateTime.UtcNow;
                                                    WvdStarter.SessionHosts.Add(wvdSessionHost);
                                                }
                                                else
                                                {
                                                    //Found session host in global variable
                                                    DateTime mLastSessionSeen = WvdStarter.SessionHosts[myIndex].LastSessionSeen > wvdSessionHost.LastSessionSeen
                                                        ? WvdStarter.SessionHosts[myIndex].LastSessionSeen
                                                        : wvdSessionHost.LastSessionSeen;
                                                    // When this entry reports Running and the cached one
                                                    // did not, the idle clock restarts now, giving a
                                                    // host that has just come up the full idle period.
                                                    if (string.Equals(wvdSessionHost.LastPowerState, PowerState.Running.Value, StringComparison.CurrentCultureIgnoreCase)
                                                        && !string.Equals(WvdStarter.SessionHosts[myIndex].LastPowerState, PowerState.Running.Value, StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        mLastSessionSeen = DateTime.UtcNow;
                                                        // This log line records that the idle clock was
                                                        // restarted for the host.
                                                        Log.Info(Tools.GetCurrentMethod() + " - Correct last session seen for the new available host " + wvdSessionHost.SessionHostName);
                                                    }
                                                    // A power state not stamped in this pass is replaced
                                                    // by the cached value and its time, so an older
                                                    // reading taken from the VM survives the reload.
                                                    if (wvdSessionHost.LastPowerStateUpdateUtc != WvdStarter.LastUpdateUtc)
                                                    {
                                                        // The cached power state and its timestamp are
                                                        // copied together so that they stay consistent.
                                                        wvdSessionHost.LastPowerState = WvdStarter.SessionHosts[myIndex].LastPowerState;
                                                        wvdSessionHost.LastPowerStateUpdateUtc = WvdStarter.SessionHosts[myIndex].LastPowerStateUpdateUtc;
                                                    }
                                                    // A host with live sessions cannot be deallocated,
                                                    // so a cached Deallocated state is downgraded to
                                                    // Unknown, which also makes the power-state phase
                                                    // read the VM again.
                                                    if (wvdSessionHost.Sessions > 0 && string.Equals(wvdSessionHost?.LastPowerState, PowerState.Deallocated.Value, StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        // The log line notes that the cached Deallocated
                                                        // state was changed to Unknown.
                                                        Log.Info(Tools.GetCurrentMethod() + " - Correct last powerstate for " + wvdSessionHost.SessionHostName + " from de-allocated to unknown (user session but power state is deallocated).");
                                                        wvdSessionHost.LastPowerState = PowerState.Unknown.Value;
                                                    }
                                                    // The cached entry is replaced by the new object,
                                                    // then given the later of the two LastSessionSeen
                                                    // values, so the idle clock never moves back.
                                                    // Example: cached 10:00 and new 09:30 gives 10:00; a
                                                    // restart above gives now.
                                                    WvdStarter.SessionHosts[myIndex] = wvdSessionHost;
                                                    WvdStarter.SessionHosts[myIndex].LastSessionSeen = mLastSessionSeen;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // v2 host pools are read in every mode that includes Wvd2: Wvd2Only, Wvd_Wvd2,
                    // Wvd_Wvd2_Rds and Wvd2_Rds.
                    if (FeatureMode == FeatureModes.Wvd2Only || FeatureMode == FeatureModes.Wvd_Wvd2 || FeatureMode == FeatureModes.Wvd_Wvd2_Rds || FeatureMode == FeatureModes.Wvd2_Rds)
                    {
                        // The v2 source is logged separately from the classic one.
                        Log.Info(Tools.GetCurrentMethod() + " - Working with WVD Spring Update");
                        var wvd2Subscriptions = GetRestSubscriptions();
                        // The loop below reads the pools and hosts that Wvd2 exposes after this
                        // call.
                        await GetWvd2Resources();
                        //Loop through Wvd2 host pools
                        foreach (V2.HostPool wvdHostPool in Wvd2.HostPools)
                        {
                            // As with the classic source, only Persistent pools are processed.
                            if (wvdHostPool.Properties.LoadBalancerType.GetValueOrDefault() == V2.SessionHostLoadBalancingAlgorithm.Persistent)
                            {
                                // The log line names both the pool and its HostPoolId, which is
                                // used below to pick the pool's hosts.
                                Log.Info($"{Tools.GetCurrentMethod()} - Working on wvd v2 host pool {wvdHostPool.Name} ({wvdHostPool.HostPoolId})");

                                // The hosts of this pool are picked from Wvd2.SessionHosts by
                                // HostPoolId.
                                List<V2.SessionHost> wvdSessionHosts = Wvd2.SessionHosts.Where(n => n.HostPoolId == wvdHostPool.HostPoolId).ToList();
                                // Each v2 host is converted into the shared SessionHost type so
                                // the merge below matches the classic one.
                                List<SessionHost> wvdSessionHosts_parsed = new List<SessionHost>();
                                foreach (V2.SessionHost v2Host in wvdSessionHosts)
                                {
                                    // These defaults are overwritten by the two switches that
                                    // follow.
                                    var statusparsed = SessionHostStatus.Available;
                                    var upgradestateparsed = UpgradeState.Succeeded;
                                    // The v2 update state is mapped name for name, and any value
                                    // not listed counts as Succeeded.
                                    switch (v2Host.Properties.UpdateState)
                                    {
                                        case V2.UpdateState.Failed:
                                            upgradestateparsed = UpgradeState.Failed;
                                            break;
                                        case V2.UpdateState.Initial:
                                            upgradestateparsed = UpgradeState.Initial;
                                            break;
                                        case V2.UpdateState.Pending:
                                            upgradestateparsed = UpgradeState.Pending;
                                            break;
                                        case V2.UpdateState.Started:
                                            upgradestateparsed = UpgradeState.Started;
                                            break;
                                        case V2.UpdateState.Succeeded:
                                            upgradestateparsed = UpgradeState.Succeeded;
                                            break;
                                        default:
                                            upgradestateparsed = UpgradeState.Succeeded;
                                            break;
                                    }
                                    // The v2 status is mapped name for name, and any value not
                                    // listed becomes Unavailable. Only Available hosts get the
                                    // assumed Running state in the merge.
                                    switch (v2Host.Properties.Status)
                                    {
                                        case V2.SessionHostStatus.Disconnected:
                                            statusparsed = SessionHostStatus.Disconnected;
                                            break;
                                        case V2.SessionHostStatus.DomainTrustRelationshipLost:
                                            statusparsed = SessionHostStatus.DomainTrustRelationshipLost;
                                            break;
                                        case V2.SessionHostStatus.NeedsAssistance:
                                            statusparsed = SessionHostStatus.NeedsAssistance;
                                            break;
                                        case V2.SessionHostStatus.NoHeartbeat:
                                            statusparsed = SessionHostStatus.NoHeartbeat;
                                            break;
                                        case V2.SessionHostStatus.NotJoinedToDomain:
                                            statusparsed = SessionHostStatus.NotJoinedToDomain;
                                            break;
                                        case V2.SessionHostStatus.Shutdown:
                                            statusparsed = SessionHostStatus.Shutdown;
                                            break;
                                        case V2.SessionHostStatus.SxSStackListenerNotReady:
                                            statusparsed = SessionHostStatus.SxSStackListenerNotReady;
                                            break;
                                        case V2.SessionHostStatus.Available:
                                            statusparsed = SessionHostStatus.Available;
                                            break;
                                        case V2.SessionHostStatus.UpgradeFailed:
                                            statusparsed = SessionHostStatus.UpgradeFailed;
                                            break;
                                        case V2.SessionHostStatus.Upgrading:
                                            statusparsed = SessionHostStatus.Upgrading;
                                            break;
                                        default:
                                            statusparsed = SessionHostStatus.Unavailable;
                                            break;
                                    }
                                    // The matching VM is found by VmId, ignoring case, and only
                                    // when it carries a WVD.User tag. Without that tag the host
                                    // keeps only its API-assigned user and no direct connection.
                                    var vm = AzRes.Vms.FirstOrDefault(n => n != null && string.Equals(n.Inner?.VmId, v2Host.Properties.VirtualMachineId, StringComparison.CurrentCultureIgnoreCase) && n.Tags.ContainsKey("WVD.User"));
                                    // A host with no assigned user starts from an empty string, so
                                    // the tagged user can still be appended.
                                    string AssignedUserWithAdditionalUsers = v2Host.Properties.AssignedUser ?? "";
                                    bool CustomDirectConnect = false;
                                    string CustomConnection = "";
                                    if (vm != null)
                                    {
                                        // Extra users are joined with ';', which the power-state
                                        // phase splits on. Example: "a@x" plus tag "b@x" gives
                                        // "a@x;b@x", while an empty user gives ";b@x", which is
                                        // still non-empty and is kept.
                                        AssignedUserWithAdditionalUsers += ";" + vm.Tags["WVD.User"];
                                        CustomDirectConnect = true;
                                        // A tagged VM gets a direct connection to its primary
                                        // private IP, or an empty string when it has none.
                                        CustomConnection = vm.GetPrimaryNetworkInterface()?.PrimaryPrivateIP ?? "";
                                        Log.Info("Adding additional user " + AssignedUserWithAdditionalUsers + " to session host " + v2Host.Name);
                                    }
                                    wvdSessionHosts_parsed.Add(new SessionHost()
                                    {
                                        AllowNewSession = v2Host.Properties.AllowNewSession,
                                        AssignedUser = AssignedUserWithAdditionalUsers,
                                        CustomDirectConnect = CustomDirectConnect,
                                        CustomConnection = CustomConnection.Replace(".", "-"),
                                        HostPoolName = wvdHostPool.Name,
                                        LastHeartBeat = v2Host.Properties.LastHeartBeat,
                                        LastUpdateTime = v2Host.Properties.LastUpdateTime,
                                        OsVersion = v2Host.Properties.OsVersion,
                                        Sessions = (int)v2Host.Properties.Sessions,
                                        Status = statusparsed,
                                        SxSStackVersion = v2Host.Properties.SxSStackVersion,
                                        SessionHostName = v2Host.Name.Split('/').Length > 1 ? v2Host.Name.Split('/')[1] : v2Host.Name,
                                        TenantGroupName = "Spring",
                                        UpdateErrorMessage = v2Host.Properties.UpdateErrorMessage,
                                        UpdateState = upgradestateparsed,
                                        TenantName = "Tenant",
                                        AgentVersion = v2Host.Properties.AgentVersion
                                    });
                                }

                                //Update session hosts

                                foreach (SessionHost wvdSessionHost in wvdSessionHosts_parsed)
                                {
                                    // The display name falls back to the pool's resource name when
                                    // the pool has no friendly name.
                                    if (string.IsNullOrEmpty(wvdHostPool.Properties.FriendlyName))
                                        wvdSessionHost.FriendlyHostPoolName = wvdHostPool.Name;
                                    else
                                        wvdSessionHost.FriendlyHostPoolName = wvdHostPool.Properties.FriendlyName;
                                    // Live sessions restart the idle clock, as in the classic
                                    // branch.
                                    if (wvdSessionHost.Sessions > 0)
                                        wvdSessionHost.LastSessionSeen = DateTime.UtcNow;

                                    //Update power state of session hosts with user session
                                    if (wvdSessionHost.LastPowerStateUpdateUtc.AddSeconds(_cacheSecondsSessionHost) < DateTime.UtcNow && wvdSessionHost.Status == SessionHostStatus.Available)
                                    {
                                        // A stale-stamped Available host is assumed Running and
                                        // stamped with this pass's LastUpdateUtc, just as in the
                                        // classic branch.
                                        wvdSessionHost.LastPowerState = PowerState.Running.Value;
                                        wvdSessionHost.LastPowerStateUpdateUtc = WvdStarter.LastUpdateUtc;
                                    }

                                    //Update session hosts with user sessions
                                    if (!string.IsNullOrEmpty(wvdSessionHost.AssignedUser))
                                    {
                                        // Hosts without any assigned user, neither from the API
                                        // nor from a tag, are dropped. The others are matched to
                                        // cached entries by Uuid.
                                        int myIndex = WvdStarter.SessionHosts.FindIndex(n => n.Uuid == wvdSessionHost.Uuid);
                                        if (myIndex < 0)
                                        {
                                            // A new host starts its idle clock now.
                                            wvdSessionHost.LastSessionSeen = DateTime.UtcNow;
                                            WvdStarter.SessionHosts.Add(wvdSessionHost);
                                        }
                                        else
                                        {
                                            //Found session host in global variable
                                            DateTime mLastSessionSeen = WvdStarter.SessionHosts[myIndex].LastSessionSeen > wvdSessionHost.LastSessionSeen
                                                ? WvdStarter.SessionHosts[myIndex].LastSessionSeen
                                                : wvdSessionHost.LastSessionSeen;
                                            // Here the cached power state is copied in before the
                                            // Running comparison below, so that comparison only
                                            // sees Running when it was assumed in this pass.
                                            if (wvdSessionHost.LastPowerStateUpdateUtc != WvdStarter.LastUpdateUtc)
                                            {
                                                // The cached power state and its timestamp are
                                                // copied together so that they stay consistent.
                                                wvdSessionHost.LastPowerState = WvdStarter.SessionHosts[myIndex].LastPowerState;
                                                wvdSessionHost.LastPowerStateUpdateUtc = WvdStarter.SessionHosts[myIndex].LastPowerStateUpdateUtc;
                                            }
                                            // When the host becomes Running in this pass, the idle
                                            // clock restarts now.
                                            if (string.Equals(wvdSessionHost.LastPowerState, PowerState.Running.Value, StringComparison.CurrentCultureIgnoreCase)
                                                && !string.Equals(WvdStarter.SessionHosts[myIndex].LastPowerState, PowerState.Running.Value, StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                mLastSessionSeen = DateTime.UtcNow;
                                                // The log line records that the idle clock was
                                                // restarted for the host.
                                                Log.Info(Tools.GetCurrentMethod() + " - Correct last session seen for the new available host " + wvdSessionHost.SessionHostName);
                                            }
                                            // With live sessions, a cached Deallocated state is
                                            // downgraded to Unknown so that a later check reads
                                            // the VM again.
                                            if (wvdSessionHost.Sessions > 0 && string.Equals(wvdSessionHost?.LastPowerState, PowerState.Deallocated.Value, StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                // The log line notes that the cached Deallocated
                                                // state was changed to Unknown.
                                                Log.Info(Tools.GetCurrentMethod() + " - Correct last powerstate for " + wvdSessionHost.SessionHostName + " from de-allocated to unknown (user session but power state is deallocated).");
                                                wvdSessionHost.LastPowerState = PowerState.Unknown.Value;
                                            }
                                            // The new object replaces the cached entry and keeps
                                            // the later LastSessionSeen.
                                            WvdStarter.SessionHosts[myIndex] = wvdSessionHost;
                                            WvdStarter.SessionHosts[myIndex].LastSessionSeen = mLastSessionSeen;
                                        }
                                    }
                                }
                                // This sits inside the pool loop, so in debug mode the whole
                                // shared list is logged again after each persistent pool.
                                if (_debugMode)
                                    foreach (SessionHost wvdSessionHost in WvdStarter.SessionHosts)
                                    {
                                        // Each debug line shows the host pool, the session host
                                        // and its assigned users.
                                        Log.Info(Tools.GetCurrentMethod() + " - RG: " + wvdSessionHost.HostPoolName + ", VM: " + wvdSessionHost.SessionHostName + ", User: " + wvdSessionHost.AssignedUser);
                                    }
                            }
                        }
                    }
                    // VMs tagged RDS.User are read in every mode that includes Rds: Wvd_Rds,
                    // Wvd_Wvd2_Rds, Wvd2_Rds and Rds_Only.
                    if (FeatureMode == FeatureModes.Wvd_Rds || FeatureMode == FeatureModes.Wvd_Wvd2_Rds || FeatureMode == FeatureModes.Wvd2_Rds || FeatureMode == FeatureModes.Rds_Only)
                    {
                        // This source needs no host pool; each VM tagged RDS.User becomes one
                        // session host.
                        Log.Info(Tools.GetCurrentMethod() + " - Working with RDS VMs");
                        //Working with RDS Users
                        //Loop through sessions
                        List<SessionHost> rdsSessionHosts = new List<SessionHost>();
                        // Each VM tagged RDS.User becomes a session host whose pool is its
                        // resource group.
                        foreach (IVirtualMachine azVm in AzRes.Vms.Where(n => n.Tags.ContainsKey("RDS.User")))
                        {
                            // These hosts always start as Available and Succeeded, since no agent
                            // status is read for them.
                            var statusparsed = SessionHostStatus.Available;
                            var upgradestateparsed = UpgradeState.Succeeded;
                            // The tag value is stored as the assigned user as is, so several users
                            // must already be ';'-separated in the tag to be matched later.
                            string AssignedUser = azVm.Tags["RDS.User"];
                            string CustomConnection = "";
                            // A public address is used only when the RDS.PublicIp tag is exactly
                            // "1". Otherwise the primary private IP is used. A VM without that
                            // address keeps an empty connection.
                            if (azVm.Tags.ContainsKey("RDS.PublicIp") && azVm.Tags["RDS.PublicIp"] == "1")
                                CustomConnection = azVm.GetPrimaryPublicIPAddress()?.IPAddress ?? "";
                            else
                                CustomConnection = azVm.GetPrimaryNetworkInterface()?.PrimaryPrivateIP ?? "";
                            // Sessions is fixed at 1, so in this method these entries always
                            // refresh LastSessionSeen and never meet the zero-session condition of
                            // the auto-deallocation check. SxSStackVersion carries "RDS:" plus the
                            // dotted address, while CustomConnection holds the dashed form.
                            rdsSessionHosts.Add(new SessionHost()
                            {
                                AllowNewSession = true,
                                AssignedUser = AssignedUser,
                                HostPoolName = azVm.ResourceGroupName,
                                LastHeartBeat = DateTime.UtcNow,
                                LastUpdateTime = DateTime.UtcNow,
                                OsVersion = azVm.OSType.ToString(),
                                Sessions = 1,
                                Status = statusparsed,
                                SxSStackVersion = "RDS:" + CustomConnection,
                                CustomConnection = CustomConnection.Replace(".", "-"),
                                CustomDirectConnect = true,
                                SessionHostName = azVm.ComputerName ?? azVm.Name,
                                TenantGroupName = "",
                                UpdateErrorMessage = "",
                                UpdateState = upgradestateparsed,
                                TenantName = "Tenant",
                                AgentVersion = "-",
                                FriendlyHostPoolName = azVm.ResourceGroupName
                            });
                        }

                        // RDS hosts are merged by Uuid like the others, but no Running state is
                        // assumed, because they have no agent status.
                        foreach (SessionHost rdsSessionHost in rdsSessionHosts)
                        {
                            //Update session hosts with user sessions
                            if (rdsSessionHost.Sessions > 0)
                                rdsSessionHost.LastSessionSeen = DateTime.UtcNow;
                            if (!string.IsNullOrEmpty(rdsSessionHost.AssignedUser))
                            {
                                int myIndex = WvdStarter.SessionHosts.FindIndex(n => n.Uuid == rdsSessionHost.Uuid);
                                if (myIndex < 0)
                                {
                                    // A new RDS host starts as Unknown, which is not Running, so
                                    // its first power-state check reads the VM rather than
                                    // trusting a cached value.
                                    rdsSessionHost.LastSessionSeen = DateTime.UtcNow;
                                    rdsSessionHost.LastPowerState = PowerState.Unknown.Value;
                                    WvdStarter.SessionHosts.Add(rdsSessionHost);
                                }
                                else
                                {
                                    //Found session host in global variable
                                    DateTime mLastSessionSeen = WvdStarter.SessionHosts[myIndex].LastSessionSeen > rdsSessionHost.LastSessionSeen
                                        ? WvdStarter.SessionHosts[myIndex].LastSessionSeen
                                        : rdsSessionHost.LastSessionSeen;
                                    // The cached power state and, below, its timestamp always win
                                    // here, because this source never measures power.
                                    rdsSessionHost.LastPowerState = WvdStarter.SessionHosts[myIndex].LastPowerState;
                                    if (rdsSessionHost.Sessions > 0 && string.Equals(rdsSessionHost?.LastPowerState, PowerState.Deallocated.Value, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        // The log line notes that the cached Deallocated state was
                                        // changed to Unknown.
                                        Log.Info(Tools.GetCurrentMethod() + " - Correct last powerstate for " + rdsSessionHost.SessionHostName + " from de-allocated to unknown (user session but power state is deallocated).");
                                        rdsSessionHost.LastPowerState = PowerState.Unknown.Value;
                                    }
                                    // The cached timestamp is copied together with the cached
                                    // power state.
                                    rdsSessionHost.LastPowerStateUpdateUtc = WvdStarter.SessionHosts[myIndex].LastPowerStateUpdateUtc;
                                    // The new object replaces the cached entry and keeps the later
                                    // LastSessionSeen.
                                    WvdStarter.SessionHosts[myIndex] = rdsSessionHost;
                                    WvdStarter.SessionHosts[myIndex].LastSessionSeen = mLastSessionSeen;
                                }
                            }
                        }
                    }
                    // The stamp is set again at the end, so the cache age counts from when the
                    // reload finished.
                    WvdStarter.LastUpdateUtc = DateTime.UtcNow;
                    _isInRefreshMode = false;
                    // reloading is cleared before Release so that an exception in the debug scan
                    // below cannot make the catch release the lock a second time.
                    reloading = false;
                    _refreshLock.Release();
                    // Debug only: each cached host name is checked against the VM list, and this
                    // check only logs.
                    if (_debugMode)
                    {
                        // The orphan check only writes warnings and changes no state.
                        Log.Info(Tools.GetCurrentMethod() + " - Checking for orphan session hosts");
                        if (WvdStarter.SessionHosts != null)
                        {
                            // Each cached host is looked up in AzRes.Vms by the part of its name
                            // before the first dot.
                            foreach (SessionHost wvdSessionHost in WvdStarter.SessionHosts)
                            {
                                // The name is cut at the first dot, so "vm1.domain.local" is
                                // looked up as "vm1", and a name without a dot is used whole.
                                var vmName = wvdSessionHost.SessionHostName.Split('.')[0];
                                // The computer name is tried first, then the Azure resource name.
                                var vm = AzRes.Vms.FirstOrDefault(n => string.Equals(n.ComputerName, vmName, StringComparison.CurrentCultureIgnoreCase));
                                if (vm == null)
                                {
                                    // Both lookups ignore case.
                                    vm = AzRes.Vms.FirstOrDefault(n => string.Equals(n.Name, vmName, StringComparison.CurrentCultureIgnoreCase));
                                    if (vm == null)
                                        Log.Warning(Tools.GetCurrentMethod() + " - A VM for session host " + vmName + " / " + wvdSessionHost.SessionHostName + " could not be found");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The full stack trace is logged along with the message.
                Log.Error(Tools.GetCurrentMethod() + " - An error occured    : " + ex.Message + "\n" + ex.StackTrace);
                // MinValue plus any positive cache age is in the past, so the next call reloads.
                WvdStarter.LastUpdateUtc = DateTime.MinValue; // Set LastUpdateUtc properties to min value to force a reload next time
                // _isInRefreshMode is cleared so that later plain calls are not blocked by a
                // failed pass.
                _isInRefreshMode = false;
                // The lock is released only when this call still holds it; reloading is false both
                // when the wait failed and after the normal release.
                if (reloading)
                    _refreshLock.Release();
            }
            // This phase runs on every call, including calls that skipped the reload or whose
            // reload failed, and it works on whatever the shared list holds.
            try
            {
                //Working on session hosts for powerstate and such
                for (int i = 0; i < WvdStarter?.SessionHosts?.Count; i++)
                {
                    // An empty or missing setting allows all pools. Otherwise entries are compared
                    // whole with the lowercased pool name, so "pool1,pool2" matches pools "Pool1"
                    // and "pool2".
                    string mAutoDeallocateHostPools = (ConfigurationManager.AppSettings["config:autoDeallocateHostPools"] ?? "").ToLower();
                    string[] myAutoDeallocateHostPools = mAutoDeallocateHostPools.Split(',');
                    bool myAutoDeallocateHostPoolFlag = false;
                    // A missing minutes setting parses as 0. An unparsable one leaves the flag
                    // false, so the host cannot be auto-deallocated.
                    if (int.TryParse(ConfigurationManager.AppSettings["config:autoDeallocateMinutes"] ?? "0", out int autoDeallocateMinutes))
                    {
                        // A host qualifies for auto-deallocation only when it is not already
                        // Deallocated, has zero sessions, has an assigned user and is in an
                        // allowed pool.
                        if (!string.Equals(WvdStarter.SessionHosts[i]?.LastPowerState, PowerState.Deallocated.Value, StringComparison.CurrentCultureIgnoreCase)
                        && WvdStarter.SessionHosts[i].Sessions == 0
                        && !string.IsNullOrEmpty(WvdStarter.SessionHosts[i].AssignedUser)
                        && (string.IsNullOrEmpty(mAutoDeallocateHostPools) || myAutoDeallocateHostPools.Contains(WvdStarter.SessionHosts[i].HostPoolName.ToLower())))
                            myAutoDeallocateHostPoolFlag = true;
                    }
                    // Assigned users are split on ';' after lowercasing, so the upn is compared
                    // without regard to case.
                    var myAssignedUsers = (WvdStarter.SessionHosts[i].AssignedUser ?? "").ToLower().Split(';');
                    // A host is checked either on a forced call when it qualifies, or when its
                    // stamp is stale and upn is one of its users. Example: 60 seconds, a stamp 2
                    // minutes old, upn "A@x" and users "a@x;b@x" means it is checked.
                    if ((checkShutdown & myAutoDeallocateHostPoolFlag)
                        || (WvdStarter.SessionHosts[i].LastPowerStateUpdateUtc.AddSeconds(_cacheSecondsSessionHost) < DateTime.UtcNow
                        && upn != null && myAssignedUsers.Contains((upn ?? "").ToLower())))
                    {
                        // The VM name is the part before the first dot, or the whole host name
                        // when there is no dot.
                        var vmNameParts = WvdStarter.SessionHosts[i].SessionHostName.Split('.');
                        string vmName = vmNameParts.Length > 1 ? vmNameParts[0] : WvdStarter.SessionHosts[i].SessionHostName;
                        // The VM is looked up by computer name first, then by Azure resource name,
                        // ignoring case.
                        var vm = AzRes.Vms.FirstOrDefault(n => string.Equals(n.ComputerName, vmName, StringComparison.CurrentCultureIgnoreCase));
                        if (vm == null)
                            vm = AzRes.Vms.FirstOrDefault(n => string.Equals(n.Name, vmName, StringComparison.CurrentCultureIgnoreCase));
                        // Hosts without a matching VM are only logged and keep their cached state.
                        if (vm != null)
                        {
                            // These defaults hold when the cached Running state is fresh, so no
                            // Azure call is made.
                            string mySource = "WVD API";
                            PowerState pwrState = PowerState.Running;
                            // The VM's instance view is read only when the stamp is older than
                            // _cacheSecondsSessionHost or the cached state is not Running, which
                            // limits calls to Azure.
                            if (WvdStarter.SessionHosts[i].LastPowerStateUpdateUtc.AddSeconds(_cacheSecondsSessionHost) < DateTime.UtcNow
                                || !string.Equals(WvdStarter.SessionHosts[i].LastPowerState, PowerState.Running.Value, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // The instance view is refreshed before PowerState is read so that
                                // the reading is current.
                                vm.RefreshInstanceView();
                                mySource = "VM";
                                pwrState = vm.PowerState;
                                // In debug mode, the number of power-state reads from Azure is
                                // counted and logged.
                                if (_debugMode)
                                {
                                    _psCounter++;
                                    Log.Info($"Powerstate Update: {_psCounter}");
                                }
                            }
                            else pwrState = PowerState.Running;
                            // A change from a non-Running state to Running restarts the idle
                            // clock.
                            if (WvdStarter.SessionHosts[i].LastPowerState != PowerState.Running.Value && pwrState == PowerState.Running)
                                WvdStarter.SessionHosts[i].LastSessionSeen = DateTime.UtcNow;
                            // A null power state is logged, and the cached state and stamp are
                            // left unchanged.
                            if (pwrState == null)
                                Log.Warning(Tools.GetCurrentMethod() + " - Updating powerstate for sessionhost " + WvdStarter.SessionHosts[i].SessionHostName + " failed. The powerstate value is null. Source: " + mySource);
                            else
                            {
                                // The log line shows the new power state, its source and the last
                                // time a session was seen.
                                Log.Info($"{Tools.GetCurrentMethod()} - Updating powerstate for sessionhost {WvdStarter.SessionHosts[i].SessionHostName}: {pwrState.Value}, Source: {mySource}          - last session seen: {WvdStarter.SessionHosts[i]?.LastSessionSeen}   {upn ?? ""}");
                                // The power state and its stamp are updated whichever way it was
                                // obtained, including the cached Running path.
                                WvdStarter.SessionHosts[i].LastPowerState = pwrState.ToString();
                                WvdStarter.SessionHosts[i].LastPowerStateUpdateUtc = DateTime.UtcNow;
                                // Deallocation needs a forced call, a qualifying host, a Running
                                // or Stopped VM and a positive minute count.
                                if (myAutoDeallocateHostPoolFlag && (pwrState == PowerState.Running || pwrState == PowerState.Stopped) && (checkShutdown && autoDeallocateMinutes > 0))
                                {
                                    // Example: with 60 minutes and a last session seen at 09:00, a
                                    // check at 10:05 deallocates the host, while a check at 09:55
                                    // leaves it.
                                    if (WvdStarter.SessionHosts[i].LastSessionSeen.AddMinutes(autoDeallocateMinutes) < DateTime.UtcNow)
                                    {
                                        // A VM tagged WVD.IgnoreShutdown with the value "1" is
                                        // only logged and never deallocated here.
                                        if (vm.Tags.ContainsKey("WVD.IgnoreShutdown") && vm.Tags["WVD.IgnoreShutdown"] == "1")
                                            Log.Info($"{Tools.GetCurrentMethod()} - Ignoring probably unused session host {WvdStarter.SessionHosts[i].SessionHostName}. The last session was seen at {WvdStarter.SessionHosts[i].LastSessionSeen} UTC. but VM tag WVD.IgnoreShutdown is 1");
                                        else
                                        {
                                            // The log line records the host being shut down and
                                            // when its last session was seen.
                                            Log.Info($"{Tools.GetCurrentMethod()} - Shutting down probably unused session host {WvdStarter.SessionHosts[i].SessionHostName}. The last session was seen at {WvdStarter.SessionHosts[i].LastSessionSeen} UTC.");
                                            // The returned task is not awaited. The entry is
                                            // marked Deallocating at once with a fresh stamp, and
                                            // since that state is not Running, the next check of
                                            // this host reads the VM.
                                            ChangeAzVmPowerStateAsync(vm, PowerState.Deallocated);
                                            WvdStarter.SessionHosts[i].LastPowerState = PowerState.Deallocating.Value;
                                            WvdStarter.SessionHosts[i].LastPowerStateUpdateUtc = DateTime.UtcNow;
                                        }
                                    }
                                }
                            }
                        }
                        else Log.Warning(Tools.GetCurrentMethod() + " - Couldn't find a VM for session host " + WvdStarter.SessionHosts[i].SessionHostName + " / VM " + vmName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors here are only logged. The reload state is left untouched, so hosts not
                // yet reached keep their cached power state until the next call.
                Log.Error(Tools.GetCurrentMethod() + " - An error occured while refreshing data and working with session hosts: " + ex.Message + "\n" + ex.StackTrace);
            }
        }
    }
}
