/*
 * Serves the cached Remote Desktop objects in RdsTenants (host pools, session hosts, user
 * sessions, app groups, remote apps and remote desktops) by Guid, and matches session hosts to
 * Azure VMs or scale-set instances held in AzRes by host name. It also starts, deallocates,
 * restarts and re-images those machines and deletes custom images through the Azure fluent SDK,
 * then refreshes the SDK object so its state matches Azure. Adding and removing app-group users
 * goes over REST to DeploymentUrl after CheckAuthentication. That call runs first and builds on
 * the HTTP helpers, which send the bearer token from _wvdToken and retry failed calls. The async
 * GET helper also follows the API's LastEntry paging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WVDStarter.HelperCode;
using File = System.IO.File;

namespace WVDStarter.Models
{
    /// <summary>
    /// Central class to cache WVD Tenant and Azure Objects to RAM and to access these in an easy way
    /// </summary>
    public partial class WVD
    {
        /// <summary>
        /// Searches the session hosts of every host pool of every cached tenant for one whose Uuid
        /// equals the parsed Guid. Input that is not a Guid, or a Guid with no match, gives null;
        /// otherwise the caller gets what Clone returns for the first match, not the cached
        /// instance.
        /// </summary>
        public static SessionHost GetRdsSessionHost(string uuid)
        {
            if (Guid.TryParse(uuid, out var uuidGuid))
            {
                var sessionHost = RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.SessionHosts).Where(c => c.Uuid == uuidGuid);
                // Where never yields null; FirstOrDefault gives null when nothing matches, and the
                // following ?. carries that null out instead of calling Clone on it.
                return sessionHost?.FirstOrDefault()?.Clone();
            }

            return null;
        }

        /// <summary>
        /// Same lookup as GetRdsSessionHost, but over each host pool's UserSessions collection.
        /// </summary>
        public static UserSession GetRdsUSerSession(string uuid)
        {
            if (Guid.TryParse(uuid, out var uuidGuid))
            {
                var userSession = RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.UserSessions).Where(c => c.Uuid == uuidGuid);
                return userSession?.FirstOrDefault()?.Clone();
            }

            return null;
        }

        /// <summary>
        /// Unlike the single lookups, the Guid here selects a tenant, and every user session of all
        /// its host pools is returned. Input that is not a Guid gives null, while a valid Guid for
        /// an unknown tenant gives an empty list, so callers can tell the two apart.
        /// </summary>
        public static IEnumerable<UserSessionSelectable> GetRdsUSerSessions(string tenantUuid)
        {
            if (Guid.TryParse(tenantUuid, out var uuidGuid))
            {
                var tenant = RdsTenants.FirstOrDefault(n => n.Uuid == uuidGuid);
                // When no tenant matches, tenant is null and so is userSessions, which the check
                // below turns into an empty result.
                var userSessions = tenant?.HostPools.SelectMany(b => b.UserSessions);

                var result = new List<UserSessionSelectable>();
                if (userSessions != null)
                {
                    foreach (var userSession in userSessions)
                    {
                        // Each session is wrapped in a UserSessionSelectable whose fields come
                        // from CloneFrom, so the list does not hold the cached session objects
                        // themselves.
                        var item = new UserSessionSelectable();
                        item.CloneFrom(userSession);
                        result.Add(item);
                    }
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// The app group is not stored on the remote desktop, so its key is rebuilt from the path
        /// parts: with TenantPath "Grp/Ten", HostPoolName "Pool1" and AppGroupName "Desk" the
        /// hashed text is "grp/ten/pool1/desk". A non-null object with an empty RemoteDesktopName
        /// also takes the warning branch.
        /// </summary>
        public static AppGroup GetRdsAppGroup(RemoteDesktop remoteDesktop)
        {
            if (remoteDesktop != null && !string.IsNullOrEmpty(remoteDesktop.RemoteDesktopName))
            {
                // Lower-casing before hashing makes the key independent of the casing of the
                // names; the hash string then goes through the Guid parse in the string overload.
                var uuid = GetMd5Hash((remoteDesktop.TenantPath + '/' + remoteDesktop.HostPoolName + '/' + remoteDesktop.AppGroupName).ToLower());
                var appGroup = GetRdsAppGroup(uuid);
                // Clone is applied again to the value the string overload already returned through
                // Clone.
                return appGroup?.Clone();
            }

            Log.Warning(Tools.GetCurrentMethod() + " - Got an invalid remoteDesktop with value null");
            return null;
        }

        /// <summary>
        /// Builds the same tenant/pool/group key as the RemoteDesktop overload, but only needs the
        /// object to be non-null; no name field is checked.
        /// </summary>
        public static AppGroup GetRdsAppGroup(RemoteApp remoteApp)
        {
            if (remoteApp != null)
            {
                var uuid = GetMd5Hash((remoteApp.TenantPath + '/' + remoteApp.HostPoolName + '/' + remoteApp.AppGroupName).ToLower());
                var appGroup = GetRdsAppGroup(uuid);
                return appGroup?.Clone();
            }

            Log.Warning(Tools.GetCurrentMethod() + " - Got an invalid remoteApp with value null");
            return null;
        }

        /// <summary>
        /// Shared target of the two object overloads: matches app groups by Uuid across all host
        /// pools and returns null when the text is not a Guid or nothing matches.
        /// </summary>
        public static AppGroup GetRdsAppGroup(string uuid)
        {
            if (Guid.TryParse(uuid, out var uuidGuid))
            {
                var appGroup = RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.AppGroups).Where(c => c.Uuid == uuidGuid);
                return appGroup?.FirstOrDefault()?.Clone();
            }

            return null;
        }

        public static RemoteApp GetRdsRemoteApp(string uuid)
        {
            if (Guid.TryParse(uuid, out var uuidGuid))
            {
                // Remote apps sit one level below app groups, so the search flattens tenants, host
                // pools and app groups before comparing Uuid.
                var remoteApp = RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.AppGroups).SelectMany(c => c.RemoteApps).Where(c => c.Uuid == uuidGuid);
                return remoteApp?.FirstOrDefault()?.Clone();
            }

            return null;
        }

        public static RemoteDesktop GetRdsRemoteDesktop(string uuid)
        {
            if (Guid.TryParse(uuid, out var uuidGuid))
            {
                // Each app group carries a single RemoteDesktop, so Select rather than SelectMany
                // yields one candidate per app group.
                var remoteDesktop = RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.AppGroups).Select(c => c.RemoteDesktop).Where(c => c.Uuid == uuidGuid);
                return remoteDesktop?.FirstOrDefault()?.Clone();
            }

            return null;
        }

        /// <summary>
        /// Host pools are keyed by only two path parts, so the text hashed here is the lower-cased
        /// "TenantPath/HostPoolName" of the app group.
        /// </summary>
        public static HostPool GetRdsHostPool(AppGroup appGroup)
        {
            if (appGroup != null)
            {
                var uuid = GetMd5Hash((appGroup.TenantPath + '/' + appGroup.HostPoolName).ToLower());
                var hostPool = GetRdsHostPool(uuid);
                return hostPool?.Clone();
            }

            Log.Warning(Tools.GetCurrentMethod() + " - Got an invalid appGroup with value null");
            return null;
        }

        /// <summary>
        /// Same two-part key as the AppGroup overload, taken from the session host's TenantPath and
        /// HostPoolName.
        /// </summary>
        public static HostPool GetRdsHostPool(SessionHost sessionHost)
        {
            if (sessionHost != null)
            {
                var uuid = GetMd5Hash((sessionHost.TenantPath + '/' + sessionHost.HostPoolName).ToLower());
                var hostPool = GetRdsHostPool(uuid);
                return hostPool?.Clone();
            }

            Log.Warning(Tools.GetCurrentMethod() + " - Got an invalid sessionHost with value null");
            return null;
        }

        /// <summary>
        /// Matches host pools directly under the tenants by Uuid; null for input that is not a Guid
        /// or has no match.
        /// </summary>
        public static HostPool GetRdsHostPool(string uuid)
        {
            if (Guid.TryParse(uuid, out var uuidGuid))
            {
                var hostPool = RdsTenants.SelectMany(a => a.HostPools).Where(c => c.Uuid == uuidGuid);
                return hostPool?.FirstOrDefault()?.Clone();
            }

            return null;
        }

        /// <summary>
        /// Get an Azure VM Object from the cache based on the supplied RDS Session HostName 
        /// </summary>
        /// <param name="sessionHost"></param>
        /// <returns>Azure VM Object and if this the only VM with this name</returns>
        public static Tuple<IVirtualMachine, bool> GetAzVirtualMachine(SessionHost sessionHost)
        {
            if (sessionHost != null)
            {
                // Session host names can be fully qualified, while the VM name is the bare host:
                // "host01.example.local" becomes "host01".
                var hostName = sessionHost.SessionHostName.Split('.')[0];
                // The comparison ignores case, so "HOST01" and "host01" count as the same VM.
                var foundVms = AzRes.Vms.Where
                    (a => string.Equals(a.Name, hostName, StringComparison.CurrentCultureIgnoreCase)).ToList();

                // Item2 is true only when exactly one cached VM has the name. With several matches
                // the first is returned with false so callers can see the match is ambiguous.
                if (foundVms.Count == 1) return new Tuple<IVirtualMachine, bool>(foundVms[0], true);

                if (foundVms.Count > 1) return new Tuple<IVirtualMachine, bool>(foundVms[0], false);
            }

            // Reached for a null session host and when no VM matches; callers must check Item1 for
            // null.
            return new Tuple<IVirtualMachine, bool>(null, false);
        }

        /// <summary>
        /// Get an Azure VM Object from a VMSS Scale Set from the cache based on the supplied RDS Session HostName 
        /// </summary>
        /// <param name="sessionHost"></param>
        /// <returns>Azure VM Object and if this the only VM with this name</returns>
        public static Tuple<IVirtualMachineScaleSetVM, bool> GetAzScaleSetInstance(SessionHost sessionHost)
        {
            if (sessionHost != null)
            {
                var hostName = sessionHost.SessionHostName.Split('.')[0];
                // Scale-set instances are matched on ComputerName, the guest host name, not on the
                // resource name. List() is called on each scale set while filtering, so the
                // instances are enumerated through the SDK rather than read from AzRes directly.
                var foundVms = AzRes.ScaleSets.SelectMany(n => n.VirtualMachines.List()).Where
                    (a => string.Equals(a.ComputerName, hostName, StringComparison.CurrentCultureIgnoreCase))?.ToList();

                // Same rule as GetAzVirtualMachine: one match gives true, several give the first
                // match with false, none gives (null, false).
                if (foundVms?.Count == 1) return new Tuple<IVirtualMachineScaleSetVM, bool>(foundVms[0], true);

                if (foundVms?.Count > 1)
                    return new Tuple<IVirtualMachineScaleSetVM, bool>(foundVms[0], false);
            }

            return new Tuple<IVirtualMachineScaleSetVM, bool>(null, false);
        }

        /// <summary>
        /// Change the Azure VM Power State based on a scale set instance
        /// </summary>
        /// <param name="scaleSet"></param>
        /// <param name="powerState"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static async Task<bool> ChangeAzVmPowerStateAsync(IVirtualMachineScaleSet scaleSet, PowerState powerState)
        {
            try
            {
                // The subscription is taken from the resource Id. If that or
                // GetAzureAuthentication throws, the catch below reports failure just as an SDK
                // failure would.
                var authObj = GetAzureAuthentication(GetSubscriptionFromResourceId(scaleSet.Id));

                // Only Running starts the scale set; every other PowerState value deallocates it.
                if (powerState == PowerState.Running)
                {
                    Log.Info(scaleSet.Name + ": Starting Scale Set");
                    await scaleSet.StartAsync();
                }
                else
                {
                    Log.Info(scaleSet.Name + ": Deallocating Scale Set");
                    await scaleSet.DeallocateAsync();
                }

                // The refresh reloads the scale-set object so callers holding it see the new state
                // after a successful change.
                await scaleSet.RefreshAsync();
            }
            catch (Exception e)
            {
                // Errors are logged and turned into false instead of being rethrown, so callers
                // must check the returned flag.
                Log.Error(scaleSet.Name + ": Changing the power state was not successful " + e.Message);
                return false;
            }

            Log.Info(scaleSet.Name + ": Change power state - done");
            return true;
        }

        /// <summary>
        /// Change the Azure VM Power State based on a scale set instance
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="powerState"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static async Task<bool> ChangeAzVmPowerStateAsync(IVirtualMachineScaleSetVM vm, PowerState powerState)
        {
            try
            {
                var authObj = GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));

                // Running starts this single instance; any other PowerState deallocates it. The
                // refresh afterwards updates the instance object the caller holds.
                if (powerState == PowerState.Running)
                {
                    Log.Info(vm.ComputerName + ": Starting instance");
                    await vm.StartAsync();
                }
                else
                {
                    Log.Info(vm.ComputerName + ": Deallocating instance");
                    await vm.DeallocateAsync();
                }

                await vm.RefreshAsync();
            }
            catch (Exception e)
            {
                Log.Error(vm.ComputerName + ": Changing the power state was not successful " + e.Message);
                return false;
            }

            Log.Info(vm.ComputerName + ": Change power state - done");
            return true;
        }

        /// <summary>
        /// Re-Image a VMSS Scale set and all its instances
        /// </summary>
        /// <param name="scaleSet"></param>
        /// <param name="refreshSchema"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static async Task<bool> ReImageScaleSetInstance(IVirtualMachineScaleSet scaleSet, bool refreshSchema = true)
        {
            try
            {
                var authObj = GetAzureAuthentication(GetSubscriptionFromResourceId(scaleSet.Id));

                Log.Info(scaleSet.Name + ": Starting re-image process for all instances");
                // ReimageAsync on the scale set re-images all of its instances in one call.
                await scaleSet.ReimageAsync();
            }
            catch (Exception e)
            {
                Log.Error(scaleSet.Name + ": Re-imaging was not successful " + e.Message);
                return false;
            }

            // Success here only means the re-image call returned; the machines still need time to
            // rejoin the domain and the host pool.
            Log.Info(scaleSet.Name + ": Re-imaging - done. Please allow a couple of minutes to re-join AD and WVD.");
            return true;
        }

        /// <summary>
        /// Re-Image a VMSS Scale set instance
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="refreshSchema"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static async Task<bool> ReImageScaleSetInstance(IVirtualMachineScaleSetVM vm, bool refreshSchema = true)
        {
            try
            {
                var authObj = GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));

                Log.Info(vm.ComputerName + ": Starting re-image process");
                // Re-images only this instance; errors are logged and reported as false.
                await vm.ReimageAsync();
            }
            catch (Exception e)
            {
                Log.Error(vm.ComputerName + ": Re-imaging was not successful " + e.Message);
                return false;
            }

            Log.Info(vm.ComputerName + ": Re-imaging - done. Please allow a couple of minutes to re-join AD and WVD.");
            return true;
        }

        /// <summary>
        /// Change the Azure VM Power State based on a normal VM Instance
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="powerState"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static async Task<bool> ChangeAzVmPowerStateAsync(IVirtualMachine vm, PowerState powerState)
        {
            try
            {
                var authObj = GetAzureAuthentication(GetSubscriptionFromResourceId(vm.Id));

                // Running starts the VM and any other PowerState deallocates it. In both branches
                // a LicenseData record naming the VM is posted when ReportToVendor is 1 and the
                // name is not empty.
                if (powerState == PowerState.Running)
                {
                    Log.Info(Tools.GetCurrentMethod() + " - " + vm.Name + ": Starting vm");
                    await vm.StartAsync();
                    if (MvcApplication.License.ReportToVendor == 1 && !string.IsNullOrEmpty(vm.Name))
                    {
                        var licenseData = new LicenseData();
                        licenseData.LicenseUsedBySessionHostName = vm.Name;
                        // The task from PostDataAsync is not awaited, so the power change
                        // continues without waiting for the post to finish.
                        LogAnalytics.PostDataAsync(licenseData);
                    }
                }
                else
                {
                    Log.Info(Tools.GetCurrentMethod() + " - " + vm.Name + ": Deallocating vm");
                    await vm.DeallocateAsync();
                    if (MvcApplication.License.ReportToVendor == 1 && !string.IsNullOrEmpty(vm.Name))
                    {
                        var licenseData = new LicenseData();
                        licenseData.LicenseUsedBySessionHostName = vm.Name;
                        LogAnalytics.PostDataAsync(licenseData);
                    }
                }

                // Refresh comes after the license post, so the VM object reflects its new power
                // state before the method reports success.
                await vm.RefreshAsync();
            }
            catch (Exception e)
            {
                Log.Error(Tools.GetCurrentMethod() + " - " + vm.Name + ": Changing Azure vm powerstate was not successful " + e.Message);
                return false;
            }

            Log.Info(Tools.GetCurrentMethod() + " - " + vm.Name + ": Change power state - done");
            return true;
        }

        /// <summary>
        /// Restarts the VM in place and returns false, after logging, if authentication, the
        /// restart or the refresh throws.
        /// </summary>
        public static async Task<bool> RestartAzVmAsync(IVirtualMachine vm)
        {
            try
            {
                var subscriptionId = GetSubscriptionFromResourceId(vm.Id);
                var authObj = GetAzureAuthentication(subscriptionId);

                await vm.RestartAsync();
                // only refresh the state of this vm
                await vm.RefreshAsync();
            }
            catch (Exception e)
            {
                Log.Error(Tools.GetCurrentMethod() + " - " + vm.Name + ": Restarting Azure vm was not successful " + e.Message);
                return false;
            }

            Log.Info(Tools.GetCurrentMethod() + " - " + vm.Name + ": Change power state - done");
            return true;
        }

        /// <summary>
        /// Delete a VM Image
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public static async Task<bool> RemoveAzImageAsync(IVirtualMachineCustomImage image)
        {
            try
            {
                // Unlike the power-state methods, the authenticated object is used here: the
                // delete goes through its VirtualMachineCustomImages by the image Id.
                var authObj = GetAzureAuthentication(GetSubscriptionFromResourceId(image.Id));

                Log.Info(image.Name + ": Deleting image");
                await authObj.VirtualMachineCustomImages.DeleteByIdAsync(image.Id);
                // The image leaves the AzRes.CustomImages cache only after the delete call
                // returned; when the delete throws, the cache keeps it.
                AzRes.CustomImages.Remove(image);
            }
            catch (Exception e)
            {
                Log.Error(image.Name + ": Deleting image was not successful " + e.Message);
                return false;
            }

            Log.Info(image.Name + ": Deleting image - done");
            return true;
        }

        public static bool AddManagedUser(ManagedUser managedUser)
        {
            CheckAuthentication();
            // The URL names the user's place in the tenant group, tenant, host pool and app group,
            // and ends with the user principal name; managedUser is also sent as the POST body.
            var url = DeploymentUrl + "/RdsManagement/V1/TenantGroups/" +
                           managedUser.TenantGroupName + "/Tenants/" + managedUser.TenantName + "/HostPools/" +
                           managedUser.HostPoolName + "/AppGroups/" + managedUser.AppGroupName + "/AssignedUsers/" + managedUser.UserPrincipalName;
            var result = ExecHttpPost(url, managedUser);

            // Only the success flag of the POST is returned; the response text in Item2 is
            // dropped.
            return result.Item1;
        }

        public static bool RemoveManagedUser(ManagedUser managedUser)
        {
            CheckAuthentication();
            // Same resource path as AddManagedUser, with "?Force=True" added to the DELETE
            // request.
            var url = DeploymentUrl + "/RdsManagement/V1/TenantGroups/" +
                           managedUser.TenantGroupName + "/Tenants/" + managedUser.TenantName + "/HostPools/" +
                           managedUser.HostPoolName + "/AppGroups/" + managedUser.AppGroupName + "/AssignedUsers/" + managedUser.UserPrincipalName + "?Force=True";
            return ExecHttpDelete(url, managedUser);
        }

        #region Http Operations

        /// <summary>
        /// Makes up to three attempts, 300 ms apart, and returns the body of the first successful
        /// read. When all three fail it returns an empty string, so callers cannot tell a failed
        /// call from an empty body.
        /// </summary>
        private static string ExecHttpGet(string uri, bool logError = true)
        {
            var result = "";
            using (var client = new WebClient())
            {
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                client.Headers.Add("Authorization", "Bearer " + _wvdToken.access_token);
                var retryCount = 0;
                while (retryCount < 3)
                {
                    try
                    {
                        using (var stream = client.OpenRead(uri))
                        {
                            using (var streamReader = new StreamReader(stream))
                            {
                                result = streamReader.ReadToEnd();
                            }
                        }

                        // Setting the counter to 3 ends the loop after the first successful read.
                        retryCount = 3;
                    }
                    catch (Exception e)
                    {
                        // Failures are logged only when logError is true; the retry happens either
                        // way.
                        if (logError) Log.Error(Tools.GetCurrentMethod() + " - Can't access api: " + e.Message + "\n" + e.StackTrace);
                        retryCount++;
                        Thread.Sleep(300);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads every page of a list result and returns them merged into one JSON array. The uri
        /// must already hold a query string, because the next page is requested by adding
        /// "&amp;LastEntry=" and the sort value of the last item.
        /// </summary>
        private static async Task<string> ExecHttpGetAsync(string uri, string sortField, bool logError = true)
        {
            var result = "";
            var returnObj = new List<JToken>();
            using (var client = new WebClient())
            {
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                client.Headers.Add("Authorization", "Bearer " + _wvdToken?.access_token);

                var retryCount = 0;
                var uriOrg = uri;
                while (retryCount < 3)
                {
                    try
                    {
                        // Starting the count at the page size forces the first request; paging
                        // goes on only while a page comes back exactly full.
                        var apiResultCount = RdsApiPageSize;
                        var lastEntry = "";
                        while (apiResultCount == RdsApiPageSize)
                        {
                            using (var stream = await client.OpenReadTaskAsync(uri))
                            {
                                using (var streamReader = new StreamReader(stream))
                                {
                                    result = await streamReader.ReadToEndAsync();
                                    List<JToken> tmp = null;

                                    try
                                    {
                                        // Only a body that begins with "[" is treated as a page.
                                        // An object, an error text, an empty body or JSON that
                                        // fails to parse sets the count to 0 and stops paging.
                                        if (!string.IsNullOrEmpty(result) && result.StartsWith("["))
                                        {
                                            tmp = JsonConvert.DeserializeObject<List<JToken>>(result);
                                            returnObj.AddRange(tmp);
                                            apiResultCount = tmp.Count;
                                        }
                                        else
                                        {
                                            apiResultCount = 0;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        apiResultCount = 0;
                                    }

                                    if (apiResultCount == RdsApiPageSize)
                                    {
                                        // SortFieldMixer turns the sort field into the JSON
                                        // property name of the last item. Its value is added to
                                        // the original uri, not the current one, so LastEntry
                                        // never repeats: with a page size of 100, pages of 100 and
                                        // 37 items give 137 merged items.
                                        lastEntry = tmp[apiResultCount - 1].SelectToken(SortFieldMixer(sortField)).ToString();
                                        uri = uriOrg + "&LastEntry=" + lastEntry;
                                    }
                                }
                            }
                        }

                        // Setting the counter to 3 ends the retry loop after a successful run. A
                        // failure on any page resumes paging from the current uri, the page that
                        // failed, and items already added to returnObj are kept.
                        retryCount = 3;
                    }
                    catch (Exception e)
                    {
                        if (logError) Log.Error(Tools.GetCurrentMethod() + " - Can't access api: " + e.Message + "\n" + e.StackTrace);
                        retryCount++;
                        Thread.Sleep(300);
                    }
                }
            }

            // When no array item was collected, the raw text of the last read is returned as it
            // is, such as a single JSON object or an empty string.
            return returnObj.Count == 0 ? result : JsonConvert.SerializeObject(returnObj);
        }

        /// <summary>
        /// Lower-cases only the first character so the C# style name matches the JSON property:
        /// "SessionHostName" becomes "sessionHostName". An empty string is returned unchanged.
        /// </summary>
        private static string SortFieldMixer(string field)
        {
            if (field.Length > 0)
                return field.Substring(0, 1).ToLower() + field.Substring(1, field.Length - 1);
            return field;
        }

        /// <summary>
        /// Thin wrapper that passes the PATCH verb to ExecHttpSend and returns its tuple unchanged.
        /// </summary>
        private static Tuple<bool, string> ExecHttpPatch(string uri, object obj, bool logError = true)
        {
            return ExecHttpSend(uri, obj, "PATCH", logError);
        }

        /// <summary>
        /// Thin wrapper that passes the POST verb to ExecHttpSend; AddManagedUser reads Item1 of
        /// its tuple as the success flag.
        /// </summary>
        private static Tuple<bool, string> ExecHttpPost(string uri, object obj, bool logError = true)
        {
            return ExecHttpSend(uri, obj, "POST", logError);
        }

        #endregion
    }
}
