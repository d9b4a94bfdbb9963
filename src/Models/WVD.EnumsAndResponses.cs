/*
 * Defines the enumerations and JSON response shapes that the WVD partial class works with. The
 * enums cover app group kinds, command line settings, error codes, assignment and load balancing
 * modes, session host status and upgrade state. RdsErrorCode splits its members into blocks that
 * start at explicit thousands, and every member without its own value takes the previous value
 * plus one. The two nested response classes map JSON property names onto C# properties through
 * Json.NET attributes, so their shape follows the JSON rather than C# naming.
 */
using System;
using System.Net.Http;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using System.Security.Authentication;
using System.Net.Http.Headers;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Network.Fluent.Models;
using Microsoft.Azure.Management.Compute.Fluent.VirtualMachine.Definition;
using WVDStarter.Controllers;
using System.Web;
using Microsoft.Azure.Management.Network.Fluent;
using static WVDStarter.Models.AzureAdConnect;
using System.Drawing.Imaging;

namespace WVDStarter.Models
{
#pragma warning disable 0414, 0219, 1591
    public partial class WVD
    {
        /// <summary>
        /// RemoteApp is 0 and Desktop is 1, so an unset field reads as RemoteApp.
        /// </summary>
        public enum AppGroupResource
        {
            RemoteApp,
            Desktop
        }
        /// <summary>
        /// DoNotAllow is 0, Allow 1 and Require 2, so the default value is DoNotAllow.
        /// </summary>
        public enum CommandLineSetting
        {
            DoNotAllow,
            Allow,
            Require
        }
        /// <summary>
        /// Each block restarts at an explicit value, and the members after it count up by one. For
        /// example, UnknownError is 1, CertificateNotFound 12 and MinimumApiVersionNeeded 13.
        /// </summary>
        public enum RdsErrorCode
        {
            DefaultNoRdsError = 0,
            UnknownError,
            Cancelled,
            UnauthorizedAccess,
            NotImplemented,
            MSWaraIsIncorrect,
            DeploymentNotFound,
            DeploymentUriNotWellFormed,
            DeploymentUriNotHttps,
            DeploymentUriNotCorrect,
            ContextDoesNotExist,
            AccessTokenIsNull,
            CertificateNotFound,

            //Extra
            MinimumApiVersionNeeded,

            //tenants
            [System.ComponentModel.Description("Tenant cannot be found.  Not Found.")]
            TenantNotFound = 1000,
            /// <summary>
            /// Counting on from TenantNotFound at 1000, TenantCannotBeCreated is 1001.
            /// </summary>
            TenantCannotBeCreated,
            /// <summary>
            /// TenantNotFound alone carries a Description attribute; reading that attribute from
            /// any other member returns null.
            /// </summary>
            TenantAlreadyExists,
            TenantAadTenantIdNotValid,
            TenantAdfsDomainNotValid,
            TenantListIsEmpty,
            TenantCannotBeRemovedHasSessionHostPools,
            TenantCannotBeRemoved,
            TenantCannotUpdate,
            TenantAadTenantIsNotConsented,
            TenantIncorrectSortField,

            //tenant grous
            TenantGroupIncorrectSortField,
            /// <summary>
            /// TenantGroupNotFound is 1012, one after TenantGroupIncorrectSortField at 1011,
            /// because the comment labels inside the enum do not reset numbering.
            /// </summary>
            TenantGroupNotFound,
            TenantGroupCannotBeCreated,
            TenantGroupAlreadyExists,
            TenantGroupCannotBeRemoved,
            TenantGroupCannotBeUpdate,

            //tenant
            SubscriptionIdNotGuid,
            /// <summary>
            /// LogAnalyticsWorkspaceIdNotGuid is 1018, and the tenant run ends with
            /// TenantCreationWithServicePrincipalsNotSupported at 1020.
            /// </summary>
            LogAnalyticsWorkspaceIdNotGuid,
            LogAnalyticsMustSpecifyBothWorkspaceIdAndKey,
            TenantCreationWithServicePrincipalsNotSupported,

