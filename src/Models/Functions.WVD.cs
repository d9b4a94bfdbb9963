/*
 * Reads and updates Azure Virtual Desktop state over REST and keeps it in the shared static caches
 * RdsTenants and Wvd2. The UpdateRdsTenants overloads walk the cached tree (tenant, then host
 * pool, then app group or child list) and replace one matching node in place. The REST getters fan
 * out over _restAzureSubscriptions, so GetRestSubscriptions must fill that field before workspace,
 * host pool or app group lookups return anything. GetWvd2Resources runs that order: refresh
 * authentication, load subscriptions, load host pools, then load session hosts, and finally
 * publish the lists into Wvd2. The remaining helpers hash text into a Guid, register a partner
 * link and resolve directory objects through Microsoft Graph.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace WVDStarter.Models
{
    public partial class WVD
    {
        /// <summary>
        /// Sends a DELETE through ExecHttpSend and keeps only the success flag, dropping the
        /// response body; with the default null obj the body is the JSON text "null".
        /// </summary>
        private static bool ExecHttpDelete(string uri, object obj = null, bool logError = true)
        {
            return ExecHttpSend(uri, obj, "DELETE", logError).Item1;
        }

        /// <summary>
        /// Returns (success, response body); on failure the body stays "". The bearer token is read
        /// from _wvdToken before the try block, so an exception there goes to the caller instead of
        /// being logged.
        /// </summary>
        private static Tuple<bool, string> ExecHttpSend(string uri, object obj, string method, bool logError = true)
        {
            var result = "";
            var error = false;
            using (var client = new System.Net.WebClient())
            {
                client.Headers.Add(System.Net.HttpRequestHeader.ContentType, "application/json");
                client.Headers.Add("Authorization", "Bearer " + _wvdToken.access_token);
                var retry = 0;

                // With the limit at 1 the body runs exactly once: success sets retry to 1 and any
                // failure increments it from 0 to 1, so there is a single attempt.
                while (retry < 1)
                {
                    try
                    {
                        // UploadString sends the JSON-serialized obj with the given HTTP verb and
                        // returns the response body as a string.
                        result = client.UploadString(uri, method, JsonConvert.SerializeObject(obj));
                        error = false;
                        Log.Info(Tools.GetCurrentMethod() + " - Data updated successfully");
                        retry = 1;
                    }
                    catch (System.Net.WebException ex)
                    {
                        error = true;
                        if (logError)
                            Log.Error(Tools.GetCurrentMethod() + " - Can't access api: " + ex.Message + "\n" + ex.StackTrace + (ex.Response != null ? new StreamReader(ex.Response.GetResponseStream()).ReadToEnd() : ""));
                        retry++;
                        // Only WebException failures pause for 300 ms; other exceptions leave the
                        // loop at once.
                        System.Threading.Thread.Sleep(300);
                    }
                    catch (Exception ex)
                    {
                        error = true;
                        if (logError)
                            Log.Error(Tools.GetCurrentMethod() + " - Can't access api: " + ex.Message + "\n" + ex.StackTrace);
                        retry++;
                    }
                }
            }
            return new Tuple<bool, string>(!error, result);
        }

        /// <summary>
        /// Finds the cached app group by tenant, host pool and app group names and replaces its
        /// desktop, but only when the cached desktop has the same RemoteDesktopName; a miss at any
        /// level leaves the cache unchanged. Names are compared with ==, which is ordinal and
        /// case-sensitive.
        /// </summary>
        public static void UpdateRdsTenants(RemoteDesktop remoteDesktop)
        {
            var tenantIndex = RdsTenants.FindIndex(a => a.tenantName == remoteDesktop.TenantName);
            if (tenantIndex >= 0)
            {
                var hostpoolIndex = RdsTenants[tenantIndex].HostPools.FindIndex(b => b.HostPoolName == remoteDesktop.HostPoolName);
                if (hostpoolIndex >= 0)
                {
                    var appGroupIndex = RdsTenants[tenantIndex].HostPools[hostpoolIndex].AppGroups.FindIndex(c => c.AppGroupName == remoteDesktop.AppGroupName);
                    if (appGroupIndex >= 0)
                    {
                        var cachedRemoteDesktop = RdsTenants[tenantIndex].HostPools[hostpoolIndex].AppGroups[appGroupIndex].RemoteDesktop;
                        if (cachedRemoteDesktop.RemoteDesktopName == remoteDesktop.RemoteDesktopName)
                        {
                            RdsTenants[tenantIndex].HostPools[hostpoolIndex].AppGroups[appGroupIndex].RemoteDesktop = remoteDesktop;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same name-based walk down to the app group, then the app is matched by Uuid inside
        /// RemoteApps and replaced at that index; an unknown Uuid adds nothing.
        /// </summary>
        public static void UpdateRdsTenants(RemoteApp remoteApp)
        {
            var tenantIndex = RdsTenants.FindIndex(a => a.tenantName == remoteApp.TenantName);
            if (tenantIndex >= 0)
            {
                var hostpoolIndex = RdsTenants[tenantIndex].HostPools.FindIndex(b => b.HostPoolName == remoteApp.HostPoolName);
                if (hostpoolIndex >= 0)
                {
                    var appGroupIndex = RdsTenants[tenantIndex].HostPools[hostpoolIndex].AppGroups.FindIndex(c => c.AppGroupName == remoteApp.AppGroupName);
                    if (appGroupIndex >= 0)
                    {
                        var remoteAppIndex = RdsTenants[tenantIndex].HostPools[hostpoolIndex].AppGroups[appGroupIndex].RemoteApps.FindIndex(d => d.Uuid == remoteApp.Uuid);
                        if (remoteAppIndex >= 0)
                        {
                            RdsTenants[tenantIndex].HostPools[hostpoolIndex].AppGroups[appGroupIndex].RemoteApps[remoteAppIndex] = remoteApp;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The host pool is found by name but the app group by Uuid, so a renamed app group still
        /// replaces its cached entry.
        /// </summary>
        public static void UpdateRdsTenants(AppGroup appGroup)
        {
            var tenantIndex = RdsTenants.FindIndex(a => a.tenantName == appGroup.TenantName);
            if (tenantIndex >= 0)
            {
                var hostpoolIndex = RdsTenants[tenantIndex].HostPools.FindIndex(b => b.HostPoolName == appGroup.HostPoolName);
                if (hostpoolIndex >= 0)
                {
                    var appGroupIndex = RdsTenants[tenantIndex].HostPools[hostpoolIndex].AppGroups.FindIndex(c => c.Uuid == appGroup.Uuid);
                    if (appGroupIndex >= 0)
                    {
                        RdsTenants[tenantIndex].HostPools[hostpoolIndex].AppGroups[appGroupIndex] = appGroup;
                    }
                }
            }
        }

        /// <summary>
        /// Session hosts hang directly off the host pool, so only two name lookups precede the Uuid
        /// match.
        /// </summary>
        public static void UpdateRdsTenants(SessionHost sessionHost)
        {
            var tenantIndex = RdsTenants.FindIndex(a => a.tenantName == sessionHost.TenantName);
            if (tenantIndex >= 0)
            {
                var hostpoolIndex = RdsTenants[tenantIndex].HostPools.FindIndex(b => b.HostPoolName == sessionHost.HostPoolName);
                if (hostpoolIndex >= 0)
                {
                    var sessionHostIndex = RdsTenants[tenantIndex].HostPools[hostpoolIndex].SessionHosts.FindIndex(c => c.Uuid == sessionHost.Uuid);
                    if (sessionHostIndex >= 0)
                    {
                        RdsTenants[tenantIndex].HostPools[hostpoolIndex].SessionHosts[sessionHostIndex] = sessionHost;
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the session host overload for the host pool's UserSessions list.
        /// </summary>
        public static void UpdateRdsTenants(UserSession userSession)
        {
            var tenantIndex = RdsTenants.FindIndex(a => a.tenantName == userSession.TenantName);
            if (tenantIndex >= 0)
            {
                var hostpoolIndex = RdsTenants[tenantIndex].HostPools.FindIndex(b => b.HostPoolName == userSession.HostPoolName);
                if (hostpoolIndex >= 0)
                {
                    var userSessionIndex = RdsTenants[tenantIndex].HostPools[hostpoolIndex].UserSessions.FindIndex(c => c.Uuid == userSession.Uuid);
                    if (userSessionIndex >= 0)
                    {
                        RdsTenants[tenantIndex].HostPools[hostpoolIndex].UserSessions[userSessionIndex] = userSession;
                    }
                }
            }
        }

        /// <summary>
        /// Host pools are matched by Uuid within the named tenant; the whole pool object is
        /// swapped, children included.
        /// </summary>
        public static void UpdateRdsTenants(HostPool hostPool)
        {
            var tenantIndex = RdsTenants.FindIndex(a => a.tenantName == hostPool.TenantName);
            if (tenantIndex >= 0)
            {
                var hostpoolIndex = RdsTenants[tenantIndex].HostPools.FindIndex(b => b.Uuid == hostPool.Uuid);
                if (hostpoolIndex >= 0)
                {
                    RdsTenants[tenantIndex].HostPools[hostpoolIndex] = hostPool;
                }
            }
        }

        /// <summary>
        /// Turns a text into a stable Guid. For null or empty text GetMd5HashCode returns "", the
        /// Substring calls in GetMd5Hash throw ArgumentOutOfRangeException, and Guid.Parse is never
        /// reached.
        /// </summary>
        public static Guid GetMd5HashAsGuid(string text)
        {
            return Guid.Parse(GetMd5Hash(text));
        }

        public static string GetMd5Hash(string text)
        {
            var result = GetMd5HashCode(text);
            // BitConverter yields 16 bytes as "AB-CD-..." (47 chars); removing the dashes leaves
            // 32 hex digits.
            result = result.Replace("-", "");
            // Splits the 32 digits 8-4-4-4-12 (offsets 0, 8, 12, 16, 20) into the hyphenated Guid
            // text form.
            result = result.Substring(0, 8) + "-" + result.Substring(8, 4) + "-" + result.Substring(12, 4) + "-" +
                     result.Substring(16, 4) + "-" + result.Substring(20, 12);
            return result;
        }

        public static string GetMd5HashCode(string text)
        {
            if (text == null || text.Length == 0)
                return string.Empty;

            var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // Lower-casing first makes "ABC" and "abc" hash alike; Encoding.Default depends on the
            // runtime, so non-ASCII text can hash differently across platforms.
            var textData = System.Text.Encoding.Default.GetBytes(text.ToLower());
            var hash = md5.ComputeHash(textData);
            return BitConverter.ToString(hash);
        }

        /// <summary>
        /// Gets an app-only token for tenantId with the client-credentials grant, then PUTs to the
        /// ManagementPartner partners endpoint for the pal id. A non-Guid appId makes it do
        /// nothing. The PUT response is never read and the empty catch discards every exception, so
        /// callers get no signal of the outcome.
        /// </summary>
        public static void SetAzurePartnerAdminLink(string tenantId, string appId, string appSecret, string pal)
        {
            try
            {
                Guid guidOutput;
                if (Guid.TryParse(appId, out guidOutput))
                {
                    var requestUrl = $"https://login.microsoftonline.com/{tenantId}/oauth2/token";

                    var tokenBody =
                        $"resource=https://management.core.windows.net%2F&client_id={appId}&client_secret={System.Net.WebUtility.UrlEncode(appSecret)}&grant_type=client_credentials";
                    var putURL =
                        $"https://management.azure.com/providers/Microsoft.ManagementPartner/partners/{pal}?api-version=2018-02-01";

                    var tokenContent = new StringContent(tokenBody, Encoding.UTF8, "application/x-www-form-urlencoded");

                    var mainclient = new HttpClient();

                    // .Result blocks the calling thread until each HTTP call finishes.
                    var tokenResponse = mainclient.PostAsync(requestUrl, tokenContent).Result;
                    var tokenResult = tokenResponse.Content.ReadAsStringAsync().Result;

                    dynamic jObject = Newtonsoft.Json.JsonConvert.DeserializeObject(tokenResult);
                    // Reads access_token dynamically; if the response has no such field, the
                    // failure lands in the empty catch below.
                    var tokenValue = jObject["access_token"].Value;

                    mainclient.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokenValue);

                    // The PUT carries an empty form body, because the partner id is already in the
                    // URL.
                    var putContent = new StringContent("", Encoding.UTF8, "application/x-www-form-urlencoded");

                    var result = mainclient.PutAsync(putURL, putContent).Result;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Gets a WVD2 host pool's registration token. If no token exists, or if token lifetime is less than a day, a new token is generated and returned.</summary>
        /// <param name="hostPool">WVD host pool object.</param>
        /// <param name="retentionInDays">Number of days a host pool token will be valid for.</param>
        /// <param name="retentionInDaysMinimum">Minimum number of days remaining validity of an existing host pool token before a new token will be generated and returned.</param>
        /// <param name="forceRefresh">If <c>true</c>, a new host pool token is generated and returned.</param>
        /// <returns><c>RegistrationInfo</c> object containing host pool registration token.</returns>
        public static V2.RegistrationInfo GetWvd2SessionHostRegistration(V2.HostPool hostPool, int retentionInDays = 3, int retentionInDaysMinimum = 1, bool forceRefresh = false)
        {
            // Refreshes when forced, when there is no token, or when the token expires within
            // retentionInDaysMinimum days. Example: with the default of 1 and 20 hours left, the
            // expiry is earlier than now plus 24 hours, so a new token is requested.
            if (forceRefresh || hostPool.Properties.RegistrationInfo.Token == null ||
                hostPool.Properties.RegistrationInfo.ExpirationTime < DateTimeOffset.UtcNow.AddDays(retentionInDaysMinimum))
            {
                Log.Info($"Updating registration token for host pool {hostPool.Name}");
                try
                {
                    // The edits go to hostPool.Clone(), and hostPool itself gets only the returned
                    // RegistrationInfo, assigned when PutRestHostPool returns non-null.
                    var hostPoolClone = hostPool.Clone();
                    // New expiry is now plus retentionInDays, for example three days with the
                    // default.
                    hostPoolClone.Properties.RegistrationInfo.ExpirationTime = DateTime.UtcNow.AddDays(retentionInDays);
                    hostPoolClone.Properties.RegistrationInfo.RegistrationTokenOperation = "Update";
                    // Blanks the token and sets ResetToken alongside the "Update" operation, so
                    // the PUT body requests a fresh token instead of sending the old one back.
                    hostPoolClone.Properties.RegistrationInfo.Token = "";
                    hostPoolClone.Properties.RegistrationInfo.ResetToken = true;
                    hostPoolClone = PutRestHostPool(hostPoolClone, true);
                    if (hostPoolClone != null)
                        hostPool.Properties.RegistrationInfo = hostPoolClone.Clone().Properties.RegistrationInfo;

                }
                catch (Exception ex)
                {
                    // On failure the method still returns the existing RegistrationInfo, which may
                    // hold an expired or null token.
                    Log.Error("An error occurred while gathering an WVD2 token from backend: " + ex.Message);
                }
            }
            return hostPool.Properties.RegistrationInfo;
        }

        /// <summary>Gathers subscriptions and resource groups, then gathers WVD2 host pools and the session hosts of persistent host pools.</summary>
        public static async Task<bool> GetWvd2Resources()
        {
            // Clears _lastException after refreshing authentication, so the check below reports
            // only errors raised during this run.
            RefreshWvdAuthentication(true);
            _lastException = null;

            // Must run before the host pool lookup, which iterates _restAzureSubscriptions and
            // returns an empty list while it is null.
            _restAzureSubscriptions = GetRestSubscriptions();

            // Only hostPools and sessionHosts are filled here; the other lists are published to
            // Wvd2 empty.
            var workspaces = new List<V2.Workspace>();
            var hostPools = new List<V2.HostPool>();
            var appGroups = new List<V2.AppGroup>();
            var sessionHosts = new List<V2.SessionHost>();
            var userSessions = new List<V2.UserSession>();
            var apps = new List<V2.App>();
            var desktops = new List<V2.Desktop>();

            Log.Info(Tools.GetCurrentMethod() + " - Reading host pools from ARM");
            // Subscriptions are queried one after another; each awaits before the next starts.
            hostPools = await GetRestHostPoolsAsync(false);

            Log.Info(Tools.GetCurrentMethod() + " - Reading session hosts from ARM");
            var sessionHostTasks = new List<Task<List<V2.SessionHost>>>();
            foreach (var hostPool in OrEmptyIfNull(hostPools))
            {
                // Only persistent host pools get session host queries; pools of any other load
                // balancer type leave no session hosts in Wvd2.
                if (hostPool.Properties.LoadBalancerType == V2.SessionHostLoadBalancingAlgorithm.Persistent)
                {
                    // Tasks are started without awaiting, so the per-pool queries run
                    // concurrently.
                    sessionHostTasks.Add(GetRestSessionHostsByHostPoolAsync(hostPool.Id, true));
                }
                else
                {
                    Log.Info(Tools.GetCurrentMethod() + " - Skipping non-persistent host pool: " + hostPool.Name);
                }
            }
            foreach (var sessionHostTask in sessionHostTasks)
            {
                // Awaits in start order and treats a null result as an empty list, so one failed
                // pool does not stop the others.
                sessionHosts.AddRange(await sessionHostTask ?? new List<V2.SessionHost>());
            }

            if (_lastException != null)
                Log.Error("An error occured running parallel tasks: " + _lastException.Message);

            // Replaces the Wvd2 lists wholesale; the method returns true even when errors were
            // logged.
            Wvd2.Workspaces = workspaces;
            Wvd2.HostPools = hostPools;
            Wvd2.AppGroups = appGroups;
            Wvd2.SessionHosts = sessionHosts;
            Wvd2.Apps = apps;
            Wvd2.Desktops = desktops;
            Wvd2.UserSessions = userSessions;

            return true;
        }

        /// <summary>Gathers a list of active user sessions across the whole WVD2 environment.</summary>
        public static async Task RefreshUserSessionsV2()
        {
            // Starts one user session query per cached host pool at once, so Wvd2.HostPools must
            // already be loaded and non-null.
            var tasks = new List<Task<List<V2.UserSession>>>();
            var userSessions = new List<V2.UserSession>();
            foreach (var hostpool in Wvd2.HostPools)
            {
                tasks.Add(GetRestUserSessionsBySessionHostOrHostPoolAsync(hostpool.Id, false));
            }

            foreach (var task in tasks)
            {
                userSessions.AddRange(await task ?? new List<V2.UserSession>());
            }

            // Results are gathered first and swapped in at the end, so Wvd2.UserSessions is empty
            // only between Clear and AddRange; the same list object is kept rather than replaced.
            Wvd2.UserSessions.Clear();
            Wvd2.UserSessions.AddRange(userSessions);
        }

        public static async Task<AadObjectsResponse> GetGraphDirectoryObjectsAsync(AadObjectsGetQuery ids)
        {
            // An empty id list returns an empty response without a network call.
            if (ids.Ids.Length == 0)
            {
                return new AadObjectsResponse();
            }
            else
            {
                // The Graph token is refreshed before it is read into the Authorization header.
                RefreshGraphAuthentication(true);

                var client = new HttpClient();

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessTokenGraph.Token);

                var response = await client.PostAsync("https://graph.microsoft.com/v1.0/directoryObjects/getByIds",
                    new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(ids), Encoding.UTF8, "application/json"));
                var content = await response.Content.ReadAsStringAsync();

                // A non-success status is logged and control falls through to the final return, so
                // callers cannot tell a failure from an empty result.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Error($"Cannot access graph API. Check the permissions for the service principal. Message: {content}");
                }
                else
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<AadObjectsResponse>(content);
                }
            }
            return new AadObjectsResponse();
        }

        /// <summary>
        /// Lists every subscription the WVD token can see, then fetches each one's resource groups
        /// one by one. The result may be null, which the fan-out getters treat as no subscriptions.
        /// </summary>
        public static List<RestAzureSubscription> GetRestSubscriptions()
        {
            RefreshWvdAuthentication(true);

            var subscriptions = GetListFromRest<RestAzureSubscription>(new HttpRequestMessage(HttpMethod.Get, $"{RessourceMgmtUri}/subscriptions?api-version=2019-10-01"), true);
            // The ?. keeps this log line from throwing when the subscription list is null.
            Log.Info(Tools.GetCurrentMethod() + $" - Reading subscriptions. Got {subscriptions?.Count}");
            foreach (var item in OrEmptyIfNull(subscriptions))
            {
                item.RestAzureResourceGroups =
                    GetListFromRest<RestAzureResourceGroup>(new HttpRequestMessage(HttpMethod.Get, $"https://management.azure.com/subscriptions/{item.subscriptionId}/resourcegroups?api-version=2019-10-01"), true);
            }

            return subscriptions;
        }

        /// <summary>
        /// Blocking fan-out: one call per cached subscription, results concatenated in subscription
        /// order.
        /// </summary>
        public static List<V2.Workspace> GetRestWorkspaces(bool log = true)
        {
            var workspaces = new List<V2.Workspace>();
            if (_restAzureSubscriptions == null) return workspaces;

            foreach (var subscription in _restAzureSubscriptions)
            {
                workspaces.AddRange(GetRestWorkspaces(subscription.subscriptionId, log));
            }

            return workspaces;
        }

        /// <summary>
        /// Awaits each subscription in turn, so subscriptions are queried sequentially, not in
        /// parallel.
        /// </summary>
        public static async Task<List<V2.Workspace>> GetRestWorkspacesAsync(bool log = true)
        {
            var workspaces = new List<V2.Workspace>();
            if (_restAzureSubscriptions == null) return workspaces;
            foreach (var subscription in _restAzureSubscriptions)
            {
                workspaces.AddRange(await GetRestWorkspacesAsync(subscription.subscriptionId, log));
            }

            return workspaces;
        }

        public static List<V2.Workspace> GetRestWorkspaces(string subscription, bool log = true)
        {
            var workspaces = new List<V2.Workspace>();

            // First step lists only the ids of workspace resources in the subscription, using the
            // generic resources endpoint filtered by type.
            var resource = GetListFromRest<RestAzureResource>(new HttpRequestMessage(HttpMethod.Get, $"https://management.azure.com/subscriptions/{subscription}/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/workspaces'&api-version=2019-10-01"), log);

            foreach (var item in OrEmptyIfNull(resource))
            {
                // Second step GETs each workspace by id with the newer api-version to get its full
                // properties.
                var workspace = WorkRestResourceFromRest<V2.Workspace>(new HttpRequestMessage(HttpMethod.Get, RessourceMgmtUri + item.id + $"?api-version=2024-04-03"), null, log);
                if (log)
                    Log.Info("Working on workspace " + workspace.Name);
                workspaces.Add(workspace);
            }

            return workspaces;
        }

        /// <summary>
        /// Async twin of the method above; each workspace is fetched after the previous one
        /// completes.
        /// </summary>
        public static async Task<List<V2.Workspace>> GetRestWorkspacesAsync(string subscription, bool log = true)
        {
            var workspaces = new List<V2.Workspace>();

            var resource = await GetListFromRestAsync<RestAzureResource>(new HttpRequestMessage(HttpMethod.Get, $"https://management.azure.com/subscriptions/{subscription}/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/workspaces'&api-version=2019-10-01"), log);
            foreach (var item in OrEmptyIfNull(resource))
            {
                var workspace = await WorkRestResourceFromRestAsync<V2.Workspace>(new HttpRequestMessage(HttpMethod.Get, RessourceMgmtUri + item.id + $"?api-version=2024-04-03"), null, log);
                if (log)
                    Log.Info("Working on workspace " + workspace.Name);
                workspaces.Add(workspace);
            }

            return workspaces;
        }

        /// <summary>
        /// Blocking host pool fan-out over the cached subscriptions; empty when subscriptions were
        /// never loaded.
        /// </summary>
        public static List<V2.HostPool> GetRestHostPools(bool log = true)
        {
            var hostpools = new List<V2.HostPool>();
            if (_restAzureSubscriptions == null) return hostpools;
            foreach (var subscription in _restAzureSubscriptions)
            {
                hostpools.AddRange(GetRestHostPools(subscription.subscriptionId, log));
            }

            return hostpools;
        }

        /// <summary>
        /// Used by GetWvd2Resources; awaits subscriptions one after another.
        /// </summary>
        public static async Task<List<V2.HostPool>> GetRestHostPoolsAsync(bool log = true)
        {
            var hostpools = new List<V2.HostPool>();
            if (_restAzureSubscriptions == null) return hostpools;
            foreach (var subscription in _restAzureSubscriptions)
            {
                hostpools.AddRange(await GetRestHostPoolsAsync(subscription.subscriptionId, log));
            }

            return hostpools;
        }

        public static List<V2.HostPool> GetRestHostPools(string subscription, bool log = true)
        {
            var hostpools = new List<V2.HostPool>();

            // Lists host pool resource ids, then fetches each full host pool below, the same
            // two-step pattern as workspaces.
            var resource = GetListFromRest<RestAzureResource>(new HttpRequestMessage(HttpMethod.Get, $"https://management.azure.com/subscriptions/{subscription}/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/hostpools'&api-version=2019-10-01"), log);
            foreach (var item in OrEmptyIfNull(resource))
            {
                var hostpool = WorkRestResourceFromRest<V2.HostPool>(new HttpRequestMessage(HttpMethod.Get, RessourceMgmtUri + item.id + $"?api-version=2024-04-03"), null, log);
                if (log)
                    Log.Info("Working on hostpool " + hostpool.Name);
                hostpools.Add(hostpool);
            }

            return hostpools;
        }

        /// <summary>
        /// Async twin used by the fan-out above; a null resource list yields an empty result.
        /// </summary>
        public static async Task<List<V2.HostPool>> GetRestHostPoolsAsync(string subscription, bool log = true)
        {
            var hostpools = new List<V2.HostPool>();

            var resource = await GetListFromRestAsync<RestAzureResource>(new HttpRequestMessage(HttpMethod.Get, $"https://management.azure.com/subscriptions/{subscription}/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/hostpools'&api-version=2019-10-01"), log);
            foreach (var item in OrEmptyIfNull(resource))
            {
                var hostpool = await WorkRestResourceFromRestAsync<V2.HostPool>(new HttpRequestMessage(HttpMethod.Get, RessourceMgmtUri + item.id + $"?api-version=2024-04-03"), null, log);
                if (log)
                    Log.Info("Working on hostpool " + hostpool.Name);
                hostpools.Add(hostpool);
            }

            return hostpools;
        }

        /// <summary>
        /// Same fan-out over cached subscriptions for app groups, delegating to the
        /// per-subscription overload.
        /// </summary>
        public static List<V2.AppGroup> GetRestAppGroups(bool log = true)
        {
            var appGroups = new List<V2.AppGroup>();
            if (_restAzureSubscriptions == null) return appGroups;

            foreach (var subscription in _restAzureSubscriptions)
            {
                appGroups.AddRange(GetRestAppGroups(subscription.subscriptionId, log));
            }

            return appGroups;
        }

        /// <summary>
        /// Async app group fan-out; subscriptions are awaited in sequence and the results are
        /// appended in that order.
        /// </summary>
        public static async Task<List<V2.AppGroup>> GetRestAppGroupsAsync(bool log = true)
        {
            var appGroups = new List<V2.AppGroup>();
            if (_restAzureSubscriptions == null) return appGroups;

            foreach (var subscription in _restAzureSubscriptions)
            {
                appGroups.AddRange(await GetRestAppGroupsAsync(subscription.subscriptionId, log));
            }

            return appGroups;
        }
    }
}
