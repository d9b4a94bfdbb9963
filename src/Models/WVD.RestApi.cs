/*
 * Wraps Azure management REST calls for desktop-virtualization resources: host pools, workspaces,
 * app groups, apps, desktops, session hosts and user sessions. Most public methods build an
 * HttpRequestMessage from a resource id, RessourceMgmtUri and a fixed api-version, then pass it to
 * one of four private workers. GetListFromRest and its async twin follow nextLink paging and
 * return a typed list. WorkRestResourceFromRest and its async twin send one request with an
 * optional JSON body. Each worker calls RefreshWvdAuthentication before reading the shared
 * _accessTokenV2 for the Bearer header, and on an exception stores it in the shared _lastException
 * instead of throwing, logging it only when log is true. Failed list reads return null, failed
 * single reads return a fresh default object, and removals report success as a bool.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http.Headers;
using System.Security;
using System.Threading.Tasks;

namespace WVDStarter.Models
{
    public partial class WVD
    {


        #region Rest-API related methodes
        /// <summary>
        /// Reads in two passes. A subscription-wide resource query filtered to the
        /// applicationgroups type yields bare resource entries, and each entry's id is then fetched
        /// on its own to get the full app group. A failed list read gives an empty result rather
        /// than null. A failed single read adds a default AppGroup and the loop goes on.
        /// </summary>
        public static List<V2.AppGroup> GetRestAppGroups(string subscription, bool log = true)

        {
            var returnObject = new List<V2.AppGroup>();

            // The list query carries its own api-version, which differs from the one on the
            // per-resource reads below. The subscription id is placed into the path exactly as
            // given.
            var list = GetListFromRest<RestAzureResource>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, $"https://management.azure.com/subscriptions/{subscription}/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/applicationgroups'&api-version=2019-10-01"), log);

            // OrEmptyIfNull turns a failed list read (null) into zero iterations, so in that case
            // the method returns an empty list.
            foreach (var restAzureResource in OrEmptyIfNull(list))
            {
                // RessourceMgmtUri followed by the entry's id forms the resource URL. Passing null
                // as the body makes this a plain GET.
                var restObj = WorkRestResourceFromRest<V2.AppGroup>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + restAzureResource.id + "?api-version=2024-04-03"),null, log);
                if (log)
                    Log.Info("Working on appgroup " + restObj.Name);
                returnObject.Add(restObj);
            }

            return returnObject;  
        }

        /// <summary>
        /// Same two-pass read as GetRestAppGroups. Each per-group GET is awaited before the next
        /// starts, so the groups are fetched one after another.
        /// </summary>
        public static async Task<List<V2.AppGroup>> GetRestAppGroupsAsync(string subscription, bool log = true)

        {
            var appGroups = new List<V2.AppGroup>();
            foreach (var restAzureResource in OrEmptyIfNull(await GetListFromRestAsync<RestAzureResource>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, $"https://management.azure.com/subscriptions/{subscription}/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/applicationgroups'&api-version=2019-10-01"), log)))
            {
                var restObj = await WorkRestResourceFromRestAsync<V2.AppGroup>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + restAzureResource.id + "?api-version=2024-04-03"),null, log);
                if (log)
                    Log.Info("Working on appgroup " + restObj.Name);
                appGroups.Add(restObj);
            }

            return appGroups;
        }

        /// <summary>
        /// Appends /sessionHosts to a host-pool id. The result is null when the read failed, which
        /// the ?.Count in the log line tolerates, so callers must be ready for null too.
        /// </summary>
        public static List<V2.SessionHost> GetRestSessionHostsByHostPool(string id, bool log = true)
        {

            var returnObject = GetListFromRest<V2.SessionHost>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + id + "/sessionHosts?api-version=2024-04-03"), log);
            if (log)
                Log.Info($"{Tools.GetCurrentMethod()} - Working on session hosts. Session host count: {returnObject?.Count}");


            return returnObject;
        }

        /// <summary>
        /// Async twin of GetRestSessionHostsByHostPool, with the same null result when the read
        /// fails.
        /// </summary>
        public static async Task<List<V2.SessionHost>> GetRestSessionHostsByHostPoolAsync(string id, bool log = true)
        {


            var returnObject = await GetListFromRestAsync<V2.SessionHost>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + id + "/sessionHosts?api-version=2024-04-03"), log);
            if (log)
                Log.Info($"{Tools.GetCurrentMethod()} - Working on session hosts. Session host count: {returnObject?.Count}");


            return returnObject;
        }

        /// <summary>
        /// Reads the app group's startMenuItems collection and maps each entry onto V2.App. This is
        /// a different collection from the /applications list read by GetRestAppsByAppGroup.
        /// </summary>
        public static async Task<List<V2.App>> GetRestAppsByAppGroupFromStartMenuAsync(string id, bool log = true)
        {
            var returnObject = await GetListFromRestAsync<V2.App>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + id + "/startMenuItems?api-version=2024-04-03"), log);
            if (log)
                Log.Info($"{Tools.GetCurrentMethod()} - Getting apps from start menu. App count: {returnObject?.Count}");


            return returnObject;
        }

        /// <summary>
        /// Lists the applications of an app group and returns null on failure. PutRestApp uses it
        /// to read an app back when the write reply carries no Id.
        /// </summary>
        public static List<V2.App> GetRestAppsByAppGroup(string id, bool log = true)
        {
            var returnObject = GetListFromRest<V2.App>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + id + "/applications?api-version=2024-04-03"), log);
            if (log)
                Log.Info($"Working on app group. App count: {returnObject?.Count}");

            return returnObject;
        }

        /// <summary>
        /// Async twin of GetRestAppsByAppGroup, with the same URL and the same null on failure.
        /// </summary>
        public static async Task<List<V2.App>> GetRestAppsByAppGroupAsync(string id, bool log = true)
        {
            var returnObject = await GetListFromRestAsync<V2.App>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + id + "/applications?api-version=2024-04-03"), log);
            if (log)
                Log.Info($"Working on app group. App count: {returnObject?.Count}");

            return returnObject;
        }

        /// <summary>
        /// Lists the desktops of an app group. PutRestDesktop uses it to read a desktop back when
        /// the PATCH reply has no Id.
        /// </summary>
        public static List<V2.Desktop> GetRestDesktopsByAppGroup(string id, bool log = true)

        {

            var returnObject = GetListFromRest<V2.Desktop>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + id + "/desktops?api-version=2024-04-03"), log);
            if (log)
                Log.Info($"Working on app group. Desktop count: {returnObject?.Count}");

            return returnObject;
        }

        /// <summary>
        /// Async twin of GetRestDesktopsByAppGroup.
        /// </summary>
        public static async Task<List<V2.Desktop>> GetRestDesktopsByAppGroupAsync(string id, bool log = true)

        {

            var returnObject = await GetListFromRestAsync<V2.Desktop>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + id + "/desktops?api-version=2024-04-03"), log);
            if (log)
                Log.Info($"Working on app group. Desktop count: {returnObject?.Count}");

            return returnObject;
        }
        /// <summary>
        /// The same /userSessions suffix is appended to whatever id is passed, so the id may name
        /// either a session host or a host pool.
        /// </summary>
        public static List<V2.UserSession> GetRestUserSessionsBySessionHostOrHostPool(string id, bool log = true)
        {
            var returnObject = GetListFromRest<V2.UserSession>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + id + "/userSessions?api-version=2024-04-03"), log);
            if (log)
                Log.Info($"Working on session host. Session count: {returnObject?.Count}");

            return returnObject;
        }

        public static async Task<List<V2.UserSession>> GetRestUserSessionsBySessionHostOrHostPoolAsync(string id, bool log = true)
        {
            var returnObject = await GetListFromRestAsync<V2.UserSession>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + id + "/userSessions?api-version=2024-04-03"), log);
            if (log)
                Log.Info($"Working on session host. Session count: {returnObject?.Count}");

            return returnObject;
        }
        /// <summary>
        /// POSTs the whole userMessage as the JSON body to its own Id plus /sendMessage, so Id must
        /// already hold the full resource path. On failure the result is a default UserMessage, not
        /// null.
        /// </summary>
        public static async Task<V2.UserMessage> SendRestUserMessageAsync(V2.UserMessage userMessage, bool log = true)
        {
            return await WorkRestResourceFromRestAsync<V2.UserMessage>(new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod("POST"), RessourceMgmtUri + userMessage.Id + "/sendMessage?api-version=2024-04-03"), userMessage, log);
        }
        /// <summary>
        /// POST with no body. The result is whatever the reply body deserializes to, or a default
        /// UserSession when the call failed.
        /// </summary>
        public static async Task<V2.UserSession> DisconnectRestUserSessionAsync(string id, bool log = true)
        {
            return await WorkRestResourceFromRestAsync<V2.UserSession>(new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod("POST"), RessourceMgmtUri + id + "/disconnect?api-version=2024-04-03"),null, log);
        }
        /// <summary>
        /// Sends a DELETE to the session resource itself, with a Force=True query parameter next to
        /// the api-version.
        /// </summary>
        public static async Task<V2.UserSession> LogoffRestUserSessionAsync(string id, bool log = true)
        {
            return await WorkRestResourceFromRestAsync<V2.UserSession>(new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod("DELETE"), RessourceMgmtUri + id + "?api-version=2024-04-03&Force=True"), null, log);
        }
        /// <summary>
        /// PUT sends the full workspace as the body. workspace.Id must be set, because it alone
        /// forms the URL. A failed write returns a default Workspace rather than null.
        /// </summary>
        public static V2.Workspace PutRestWorkspace(V2.Workspace workspace, bool log = true)
        {

            if (log)
                Log.Info("Working on workspace " + workspace?.Name);

            return WorkRestResourceFromRest<V2.Workspace>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Put, RessourceMgmtUri + workspace.Id + "?api-version=2024-04-03"), workspace, log);
        }

        /// <summary>
        /// PUT of the whole host pool to its own Id. The result follows the same rules as
        /// PutRestWorkspace.
        /// </summary>
        public static V2.HostPool PutRestHostPool(V2.HostPool hostPool, bool log = true)
        {
            if (log)
                Log.Info("Working on host pool " + hostPool?.Name);

            return WorkRestResourceFromRest<V2.HostPool>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Put, RessourceMgmtUri + hostPool.Id + "?api-version=2024-04-03"), hostPool, log);
        }

        /// <summary>
        /// Despite the Put prefix, this sends PATCH, with the whole serialized sessionHost as the
        /// body.
        /// </summary>
        public static V2.SessionHost PutRestSessionHost(V2.SessionHost sessionHost, bool log = true)
        {
            if (log)
                Log.Info("Working on session host " + sessionHost?.Name);

            return WorkRestResourceFromRest<V2.SessionHost>(new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod("PATCH"), RessourceMgmtUri + sessionHost.Id + "?api-version=2024-04-03"), sessionHost, log);
        }
        public static V2.AppGroup PutRestAppGroup(V2.AppGroup appGroup, bool log = true)
        {
            if (log)
                Log.Info("Working on app group " + appGroup?.Name);

            return WorkRestResourceFromRest<V2.AppGroup>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Put, RessourceMgmtUri + appGroup.Id + "?api-version=2024-04-03"), appGroup, log);
        }

        /// <summary>
        /// Writes with PATCH and then falls back to reading the desktop back from its app group
        /// when the reply gives no Id.
        /// </summary>
        public static V2.Desktop PutRestDesktop(V2.Desktop desktop, bool log = true) //PATCH
        {
            //https://docs.microsoft.com/en-us/rest/api/desktopvirtualization/desktops/update
            if (log)
                Log.Info("Working on app " + desktop?.Name);

            // log is false here, so the worker does not log a failed PATCH. The failure shows up
            // instead as a default Desktop with a null Id, which triggers the read-back below.
            var returnObject = WorkRestResourceFromRest<V2.Desktop>(new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod("PATCH"), RessourceMgmtUri + desktop.Id + "?api-version=2024-04-03"), desktop, false);
            // A null returnObject, from an empty reply body, is read back the same way.
            if (returnObject?.Id == null)
            {
                // Example: the desktop Id
                // /subscriptions/s/resourceGroups/rg/providers/Microsoft.DesktopVirtualization/applicationgroups/ag/desktops/d
                // gives the parent path ending applicationgroups/ag. That group's desktop list is
                // then searched for the same Id.
                var retrievePutResponse = GetRestDesktopsByAppGroup(GetAppGroupPathFromResourceId(desktop.Id));
                // A failed list read comes back as null here, unlike the default object returned
                // by the write.
                if (retrievePutResponse == null)
                    return null;

                // Ids are compared with ==, so they must match exactly, including case. No match
                // yields null.
                return retrievePutResponse.FirstOrDefault(n => n.Id == desktop.Id);
            }

            return returnObject;
        }
        public static V2.App PutRestApp(V2.App app, bool log = true) //PUT
        {

            //The documentation says it should be a patch, but it is different
            //https://docs.microsoft.com/en-us/rest/api/desktopvirtualization/applications/createorupdate

            if (log)
                Log.Info("Working on app " + app?.Name);

            // Uses PUT with worker logging off. An unsuccessful PUT comes back as a default App
            // whose Id is null.
            var returnObject = WorkRestResourceFromRest<V2.App>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Put, RessourceMgmtUri + app.Id + "?api-version=2024-04-03"), app, false);
            // A null Id leads to the read-back through the app group's /applications list.
            if (returnObject.Id == null)
            {
                // Example: the app Id .../applicationgroups/ag/applications/a is cut to the path
                // ending applicationgroups/ag, and that group's apps are listed.
                var retrievePutResponse = GetRestAppsByAppGroup(GetAppGroupPathFromResourceId(app.Id));
                if (retrievePutResponse == null)
                    return null;

                // Uses an exact Id match and returns null when the app is not in the list.
                return retrievePutResponse.FirstOrDefault(n => n.Id == app.Id);
            }

            return returnObject;
        }

        /// <summary>
        /// Returns true only when the DELETE gets a success status. hostPool must not be null: the
        /// log line tolerates null through ?., but hostPool.Id is read before the worker's try
        /// block.
        /// </summary>
        public static bool RemoveRestHostPool(V2.HostPool hostPool, bool log = true)
        {
            if (log)
                Log.Info("Removing host pool " + hostPool?.Name);

            // Passing bool as T makes the worker skip deserializing the reply and return true or
            // false instead.
            return WorkRestResourceFromRest<bool>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete, RessourceMgmtUri + hostPool.Id + "?api-version=2024-04-03"), null, log);
        }

        /// <summary>
        /// DELETE by workspace Id. The rules are the same as for RemoveRestHostPool.
        /// </summary>
        public static bool RemoveRestWorkspace(V2.Workspace workspace, bool log = true)
        {
            if (log)
                Log.Info("Removing workspace " + workspace?.Name);

            return WorkRestResourceFromRest<bool>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete, RessourceMgmtUri + workspace.Id + "?api-version=2024-04-03"), null, log);
        }

        /// <summary>
        /// DELETE by session host Id. The result is true only on a success status.
        /// </summary>
        public static bool RemoveRestSessionHost(V2.SessionHost sessionHost, bool log = true)
        {
            if (log)
                Log.Info("Removing session host " + sessionHost?.Name);


            return WorkRestResourceFromRest<bool>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete, RessourceMgmtUri + sessionHost.Id + "?api-version=2024-04-03"), null, log);
        }
        /// <summary>
        /// Async twin of RemoveRestSessionHost with the same bool result.
        /// </summary>
        public static async Task<bool> RemoveRestSessionHostAsync(V2.SessionHost sessionHost, bool log = true)
        {
            if (log)
                Log.Info("Removing session host " + sessionHost?.Name);


            return await WorkRestResourceFromRestAsync<bool>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete, RessourceMgmtUri + sessionHost.Id + "?api-version=2024-04-03"), null, log);
        }

        /// <summary>
        /// DELETE by app group Id. The result is true only on a success status.
        /// </summary>
        public static bool RemoveRestAppGroup(V2.AppGroup appGroup, bool log = true)
        {
            if (log)
                Log.Info("Removing app group " + appGroup?.Name);


            return WorkRestResourceFromRest<bool>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete, RessourceMgmtUri + appGroup.Id + "?api-version=2024-04-03"), null, log);
        }

        /// <summary>
        /// DELETE by app Id. A null app throws when app.Id is read, before any request is sent.
        /// </summary>
        public static bool RemoveRestApp(V2.App app, bool log = true)
        {
            if (log)
                Log.Info("Removing app " + app?.Name);

            return WorkRestResourceFromRest<bool>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete, RessourceMgmtUri + app.Id + "?api-version=2024-04-03"), null, log);
        }

        /// <summary>
        /// DELETE by desktop Id, following the same bool rules.
        /// </summary>
        public static bool RemoveRestDesktop(V2.Desktop desktop, bool log = true)
        {
            if (log)
                Log.Info("Removing desktop " + desktop?.Name);

            return WorkRestResourceFromRest<bool>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete, RessourceMgmtUri + desktop.Id + "?api-version=2024-04-03"), null, log);
        }

        /// <summary>
        /// Re-reads the host pool by its Id. The object passed in supplies only the Id and the
        /// logged name. A failed read returns a default HostPool.
        /// </summary>
        public static V2.HostPool GetRestHostPool(V2.HostPool hostPool, bool log = true)
        {
            if (log)
                Log.Info(Tools.GetCurrentMethod() + " - Reading host pool " + hostPool?.Name);

            return WorkRestResourceFromRest<V2.HostPool>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + hostPool.Id + "?api-version=2024-04-03"),null, log);
        }
        /// <summary>
        /// GET by workspace Id. On failure the result is a default Workspace, not null.
        /// </summary>
        public static V2.Workspace GetRestWorkspace(V2.Workspace workspace, bool log = true)
        {
            if (log)
                Log.Info(Tools.GetCurrentMethod() + " - Reading workspace " + workspace?.Name);


            return WorkRestResourceFromRest<V2.Workspace>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + workspace.Id + "?api-version=2024-04-03"),  null, log);
        }

        /// <summary>
        /// GET by session host Id, with the same default-on-failure result.
        /// </summary>
        public static V2.SessionHost GetRestSessionHost(V2.SessionHost sessionHost, bool log = true)
        {
            if (log)
                Log.Info(Tools.GetCurrentMethod() + " - Reading session host " + sessionHost?.Name);


            return WorkRestResourceFromRest<V2.SessionHost>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + sessionHost.Id + "?api-version=2024-04-03"), null, log);
        }

        /// <summary>
        /// GET by app group Id. Callers can tell a failed read by the missing fields of the default
        /// AppGroup.
        /// </summary>
        public static V2.AppGroup GetRestAppGroup(V2.AppGroup appGroup, bool log = true)
        {
            if (log)
                Log.Info("Reading app group " + appGroup?.Name);

            return WorkRestResourceFromRest<V2.AppGroup>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + appGroup.Id + "?api-version=2024-04-03"), null, log);
        }

        /// <summary>
        /// GET by app Id, with the same default-on-failure result.
        /// </summary>
        public static V2.App GetRestApp(V2.App app, bool log = true)
        {
            if (log)
                Log.Info("Reading app " + app?.Name);

            return WorkRestResourceFromRest<V2.App>(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, RessourceMgmtUri + app.Id + "?api-version=2024-04-03"), null, log);
        }

        #endregion  
        #region Azure Rest-API related methodes (Rest-Client)
        /// <summary>
        /// Not used anymore
        /// </summary>
        public static void GetRestClient()
        {
            try
            {
                var env = Microsoft.Azure.Management.ResourceManager.Fluent.AzureEnvironment.AzureGlobalCloud;
                Microsoft.Azure.Management.ResourceManager.Fluent.Authentication.AzureCredentials azureCredentials;
                // Uses the alternative service principal settings when AzResAlternativeAppId is
                // non-empty, and otherwise AppId, AppSecret and TenantId.
                if (String.IsNullOrEmpty(AzResAlternativeAppId))
                    azureCredentials = Microsoft.Azure.Management.ResourceManager.Fluent.SdkContext.AzureCredentialsFactory
                        .FromServicePrincipal(AppId, AppSecret, TenantId, env);
                else
                    azureCredentials = Microsoft.Azure.Management.ResourceManager.Fluent.SdkContext.AzureCredentialsFactory
                        .FromServicePrincipal(AzResAlternativeAppId, AzResAlternativeAppSecret, AzResAlternativeTenantId, env);
                var azureRestClient = Microsoft.Azure.Management.ResourceManager.Fluent.Core.RestClient
                    .Configure()
                    .WithEnvironment(Microsoft.Azure.Management.ResourceManager.Fluent.AzureEnvironment.AzureGlobalCloud)
                    .WithLogLevel(Microsoft.Azure.Management.ResourceManager.Fluent.Core.HttpLoggingDelegatingHandler.Level.Basic)
                    .WithCredentials(azureCredentials)
                    .Build();
            }
            catch (Exception ex)
            {
                // Only the message is logged; nothing is rethrown to the caller.
                Log.Error("Can not connect to Azure with service principal: " + ex.Message);
            }
        }
        #endregion

        #region API related methodes
#pragma warning disable CS1998 // Async methode ohne await-Operator
        /// <summary>
        /// this methode lets you take a rest path link and uses the access token to make a rest-get literal and returns a IEnumerable type element of the dynamic array
        /// 
        /// </summary>
        /// <param name="httpRequestMessage"></param>
        /// <typeparam name="T">IEnumerable Type</typeparam>
        /// <returns>IEnumerable</returns>
        private static List<T> GetListFromRest<T>(System.Net.Http.HttpRequestMessage httpRequestMessage, bool log = true)
        {
            // Any exception from authentication, HTTP, parsing or paging lands in the catch, which
            // makes the whole read return null and drops the pages already gathered.
            try
            {
                // Runs before _accessTokenV2 is read, so the Bearer header below uses whatever
                // token it holds after this call.
                RefreshWvdAuthentication(true);

                // Holds the raw items from every page. nextLink is overwritten on each page and
                // drives the loop condition.
                var completeObject = new RestRootValue {value = new List<dynamic>()};
                do
                {
                    // A new HttpClient is created for each page, and each one gets the same Bearer
                    // token.
                    using (System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient())
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessTokenV2.Token);
                        // Blocks on the async send. ResponseHeadersRead lets the send finish once
                        // the headers arrive, and the next line reads the body in full.
                        var responseMessage = httpClient.SendAsync(httpRequestMessage, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                        var result = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                        // If the body is empty or has no value array, the deserialized object or
                        // its value is null. AddRange then throws, and the catch returns null.
                        var valueObject = JsonConvert.DeserializeObject<RestRootValue>(result);
                        completeObject.value.AddRange(valueObject.value);
                        completeObject.nextLink = valueObject.nextLink;
                        // The next request reuses the method and targets the server-supplied
                        // nextLink. Example: pages with links L1, L2 and then null run the loop
                        // three times. The last request is built with a null URI and is never
                        // sent.
                        httpRequestMessage = new System.Net.Http.HttpRequestMessage(httpRequestMessage.Method, completeObject.nextLink);
                    }
                } while (completeObject.nextLink != null);

                // Each gathered item is turned back into text with ToString and deserialized as T.
                // A reply with zero items therefore gives an empty list, not null.
                return completeObject.value.Select(item => JsonConvert.DeserializeObject<T>(item.ToString())).ToList();
            }
            catch (Exception ex)
            {
                // RequestUri is that of the request current when the error hit. After paging, that
                // is the nextLink page, not the first URL.
                if (log) Log.Error($"Error while reading data directly from the Azure REST-api: {ex.Message}\nRequest: {httpRequestMessage.RequestUri}\n{ex.Message}\n{ex.StackTrace}");
                _lastException = ex;
                return null;
            }
        }
        /// <summary>
        /// Async twin of GetListFromRest, with the same paging, the same null on failure and the
        /// same _lastException handling.
        /// </summary>
        private static async Task<List<T>> GetListFromRestAsync<T>(System.Net.Http.HttpRequestMessage httpRequestMessage, bool log = true)
        {
            try
            {
                RefreshWvdAuthentication(true);

                var completeObject = new RestRootValue { value = new List<dynamic>() };
                do
                {
                    using (System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient())
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessTokenV2.Token);
                        var responseMessage = await httpClient.SendAsync(httpRequestMessage, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, System.Threading.CancellationToken.None);
                        var result = await responseMessage.Content.ReadAsStringAsync();

                        var valueObject = JsonConvert.DeserializeObject<RestRootValue>(result);
                        completeObject.value.AddRange(valueObject.value);
                        completeObject.nextLink = valueObject.nextLink;
                        httpRequestMessage = new System.Net.Http.HttpRequestMessage(httpRequestMessage.Method, completeObject.nextLink);
                    }
                } while (completeObject.nextLink != null);

                return completeObject.value.Select(item => JsonConvert.DeserializeObject<T>(item.ToString())).ToList();
            }
            catch (Exception ex)
            {
                if (log) Log.Error($"Error while reading data directly from the Azure REST-api: {ex.Message}\nRequest: {httpRequestMessage.RequestUri}\n{ex.Message}\n{ex.StackTrace}");
                _lastException = ex;
                return null;
            }
        }

        /// <summary>
        /// Sends one request and maps the outcome by T. For bool it returns true on a success
        /// status and false on any failure. For other types it returns the reply body deserialized
        /// as T, or new T() on failure, which is why T needs a parameterless constructor. Callers
        /// that must tell failure from success check for the default object, as PutRestApp does
        /// with its null Id.
        /// </summary>
        private static T WorkRestResourceFromRest<T>(System.Net.Http.HttpRequestMessage httpRequestMessage, object obj, bool log = true) where T : new()
        {
            try
            {
                RefreshWvdAuthentication(true);

                var httpClient = new System.Net.Http.HttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessTokenV2.Token);
                // Only a non-null obj becomes a UTF-8 JSON body. Reads and removals pass null and
                // send no content.
                if (obj != null)
                    httpRequestMessage.Content = new System.Net.Http.StringContent(JsonConvert.SerializeObject(obj), System.Text.Encoding.UTF8, "application/json");
                
                var responseMessage = httpClient.SendAsync(httpRequestMessage, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, System.Threading.CancellationToken.None).GetAwaiter().GetResult();

                var result = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // Non-success statuses become a WebException carrying the status and the body, so
                // they take the same catch path as network errors.
                if (!responseMessage.IsSuccessStatusCode)
                    throw new System.Net.WebException(responseMessage.StatusCode + " - " + result);
                
                // For bool the body is ignored and success is reported as true. Convert.ChangeType
                // produces an object that is cast back to T.
                if(typeof(T) == typeof(bool))
                    return (T)Convert.ChangeType(true, typeof(T));
                else
                    return JsonConvert.DeserializeObject<T>(result);
            }
            catch (Exception ex)
            {
                if (log) Log.Error($"Error while reading data directly from the Azure REST-API\n {ex.Message}\nRequest: {httpRequestMessage.RequestUri}\n{ex.Message}\n{ex.StackTrace}");
                // _lastException keeps only the most recent failure from any worker, because each
                // failure overwrites it.
                _lastException = ex;
                // The failure result is false for bool and otherwise a freshly built default T,
                // never null.
                if (typeof(T) == typeof(bool))
                    return (T)Convert.ChangeType(false, typeof(T));
                else
                    return new T();
                
            }
        }
        /// <summary>
        /// Async twin of WorkRestResourceFromRest, with the same body, status and failure-result
        /// rules.
        /// </summary>
        private static async Task<T> WorkRestResourceFromRestAsync<T>(System.Net.Http.HttpRequestMessage httpRequestMessage, object obj, bool log = true) where T : new()
        {
            try
            {
                RefreshWvdAuthentication(true);

                var httpClient = new System.Net.Http.HttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessTokenV2.Token);
                if (obj != null)
                    httpRequestMessage.Content = new System.Net.Http.StringContent(JsonConvert.SerializeObject(obj), System.Text.Encoding.UTF8, "application/json");
                
                var responseMessage = await httpClient.SendAsync(httpRequestMessage, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, System.Threading.CancellationToken.None);

                var result = await responseMessage.Content.ReadAsStringAsync();
                // As in the sync worker, an error status is turned into an exception so that it is
                // logged and mapped to the default result.
                if (!responseMessage.IsSuccessStatusCode)
                    throw new System.Net.WebException(responseMessage.StatusCode + " - " + result);
                
                if(typeof(T) == typeof(bool))
                    return (T)Convert.ChangeType(true, typeof(T));
                else
                    return JsonConvert.DeserializeObject<T>(result);
            }
            catch (Exception ex)
            {
                if (log) Log.Error($"Error while reading data directly from the Azure REST-API\n {ex.Message}\nRequest: {httpRequestMessage.RequestUri}\n{ex.Message}\n{ex.StackTrace}");
                _lastException = ex;
                if (typeof(T) == typeof(bool))
                    return (T)Convert.ChangeType(false, typeof(T));
                else
                    return new T();
                
            }
        }
#pragma warning restore CS1998 // Async methode ohne await-Operator
        #endregion

        #region Generic functions
        /// <summary>
        /// Copies by a JSON round trip, so only the members Newtonsoft serializes carry over. A
        /// null input serializes to null and comes back as the default value.
        /// </summary>
        public static T DeepCopy<T>(T obj)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }


        #region Powershell-Link related methodes

        /// <summary>
        /// Returns the third '/'-separated piece. For /subscriptions/s/... the leading '/' makes
        /// piece 0 empty, so piece 2 is s. A null id, or one with two or fewer pieces, gives an
        /// empty string.
        /// </summary>
        private static string GetSubscriptionIdFromResourceId(string id)
        {
            var idSplitted = id?.Split('/');
            if (idSplitted == null || idSplitted.Length <= 2)
                return "";

            return idSplitted[2];
        }
        /// <summary>
        /// Rebuilds the path from pieces 2 and 4. Example:
        /// /subscriptions/s/resourceGroups/rg/providers/... gives
        /// /subscriptions/s/resourcegroups/rg, with the segment name in lowercase.
        /// </summary>
        public static string GetResourceGroupPathFromResourceId(string id)

        {
            return "/subscriptions/" + GetPartOfId(id, 2) + "/resourcegroups/" + GetPartOfId(id, 4);
        }
        /// <summary>
        /// Takes pieces 2, 4 and 8, so an id nested under a host pool, such as one ending
        /// hostpools/hp/sessionhosts/h, maps back to the host pool's path. Short ids yield empty
        /// pieces rather than an error.
        /// </summary>
        public static string GetHostPoolPathFromResourceId(string id)

        {
            return "/subscriptions/" + GetPartOfId(id, 2) + "/resourceGroups/" + GetPartOfId(id, 4) + "/providers/Microsoft.DesktopVirtualization/hostpools/" + GetPartOfId(id, 8);
        }

        /// <summary>
        /// Uses the same piece positions as GetHostPoolPathFromResourceId under the
        /// applicationgroups provider path. PutRestDesktop and PutRestApp rely on it to find the
        /// parent group.
        /// </summary>
        public static string GetAppGroupPathFromResourceId(string id)
        {
            return "/subscriptions/" + GetPartOfId(id, 2) + "/resourceGroups/" + GetPartOfId(id, 4) +
                   "/providers/Microsoft.DesktopVirtualization/applicationgroups/" + GetPartOfId(id, 8);
        }

        /// <summary>
        /// Returns piece i of the id split on '/', or an empty string when the id is null or i is
        /// past the last piece. The test i + 1 &lt;= Length is the same as i &lt; Length. Example:
        /// an id that splits into 9 pieces allows i up to 8.
        /// </summary>
        private static string GetPartOfId(string inputString, int i)
        {
            var idSplitted = inputString?.Split('/');
            if (idSplitted != null && i + 1 <= idSplitted.Length)
                return idSplitted[i];
            else
                return "";
        }

        /// <summary>
        /// Looks up the display name in _restAzureSubscriptions, which must already be non-null. An
        /// id with no matching subscription gives "-".
        /// </summary>
        public static string GetSubscriptionNameFromResourceId(string id)
        {
            var subscriptionId = GetSubscriptionIdFromResourceId(id);
            var subscription = _restAzureSubscriptions.FirstOrDefault(n => n.subscriptionId == subscriptionId);
            return subscription?.displayName ?? "-";
        }
        #endregion

        /// <summary>
        /// Ignores spaces and case. Example: "West Europe" and "westeurope" become "WestEurope" and
        /// "westeurope", which compare equal. A null a or b throws at Replace.
        /// </summary>
        public static bool CompareLocations(string a, string b)
        {
            return string.Compare(a.Replace(" ", ""), b.Replace(" ", ""), StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// Lets foreach run over list results that are null after a failed read.
        /// </summary>
        private static IEnumerable<T> OrEmptyIfNull<T>(IEnumerable<T> source)
        {
            return source ?? Enumerable.Empty<T>();
        }
        #endregion Generic functions
    }

}