            //host pools
            HostPoolNotFound = 2000,
            /// <summary>
            /// HostPoolCannotBeCreated is 2001.
            /// </summary>
            HostPoolCannotBeCreated,
            HostPoolAlreadyExists,
            HostPoolListIsEmpty,
            HostPoolCannotBeRemovedHasSessionHosts,
            HostPoolCannotBeRemovedHasApplicationGroups,
            HostPoolCannotBeRemoved,
            HostPoolCannotBeUpdated,
            HostPoolRingUpdateNotAdmin,
            HostPoolValidationEnvUpdateNotAdmin,

            //start menu
            StartMenuAppListIsEmpty,
            /// <summary>
            /// The start menu members stay in the host pool block, so
            /// StartMenuAppListIsNotAvailable is 2011.
            /// </summary>
            StartMenuAppListIsNotAvailable,
            StartMenuAppListTooManyForAlias,
            StartMenuAppListNoMatchingAppForAlias,

            /// <summary>
            /// UserPrincipalNamesIsEmpty follows StartMenuAppListNoMatchingAppForAlias at 2013, so
            /// it is 2014.
            /// </summary>
            UserPrincipalNamesIsEmpty,

            //more session hosts
            HostPoolNoSessionHosts,
            /// <summary>
            /// HostPoolIncorrectFormatCustomRdpProperties is 2016, and the block runs to
            /// UnsupportedUpdateForHostPoolType at 2031.
            /// </summary>
            HostPoolIncorrectFormatCustomRdpProperties,
            HostPoolActiveSessionLimitMinNotValid,
            HostPoolBrokerActionConnectionNotValid,
            HostPoolClientDeviceRedirectionOptionsNotValid,
            HostPoolClientDeviceRedirectionOptionsHexValueNotValid,
            HostPoolDisconnectedSessionLimitNotValid,
            HostPoolEncryptionLevelNotValid,
            HostPoolIdleSessionLimitNotValid,
            HostPoolMaxRedirectionMonitorsNotValid,
            HostPoolSecurityLayerNotValid,
            HostPoolMaxUserProfileDiskGB,
            HostPoolIncorrectSortField,
            MaxSessionLimitCannotBeChangedForPersonalDesktopHostPool,
            LoadBalancerCannotBeChangedForPersonalDesktoptHostPool,
            UnsupportedCombinationOfLoadBalancerAndPoolType,
            UnsupportedUpdateForHostPoolType,

            //tokens
            TokenCountIsZero = 3000,
            /// <summary>
            /// TokenOutOfRange is 3001, and this block ends with
            /// SigningCertExpiresBeforeExpirationUTCTime at 3007.
            /// </summary>
            TokenOutOfRange,
            TokenExistsForHostPool,
            TokenDoesNotExist,
            TokenUnableToCreate,
            ExpirationUTCTimeOnObjectPrecedesCurrentTime,
            ExpirationUTCTimeIsMoreThan60DaysFromNow,
            SigningCertExpiresBeforeExpirationUTCTime,

            //activities
            ActivitiesNotFound = 4000,
            /// <summary>
            /// ActivitiesNotValid is 4001, and DiagnosticsIncorrectSortField closes the block at
            /// 4004.
            /// </summary>
            ActivitiesNotValid,
            ActivityIdNotFound,
            ActivityIdNotValid,
            DiagnosticsIncorrectSortField,

            //session hosts management
            SessionHostListIsEmpty = 5000,
            /// <summary>
            /// SessionHostNotFound is 5001, and the block runs to SessionNotFound at 5024. A member
            /// inserted here shifts every later value in it, so any number already stored or sent
            /// would map to a different name.
            /// </summary>
            SessionHostNotFound,
            SessionHostMaxSessionZero,
            SessionHostCannotBeRemoved,
            SessionHostNotActive,
            SessionHostCannotBeUpdated,
            SessionHostIsWindows10Client,
            SessionHostUnreachable,
            SessionHostUserSessionsExist,
            SessionHostFailedToSendMessage,
            SessionHostFailedToSendMessageUnreachable,
            SessionHostFailedToSendMessageSessionHostNotExist,
            SessionHostFailedToSendMessageSessionIdNotExist,
            SessionHostDisconnectUnreachable,
            SessionHostDisconnectSessionHostFailed,
            SessionHostDisconnectSessionHostNotExist,
            SessionHostDisconnectSessionIdNotExist,
            SessionHostLogoffUnreachable,
            SessionHostLogoffSessionHostFailed,
            SessionHostLogoffSessionHostNotExist,
            SessionHostLogoffSessionIdNotExist,
            SessionHostIncorrectSortField,
            SessionHostManagementOperationFailure,
            OperationFailedTimeout,
            SessionNotFound,

