/*
 * Holds the Newtonsoft.Json model classes for the version 2 REST resources: workspaces, host
 * pools, application groups, apps, desktops, session hosts and user sessions, plus
 * Wvd2Environment, which keeps one list of each. JSON members map through JsonProperty names, and
 * members marked JsonIgnore are computed from other fields on every read. Several of those
 * computed members feed chosen segments of a resource Id into WVD.GetMd5HashAsGuid, so objects of
 * different types that share those segments get equal Guids and can be joined in memory.
 * HostPool.CalculatedSessionCount runs such a join against the shared WVD.Wvd2 data. Request and
 * response shapes for an Azure AD object lookup follow at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace WVDStarter.Models
{
    public partial class WVD
    {
        public partial class RestRootValue
        {
            /// <summary>
            /// Takes the JSON "value" array with its items left untyped as object, so any element
            /// shape is accepted here and must be converted later.
            /// </summary>
            public List<object> value { get; set; }
        }

        /// <summary>
        /// Gathers one list per resource type; each list starts empty, so callers can add to it or
        /// query it without a null check unless a caller assigns null.
        /// </summary>
        public class Wvd2Environment
        {
            /// <summary>
            /// These lists are settable, so a deserializer or a caller can swap in a new list
            /// instead of filling the empty one.
            /// </summary>
            public List<V2.Workspace> Workspaces { get; set; } = new List<V2.Workspace>();
            public List<V2.HostPool> HostPools { get; set; } = new List<V2.HostPool>();
            public List<V2.AppGroup> AppGroups { get; set; } = new List<V2.AppGroup>();
            public List<V2.App> Apps { get; set; } = new List<V2.App>();
            public List<V2.Desktop> Desktops { get; set; } = new List<V2.Desktop>();
            public List<V2.SessionHost> SessionHosts { get; set; } = new List<V2.SessionHost>();
            public List<V2.UserSession> UserSessions { get; set; } = new List<V2.UserSession>();
        }

        /// <summary>
        /// Version 2 of the WVD Rest API
        /// </summary>
        public class V2
        {
            public class Workspace
            {
                /// <summary>
                /// Clone hands this instance to WVD.DeepCopy and returns that result typed as
                /// Workspace; the same pattern repeats on the other resource types.
                /// </summary>
                public V2.Workspace Clone() { return WVD.DeepCopy(this); }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("location")]
                public string Location { get; set; }

                /// <summary>
                /// Typed as object, so whatever JSON token arrives (string, null or object) is
                /// stored without a conversion error.
                /// </summary>
                [JsonProperty("kind")]
                public object Kind { get; set; }

                /// <summary>
                /// Display key built by plain concatenation, e.g. Location "westeurope" and Id
                /// "abc" give "westeurope : abc"; a null part becomes an empty string.
                /// </summary>
                [JsonIgnore]
                public string LocationAndId { get => Location + " : " + Id; }

                [JsonProperty("properties")]
                public WorkSpaceProperties Properties { get; set; }

                public class WorkSpaceProperties
                {
                    [JsonProperty("description")]
                    public object Description { get; set; }

                    [JsonProperty("friendlyName")]
                    public object FriendlyName { get; set; }

                    /// <summary>
                    /// Each entry is a reference string to an application group; nothing in this
                    /// class resolves them.
                    /// </summary>
                    [JsonProperty("applicationGroupReferences")]
                    public string[] ApplicationGroupReferences { get; set; }
                }
            }

            public class HostPool
            {
                public V2.HostPool Clone() { return WVD.DeepCopy(this); }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("location")]
                public string Location { get; set; }

                [JsonProperty("kind")]
                public object Kind { get; set; }

                /// <summary>
                /// Hashes the Id parts at positions 2, 4 and 8, joined with "/".
                /// SessionHost.HostPoolId and UserSession.HostPoolId use the same positions, so for
                /// Ids that share those parts all three yield the same Guid, and that is what joins
                /// sessions to pools.
                /// </summary>
                [JsonIgnore]
                public Guid HostPoolId { get => (WVD.GetMd5HashAsGuid(GetPartOfId(Id, 2) + "/" + GetPartOfId(Id, 4) + "/" + GetPartOfId(Id, 8))); }

                [JsonIgnore]
                public string LocationAndId { get => Location + " : " + Id; }

                /// <summary>
                /// Recomputed on each read by hashing the Id of every user session in WVD.Wvd2 and
                /// counting matches, so the cost grows with the session count. It reflects whatever
                /// WVD.Wvd2 holds at that moment and returns 0 when no session matches.
                /// </summary>
                [JsonIgnore]
                public int? CalculatedSessionCount { get => WVD.Wvd2.UserSessions.Where((n) => (n.HostPoolId == HostPoolId)).Count(); }

                /// <summary>
                /// True only when LoadBalancerType is Persistent; a null Properties or a null
                /// LoadBalancerType compares unequal and gives false.
                /// </summary>
                [JsonIgnore]
                public bool? Persistent { get => this?.Properties?.LoadBalancerType == SessionHostLoadBalancingAlgorithm.Persistent; }

                [JsonProperty("properties")]
                public HostPoolProperties Properties { get; set; }

                public class HostPoolProperties
                {
                    [JsonProperty("friendlyName")]
                    public string FriendlyName { get; set; }

                    [JsonProperty("description")]
                    public string Description { get; set; }

                    /// <summary>
                    /// StringEnumConverter reads and writes this value by member name, e.g.
                    /// "Pooled", not by its number.
                    /// </summary>
                    [JsonProperty("hostPoolType")]
                    [JsonConverter(typeof(StringEnumConverter))]
                    public HostPoolType HostPoolType { get; set; }

                    /// <summary>
                    /// Nullable, so a missing or null JSON value stays null instead of turning into
                    /// Automatic, the zero member.
                    /// </summary>
                    [JsonProperty("personalDesktopAssignmentType")]
                    [JsonConverter(typeof(StringEnumConverter))]
                    public PersonalDesktopAssignmentType? PersonalDesktopAssignmentType { get; set; }

                    [JsonProperty("applicationGroupReferences")]
                    public string[] ApplicationGroupReferences { get; set; }

                    [JsonProperty("customRdpProperty")]
                    public string CustomRdpProperty { get; set; }

                    /// <summary>
                    /// Not nullable: when the field is absent it stays at 0.
                    /// </summary>
                    [JsonProperty("maxSessionLimit")]
                    public long MaxSessionLimit { get; set; }

                    [JsonProperty("loadBalancerType")]
                    [JsonConverter(typeof(StringEnumConverter))]
                    public SessionHostLoadBalancingAlgorithm? LoadBalancerType { get; set; }

                    [JsonProperty("validationEnvironment")]
                    public bool? ValidationEnvironment { get; set; }

                    [JsonProperty("ring")]
                    public int? Ring { get; set; }

                    [JsonProperty("registrationInfo")]
                    public RegistrationInfo RegistrationInfo { get; set; }

                    [JsonProperty("vmTemplate")]
                    public string VmTemplate { get; set; }
                }
            }

            /// <summary>
            /// Nested under host pool properties. ResetToken is a plain bool, so it is false unless
            /// the JSON sets it.
            /// </summary>
            public class RegistrationInfo
            {
                [JsonProperty("expirationTime")]
                public DateTime? ExpirationTime { get; set; }

                [JsonProperty("token")]
                public string Token { get; set; }

                [JsonProperty("resetToken")]
                public bool ResetToken { get; set; }

                [JsonProperty("registrationTokenOperation")]
                public string RegistrationTokenOperation { get; set; }
            }

            public class AppGroup
            {
                public V2.AppGroup Clone() { return WVD.DeepCopy(this); }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("location")]
                public string Location { get; set; }

                /// <summary>
                /// Unlike Workspace and HostPool, Kind is a string here, so a JSON object in this
                /// field fails to convert.
                /// </summary>
                [JsonProperty("kind")]
                public string Kind { get; set; }

                [JsonIgnore]
                public string LocationAndId { get => Location + " : " + Id; }

                /// <summary>
                /// Built from Id positions 2, 4 and 8, the same positions App and Desktop use for
                /// their AppGroupId, so an app or desktop whose Id shares those parts gets this
                /// same Guid.
                /// </summary>
                [JsonIgnore]
                public Guid AppGroupId { get => (WVD.GetMd5HashAsGuid(GetPartOfId(Id, 2) + "/" + GetPartOfId(Id, 4) + "/" + GetPartOfId(Id, 8))); }

                /// <summary>
                /// Uses HostPoolArmPath, not Id, at positions 2, 4 and 8, so it matches
                /// HostPool.HostPoolId when the path holds the same parts as the pool's Id. When
                /// Properties is null, null goes to GetPartOfId for all three parts.
                /// </summary>
                [JsonIgnore]
                public Guid HostPoolId { get => (WVD.GetMd5HashAsGuid(GetPartOfId(Properties?.HostPoolArmPath, 2) + "/" + GetPartOfId(Properties?.HostPoolArmPath, 4) + "/" + GetPartOfId(Properties?.HostPoolArmPath, 8))); }

                [JsonProperty("properties")]
                public AppGroupProperties Properties { get; set; }

                public class AppGroupProperties
                {
                    [JsonProperty("hostPoolArmPath")]
                    public string HostPoolArmPath { get; set; }

                    [JsonProperty("workspaceArmPath")]
                    public string WorkspaceArmPath { get; set; }

                    [JsonProperty("description")]
                    public string Description { get; set; }

                    [JsonProperty("friendlyName")]
                    public string FriendlyName { get; set; }

                    /// <summary>
                    /// No converter is attached, so the member order of AppGroupResource fixes the
                    /// numbers written on output (RemoteApp = 0, Desktop = 1).
                    /// </summary>
                    [JsonProperty("applicationGroupType")]
                    public AppGroupResource ApplicationGroupType { get; set; }
                }
            }

            public class App
            {
                public V2.App Clone() { return WVD.DeepCopy(this); }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                /// <summary>
                /// Hashes positions 2, 4 and 8 of the app's own Id, so the Guid matches the owning
                /// AppGroup.AppGroupId when they share those parts.
                /// </summary>
                [JsonIgnore]
                public Guid AppGroupId { get => (WVD.GetMd5HashAsGuid(GetPartOfId(Id, 2) + "/" + GetPartOfId(Id, 4) + "/" + GetPartOfId(Id, 8))); }

                /// <summary>
                /// Returns the second "/"-separated segment of Name. For example "group1/Word"
                /// splits into two parts and gives "Word", and "a/b/c" gives "b". A null or
                /// slash-free Name leaves one part and gives "unknown".
                /// </summary>
                [JsonIgnore]
                public string ShortName { get => ((Name ?? "").Split('/')?.Length > 1) ? Name.Split('/')[1] : "unknown"; }

                [JsonProperty("properties")]
                public AppProperties Properties { get; set; }

                public class AppProperties
                {
                    [JsonProperty("appAlias")]
                    public string AppAlias { get; set; }

                    [JsonProperty("description")]
                    public string Description { get; set; }

                    [JsonProperty("friendlyName")]
                    public string FriendlyName { get; set; }

                    [JsonProperty("filePath")]
                    public string FilePath { get; set; }

                    /// <summary>
                    /// With no converter on this property, the enum is written as its number in
                    /// declaration order (DoNotAllow = 0, Allow = 1, Require = 2).
                    /// </summary>
                    [JsonProperty("commandLineSetting")]
                    public CommandLineSetting CommandLineSetting { get; set; }

                    [JsonProperty("commandLineArguments")]
                    public string CommandLineArguments { get; set; }

                    [JsonProperty("showInPortal")]
                    public bool ShowInPortal { get; set; }

                    [JsonProperty("iconPath")]
                    public string IconPath { get; set; }

                    [JsonProperty("iconIndex")]
                    public long IconIndex { get; set; }

                    [JsonProperty("iconHash")]
                    public string IconHash { get; set; }

                    [JsonProperty("iconContent")]
                    public string IconContent { get; set; }
                }
            }

            public class Desktop
            {
                public V2.Desktop Clone() { return WVD.DeepCopy(this); }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                /// <summary>
                /// Same derivation as App.AppGroupId, so desktops and apps under one group share a
                /// Guid with that AppGroup.
                /// </summary>
                [JsonIgnore]
                public Guid AppGroupId { get => (WVD.GetMd5HashAsGuid(GetPartOfId(Id, 2) + "/" + GetPartOfId(Id, 4) + "/" + GetPartOfId(Id, 8))); }

                [JsonProperty("properties")]
                public DesktopProperties Properties { get; set; }

                public class DesktopProperties
                {
                    [JsonProperty("description")]
                    public string Description { get; set; }

                    [JsonProperty("friendlyName")]
                    public string FriendlyName { get; set; }

                    [JsonProperty("iconHash")]
                    public string IconHash { get; set; }

                    [JsonProperty("iconContent")]
                    public string IconContent { get; set; }
                }
            }

            public class SessionHost
            {
                public V2.SessionHost Clone() { return WVD.DeepCopy(this); }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                /// <summary>
                /// Takes the text after the first "/", e.g. "pool1/host1.corp.local" gives
                /// "host1.corp.local", and returns Name unchanged when it has no "/". A null Name
                /// throws NullReferenceException here and in ShortName.
                /// </summary>
                [JsonIgnore]
                public string Fqdn { get => (Name.Split('/').Length < 2) ? Name : Name.Split('/')[1]; }

                /// <summary>
                /// Uses the same Id positions as HostPool.HostPoolId, which ties a session host to
                /// its pool by Guid.
                /// </summary>
                [JsonIgnore]
                public Guid HostPoolId { get => (WVD.GetMd5HashAsGuid(GetPartOfId(Id, 2) + "/" + GetPartOfId(Id, 4) + "/" + GetPartOfId(Id, 8))); }

                /// <summary>
                /// Adds position 10 to the three pool positions, so two hosts in one pool get
                /// different Guids. UserSession.SessionHostId uses the same four positions.
                /// </summary>
                [JsonIgnore]
                public Guid SessionHostId { get => (WVD.GetMd5HashAsGuid(GetPartOfId(Id, 2) + "/" + GetPartOfId(Id, 4) + "/" + GetPartOfId(Id, 8) + "/" + GetPartOfId(Id, 10))); }

                /// <summary>
                /// Keeps the text before the first ".", e.g. "host1.corp.local" gives "host1"; an
                /// Fqdn without a dot is returned whole.
                /// </summary>
                [JsonIgnore]
                public string ShortName { get => Fqdn.Split('.')[0]; }

                [JsonProperty("properties")]
                public SessionHostProperties Properties { get; set; }

                public class SessionHostProperties
                {
                    [JsonProperty("lastHeartBeat")]
                    public DateTime? LastHeartBeat { get; set; }

                    /// <summary>
                    /// This is the count reported by the service for the host, separate from the
                    /// count HostPool.CalculatedSessionCount computes from loaded sessions.
                    /// </summary>
                    [JsonProperty("sessions")]
                    public long Sessions { get; set; }

                    [JsonProperty("agentVersion")]
                    public string AgentVersion { get; set; }

                    [JsonProperty("allowNewSession")]
                    public bool AllowNewSession { get; set; }

                    [JsonProperty("assignedUser")]
                    public string AssignedUser { get; set; }

                    /// <summary>
                    /// No converter on this property, so on output the status is written by number,
                    /// and reordering SessionHostStatus would change those numbers.
                    /// </summary>
                    [JsonProperty("status")]
                    public SessionHostStatus Status { get; set; }

                    [JsonProperty("statusTimestamp")]
                    public DateTime? StatusTimestamp { get; set; }

                    [JsonProperty("osVersion")]
                    public string OsVersion { get; set; }

                    [JsonProperty("sxSStackVersion")]
                    public string SxSStackVersion { get; set; }

                    [JsonProperty("updateState")]
                    public UpdateState UpdateState { get; set; }

                    [JsonProperty("lastUpdateTime")]
                    public DateTime? LastUpdateTime { get; set; }

                    [JsonProperty("updateErrorMessage")]
                    public string UpdateErrorMessage { get; set; }

                    [JsonProperty("virtualMachineId")]
                    public string VirtualMachineId { get; set; }
                }
            }

            public class UserSession
            {
                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }


                /// <summary>
                /// Hashes positions 2, 4, 8 and 10 of the session Id, matching
                /// SessionHost.SessionHostId for the host that holds this session.
                /// </summary>
                [JsonIgnore]
                public Guid SessionHostId { get => (WVD.GetMd5HashAsGuid(GetPartOfId(Id, 2) + "/" + GetPartOfId(Id, 4) + "/" + GetPartOfId(Id, 8) + "/" + GetPartOfId(Id, 10))); }

                /// <summary>
                /// Drops position 10, so every session in one pool yields that pool's HostPoolId
                /// whatever host it is on.
                /// </summary>
                [JsonIgnore]
                public Guid HostPoolId { get => (WVD.GetMd5HashAsGuid(GetPartOfId(Id, 2) + "/" + GetPartOfId(Id, 4) + "/" + GetPartOfId(Id, 8))); }

                /// <summary>
                /// These three read single Id segments unhashed: position 8 for the pool, 10 for
                /// the host and 12 for the session.
                /// </summary>
                [JsonIgnore]
                public string HostPoolName { get => (GetPartOfId(Id, 8)); }

                [JsonIgnore]
                public string SessionHostName { get => (GetPartOfId(Id, 10)); }

                [JsonIgnore]
                public string SessionId { get => (GetPartOfId(Id, 12)); }

                /// <summary>
                /// Kept only in memory; JsonIgnore keeps it out of both reading and writing, so it
                /// starts false after each deserialization.
                /// </summary>
                [JsonIgnore]
                public bool IsChecked { get; set; }

                [JsonProperty("properties")]
                public UserSessionProperties Properties { get; set; }

                public class UserSessionProperties
                {
                    [JsonProperty("userPrincipalName")]
                    public string UserPrincipalName { get; set; }

                    [JsonProperty("sessionState")]
                    public SessionState SessionState { get; set; }

                    [JsonProperty("applicationType")]
                    public string ApplicationType { get; set; }

                    [JsonProperty("activeDirectoryUserName")]
                    public string ActiveDirectoryUserName { get; set; }

                    /// <summary>
                    /// Not nullable: an absent createTime leaves the default DateTimeOffset value.
                    /// </summary>
                    [JsonProperty("createTime")]
                    public DateTimeOffset CreateTime { get; set; }
                }
            }

            /// <summary>
            /// Only MessageTitle and MessageBody go into the JSON, under those exact capitalised
            /// names; Id is ignored and has to be set by code.
            /// </summary>
            public class UserMessage
            {
                [JsonIgnore]
                public string Id { get; set; }

                [JsonProperty("MessageTitle")]
                public string MessageTitle { get; set; }

                [JsonProperty("MessageBody")]
                public string MessageBody { get; set; }
            }

            /// <summary>
            /// The enums below carry the API's values by name. Where no StringEnumConverter is
            /// attached, output uses their numbers in declaration order, so reordering members
            /// changes what gets written.
            /// </summary>
            public enum AppGroupResource
            {
                RemoteApp,
                Desktop,
            }

            public enum CommandLineSetting
            {
                DoNotAllow,
                Allow,
                Require,
            }

            /// <summary>
            /// Used with StringEnumConverter, so JSON holds these names and a name not listed here
            /// fails to deserialize.
            /// </summary>
            public enum HostPoolType
            {
                Personal,
                Shared,
                Pooled,
                BYODesktop
            }

            public enum PersonalDesktopAssignmentType
            {
                Automatic,
                Direct
            }

            public enum SessionHostLoadBalancingAlgorithm
            {
                BreadthFirst,
                DepthFirst,
                Persistent,
            }

            /// <summary>
            /// Has the most members of these enums; Available is 0, the value a SessionHostStatus
            /// takes by default.
            /// </summary>
            public enum SessionHostStatus
            {
                Available,
                Unavailable,
                Shutdown,
                Disconnected,
                Upgrading,
                UpgradeFailed,
                NoHeartbeat,
                NotJoinedToDomain,
                DomainTrustRelationshipLost,
                NeedsAssistance,
                SxSStackListenerNotReady,
                FSLogixNotHealthy
            }

            /// <summary>
            /// Unknown is the first member and so the default value of a SessionState.
            /// </summary>
            public enum SessionState
            {
                Unknown,
                Active,
                Disconnected,
                Pending,
                LogOff,
                UserProfileDiskMounted,
            }

            public enum UpdateState
            {
                Initial,
                Pending,
                Started,
                Succeeded,
                Failed,
                FailedHostRename
            }
        }

        /// <summary>
        /// Request body for an object lookup, with one array of ids and one array of type names.
        /// </summary>
        public class AadObjectsGetQuery
        {
            [JsonProperty("ids")]
            public string[] Ids { get; set; }

            [JsonProperty("types")]
            public string[] Types { get; set; }
        }

        public partial class AadObjectsResponse
        {
            /// <summary>
            /// OData metadata key; the "@" prefix needs the explicit JsonProperty name because it
            /// cannot appear in a C# identifier.
            /// </summary>
            [JsonProperty("@odata.context")]
            public Uri OdataContext { get; set; }

            /// <summary>
            /// Can hold objects of different kinds in one array, which is why most fields are
            /// optional and OdataType tells them apart.
            /// </summary>
            [JsonProperty("value")]
            public Value[] Values { get; set; }

            public partial class Value
            {
                [JsonProperty("@odata.type")]
                public string OdataType { get; set; }

                /// <summary>
                /// Typed as Guid, so an id that is not a GUID string makes deserialization of the
                /// whole response fail.
                /// </summary>
                [JsonProperty("id")]
                public Guid Id { get; set; }

                [JsonProperty("deletedDateTime")]
                public object DeletedDateTime { get; set; }

                [JsonProperty("classification")]
                public object Classification { get; set; }

                /// <summary>
                /// With NullValueHandling.Ignore, a JSON null leaves this property unset and a null
                /// value is left out when written; fields typed object keep whatever token arrives.
                /// </summary>
                [JsonProperty("createdDateTime", NullValueHandling = NullValueHandling.Ignore)]
                public DateTimeOffset? CreatedDateTime { get; set; }

                [JsonProperty("creationOptions", NullValueHandling = NullValueHandling.Ignore)]
                public object[] CreationOptions { get; set; }

                [JsonProperty("description")]
                public object Description { get; set; }

                [JsonProperty("displayName")]
                public string DisplayName { get; set; }

                [JsonProperty("groupTypes", NullValueHandling = NullValueHandling.Ignore)]
                public object[] GroupTypes { get; set; }

                [JsonProperty("isAssignableToRole")]
                public object IsAssignableToRole { get; set; }

                [JsonProperty("mail")]
                public object Mail { get; set; }

                [JsonProperty("mailEnabled", NullValueHandling = NullValueHandling.Ignore)]
                public bool? MailEnabled { get; set; }

                [JsonProperty("mailNickname", NullValueHandling = NullValueHandling.Ignore)]
                public string MailNickname { get; set; }

                [JsonProperty("onPremisesDomainName")]
                public object OnPremisesDomainName { get; set; }

                [JsonProperty("onPremisesLastSyncDateTime", NullValueHandling = NullValueHandling.Ignore)]
                public DateTimeOffset? OnPremisesLastSyncDateTime { get; set; }

                [JsonProperty("onPremisesNetBiosName")]
                public object OnPremisesNetBiosName { get; set; }

                [JsonProperty("onPremisesSamAccountName")]
                public object OnPremisesSamAccountName { get; set; }

                [JsonProperty("onPremisesSecurityIdentifier", NullValueHandling = NullValueHandling.Ignore)]
                public string OnPremisesSecurityIdentifier { get; set; }

                [JsonProperty("onPremisesSyncEnabled", NullValueHandling = NullValueHandling.Ignore)]
                public bool? OnPremisesSyncEnabled { get; set; }

                [JsonProperty("preferredDataLocation")]
                public object PreferredDataLocation { get; set; }

                [JsonProperty("proxyAddresses", NullValueHandling = NullValueHandling.Ignore)]
                public object[] ProxyAddresses { get; set; }

                [JsonProperty("renewedDateTime", NullValueHandling = NullValueHandling.Ignore)]
                public DateTimeOffset? RenewedDateTime { get; set; }

                [JsonProperty("resourceBehaviorOptions", NullValueHandling = NullValueHandling.Ignore)]
                public object[] ResourceBehaviorOptions { get; set; }

                [JsonProperty("resourceProvisioningOptions", NullValueHandling = NullValueHandling.Ignore)]
                public object[] ResourceProvisioningOptions { get; set; }

                [JsonProperty("securityEnabled", NullValueHandling = NullValueHandling.Ignore)]
                public bool? SecurityEnabled { get; set; }

                [JsonProperty("securityIdentifier", NullValueHandling = NullValueHandling.Ignore)]
                public string SecurityIdentifier { get; set; }

                [JsonProperty("visibility")]
                public object Visibility { get; set; }

                [JsonProperty("onPremisesProvisioningErrors", NullValueHandling = NullValueHandling.Ignore)]
                public object[] OnPremisesProvisioningErrors { get; set; }

                [JsonProperty("businessPhones", NullValueHandling = NullValueHandling.Ignore)]
                public object[] BusinessPhones { get; set; }

                [JsonProperty("givenName")]
                public object GivenName { get; set; }

                [JsonProperty("jobTitle")]
                public object JobTitle { get; set; }

                [JsonProperty("mobilePhone")]
                public object MobilePhone { get; set; }
            }
        }
    }
}
