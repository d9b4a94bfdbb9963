/*
 * Reads and changes two back ends. It uses the Azure Resource Manager fluent SDK to collect
 * virtual machines from each subscription a service principal can see, and it calls the RDS
 * management REST API at DeploymentUrl for tenants, host pools, session hosts, app groups, apps,
 * desktops, assigned users and sessions. The RDS request methods first call CheckAuthentication,
 * which keeps the shared static _wvdToken current. They then build a URL from DeploymentUrl and
 * TenantGroup, pass it to the ExecHttp helpers and deserialize the JSON reply with Newtonsoft.
 * GetWvdResources walks that hierarchy top down into RdsTenants, and GetAzureResources replaces
 * AzRes.Vms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Newtonsoft.Json;
using Quartz;

namespace WVDStarter.Models
{
    public partial class WVD
    {
        //---------------------------------------------------------------------------------------------
        // Authentication Management
        public static bool CheckAuthentication()
        {
            // Check if we're having a valid token to use. As long as we have more than 15 min to live we're done
            if (_wvdToken == null || _wvdToken.expires_on == null || _wvdToken?.expires_on < DateTime.UtcNow.AddMinutes(15
            )) {
                // Let's create a new token
                try
                {
                    // The client-credentials grant gets a token from the app id and secret alone,
                    // with no user involved, and it replaces _wvdToken. For the 15 minute margin:
                    // at 10:00, a token ending at 10:10 is before the 10:15 cutoff and is
                    // replaced, while one ending at 10:20 is kept.
                    string grantType = "client_credentials";

                    string url = "https://login.microsoftonline.com/" + TenantId + "/oauth2/token";
                    // The secret is URL-encoded because it goes into an
                    // application/x-www-form-urlencoded body, where characters such as + or &
                    // would otherwise change the form fields.
                    string body = "resource=https://mrs-prod.ame.gbl/mrs-RDInfra-prod&client_id=" + AppId + "&client_secret=" + WebUtility.UrlEncode(AppSecret) + "&grant_type=" + grantType;
                    var requestContent = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");

                    var httpClient = new HttpClient();
                    // The call blocks on .Result, so CheckAuthentication is synchronous and each
                    // RDS method waits for the token reply before it builds its URL.
                    HttpResponseMessage response = httpClient.PostAsync(url, requestContent).Result;
                    string returnedJson = response.Content.ReadAsStringAsync().Result;
                    // The expires_on of the deserialized AuthObj is the value the condition above
                    // checks on the next call.
                    _wvdToken = JsonConvert.DeserializeObject<AuthObj>(returnedJson);

                    Log.Info($"{Tools.GetCurrentMethod()} - Refreshing authentication token. Now valid to {_wvdToken.expires_on}");
                }
                catch (Exception e)
                {
                    // A failure is written to the console and rethrown, so the caller gets the
                    // original exception. Otherwise the method returns true, so its return value
                    // never signals failure.
                    Console.WriteLine(e);
                    throw;
                }
            }

            return true;
        }


        #region Azure Management

        /// <summary>
        /// Returns the segment at index 2 of a slash-separated resource id. For
        /// "/subscriptions/abc/resourceGroups/rg", Split gives "", "subscriptions", "abc",
        /// "resourceGroups", "rg", so the result is "abc". It returns null when there are fewer
        /// than five segments, or when index 3 in lower case equals the marker string checked
        /// below.
        /// </summary>
        public static string GetSubscriptionFromResourceId(string resourceId)
        {
            var splits = resourceId.Split('/');
            if (splits.Length > 4)
            {
                var maskingLevel = splits[3].ToLower();

                // No masking got detected, so we can simply return the result back
                if (maskingLevel != "xxxxxx")
                {
                    return splits[2];
                }
            }

            return null;
        }

        /// <summary>
        /// Parses the id the same way as GetSubscriptionFromResourceId but returns index 4, which
        /// is "rg" in that example, with null under the same two conditions. An id without the
        /// leading slash has only four segments here and gives null.
        /// </summary>
        private static string GetResourceGroupFromResourceId(string resourceId)
        {
            var splits = resourceId.Split('/');
            if (splits.Length > 4)
            {
                var maskingLevel = splits[3].ToLower();

                // No masking got detected, so we can simply return the result back
                if (maskingLevel != "xxxxxx")
                {
                    return splits[4];
                }
            }

            return null;
        }

        /// <summary>
        /// Lists subscriptions with a default-subscription client, then builds a new client per
        /// subscription to list its VMs, collecting all of them in a scratch AzResource. Any
        /// exception is logged and gives false. This includes a null client from
        /// GetAzureAuthentication, which fails here as soon as Subscriptions is read.
        /// </summary>
        public static async Task<bool> GetAzureResources()
        {
            try
            {
                // Prepare temp resources
                var azResTemp = new AzResource();

                // Let's start to get the subscriptions available in our Tenant
                var azure = GetAzureAuthentication();
                var subscriptions = await azure.Subscriptions.ListAsync();

                // No subscriptions only logs a warning. The loop then runs zero times, and
                // AzRes.Vms is still replaced by the scratch list with nothing added.
                if (!subscriptions.Any())
                {
                    Log.Warning(Tools.GetCurrentMethod() + $" - No subscription found");
                }

                foreach (var subscription in subscriptions)
                {
                    Log.Info(Tools.GetCurrentMethod() + $" - Reading subscription {subscription.DisplayName} ({subscription.SubscriptionId})");
                    // A client bound to this subscription is built so that VirtualMachines lists
                    // the machines in that subscription, not the default one.
                    azure = GetAzureAuthentication(subscription.SubscriptionId);

                    // Getting the virtual machines
                    var vms = await azure.VirtualMachines.ListAsync();

                    Log.Info($"{Tools.GetCurrentMethod()} - Got a total count of VMs: {vms.Count()}");

                    // Per-VM lines are written only when _debugMode is set, so normal runs log
                    // just one count per subscription.
                    if (_debugMode)
                    {
                        foreach (var vm in vms)
                        {
                            Log.Info(Tools.GetCurrentMethod() + " - RG: " + vm.ResourceGroupName + ", VM: " + vm.Name + ", ComputerName: " + vm.ComputerName + ", Id: " + vm.VMId);
                        }
                    }

                    // If subscriptions results in multiple items we add them together
                    azResTemp.Vms.AddRange(vms);
                }

                // The shared AzRes.Vms is replaced only after every subscription has been read. An
                // exception in any one of them leaves the previous list in place and returns
                // false.
                AzRes.Vms = azResTemp.Vms;
            }
            catch (Exception e)
            {
                Log.Error(Tools.GetCurrentMethod() + " - While getting resource from Azure: " + e.Message + "\n" + e.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds an authenticated fluent Azure client for the global cloud. It uses AppId,
        /// AppSecret and TenantId unless AzResAlternativeAppId is set, in which case the
        /// alternative id, secret and tenant are used for the whole client. A null or empty
        /// subscriptionId selects the default subscription. Any exception is logged and returns
        /// null, so callers must handle a null client.
        /// </summary>
        public static Azure GetAzureAuthentication(string subscriptionId = null)
        {
            try
            {
                var azureEnvironment = AzureEnvironment.AzureGlobalCloud;
                
                AzureCredentials credentials;

                if (string.IsNullOrEmpty(AzResAlternativeAppId))
                {
                    credentials = SdkContext.AzureCredentialsFactory.FromServicePrincipal(AppId, AppSecret, TenantId, azureEnvironment);
                    // _onceOnRuntimeLastAadTenantList records tenants already passed to
                    // SetAzurePartnerAdminLink, so that call runs once per tenant while the list
                    // keeps its entries, not on every client build. The alternative branch keys on
                    // its own tenant the same way.
                    if (!_onceOnRuntimeLastAadTenantList.Contains(TenantId))
                    {
                        SetAzurePartnerAdminLink(TenantId, AppId, AppSecret, "<partner-id>");
                        _onceOnRuntimeLastAadTenantList.Add(TenantId);
                    }
                }
                else
                {
                    credentials = SdkContext.AzureCredentialsFactory.FromServicePrincipal(AzResAlternativeAppId, AzResAlternativeAppSecret, AzResAlternativeTenantId, azureEnvironment);
                    if (!_onceOnRuntimeLastAadTenantList.Contains(AzResAlternativeTenantId))
                    {
                        SetAzurePartnerAdminLink(AzResAlternativeTenantId, AzResAlternativeAppId, AzResAlternativeAppSecret, "<partner-id>");
                        _onceOnRuntimeLastAadTenantList.Add(AzResAlternativeTenantId);
                    }
                    Log.Info(Tools.GetCurrentMethod() + " - Using alternative credential to access the Azure AD Resource Domain");
                }

                if (string.IsNullOrEmpty(subscriptionId))
                {
                    return (Azure)Azure.Configure()
                       .WithUserAgent("pid-00000000-0000-0000-0000-000000000000", "0")
                       .Authenticate(credentials).WithDefaultSubscription();
                }
                else
                {
                    return (Azure)Azure.Configure()
                        .WithUserAgent("pid-00000000-0000-0000-0000-000000000000 ", "0")
                        .Authenticate(credentials).WithSubscription(subscriptionId);
                }
            }
            catch (Exception e)
            {
                Log.Error(Tools.GetCurrentMethod() + " - Can not connect to Azure with service principal: " + e.Message + "\n" + e.StackTrace);
                return null;
            }
        }

        #endregion

        #region Wvd Management

        /// <summary>
        /// Replaces RdsTenants and fills its object tree. Each tenant gets its host pools, each
        /// pool its session hosts, user sessions and app groups, and each app group either its
        /// desktop or its apps. The calls run one after another, and each child request uses the
        /// tenant and pool names of its parent.
        /// </summary>
        public static async Task GetWvdResources()
        {
            // Get all the relevant (sub) objects from the rds service
            RdsTenants = GetRdsTenants();
            // RdsTenants is whatever the JSON deserializes to. A null result skips the whole walk
            // and leaves RdsTenants null.
            if (RdsTenants != null)
            {
                foreach (var rdsTenant in RdsTenants)
                {
                    Log.Info($"{Tools.GetCurrentMethod()} - Working on rds tenant {rdsTenant.tenantName}");
                    // Host pools are read synchronously while session hosts use the async reader,
                    // so the method awaits once per pool.
                    var rdsHostPools = GetRdsHostPools(rdsTenant.tenantName);
                    foreach (var rdsHostPool in rdsHostPools)
                    {
                        Log.Info($"{Tools.GetCurrentMethod()} - Working on rds hostpool {rdsHostPool.HostPoolName}");
                        // The pool is attached before its children are read, and RdsTenants is
                        // already assigned. If a later call for this pool throws, the partial tree
                        // stays visible.
                        rdsTenant.HostPools.Add(rdsHostPool);
                        var sessionHosts = await GetRdsSessionHostsAsync(rdsTenant.tenantName, rdsHostPool.HostPoolName);
                        foreach (var sessionHost in sessionHosts)
                        {
                            Log.Info($"{Tools.GetCurrentMethod()} - Working on rds session host {sessionHost.SessionHostName}");
                            rdsHostPool.SessionHosts.Add(sessionHost);
                        }
                        // We're reading the user sessions only if the session host list is significant
                        if (rdsHostPool.SessionHosts.Sum(n => n.Sessions) > 0)
                        {
                            // The condition sums Sessions over the pool's hosts: hosts with 0 and
                            // 2 sessions sum to 2 and trigger this read, while all zeros skip the
                            // call.
                            var userSessions = GetRdsUserSessions(rdsTenant.tenantName, rdsHostPool.HostPoolName);

                            foreach (var userSession in userSessions)
                            {
                                Log.Info($"{Tools.GetCurrentMethod()} - Working on user session {userSession.UserPrincipalName}");
                                rdsHostPool.UserSessions.Add(userSession);
                            }
                        }

                        // App groups are read for every pool, whether or not it has sessions.
                        var appGroups = GetRdsAppGroups(rdsTenant.tenantName, rdsHostPool.HostPoolName);
                        foreach (var appGroup in appGroups)
                        {
                            Log.Info($"{Tools.GetCurrentMethod()} - Working on app group {appGroup.AppGroupName}");
                            rdsHostPool.AppGroups.Add(appGroup);
                            
                            // A Desktop app group carries one RemoteDesktop object. Any other
                            // resource type is treated as a RemoteApp group and gets a list of
                            // apps.
                            if (appGroup.ResourceType == AppGroupResource.Desktop)
                            {
                                var remoteDesktop = GetRdsRemoteDesktop(rdsTenant.tenantName, rdsHostPool.HostPoolName, appGroup.AppGroupName);
                                // FriendlyName is read at once, so a null desktop reply throws
                                // here and ends the walk.
                                Log.Info($"{Tools.GetCurrentMethod()} - Found desktop {remoteDesktop.FriendlyName}");
                                appGroup.RemoteDesktop = remoteDesktop;
                            }
                            else
                            {
                                var remoteApps = GetRdsRemoteApps(rdsTenant.tenantName, rdsHostPool.HostPoolName, appGroup.AppGroupName);
                                foreach (var remoteApp in remoteApps)
                                {
                                    Log.Info($"{Tools.GetCurrentMethod()} - Found app {remoteApp.RemoteAppName}");
                                    appGroup.RemoteApps.Add(remoteApp);
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The RDS list readers follow one pattern. They refresh the token, then build a URL with
        /// PageSize=RdsApiPageSize, an empty LastEntry, an ascending sort on the entity's name and
        /// InitialSkip=0, and then deserialize the reply into a list. The URL itself asks only for
        /// the first page.
        /// </summary>
        public static List<RdsTenant> GetRdsTenants()
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants?PageSize={RdsApiPageSize}&LastEntry=&SortField=TenantName&IsDescending=False&InitialSkip=0";
            string returnedJson = ExecHttpGet(fullUrl);
            return JsonConvert.DeserializeObject<List<RdsTenant>>(returnedJson);
        }

        public static List<HostPool> GetRdsHostPools(string tenant)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/?PageSize={RdsApiPageSize}&LastEntry=&SortField=HostPoolName&IsDescending=False&InitialSkip=0";
            string returnedJson = ExecHttpGet(fullUrl);
            return JsonConvert.DeserializeObject<List<HostPool>>(returnedJson);
        }

        /// <summary>
        /// Reads one host pool by name. Unlike the list readers, it passes true as the second
        /// ExecHttpGet argument, and the paging parameters are still added to the single-item URL.
        /// </summary>
        public static HostPool GetRdsHostPoolFromEndpoint(string tenant, string hostPool)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}?PageSize={RdsApiPageSize}&LastEntry=&SortField=HostPoolName&IsDescending=False&InitialSkip=0";
            string returnedJson = ExecHttpGet(fullUrl, true);
            return JsonConvert.DeserializeObject<HostPool>(returnedJson);
        }

        /// <summary>
        /// PATCHes the whole host pool object to the URL built from its TenantName and
        /// HostPoolName. The reply body is discarded and only the success flag is returned.
        /// </summary>
        public static bool SetRdsHostPool(HostPool hostPool)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{hostPool.TenantName}/HostPools/{hostPool.HostPoolName}";
            (bool returnedBool, string returnedJson) = ExecHttpPatch(fullUrl, hostPool);

            return returnedBool;
        }

        /// <summary>
        /// POSTs the host pool to the URL named after it. On success it returns the server's
        /// version deserialized from the reply, and on failure it returns null, not the input
        /// object.
        /// </summary>
        public static HostPool NewRdsHostPool(HostPool hostPool)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{hostPool.TenantName}/HostPools/{hostPool.HostPoolName}";
            (bool returnedBool, string returnedJson) = ExecHttpPost(fullUrl, hostPool);

            return returnedBool ? JsonConvert.DeserializeObject<HostPool>(returnedJson) : null;
        }

        /// <summary>
        /// Sends a DELETE with Force=True, passing the host pool along, and returns the
        /// ExecHttpDelete flag.
        /// </summary>
        public static bool RemoveRdsHostPool(HostPool hostPool)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{hostPool.TenantName}/HostPools/{hostPool.HostPoolName}?Force=True";
            return ExecHttpDelete(fullUrl, hostPool);
        }

        public static List<SessionHost> GetRdsSessionHosts(string tenant, string hostPool)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/SessionHosts?PageSize={RdsApiPageSize}&LastEntry=&SortField=SessionHostName&IsDescending=False&InitialSkip=0";
            string returnedJson = ExecHttpGet(fullUrl);
            return JsonConvert.DeserializeObject<List<SessionHost>>(returnedJson);
        }

        /// <summary>
        /// In the async variant, the URL has no LastEntry and the sort field is passed separately
        /// to ExecHttpGetAsync, matching the SortField in the query. GetWvdResources uses this
        /// reader.
        /// </summary>
        public static async Task<List<SessionHost>> GetRdsSessionHostsAsync(string tenant, string hostPool)
        {
            CheckAuthentication();
            var sortField = "SessionHostName";
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/SessionHosts?PageSize={RdsApiPageSize}&SortField={sortField}&IsDescending=False&InitialSkip=0";
            var returnedJson = await ExecHttpGetAsync(fullUrl, sortField); 
            return JsonConvert.DeserializeObject<List<SessionHost>>(returnedJson);
        }

        public static SessionHost GetRdsSessionHostFromEndpoint(string tenant, string hostPool, string sessionHostName)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/SessionHosts/{sessionHostName}?PageSize={RdsApiPageSize}&LastEntry=&SortField=SessionHostName&IsDescending=False&InitialSkip=0";
            string returnedJson = ExecHttpGet(fullUrl);
            return JsonConvert.DeserializeObject<SessionHost>(returnedJson);
        }

        /// <summary>
        /// Uses the same PATCH pattern as SetRdsHostPool, addressed by the session host's own
        /// tenant, pool and host names.
        /// </summary>
        public static bool SetRdsSessionHost(SessionHost sessionHost)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{sessionHost.TenantName}/HostPools/{sessionHost.HostPoolName}/SessionHosts/{sessionHost.SessionHostName}";
            (bool returnedBool, string returnedJson) = ExecHttpPatch(fullUrl, sessionHost);

            return returnedBool;
        }

        public static bool RemoveRdsSessionHost(SessionHost sessionHost)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{sessionHost.TenantName}/HostPools/{sessionHost.HostPoolName}/SessionHosts/{sessionHost.SessionHostName}?Force=True";
            return ExecHttpDelete(fullUrl, sessionHost);
        }

        /// <summary>
        /// Returns a registration token for the host pool and reuses the exported one while enough
        /// lifetime remains. With forceRefresh, it first deletes the pool's RegistrationInfos. An
        /// empty export then leads to a POST of a new token that expires retentionInDays days from
        /// now.
        /// </summary>
        public static RegistrationInfo GetRdsSessionHostRegistration(HostPool hostPool, int retentionInDays = 3, int retentionInDaysMinimum = 1, bool forceRefresh = false)
        {
            CheckAuthentication();
            // By default, the maximum number of days a token can be set to is 30. We retrieve and act accordingly when less than the minimum retention is left.

            if (forceRefresh)
            {
                // The result of the delete is ignored, and the export below shows whether it took
                // effect.
                string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{hostPool?.TenantName}/HostPools/{hostPool?.HostPoolName}/RegistrationInfos";
                ExecHttpDelete(fullUrl);
            }

            // Get the registration token for the associated host pool

            var uriString = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{hostPool?.TenantName}/HostPools/{hostPool?.HostPoolName}/RegistrationInfos/actions/export";
            // An empty reply means no token exists, and only that case creates a new one.
            var returnedJson = ExecHttpGet(uriString, false);

            try
            {
                // Worked case for the lifetime test below, with retentionInDaysMinimum 1: a token
                // expiring in 20 hours is renewed, because 20 hours is less than one day minus 5
                // minutes. A token expiring in 23 hours 58 minutes is kept.
                if (string.IsNullOrEmpty(returnedJson))
                {
                    // Create a new registration token here
                    var registrationInfo = new RegistrationInfo()
                    {
                        HostPoolName = hostPool.HostPoolName,
                        TenantName = hostPool.TenantName,
                        TenantGroupName = hostPool.TenantGroupName,
                        ExpirationTime = DateTime.UtcNow.AddDays(retentionInDays)
                    };

                    uriString = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{hostPool.TenantName}/HostPools/{hostPool.HostPoolName}/RegistrationInfos";
                    (bool returnedBool, string returnedJson2) = ExecHttpPost(uriString, registrationInfo);
                    
                    // After a failed POST, returnedJson stays empty. The final deserialize then
                    // gives null, and the caller receives no token.
                    if (returnedBool)
                    {
                        returnedJson = returnedJson2;
                    }
                    else
                    {
                        Log.Error($"{Tools.GetCurrentMethod()} - A registration token with the given lifetime of {retentionInDays} could not be acquired. The rollout will not be successful.");
                    }
                }
                else
                {
                    // Test if the token can still get used to do an auto deployment. If not, we need to create a new one
                    var registrationInfo = JsonConvert.DeserializeObject<RegistrationInfo>(returnedJson);
                    
                    // Check if less than the minimum retention is left; a forced call does not
                    // force again, as its delete may have been refused
                    if (registrationInfo.ExpirationTime.AddDays(-retentionInDaysMinimum).AddMinutes(5) < DateTime.UtcNow && !forceRefresh)
                    {
                        // Force a refresh here
                        Log.Info($"{Tools.GetCurrentMethod()} - The current registration token will expire in less then {retentionInDaysMinimum} day. If you have existing Scale Sets in this host pool you may have to refresh the WVD token on the Scale Set (right-click). Resolving a new token...");
                        // Recursing with forceRefresh set deletes the current registration first,
                        // so the export in the nested call comes back empty and a new token with
                        // the full retention is created; the nested call does not recurse again,
                        // so a failed delete returns the old token.
                        return GetRdsSessionHostRegistration(hostPool, retentionInDays, retentionInDaysMinimum, true);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and the method falls through to deserialize whatever
                // returnedJson holds at that point. This includes a null hostPool when a new token
                // has to be built.
                Log.Error(Tools.GetCurrentMethod() + " - An error occurred while gathering an WVD token from backend: " + e.Message);
            }

            // The reply is the reused export, the newly posted token, or an empty string that
            // deserializes to null.
            return JsonConvert.DeserializeObject<RegistrationInfo>(returnedJson);
        }

        /// <summary>
        /// Reads the sessions of the whole pool in one request, not per session host.
        /// </summary>
        public static List<UserSession> GetRdsUserSessions(string tenant, string hostPool)
        {
            CheckAuthentication();
            // Sessions and assigned users use larger page sizes, 10000 and RdsApiPageSizeSync,
            // instead of RdsApiPageSize.
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/Sessions?PageSize=10000&LastEntry=&SortField=UserPrincipalName&IsDescending=False&InitialSkip=0";
            string returnedJson = ExecHttpGet(fullUrl);
            return JsonConvert.DeserializeObject<List<UserSession>>(returnedJson);
        }

        public static List<AppGroup> GetRdsAppGroups(string tenant, string hostPool)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/AppGroups/?PageSize={RdsApiPageSize}&LastEntry=&SortField=AppGroupName&IsDescending=False&InitialSkip=0";
            string returnedJson = ExecHttpGet(fullUrl);
            return JsonConvert.DeserializeObject<List<AppGroup>>(returnedJson);
        }

        public static AppGroup GetRdsAppGroupFromEndPoint(string tenant, string hostPool, string appGroupName)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/AppGroups/{appGroupName}?PageSize={RdsApiPageSize}&LastEntry=&SortField=AppGroupName&IsDescending=False&InitialSkip=0";
            string returnedJson = ExecHttpGet(fullUrl);
            return JsonConvert.DeserializeObject<AppGroup>(returnedJson);
        }

        public static bool SetRdsAppGroup(AppGroup appGroup)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{appGroup.TenantName}/HostPools/{appGroup.HostPoolName}/AppGroups/{appGroup.AppGroupName}";
            (bool returnedBool, string returnedJson) = ExecHttpPatch(fullUrl, appGroup);

            return returnedBool;
        }

        /// <summary>
        /// Uses the same POST pattern as NewRdsHostPool: the deserialized reply on success, or
        /// null.
        /// </summary>
        public static AppGroup NewRdsAppGroup(AppGroup appGroup)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{appGroup.TenantName}/HostPools/{appGroup.HostPoolName}/AppGroups/{appGroup.AppGroupName}";
            (bool returnedBool, string returnedJson) = ExecHttpPost(fullUrl, appGroup);

            return returnedBool ? JsonConvert.DeserializeObject<AppGroup>(returnedJson) : null;
        }

        /// <summary>
        /// Uses the same forced DELETE as RemoveRdsHostPool, addressed down to the app group.
        /// </summary>
        public static bool RemoveRdsAppGroup(AppGroup appGroup)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{appGroup.TenantName}/HostPools/{appGroup.HostPoolName}/AppGroups/{appGroup.AppGroupName}?Force=True";
            return ExecHttpDelete(fullUrl, appGroup);
        }

        public static List<RemoteApp> GetRdsRemoteApps(string tenant, string hostPool, string appGroup)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/AppGroups/{appGroup}/RemoteApps/?PageSize={RdsApiPageSize}&LastEntry=&SortField=RemoteAppName&IsDescending=False&InitialSkip=0";
            string returnedJson = ExecHttpGet(fullUrl);
            return JsonConvert.DeserializeObject<List<RemoteApp>>(returnedJson);
        }

        /// <summary>
        /// Uses the same PATCH pattern, addressed by the app's tenant, pool, app group and app
        /// names.
        /// </summary>
        public static bool SetRdsRemoteApp(RemoteApp remoteApp)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{remoteApp.TenantName}/HostPools/{remoteApp.HostPoolName}/AppGroups/{remoteApp.AppGroupName}/RemoteApps/{remoteApp.RemoteAppName}";
            (bool returnedBool, string returnedJson) = ExecHttpPatch(fullUrl, remoteApp);

            return returnedBool;
        }

        /// <summary>
        /// POSTs the app and returns the server's version on success, or null on failure.
        /// </summary>
        public static RemoteApp NewRdsRemoteApp(RemoteApp remoteApp)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{remoteApp.TenantName}/HostPools/{remoteApp.HostPoolName}/AppGroups/{remoteApp.AppGroupName}/RemoteApps/{remoteApp.RemoteAppName}";
            (bool returnedBool, string returnedJson) = ExecHttpPost(fullUrl, remoteApp);

            return returnedBool ? JsonConvert.DeserializeObject<RemoteApp>(returnedJson) : null;
        }

        public static bool RemoveRdsRemoteApp(RemoteApp remoteApp)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{remoteApp.TenantName}/HostPools/{remoteApp.HostPoolName}/AppGroups/{remoteApp.AppGroupName}/RemoteApps/{remoteApp.RemoteAppName}?Force=True";
            return ExecHttpDelete(fullUrl, remoteApp);
        }

        /// <summary>
        /// Each app group has a single Desktop resource, so this reads one object with no paging
        /// parameters. SetRdsRemoteDesktop PATCHes the same URL.
        /// </summary>
        public static RemoteDesktop GetRdsRemoteDesktop(string tenant, string hostPool, string appGroup)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/AppGroups/{appGroup}/Desktop";
            string returnedJson = ExecHttpGet(fullUrl);
            return JsonConvert.DeserializeObject<RemoteDesktop>(returnedJson);
        }

        public static bool SetRdsRemoteDesktop(RemoteDesktop remoteDesktop)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{remoteDesktop.TenantName}/HostPools/{remoteDesktop.HostPoolName}/AppGroups/{remoteDesktop.AppGroupName}/Desktop";
            (bool returnedBool, string returnedJson) = ExecHttpPatch(fullUrl, remoteDesktop);
            return returnedBool;
        }


        /// <summary>
        /// Lists the users assigned to one app group, sorted by user principal name.
        /// </summary>
        public static List<ManagedUser> GetRdsManagedUsers(string tenant, string hostPool, string appGroup)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/AppGroups/{appGroup}/AssignedUsers?PageSize={RdsApiPageSizeSync}&LastEntry=&SortField=UserPrincipalName&IsDescending=False&InitialSkip=0";
            string returnedJson = ExecHttpGet(fullUrl);
            return JsonConvert.DeserializeObject<List<ManagedUser>>(returnedJson);
        }

        /// <summary>
        /// Posts to the session's send-message-user action. The title and body go in the query
        /// string, and the posted object is a fixed JSON string that describes a text/plain content
        /// header. The route uses the message's own TenantGroupName, not the TenantGroup setting,
        /// and the reply body is dropped.
        /// </summary>
        public static bool SendRdsUserMessage(UserMessage userMessage)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{userMessage.TenantGroupName}/Tenants/{userMessage.TenantName}/HostPools/{userMessage.HostPoolName}/SessionHosts/{userMessage.SessionHostName}/Sessions/{userMessage.SessionId}/actions/send-message-user?MessageTitle={userMessage.MessageTitle}&MessageBody={userMessage.MessageBody}";
            (bool returnedBool, _) = ExecHttpPost(fullUrl, "{\"Headers\":[{\"Key\":\"Content-Type\",\"Value\":[\"text/plain; charset=utf-8\"]}]}");

            return returnedBool;
        }

        /// <summary>
        /// Logs a session off with Force=True through the logoff-user action. The URL is built from
        /// the session's own group, tenant, pool, host and id, the same fixed JSON payload is
        /// posted, and only the success flag is returned.
        /// </summary>
        public static bool LogoffRdsUserMessage(UserSession userSession)
        {
            CheckAuthentication();
            string fullUrl = DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{userSession.TenantGroupName}/Tenants/{userSession.TenantName}/HostPools/{userSession.HostPoolName}/SessionHosts/{userSession.SessionHostName}/Sessions/{userSession.SessionId}/actions/logoff-user?Force=True";
            (bool returnedBool, _) = ExecHttpPost(fullUrl, "{\"Headers\":[{\"Key\":\"Content-Type\",\"Value\":[\"text/plain; charset=utf-8\"]}]}");

            return returnedBool;
        }

        #endregion


        /// <summary>
        /// Looks up the session host for a user session by key: GetMd5Hash of
        /// TenantPath/HostPoolName/SessionHostName in lower case. So "T/Pool/Host" and
        /// "t/pool/host" give the same key. The overload's result is returned through Clone, a miss
        /// gives null through ?., and a null session is logged as a warning.
        /// </summary>
        public static SessionHost GetRdsSessionHost(UserSession userSession)
        {
            if (userSession != null)
            {
                return GetRdsSessionHost(GetMd5Hash((userSession.TenantPath + "/" + userSession.HostPoolName + "/" + userSession.SessionHostName).ToLower()))?.Clone();
            }

            Log.Warning(Tools.GetCurrentMethod() + " - Got an invalid userSession with value null");
            return null;
        }
    }
}