            //app groups
            AppGroupNotFound = 6000,
            /// <summary>
            /// AppGroupIdNotFound is 6001.
            /// </summary>
            AppGroupIdNotFound,
            AppGroupListNotFound,
            AppGroupCannotBeCreated,
            AppGroupCannotBeCreatedForPersonalDesktopHostPool,
            AppGroupCannotBeRemoved,
            AppGroupCannotBeUpdated,
            AppGroupAlreadyExists,
            AppGroupIsDesktop,
            AppGroupNotValid,

            /// <summary>
            /// PublishedItemsExist follows AppGroupNotValid at 6009, so it is 6010. The remote app
            /// and UPN members continue the same run up to StartMenuAppNotFoundForGivenAlias at
            /// 6041.
            /// </summary>
            PublishedItemsExist,
            PublishedItemsCannotBeFound,
            PublishedItemCountIsZero,
            PublishedItemCannotBeRemoved,
            PublishedItemCannotBeUpdated,
            PublishedItemCannotBeCreated,
            RemoteAppFilePathDoesNotExistOnSessionHost,
            RemoteAppCannotFindIconPathOnSessionHost,
            RemoteAppIconIndexIconPathNotExist,
            RemoteAppCommandLineSettingIsNotValid,
            RemoteAppNoSessionHostsAvailable,
            RemoteAppAlreadyExists,
            RemoteAppNotFound,
            RemoteAppCannotBeFound,
            RemoteAppCannotBeCreated,
            RemoteAppCannotBeUpdated,
            RemoteAppCannotBeRemoved,
            RemoteAppIncorrectSortField,
            DesktopAppGroupAlreadyExists,
            RemoteAppInvalidFilePath,
            RemoteAppInvalidIconPath,
            UpnNotInAad,
            UpnDoesNotMatchAdfsDomin,
            UpnAlreadyHasDesktopRights,
            UpnAlreadyHasRemoteAppAssignment,
            UpnIsNotAssignedToAppGroup,
            AppGroupUserIncorrectSortField,
            StartMenuAppIncorrectSortField,
            DesktopDoesNotExist,
            ApplicationGroupIncorrectSortField,
            RemoteAppNotAllowedOnDesktopAppGroup,

            StartMenuAppNotFoundForGivenAlias,



            //names
            NameNotValidLength = 7000,
            /// <summary>
            /// NameNotValidCharacters is 7001, and IconPathNotValidWhiteSpace ends the block at
            /// 7011.
            /// </summary>
            NameNotValidCharacters,
            NameNotValidWhiteSpace,
            FriendlyNameNotValidLength,
            FriendlyNameNotValidWhiteSpace,

            DescriptionNameNotValidLength,
            DescriptionNotValidWhiteSpace,

            ContextNotFound,

            MustSpecifyDeploymentScope,

            NameDoesNotMatchObject,

            FilePathNotValidWhiteSpace,
            IconPathNotValidWhiteSpace,

            //security
            InvalidAuthorizationRoleScope = 8000,
            /// <summary>
            /// UserNotFound is 8001, and AADInternalServerError closes the block at 8013.
            /// </summary>
            UserNotFound,
            RoleNotFound,
            RoleAssignmentFailed,
            RoleRemovalFailed,

