/*
 * Holds the WVD class's process-wide state and the data shapes it caches. Settings come once from
 * the app config into static fields, next to cached tenants, session hosts, Azure resources and
 * two OAuth access tokens. The two Refresh…Authentication methods fetch a client-credentials token
 * from the Azure AD token endpoint only when the cached one is within five minutes of expiry; they
 * store the result in a static field and record failures in _lastException instead of throwing.
 * The model classes nest tenant, host pool, app group, session host and user session, and most
 * derive a stable Uuid from their lowercased path. Most also offer a shallow Clone plus a
 * Clone(ref) that copies fields into an existing instance, and Capture keeps two settings in the
 * current user's registry.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.Network.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Newtonsoft.Json;
using Environment = System.Environment;
using Exception = System.Exception;
using Formatting = Newtonsoft.Json.Formatting;

namespace WVDStarter.Models
{
    public partial class WVD
    {
        private static string DeploymentUrl = "https://rdbroker.wvd.microsoft.com";
        /// <summary>
        /// These are read once, on first use of WVD, and serve as tenant, client id and secret of
        /// the token requests below; only the secret is URL-encoded there, so it may hold
        /// characters such as '&amp;' or '+'.
        /// </summary>
        public static string TenantId = ConfigurationManager.AppSettings["ida:TenantId"];
        public static string AppId = ConfigurationManager.AppSettings["ida:ClientId"];
        public static string AppSecret = ConfigurationManager.AppSettings["ida:ClientSecret"];
        /// <summary>
        /// The three alternative values fall back to an empty string rather than null when their
        /// keys are absent, so callers can test them with string.IsNullOrEmpty or plain comparison.
        /// </summary>
        public static string AzResAlternativeTenantId = ConfigurationManager.AppSettings["ida:AzResAlternativeTenantId"] ?? "";
        public static string AzResAlternativeAppId = ConfigurationManager.AppSettings["ida:AzResAlternativeAppId"] ?? "";
        public static string AzResAlternativeAppSecret = ConfigurationManager.AppSettings["ida:AzResAlternativeAppSecret"] ?? "";
        /// <summary>
        /// When the key is missing or empty the default group name is used, already percent-encoded
        /// with %20 for spaces; a configured value is taken as written, with no encoding applied
        /// here.
        /// </summary>
        public static string TenantGroup = string.IsNullOrEmpty(ConfigurationManager.AppSettings["config:TenantGroupName"]) ? "Default%20Tenant%20Group" : ConfigurationManager.AppSettings["config:TenantGroupName"];
        /// <summary>
        /// An absent or empty key gives 0, but a present non-numeric value makes Int32.Parse throw
        /// inside the static initializer.
        /// </summary>
        public static int FeatureMode = string.IsNullOrEmpty(ConfigurationManager.AppSettings["config:featureMode"]) ? 0 : Int32.Parse(ConfigurationManager.AppSettings["config:featureMode"]);
        /// <summary>
        /// Unlike FeatureMode this one defaults to 1 when the key is absent or empty.
        /// </summary>
        public static int ShowLinkToHtlm5 = string.IsNullOrEmpty(ConfigurationManager.AppSettings["config:showLinkToHtlm5"]) ? 1 : Int32.Parse(ConfigurationManager.AppSettings["config:showLinkToHtlm5"]);        
        public static string RegKeyPath = @"";
        /// <summary>
        /// Static, so one list is shared by every request in the process.
        /// </summary>
        public static List<RdsTenant> RdsTenants = new List<RdsTenant>();
        public static AzResource AzRes = new AzResource();
        private static LogWriter Log = MvcApplication.Log;
        private static List<string> _onceOnRuntimeLastAadTenantList = new List<string>();
        /// <summary>
        /// These three keys have no fallback: a missing or non-numeric value makes Int32.Parse
        /// throw in the static initializer, so the first use of WVD fails with a
        /// TypeInitializationException and the type stays unusable for the life of the process.
        /// </summary>
        private static int _cacheSecondsWvdSchema = Int32.Parse(ConfigurationManager.AppSettings["config:cacheSecondsWvdSchema"]);
        private static int _cacheSecondsSessionHost = Int32.Parse(ConfigurationManager.AppSettings["config:cacheSecondsSessionHost"]);
        private static int _secondsRefreshLock = Int32.Parse(ConfigurationManager.AppSettings["config:secondsRefreshLock"]);
        public static WvdStarterClass WvdStarter = new WvdStarterClass();
        /// <summary>
        /// True only for the exact text "1"; "true", " 1" or a missing key all give false.
        /// </summary>
        public static bool _debugMode = (ConfigurationManager.AppSettings["config:Debug"] ?? "") == "1";
        private static bool _isInRefreshMode = false;
        /// <summary>
        /// Held by the reload in RefreshData, so only one reload changes WvdStarter.SessionHosts.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim _refreshLock = new System.Threading.SemaphoreSlim(1, 1);
        
        /// <summary>
        /// The two cached tokens are replaced whole by RefreshWvdAuthentication and
        /// RefreshGraphAuthentication; the first is for the management resource, the second for
        /// Graph.
        /// </summary>
        private static AccessToken _accessTokenV2= new AccessToken();
        private static AccessToken _accessTokenGraph = new AccessToken();
        private static long _psCounter = 0;

        /// <summary>
        /// Keeps a flat list of session hosts with the time it was last filled; the single shared
        /// instance is WvdStarter.
        /// </summary>
        public class WvdStarterClass
        {
            /// <summary>
            /// Stays at DateTime.MinValue until a load sets it, so it is earlier than any real
            /// update time.
            /// </summary>
            public DateTime LastUpdateUtc = DateTime.MinValue;
            public List<SessionHost> SessionHosts = new List<SessionHost>();

            public List<SessionHost> SessionHostsByUser(string upn)
            {
                var list = new List<SessionHost>();
                // A copy, as a reload may change the list while it is read.
                foreach (var sessionHost in SessionHosts.ToArray())
                {
                    var us = (sessionHost.AssignedUser ?? "").ToLower().Split(';');
                    if (us.Contains(upn.ToLower()))
                        list.Add(sessionHost);
                }
                return list;
            }
            
        }

        public static Wvd2Environment Wvd2 = new Wvd2Environment();
        public static List<RestAzureSubscription> _restAzureSubscriptions = new List<RestAzureSubscription>();
        public static List<Tuple<string,string>> DeploymentTags = new List<Tuple<string, string>>();

        /// <summary>
        /// Shape of a token endpoint JSON reply; expires_on and not_before arrive as seconds since
        /// the Unix epoch and are turned into UTC DateTime values by SecondEpochConverter, while
        /// the other fields stay strings.
        /// </summary>
        public class AuthObj
        {
            public string token_type { get; set; }
            public string expires_in { get; set; }
            public string ext_expires_in { get; set; }

            [JsonConverter(typeof(SecondEpochConverter))]
            public DateTime expires_on { get; set; }
            [JsonConverter(typeof(SecondEpochConverter))]
            public DateTime not_before { get; set; }
            public string resource { get; set; }
            public string access_token { get; set; }
        }
        /// <summary>
        /// Ensures _accessTokenV2 holds a management token with more than five minutes left,
        /// fetching a new one only when needed; with log false the success message is skipped, but
        /// failures are always logged.
        /// </summary>
        public static void RefreshWvdAuthentication(bool log = true)
        {
            try
            {
                // ExpiresOn is seconds since the epoch, and a null cached token counts as 0. For a
                // token expiring in 4 minutes the threshold lies one minute in the past, so it is
                // renewed; one expiring in 10 minutes gives a threshold 5 minutes ahead and is
                // kept.
                var expireDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_accessTokenV2?.ExpiresOn ?? 0).AddMinutes(-5);
                if (expireDate < DateTime.UtcNow)
                {
                    var url = $"https://login.microsoftonline.com/{TenantId}/oauth2/token";
                    // Form body for the client-credentials grant; the secret is URL-encoded so
                    // that characters like '&' or '=' do not split the form fields.
                    var data = $"resource=https://management.core.windows.net%2F&client_id={AppId}&client_secret={WebUtility.UrlEncode(AppSecret)}&grant_type=client_credentials";

                    var content = new StringContent(data, Encoding.UTF8, "application/x-www-form-urlencoded");
                    var httpClient = new HttpClient();

                    // Blocks the calling thread on the HTTP call and read, so the method returns
                    // only once the new token is stored or an exception was caught.
                    var response = httpClient.PostAsync(url, content).GetAwaiter().GetResult();
                    var jsonLogin = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // The whole token is replaced by what the reply deserializes to; if that is
                    // null, the ?. and ?? 0 in the expiry check make the next call try again.
                    _accessTokenV2 = JsonConvert.DeserializeObject<AccessToken>(jsonLogin);

                    if (log) Log.Info($"Refreshing authentication token. Now valid to {(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_accessTokenV2.ExpiresOn))}");
                }
            }
            catch (Exception e)
            {
                // Failures are logged and kept in _lastException rather than rethrown, so callers
                // go on with whatever token was cached before.
                Log.Error($"Cannot refresh authentication for WVD V2: {e.Message}");
                _lastException = e;
            }
        }

        /// <summary>
        /// Same flow as RefreshWvdAuthentication, with the same five-minute margin and error
        /// handling, but it asks for a Graph token and caches it in _accessTokenGraph.
        /// </summary>
        public static void RefreshGraphAuthentication(bool log = true)
        {
            try
            {
                var expireDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_accessTokenGraph?.ExpiresOn ?? 0).AddMinutes(-5);
                if (expireDate < DateTime.UtcNow)
                {
                    var url = $"https://login.microsoftonline.com/{TenantId}/oauth2/token";
                    var data = $"resource=https://graph.microsoft.com&client_id={AppId}&client_secret={WebUtility.UrlEncode(AppSecret)}&grant_type=client_credentials";

                    var content = new StringContent(data, Encoding.UTF8, "application/x-www-form-urlencoded");
                    var httpClient = new HttpClient();

                    var response = httpClient.PostAsync(url, content).GetAwaiter().GetResult();
                    var jsonLogin = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    _accessTokenGraph = JsonConvert.DeserializeObject<AccessToken>(jsonLogin);

                    if (log) Log.Info($"Refreshing authentication token. Now valid to {(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_accessTokenGraph.ExpiresOn))}");
                }
            }
            catch (Exception e)
            {
                Log.Error($"Cannot refresh authentication for Graph: {e.Message}");
                _lastException = e;
            }
        }

        /// <summary>
        /// Buckets of Azure fluent management objects; the shared instance is AzRes, and each list
        /// starts empty.
        /// </summary>
        public class AzResource
        {
            public List<IResourceGroup> ResourceGroups = new List<IResourceGroup>();
            public List<IVirtualMachine> Vms = new List<IVirtualMachine>();
            public List<IAvailabilitySet> AvSets = new List<IAvailabilitySet>();
            public List<INetwork> Nets = new List<INetwork>();
            public List<ISubnet> SubNets = new List<ISubnet>();
            public List<IVirtualMachineCustomImage> CustomImages = new List<IVirtualMachineCustomImage>();
            public List<ISnapshot> SnapShots = new List<ISnapshot>();
            public List<IVirtualMachineScaleSet> ScaleSets = new List<IVirtualMachineScaleSet>();
        }

        /// <summary>
        /// A tenant record whose lowercase field names match JSON keys; it owns its HostPools list.
        /// </summary>
        public class RdsTenant
        {
            public string tenantGroupName { get; set; }
            public string aadTenantId { get; set; }
            public string tenantName { get; set; }
            /// <summary>
            /// Tenant name first, then group; "T1" in group "G" gives "T1/G", the root of every
            /// child's Uuid path.
            /// </summary>
            public string TenantPath => tenantName + "/" + tenantGroupName;
            public string description { get; set; }
            public string friendlyName { get; set; }
            public string ssoAdfsAuthority { get; set; }
            public string ssoClientId { get; set; }
            public string ssoClientSecret { get; set; }
            public string azureSubscriptionId { get; set; }
            public string logAnalyticsWorkspaceId { get; set; }
            public string logAnalyticsPrimaryKey { get; set; }
            /// <summary>
            /// Derived on each read from the lowercased path, so "T1/G" and "t1/g" give the same
            /// Uuid, and renaming the tenant or group changes it.
            /// </summary>
            public Guid Uuid => GetMd5HashAsGuid(TenantPath.ToLower());

            public List<HostPool> HostPools = new List<HostPool>();

            /// <summary>
            /// Looks in the shared RdsTenants list, not in this instance, so any tenant object can
            /// answer; text that is not a GUID, or a GUID with no matching tenant, returns null.
            /// </summary>
            public RdsTenant GetRdsTenant(string uuid)
            {
                if (Guid.TryParse(uuid, out var uuidGuid))
                    return RdsTenants.FirstOrDefault(a => a.Uuid == uuidGuid);
                return null;
            }
        }

        /// <summary>
        /// Host pool record owning its session hosts, app groups and user sessions; nullable
        /// settings can stay null when a value is not known.
        /// </summary>
        public class HostPool
        {
            public string TenantName { get; set; }
            public string TenantGroupName { get; set; }
            public string TenantPath => TenantName + "/" + TenantGroupName;
            public string HostPoolName { get; set; }
            public string FriendlyName { get; set; }
            public string Description { get; set; }
            public bool? Persistent { get; set; }
            public string CustomRdpProperty { get; set; }
            public SessionHostAssignmentType? AssignmentType { get; set; }
            public int? MaxSessionLimit { get; set; }
            public SessionHostLoadBalancingAlgorithm? LoadBalancerType { get; set; }
            public bool? ValidationEnv { get; set; }
            public int? Ring { get; set; }
            /// <summary>
            /// Counts the entries in UserSessions at the time of reading, so it follows the list
            /// and is never null while the list exists.
            /// </summary>
            public int? CalculatedSessionCount => UserSessions.Count;
            /// <summary>
            /// Example: tenant "T1", group "G", pool "P1" hash "t1/g/p1", so case differences give
            /// the same Uuid.
            /// </summary>
            public Guid Uuid => GetMd5HashAsGuid((TenantPath + "/" + HostPoolName).ToLower());

            public List<SessionHost> SessionHosts = new List<SessionHost>();
            public List<AppGroup> AppGroups = new List<AppGroup>();
            public List<UserSession> UserSessions = new List<UserSession>();

            /// <summary>
            /// A shallow copy: the new pool shares the same SessionHosts, AppGroups and
            /// UserSessions list objects as this one.
            /// </summary>
            public HostPool Clone()
            {
                return (HostPool)this.MemberwiseClone();
            }

            /// <summary>
            /// Copies this pool's values into an existing instance, so code holding that instance
            /// sees the update; the three lists are assigned by reference and end up shared by both
            /// objects.
            /// </summary>
            public void Clone(ref HostPool hostPool)
            {
                hostPool.TenantGroupName = TenantGroupName;
                hostPool.TenantName = TenantName;
                hostPool.HostPoolName = HostPoolName;
                hostPool.FriendlyName = FriendlyName;
                hostPool.Description = Description;
                hostPool.CustomRdpProperty = CustomRdpProperty;
                hostPool.AssignmentType = AssignmentType;
                hostPool.MaxSessionLimit = MaxSessionLimit;
                hostPool.LoadBalancerType = LoadBalancerType;
                hostPool.ValidationEnv = ValidationEnv;
                hostPool.Ring = Ring;
                hostPool.SessionHosts = SessionHosts;
                hostPool.AppGroups = AppGroups;
                hostPool.UserSessions = UserSessions;
            }
        }

        /// <summary>
        /// Unlike the other records, Uuid here is a settable value and not derived from a path.
        /// </summary>
        public class StartMenuApp
        {
            public string TenantName { get; set; }
            public string HostPoolName { get; set; }
            public string AppGroupName { get; set; }
            public Guid Uuid { get; set; }
            
            public StartMenuApp Clone()
            {
                return (StartMenuApp) this.MemberwiseClone();
            }
        }

        /// <summary>
        /// App group record under a host pool, holding its remote apps, one remote desktop and its
        /// managed users.
        /// </summary>
        public class AppGroup
        {
            public string TenantGroupName { get; set; }
            public string TenantName { get; set; }
            public string TenantPath => TenantName + "/" + TenantGroupName;
            public string HostPoolName { get; set; }
            public string AppGroupName { get; set; }
            public string Description { get; set; }
            public string FriendlyName { get; set; }
            public AppGroupResource? ResourceType { get; set; }
            public List<ManagedUser> ManagedUsers { get; set; }
            /// <summary>
            /// Example: "T1/G", pool "P1", group "Desk" hash "t1/g/p1/desk".
            /// </summary>
            public Guid Uuid => GetMd5HashAsGuid((TenantPath + "/" + HostPoolName + "/" + AppGroupName).ToLower());
            
            public List<RemoteApp> RemoteApps = new List<RemoteApp>();
            public RemoteDesktop RemoteDesktop = new RemoteDesktop();

            /// <summary>
            /// Sets up ManagedUsers, which has no field initializer; MemberwiseClone in Clone does
            /// not run this constructor, so clones share these lists.
            /// </summary>
            public AppGroup()
            {
                ManagedUsers = new List<ManagedUser>();
                RemoteApps = new List<RemoteApp>();
            }

            public AppGroup Clone()
            {
                return (AppGroup)this.MemberwiseClone();
            }

            /// <summary>
            /// Copies values into an existing group; RemoteApps, RemoteDesktop and ManagedUsers are
            /// handed over by reference, not copied.
            /// </summary>
            public void Clone(ref AppGroup appGroup)
            {
                appGroup.TenantGroupName = TenantGroupName;
                appGroup.TenantName = TenantName;
                appGroup.HostPoolName = HostPoolName;
                appGroup.AppGroupName = AppGroupName;
                appGroup.FriendlyName = FriendlyName;
                appGroup.Description = Description;
                appGroup.ResourceType = ResourceType;
                appGroup.RemoteApps = RemoteApps;
                appGroup.RemoteDesktop = RemoteDesktop;
                appGroup.ManagedUsers = ManagedUsers;
            }
        }

        /// <summary>
        /// Remote app record; its Uuid adds the app name to the group path, e.g.
        /// "t1/g/p1/apps/calc".
        /// </summary>
        public class RemoteApp
        {
            public string TenantGroupName { get; set; }
            public string TenantName { get; set; }
            public string TenantPath => TenantName + "/" + TenantGroupName;
            public string HostPoolName { get; set; }
            public string AppGroupName { get; set; }
            public string RemoteAppName { get; set; }
            public string FilePath { get; set; }
            public string AppAlias { get; set; }
            public CommandLineSetting? CommandLineSetting { get; set; }
            public string Description { get; set; }
            public string FriendlyName { get; set; }
            public int? IconIndex { get; set; }
            public string IconPath { get; set; }
            public string RequiredCommandLine { get; set; }
            public bool? ShowInWebFeed { get; set; }
            public Guid Uuid => GetMd5HashAsGuid((TenantPath + "/" + HostPoolName + "/" + AppGroupName + "/" + RemoteAppName).ToLower());

            public RemoteApp Clone()
            {
                return (RemoteApp)this.MemberwiseClone();
            }

            /// <summary>
            /// Copies every settable field into an existing instance; since all of them are
            /// strings, nullable values or enums, nothing mutable is shared afterwards.
            /// </summary>
            public void Clone(ref RemoteApp remoteApp)
            {
                remoteApp.TenantGroupName = TenantGroupName;
                remoteApp.TenantName = TenantName;
                remoteApp.HostPoolName = HostPoolName;
                remoteApp.AppGroupName = AppGroupName;
                remoteApp.FriendlyName = FriendlyName;
                remoteApp.Description = Description;
                remoteApp.FilePath = FilePath;
                remoteApp.AppAlias = AppAlias;
                remoteApp.CommandLineSetting = CommandLineSetting;
                remoteApp.IconIndex = IconIndex;
                remoteApp.IconPath = IconPath;
                remoteApp.RequiredCommandLine = RequiredCommandLine;
                remoteApp.ShowInWebFeed = ShowInWebFeed;
            }
        }

        /// <summary>
        /// The desktop entry of an app group; Uuid adds RemoteDesktopName to the group path in the
        /// same way as RemoteApp.
        /// </summary>
        public class RemoteDesktop
        {
            public string TenantGroupName { get; set; }
            public string TenantName { get; set; }
            public string TenantPath => TenantName + "/" + TenantGroupName;
            public string HostPoolName { get; set; }
            public string AppGroupName { get; set; }
            public string RemoteDesktopName { get; set; }
            public string FriendlyName { get; set; }
            public string Description { get; set; }
            public bool? ShowInWebFeed { get; set; }
            public Guid Uuid => GetMd5HashAsGuid((TenantPath + "/" + HostPoolName + "/" + AppGroupName + "/" + RemoteDesktopName).ToLower());
            
            public RemoteDesktop Clone()
            {
                return (RemoteDesktop)this.MemberwiseClone();
            }

            public void Clone(ref RemoteDesktop remoteDesktop)
            {
                remoteDesktop.TenantGroupName = TenantGroupName;
                remoteDesktop.TenantName = TenantName;
                remoteDesktop.HostPoolName = HostPoolName;
                remoteDesktop.AppGroupName = AppGroupName;
                remoteDesktop.FriendlyName = FriendlyName;
                remoteDesktop.Description = Description;
                remoteDesktop.RemoteDesktopName = RemoteDesktopName;
                remoteDesktop.ShowInWebFeed = ShowInWebFeed;
            }
        }

        /// <summary>
        /// Session host record, listed both under its pool and in WvdStarter.SessionHosts;
        /// AssignedUser may hold several names separated by ';'.
        /// </summary>
        public class SessionHost
        {
            public string SessionHostName { get; set; }
            public string TenantName { get; set; }
            public string TenantGroupName { get; set; }
            public string TenantPath => TenantName + "/" + TenantGroupName;
            public string HostPoolName { get; set; }
            public bool? AllowNewSession { get; set; }
            /// <summary>
            /// Starts as Unavailable until a status is set, so a host that was never loaded does
            /// not look usable.
            /// </summary>
            public SessionHostStatus Status { get; set; } = SessionHostStatus.Unavailable;
            public int? Sessions { get; set; }
            public DateTime? LastHeartBeat { get; set; }
            public string AgentVersion { get; set; }
            public string AssignedUser { get; set; }
            public bool CustomDirectConnect { get; set; }
            public string CustomConnection { get; set; }
            public string OsVersion { get; set; }
            public string SxSStackVersion { get; set; }
            public UpgradeState UpdateState { get; set; }
            public DateTime? LastUpdateTime { get; set; }
            public DateTime LastPowerStateUpdateUtc { get; set; } = DateTime.MinValue;
            /// <summary>
            /// Stored as the text value of PowerState.Deallocated, not the PowerState object, and
            /// paired with LastPowerStateUpdateUtc at MinValue until a real power state is
            /// recorded.
            /// </summary>
            public String LastPowerState { get; set; } = PowerState.Deallocated.Value;
            public string UpdateErrorMessage { get; set; }
            public string FriendlyHostPoolName { get; set; }
            /// <summary>
            /// Example: "T1/G", pool "P1", host "vm-0" hash "t1/g/p1/vm-0".
            /// </summary>
            public Guid Uuid => GetMd5HashAsGuid((TenantPath + "/" + HostPoolName + "/"+ SessionHostName).ToLower());
            /// <summary>
            /// MinValue until a session is recorded, so it sorts before any real time.
            /// </summary>
            public DateTime LastSessionSeen { get; set; } = DateTime.MinValue;

            public List<UserSession> UserSessions = new List<UserSession>();

            public SessionHost Clone()
            {
                return (SessionHost)this.MemberwiseClone();
            }

            /// <summary>
            /// Copies status and power fields into an existing host and hands over UserSessions by
            /// reference, so both hosts then share one list.
            /// </summary>
            public void Clone(ref SessionHost sessionHost)
            {
                sessionHost.SessionHostName = SessionHostName;
                sessionHost.TenantName = TenantName;
                sessionHost.TenantGroupName = TenantGroupName;
                sessionHost.HostPoolName = HostPoolName;
                sessionHost.AllowNewSession = AllowNewSession;
                sessionHost.Sessions = Sessions;
                sessionHost.LastHeartBeat = LastHeartBeat;
                sessionHost.AgentVersion = AgentVersion;
                sessionHost.AssignedUser = AssignedUser;
                sessionHost.OsVersion = OsVersion;
                sessionHost.SxSStackVersion = SxSStackVersion;
                sessionHost.Status = Status;
                sessionHost.UpdateState = UpdateState;
                sessionHost.LastUpdateTime = LastUpdateTime;
                sessionHost.LastPowerState = LastPowerState;
                sessionHost.LastPowerStateUpdateUtc = LastPowerStateUpdateUtc;
                sessionHost.UpdateErrorMessage = UpdateErrorMessage;
                sessionHost.UserSessions = UserSessions;
            }
        }

        /// <summary>
        /// Session record; its Uuid is built from the user name, not SessionId, so two sessions of
        /// one user on one host share the same Uuid.
        /// </summary>
        public class UserSession
        {
            public string TenantGroupName { get; set; }
            public string TenantName { get; set; }
            public string TenantPath => TenantName + "/" + TenantGroupName;
            public string HostPoolName { get; set; }
            public string SessionHostName { get; set; }
            public string UserPrincipalName { get; set; }
            public string AdUserName { get; set; }
            public DateTime? CreateTime { get; set; }
            public int SessionId { get; set; }
            public string ApplicationType { get; set; }
            public string SessionState { get; set; }
            public Guid Uuid => GetMd5HashAsGuid((TenantPath + "/" + HostPoolName + "/" + SessionHostName + "/" + UserPrincipalName).ToLower());

            public UserSession Clone()
            {
                return (UserSession)this.MemberwiseClone();
            }

            public void Clone(ref UserSession userSession)
            {
                userSession.TenantGroupName = TenantGroupName;
                userSession.TenantName = TenantName;
                userSession.HostPoolName = HostPoolName;
                userSession.SessionHostName = SessionHostName;
                userSession.UserPrincipalName = UserPrincipalName;
                userSession.AdUserName = AdUserName;
                userSession.CreateTime = CreateTime;
                userSession.SessionId = SessionId;
                userSession.SessionState = SessionState;
                userSession.ApplicationType = ApplicationType;
            }

        }

        /// <summary>
        /// A session with an extra Select flag, used as a selectable row.
        /// </summary>
        public class UserSessionSelectable : UserSession
        {
            public bool Select { get; set; }

            /// <summary>
            /// Copies the base session's fields into this instance; Select is left as it was.
            /// </summary>
            public void CloneFrom(UserSession userSession)
            {
                TenantGroupName = userSession.TenantGroupName;
                TenantName = userSession.TenantName;
                HostPoolName = userSession.HostPoolName;
                SessionHostName = userSession.SessionHostName;
                UserPrincipalName = userSession.UserPrincipalName;
                AdUserName = userSession.AdUserName;
                CreateTime = userSession.CreateTime;
                SessionState = userSession.SessionState;
                SessionId = userSession.SessionId;
                ApplicationType = userSession.ApplicationType;
            }
        }

        /// <summary>
        /// A user assigned to an app group; Uuid adds UserPrincipalName to the group path,
        /// lowercased, so UPN case does not matter.
        /// </summary>
        public class ManagedUser
        {
            public string UserPrincipalName { get; set; }
            public string TenantName { get; set; }
            public string TenantGroupName { get; set; }
            public string TenantPath => TenantName + "/" + TenantGroupName;
            public string HostPoolName { get; set; }
            public string AppGroupName { get; set; }
            public Guid Uuid => GetMd5HashAsGuid((TenantPath + "/" + HostPoolName + "/" + AppGroupName + "/" + UserPrincipalName).ToLower());

            public ManagedUser Clone()
            {
                return (ManagedUser)this.MemberwiseClone();
            }

            public void Clone(ref ManagedUser managedUser)
            {
                managedUser.TenantGroupName = TenantGroupName;
                managedUser.TenantName = TenantName;
                managedUser.HostPoolName = HostPoolName;
                managedUser.AppGroupName = AppGroupName;
                managedUser.UserPrincipalName = UserPrincipalName;
            }
        }

        /// <summary>
        /// Message addressed to one session, picked out by tenant, group, pool, host name and
        /// SessionId.
        /// </summary>
        public class UserMessage
        {
            public string TenantName { get; set; }
            public string TenantGroupName { get; set; }
            public string HostPoolName { get; set; }
            public string SessionHostName { get; set; }
            public int SessionId { get; set; }
            public string MessageTitle { get; set; }
            public string MessageBody { get; set; }
        }

        /// <summary>
        /// Registration token for a host pool together with its expiry time.
        /// </summary>
        public class RegistrationInfo
        {
            public string Token { get; set; }
            public DateTime ExpirationTime { get; set; }
            public string TenantGroupName { get; set; }
            public string TenantName { get; set; }
            public string HostPoolName { get; set; }
        }

        /// <summary>
        /// Settings for a capture run; ScriptPath and ImageName come from and go to the current
        /// user's registry, while the Azure objects are set in code.
        /// </summary>
        public class Capture
        {
            public Capture()
            {
            }
            public void ReadFromRegistry()
            {
                // The key path is built from the shared RegKeyPath with Rollout\Default added, so
                // read and write use the same key.
                var regPath = $"{WVD.RegKeyPath}\\Rollout\\Default";
                // Opened read-only, or created when absent; errors while opening or creating
                // happen before the try and reach the caller. The key is disposed at the end of
                // the method.
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regPath) ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regPath);
                try
                {
                    // GetValue returns the given default when a value is absent; a stored
                    // non-string value makes the cast throw. In that case the warning is logged
                    // and properties not yet assigned keep their earlier values.
                    ScriptPath = (string)key.GetValue("ScriptPath", @"\\contoso.com\Configuration\WVD\Rollout");
                    ImageName = (string)key.GetValue("ImageName", "TEMPLATE-WVD-PROD-01");
                }
                catch (Exception e)
                {
                    WVD.Log.Warning($"Can't read configuration from registry: {e.Message}");
                }
            }

            public void WriteToRegistry()
            {
                // Opened writable; the CreateSubKey fallback also returns a writable key.
                var regPath = $"{WVD.RegKeyPath}\\Rollout\\Default";
                using var key =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regPath, true) ??
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regPath);
                try
                {
                    // A null ScriptPath or ImageName makes SetValue throw, which is logged as a
                    // warning; a value already written before the failure stays in the registry.
                    key.SetValue("ScriptPath", ScriptPath, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("ImageName", ImageName, Microsoft.Win32.RegistryValueKind.String);
                }
                catch (Exception e)
                {
                    WVD.Log.Warning($"Can't write configuration to registry: { e.Message }");
                }
            }

            public string ImageName { get; set; }
            public IVirtualMachine Vm { get; set; }
            /// <summary>Gets list of all Vm</summary>
            public List<IVirtualMachine> Vms { get; set; }
            public IResourceGroup ResourceGroup { get; set; }
            public List<IResourceGroup> ResourceGroups { get; set; }
            public String ScriptPath { get; set; }
        }

        /// <summary>
        /// Maps DateTime values to and from a count of whole seconds since the Unix epoch in UTC.
        /// </summary>
        public class SecondEpochConverter : Newtonsoft.Json.Converters.DateTimeConverterBase
        {
            private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Writes TotalSeconds as a raw number: 90 seconds after the epoch becomes 90, and
                // 1.5 seconds becomes a decimal like 1.5.
                writer.WriteRawValue((((DateTime)value - _epoch).TotalSeconds).ToString());
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // A null token gives null, otherwise the token text is parsed as a long and added
                // to the epoch, e.g. "3600" is epoch plus one hour with Kind Utc. Text with a
                // fraction makes long.Parse throw FormatException.
                return reader.Value == null ? null : (object)_epoch.AddSeconds(long.Parse(reader.Value.ToString()));
            }
        }
        
        /// <summary>
        /// Shape of a generic Azure Resource Manager resource in REST JSON; the lowercase names
        /// match the JSON keys.
        /// </summary>
        public class RestAzureResource
        {
            public string id { get; set; }
            public string name { get; set; }
            public string type { get; set; }
            public string location { get; set; }
            public string managedBy { get; set; }
            public string kind { get; set; }
            
        }
        
        /// <summary>
        /// An Azure subscription as returned by the REST API, plus RestAzureResourceGroups, which
        /// stays null until it is assigned.
        /// </summary>
        public class RestAzureSubscription
        {
            public string id { get; set; }
            public string authorizationSource { get; set; }
            public string subscriptionId { get; set; }
            public string tenantId { get; set; }
            public string displayName { get; set; }
            public string state { get; set; }
            public List<RestAzureResourceGroup> RestAzureResourceGroups { get; set; }

        }
        
        /// <summary>
        /// Resource group shape from the REST API with the same lowercase key names.
        /// </summary>
        public class RestAzureResourceGroup
        {
            public string id { get; set; }
            public string name { get; set; }
            public string type { get; set; }
            public string location { get; set; }
        }

        public partial class RestRootValue
        {
            /// <summary>
            /// For paged list replies this holds the address of the next page.
            /// </summary>
            public string nextLink { get; set; }
        }
    }

}