            UserNotFoundInAAD,
            GroupNotFound,
            GroupNotFoundInAAD,
            TenantConsentRequired,
            TenantNewConsentRequired,
            AADParameterCausesBadRequest, // AAD Graph API return 400 error that is caused by invalid UPN format.
            AADTenantDisabled, // Azure Active Directory tenant disabled or deleted.
            RequestThrottled,
            AADInternalServerError,

            /// <summary>
            /// This block holds the single value 9000.
            /// </summary>
            InvalidLogsConfiguration = 9000,

            /// <summary>
            /// WorkspaceNotFound is 10000 and WorkspaceCannotBeUpdated is 10001; C# allows the
            /// trailing comma after the last member.
            /// </summary>
            WorkspaceNotFound = 10000,
            WorkspaceCannotBeUpdated,
        }
        /// <summary>
        /// The values are set explicitly, so declaration order does not matter: Direct is 2 and
        /// Automatic 1. A default-initialized value is 0, which has no name here.
        /// </summary>
        public enum SessionHostAssignmentType
        {
            Direct = 2,
            Automatic = 1
        }
        /// <summary>
        /// BreadthFirst is 0, DepthFirst 1 and Persistent 2, so an unset value reads as
        /// BreadthFirst.
        /// </summary>
        public enum SessionHostLoadBalancingAlgorithm
        {
            BreadthFirst,
            DepthFirst,
            Persistent
        }
        /// <summary>
        /// The implicit values run from Available at 0 to NeedsAssistance at 10, so a
        /// default-initialized status reads as Available.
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
            SxSStackListenerNotReady,
            NeedsAssistance
        }
        /// <summary>
        /// Initial is pinned to 0 so a new value starts there; the rest follow from Pending at 1 to
        /// Failed at 4.
        /// </summary>
        public enum UpgradeState
        {
            /// <summary>
            /// The session host is not being upgraded
            /// </summary>
            Initial = 0,

            /// <summary>
            /// The upgrade request has been accepted
            /// </summary>
            Pending,

            /// <summary>
            /// The session host is being upgraded
            /// </summary>
            Started,

            /// <summary>
            /// The session host has been upgraded successfully
            /// </summary>
            Succeeded,

            /// <summary>
            /// The upgrade to the session host has failed
            /// </summary>
            Failed,
        }

        public partial class AadObjectsResponse
        {
            public partial class Value
            {
                /// <summary>
                /// These are typed as object so any JSON token can be held without a conversion
                /// error. Json.NET stores a string or number as its CLR value and a nested object
                /// as a JObject.
                /// </summary>
                [JsonProperty("officeLocation")]
                public object OfficeLocation { get; set; }

                [JsonProperty("preferredLanguage")]
                public object PreferredLanguage { get; set; }

                [JsonProperty("surname")]
                public object Surname { get; set; }

                /// <summary>
                /// With NullValueHandling.Ignore, a JSON null leaves UserPrincipalName unchanged
                /// when reading and is left out when writing.
                /// </summary>
                [JsonProperty("userPrincipalName", NullValueHandling = NullValueHandling.Ignore)]
                public string UserPrincipalName { get; set; }
            }
        }
        /// <summary>
        /// Maps a token endpoint response onto typed properties, with the snake_case JSON names
        /// bound by the JsonProperty attributes.
        /// </summary>
        public class AccessToken
        {
            [JsonProperty("token_type")]
            public string TokenType { get; set; }

            /// <summary>
            /// Json.NET fills these long properties from bare numbers and from numeric strings such
            /// as "3599"; a non-numeric string fails deserialization.
            /// </summary>
            [JsonProperty("expires_in")]
            public long ExpiresIn { get; set; }

            [JsonProperty("ext_expires_in")]
            public long ExtExpiresIn { get; set; }

            [JsonProperty("expires_on")]
            public long ExpiresOn { get; set; }

            [JsonProperty("not_before")]
            public long NotBefore { get; set; }

            /// <summary>
            /// Json.NET converts the resource string into a Uri while reading.
            /// </summary>
            [JsonProperty("resource")]
            public Uri Resource { get; set; }

            [JsonProperty("access_token")]
            public string Token { get; set; }
        }

    }
#pragma warning restore 0414, 0219, 1591
}
