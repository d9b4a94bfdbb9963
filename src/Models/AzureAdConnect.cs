/*
 * Reads users and groups from the directory Graph API with an application token and keeps them in
 * two in-memory lists whose entries count as missing after two hours. GetCurrentUsersObject builds
 * a user, including its group ids, from the signed-in identity's claims; AuthorizeUserAttribute
 * relies on it. GetAadUserObject and GetAadGroupObject look in the cache first and fall back to
 * Graph queries. Each query builds a fresh ActiveDirectoryClient whose token provider is
 * GetTokenForApplication. Graph calls block on .Result and turn failures into null or an empty
 * list rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Configuration;
using System.Security.Claims;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;

// https://code.msdn.microsoft.com/SAMPLE-Getting-started-a54864af
// https://github.com/azure-ad-samples/active-directory-graph-getstarted-dotnet
// Azure Active Directory Graph API
// https://docs.microsoft.com/en-us/previous-versions/azure/ad/graph/howto/azure-ad-graph-api-directory-schema-extensions

namespace WVDStarter.Models
{

    /// <summary>
    /// Static facade over the directory Graph API with process-wide user and group caches; every
    /// static field is shared by all requests, and the cache lists are locked while read or
    /// written.
    /// </summary>
    public class AzureAdConnect
    {
        /// <summary>
        /// Shared by the whole process, so it holds whichever user's token
        /// GetTokenForApplicationImpersonated fetched last.
        /// </summary>
        static AuthenticationResult _appAuthenticationImpersonated;

        /// <summary>
        /// Shared application token, reused by every Graph client until it comes within 15 minutes
        /// of expiry.
        /// </summary>
        static AuthenticationResult _appAuthentication;
        // The Client ID is used by the application to uniquely identify itself to Azure AD.
        static readonly string ClientId = ConfigurationManager.AppSettings["ida:ClientId"];

        // The App Key is a credential used by the application to authenticate to Azure AD.
        static readonly string AppKey = ConfigurationManager.AppSettings["ida:ClientSecret"];

        // AadInstance is the Azure AD login instance, the tenant ID is appended to it
        static readonly string AadInstance = ConfigurationManager.AppSettings["ida:AADInstance"];

        /// <summary>
        /// Host root for Graph requests, and the resource asked for by the impersonated token.
        /// </summary>
        static readonly string GraphResourceId = "https://graph.windows.net";

        // TenantId is the tenant ID (e.g. contoso.onmicrosoft.com, or 'common' for multi-tenant)
        static readonly string TenantId = ConfigurationManager.AppSettings["ida:TenantId"];

        /// <summary>
        /// Combined with TenantId below, a relative tenant such as "t.example" resolves to
        /// "/t.example" under this host; that is the root every client here is given.
        /// </summary>
        static readonly Uri ServicePointUri = new Uri(GraphResourceId);

        // To learn more about Graph security permissions, please read https://msdn.microsoft.com/en-us/library/azure/ad/graph/howto/azure-ad-graph-api-permission-scopes`
        static readonly Uri ServiceRoot = new Uri(ServicePointUri, TenantId);

        /// <summary>
        /// GetFromCache treats entries older than this as missing: an entry written at 08:00 is
        /// ignored from just after 10:00.
        /// </summary>
        const int CacheSettingsInvalidAfterHours = 2;

        const int CacheSettingsAutoUpdateEntriesAfterHours = 10;

        const string MicrosoftLync = "00000004-0000-0ff1-ce00-000000000000";
        const string MicrosoftOffice365Portal = "00000006-0000-0ff1-ce00-000000000000";
        const string MicrosoftSharePoint = "00000003-0000-0ff1-ce00-000000000000";
        const string MicrosoftAzureWorkflow = "00000005-0000-0000-c000-000000000000";
        const string MicrosoftAzureAnalysisServices = "00000009-0000-0000-c000-000000000000";
        const string MicrosoftExchange = "00000002-0000-0ff1-ce00-000000000000";
        const string MicrosoftExchangeOnlineProtection = "00000007-0000-0ff1-ce00-000000000000";
        /// <summary>
        /// Resource id passed to AcquireTokenAsync in GetTokenForApplication.
        /// </summary>
        const string MicrosoftAzureActiveDirectory = "00000002-0000-0000-c000-000000000000";

        /// <summary>
        /// Process-wide user cache, locked on the list itself. It stores instances, not copies, so
        /// changing a returned AadUser changes the cached one.
        /// </summary>
        static private List<AadUser> _localCacheAadUsers = new List<AadUser>();

        /// <summary>
        /// Process-wide group cache with the same locking, expiry and by-reference rules as the
        /// user cache.
        /// </summary>
        static private List<AadGroup> _localCacheAadGroups = new List<AadGroup>();

        /// <summary>
        /// Empties the group cache under its lock; the returned log is always empty.
        /// </summary>
        public static string DeleteGroupCacheEntries()
        {
            string log = "";
            lock (_localCacheAadGroups)
                _localCacheAadGroups.Clear();
            return log;
        }

        public static string DeleteUserCacheEntries()
        {
            string log = "";
            return log;
        }




        /// <summary>
        /// Never returns null. On any exception, such as a null identity or a missing
        /// objectidentifier claim, the error is traced and the partly filled user is returned
        /// without being cached.
        /// </summary>
        public static AadUser GetCurrentUsersObject(ClaimsIdentity claimIdentity)
        {
            System.Diagnostics.Trace.TraceInformation(Tools.GetCurrentMethod() + " - Starts with claim. Is claim empty: " + (claimIdentity == null));

            AadUser aadUser = new AadUser();
            try
            {
                // Claim types are matched by substring, so any type containing "objectidentifier"
                // counts. A value that does not parse leaves Guid.Empty as the Id.
                var guidClaim = claimIdentity.Claims.FirstOrDefault(x => x.Type.Contains("objectidentifier"));
                Guid.TryParse(guidClaim.Value, out var guid);
                aadUser.Id = guid;

                Claim mailClaim = claimIdentity.Claims.FirstOrDefault(x => x.Type.Contains("claims/emailaddress"));
                aadUser.Email = mailClaim == null ? "" : mailClaim.Value;

                Claim givenNameClaim = claimIdentity.Claims.FirstOrDefault(x => x.Type.Contains("claims/givenname"));
                aadUser.GivenName = givenNameClaim == null ? "" : givenNameClaim.Value;

                Claim surnameClaim = claimIdentity.Claims.FirstOrDefault(x => x.Type.Contains("claims/surname"));
                aadUser.SurName = surnameClaim == null ? "" : surnameClaim.Value;

                aadUser.Upn = GetRealUpnFromUpnString(claimIdentity.Name);

                Claim nameClaim = claimIdentity.Claims.FirstOrDefault(x => x.Type == "name");
                aadUser.DisplayName = nameClaim == null ? "" : nameClaim.Value;

                // Each "groups" claim adds one id, and a value that is not a GUID is added as
                // Guid.Empty rather than skipped.
                var groupClaims = claimIdentity.Claims.Where(x => x.Type == "groups");

                foreach (var groupClaim in groupClaims)
                {
                    Guid.TryParse(groupClaim.Value, out guid);
                    aadUser.AadGroups.Add(guid);
                }

                if (string.IsNullOrEmpty(aadUser.Email))
                    aadUser.Email = aadUser.Upn;

                System.Diagnostics.Trace.TraceInformation(Tools.GetCurrentMethod() + " - GetCurrentUsersObject finished: " + aadUser.DisplayName + " with UPN " + aadUser.Upn);

                // Each call overwrites the cached entry for this Id and restarts its two-hour
                // window.
                aadUser.SetToCache();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(Tools.GetCurrentMethod() + " - " + ex.Message + "\n" + ex.StackTrace);
            }

            return aadUser;
        }

        /// <summary>
        /// Record carrying data-annotation mapping; its group ids live in the unmapped AadGroups
        /// list and are persisted through the AadGroupsJson string.
        /// </summary>
        public class AadUser
        {
            [Key]
            public Guid Id { get; set; }

            [StringLength(256)]
            public string Upn { get; set; }

            /// <summary>
            /// Sometimes Upn truncates an email name (special chars duplicates), for display Email should be used
            /// </summary>
            [StringLength(256)]
            public string Email { get; set; }

            public string DisplayName { get; set; }

            public string GivenName { get; set; }

            public string SurName { get; set; }

            /// <summary>
            /// Stamped by SetToCache and compared by GetFromCache against the two-hour limit.
            /// </summary>
            public DateTime LastWriteUtc { get; set; }

            [NotMapped]
            public List<Guid> AadGroups { get; private set; }
            /// <summary>
            /// JSON form of AadGroups for storage. Null, empty or malformed input becomes an empty
            /// list instead of throwing.
            /// </summary>
            public string AadGroupsJson
            {
                get => JsonConvert.SerializeObject(AadGroups);
                set
                {
                    try
                    {
                        AadGroups = string.IsNullOrEmpty(value) ? new List<Guid>() : JsonConvert.DeserializeObject<List<Guid>>(value);
                    }
                    catch
                    {
                        AadGroups = new List<Guid>();
                    }
                }
            }

            public AadUser()
            {
                AadGroups = new List<Guid>();
            }

            /// <summary>
            /// Ignores this instance and searches the shared list by id. Returns null for an
            /// unknown or expired entry, otherwise the stored instance itself.
            /// </summary>
            public AadUser GetFromCache(Guid id)
            {
                lock (_localCacheAadUsers)
                {
                    int index = _localCacheAadUsers.FindIndex(l => l.Id == id);
                    if (index < 0 || _localCacheAadUsers[index].LastWriteUtc.AddHours(CacheSettingsInvalidAfterHours) < DateTime.UtcNow)
                        return null;

                    return _localCacheAadUsers[index];
                }
            }

            /// <summary>
            /// Stamps the time before taking the lock and replaces any entry with the same Id, so
            /// repeated calls never add a second entry for one user.
            /// </summary>
            public void SetToCache(AadUser aadUser)
            {
                aadUser.LastWriteUtc = DateTime.UtcNow;

                lock (_localCacheAadUsers)
                {
                    int index = _localCacheAadUsers.FindIndex(l => l.Id == aadUser.Id);
                    if (index < 0)
                        _localCacheAadUsers.Add(aadUser);
                    else
                        _localCacheAadUsers[index] = aadUser;
                }
            }

            public void SetToCache()
            {
                this.SetToCache(this);
            }

            public void UpdateCache()
            {
                this.UpdateCache(false); // can be set if background syncs are not reliable
            }

            public void UpdateCache(bool force)
            {
            }

            /// <summary>
            /// Linear scan of the claim-derived ids. A user built by GetAadUserObject has an empty
            /// list and so matches no group.
            /// </summary>
            public bool IsUserInGroup(Guid id)
            {
                return AadGroups.Where(x => x == id).Count() > 0;
            }

            /// <summary>
            /// Null, empty or non-GUID ids make Guid.Parse throw and yield false, so a bad entry
            /// simply fails to match.
            /// </summary>
            public bool IsUserInGroup(string id)
            {
                try
                {
                    return IsUserInGroup(Guid.Parse(id));
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Null gives null; any other value goes to the cache-first lookup.
        /// </summary>
        public static AadUser GetAadUserObject(Guid? targetGuid)
        {
            if (targetGuid == null)
                return null;
            else
                return GetAadUserObject((Guid)targetGuid);
        }

        public static AadUser GetAadUserObject(Guid targetGuid)
        {
            return GetAadUserObject(targetGuid, false);
        }

        /// <summary>
        /// Cache first unless ignoreCache; on a miss it reads the user from the directory and
        /// caches the result.
        /// </summary>
        public static AadUser GetAadUserObject(Guid targetGuid, bool ignoreCache)
        {
            // With ignoreCache the read is skipped, but the fresh result is still written back and
            // replaces any cached entry for this Id.
            AadUser aadUser = ignoreCache ? null : new AadUser().GetFromCache(targetGuid);

            if (aadUser == null)
            {
                // A Graph failure and an unknown user both arrive here as null.
                IUser iUser = GetUserObject(targetGuid);

                if (iUser == null) return null; // can not read one from cache or Aad

                aadUser = new AadUser();
                aadUser.Id = targetGuid;
                // The UPN is rewritten for external and live.com forms, and Email falls back
                // through other mails to the UPN.
                aadUser.Upn = GetRealUpnFromUpnString(iUser.UserPrincipalName);
                aadUser.Email = GetMailFromiUserObject(iUser);
                aadUser.DisplayName = iUser.DisplayName;
                aadUser.GivenName = iUser.GivenName;
                aadUser.SurName = iUser.Surname;

                // The cached object carries no group ids, so a claim-built entry for the same Id
                // is replaced by one without groups.
                aadUser.SetToCache();
            }
            return aadUser;
        }

        /// <summary>
        /// Picks Mail, then the first OtherMails entry, then the UPN; a null user gives null.
        /// </summary>
        static string GetMailFromiUserObject(IUser iUser)
        {
            string retString = iUser?.Mail;

            if (string.IsNullOrEmpty(retString) && iUser != null && iUser.OtherMails.Count>0)
                retString = iUser.OtherMails[0];

            if (string.IsNullOrEmpty(retString))
                retString = iUser?.UserPrincipalName;

            return retString;
        }

        /// <summary>
        /// Only the two known forms are changed; any other UPN comes back unchanged, and a null one
        /// throws on Contains.
        /// </summary>
        static string GetRealUpnFromUpnString(string upn)
        {
            string ret = upn;

            // Get real Upn for EXT user
            if (ret.Contains("#EXT#"))
            {
                ret = ret.Split('#')[0];
                // the last '_' stands for the real @; the local part may hold '_' of its own
                int at = ret.LastIndexOf('_');
                if (at >= 0)
                    ret = ret.Substring(0, at) + "@" + ret.Substring(at + 1);
            }

            // Get real Upn for outlook.com,hotmail.com,live.com user
            if (ret.Contains("live.com#"))
            {
                ret = ret.Split('#')[1];
            }

            return ret;
        }

        /// <summary>
        /// Looks up one user by object id through a new client. Every exception is swallowed, so a
        /// Graph error and an unknown id both give null.
        /// </summary>
        public static IUser GetUserObject(Guid targetGuid)
        {
            IUser retIUser = null;

            // An AD Graph client instance using an async "TokenProvider" function as an argument.
            var adClient = new ActiveDirectoryClient(ServiceRoot,
                    async () => await GetTokenForApplication());

            try
            {
                // Blocks the calling thread on the async query via .Result.
                retIUser = adClient.Users
                                .Where(u => u.ObjectId == targetGuid.ToString())
                                .ExecuteSingleAsync().Result;
            }
            catch { }

            return retIUser;
        }


        /// <summary>
        /// Exact match on Mail only. Just the first result page is returned, and any error gives an
        /// empty list.
        /// </summary>
        public static List<IUser> GetUserObjectsByMail(string mailAdress)
        {
            List<IUser> retList = new List<IUser>();

            // An AD Graph client instance using an async "TokenProvider" function as an argument.
            var adClient = new ActiveDirectoryClient(ServiceRoot,
                    async () => await GetTokenForApplication());

            try
            {
                retList = adClient.Users
                                .Where(u => u.Mail == mailAdress)
                                .ExecuteAsync().Result
                                .CurrentPage.ToList();
            }
            catch { }

            return retList;
        }



        /// <summary>
        /// Group record mirroring AadUser: member ids sit in the unmapped AadUsers list and are
        /// persisted through the AadUsersJson string.
        /// </summary>
        public class AadGroup
        {
            [Key]
            public Guid Id { get; set; }

            [StringLength(128)]
            public string GivenName { get; set; }

            public DateTime LastWriteUtc { get; set; }

            [NotMapped]
            public List<Guid> AadUsers { get; private set; }
            /// <summary>
            /// Null, empty or malformed JSON becomes an empty member list instead of throwing.
            /// </summary>
            public string AadUsersJson
            {
                get => JsonConvert.SerializeObject(AadUsers);
                set
                {
                    try
                    {
                        AadUsers = string.IsNullOrEmpty(value) ? new List<Guid>() : JsonConvert.DeserializeObject<List<Guid>>(value);
                    }
                    catch
                    {
                        AadUsers = new List<Guid>();
                    }
                }
            }

            public AadGroup()
            {
                AadUsers = new List<Guid>();
            }

            /// <summary>
            /// Same expiry and by-reference behavior as AadUser.GetFromCache, over the group list.
            /// </summary>
            public AadGroup GetFromCache(Guid id)
            {
                lock (_localCacheAadGroups)
                {
                    int index = _localCacheAadGroups.FindIndex(l => l.Id == id);
                    if (index < 0 || _localCacheAadGroups[index].LastWriteUtc.AddHours(CacheSettingsInvalidAfterHours) < DateTime.UtcNow)
                        return null;

                    return _localCacheAadGroups[index];
                }
            }

            /// <summary>
            /// Replaces or adds by Id under the group-cache lock, stamping LastWriteUtc first.
            /// </summary>
            public void SetToCache(AadGroup aadGroup)
            {
                aadGroup.LastWriteUtc = DateTime.UtcNow;

                lock (_localCacheAadGroups)
                {
                    int index = _localCacheAadGroups.FindIndex(l => l.Id == aadGroup.Id);
                    if (index < 0)
                        _localCacheAadGroups.Add(aadGroup);
                    else
                        _localCacheAadGroups[index] = aadGroup;
                }
            }

            public void SetToCache()
            {
                this.SetToCache(this);
            }

            public void UpdateCache()
            {
                this.UpdateCache(false); // can be set if background syncs are not reliable
            }

            public void UpdateCache(bool force)
            {
            }
        }
        /// <summary>
        /// Null gives null; any other value goes to the cache-first lookup.
        /// </summary>
        public static AadGroup GetAadGroupObject(Guid? targetGuid)
        {
            if (targetGuid == null)
                return null;
            else
                return GetAadGroupObject((Guid)targetGuid);
        }
        public static AadGroup GetAadGroupObject(Guid targetGuid)
        {
            return GetAadGroupObject(targetGuid, false);
        }

        /// <summary>
        /// Cache first unless ignoreCache. On a miss it fetches the group's name and then its
        /// members before caching, so AadUsers holds only enabled direct members.
        /// </summary>
        public static AadGroup GetAadGroupObject(Guid targetGuid, bool ignoreCache)
        {
            AadGroup aadGroup = ignoreCache ? null : new AadGroup().GetFromCache(targetGuid);

            if (aadGroup == null)
            {
                IGroup iGroup = GetGroupObject(targetGuid);

                if (iGroup == null) return null; // can not read one from cache or Aad

                aadGroup = new AadGroup();
                aadGroup.Id = targetGuid;
                aadGroup.GivenName = iGroup.DisplayName;

                // A failed member read is not cached as the group's membership.
                var groupMembers = GetGroupMembers(targetGuid);
                if (groupMembers == null) return null;

                // Only member ids are kept; the names and mails GetGroupMembers filled in are
                // dropped.
                foreach (var aadUser in groupMembers)
                {
                    aadGroup.AadUsers.Add(aadUser.Id);
                }

                aadGroup.SetToCache();
            }
            return aadGroup;
        }

        /// <summary>
        /// Reads a single group by object id with its members expanded in the query; any error
        /// gives null.
        /// </summary>
        public static IGroup GetGroupObject(Guid groupId)
        {
            IGroup retIGroup = null;

            // An ADClient instance using an async "TokenProvider" function as an argument.
            var adClient = new ActiveDirectoryClient(ServiceRoot,
                    async () => await GetTokenForApplication());

            try
            {
                retIGroup = adClient.Groups
                    .Where(g => g.ObjectId == groupId.ToString())
                    .Expand(g => g.Members)
                    .ExecuteSingleAsync().Result;
            }
            catch { }

            return retIGroup;
        }

        /// <summary>
        /// Returns a list of enabled users, which are direct members of the specified group
        /// </summary>
        /// <param name="groupId">Object id of the group</param>
        /// <returns>List of users, or null when reading the members fails</returns>
        static List<AadUser> GetGroupMembers(Guid groupId)
        {
            List<AadUser> retAadGroupMember = new List<AadUser>();

            // An AD Graph client instance using an async "TokenProvider" function as an argument.
            var adClient = new ActiveDirectoryClient(ServiceRoot,
                     async () => await GetTokenForApplication());

            try
            {
                // Members are read page by page from the group's Members collection.
                var groupFetcher = adClient.Groups.GetByObjectId(groupId.ToString());
                var groupMembers = groupFetcher.Members.ExecuteAsync().Result;

                // The first pass uses the page already fetched, and later passes block on
                // GetNextPageAsync. The loop ends when MorePagesAvailable is false.
                bool firstPass = true;
                do
                {
                    if (!firstPass)
                    {
                        groupMembers = groupMembers.GetNextPageAsync().Result;
                    }
                    firstPass = false;

                    var currentPage = groupMembers.CurrentPage.ToList();

                    foreach (IDirectoryObject directoryObject in currentPage)
                    {
                        // Costs one extra Graph read per member. An ObjectId that is not a GUID
                        // makes Guid.Parse throw, which ends the whole call with null.
                        var iUser = GetUserObject(Guid.Parse(directoryObject.ObjectId)); // Get user object to read account enabled

                        // Members whose user lookup returns null, or whose AccountEnabled is not
                        // true, are left out.
                        if (iUser != null)
                            if (iUser.AccountEnabled == true) // Only activated (not disabled) users
                            {
                                // Upn and Email are copied as stored, without the #EXT# rewrite or
                                // mail fallbacks that GetAadUserObject applies.
                                AadUser aadUser = new AadUser()
                                {
                                    Id = Guid.Parse(directoryObject.ObjectId),
                                    DisplayName = iUser?.DisplayName,
                                    GivenName = iUser?.GivenName,
                                    Upn = iUser.UserPrincipalName,
                                    SurName = iUser?.Surname,
                                    Email = iUser?.Mail,
                                };
                                retAadGroupMember.Add(aadUser);
                            }
                    }
                    groupMembers.GetNextPageAsync();

                } while (groupMembers.MorePagesAvailable);

            }
            catch { return null; } // a partial list would pass for the whole membership

            return retAadGroupMember;
        }


        /// <summary>
        /// Filters on the server by surname prefix and enabled accounts, first page only. It then
        /// keeps users whose mail ends with limitByMailExtension, compared case-insensitively.
        /// </summary>
        public static List<IUser> SearchUserObjectsLimited(string sureName, string limitByMailExtension)
        {
            List<IUser> retList = new List<IUser>();

            // An AD Graph client instance using an async "TokenProvider" function as an argument.
            var adClient = new ActiveDirectoryClient(ServiceRoot,
                    async () => await GetTokenForApplication());

            try
            {
                retList = adClient.Users
                                .Where(u => u.Surname.StartsWith(sureName) && u.AccountEnabled == true)
                                .ExecuteAsync().Result
                                .CurrentPage.ToList();
            }
            catch { }

            return retList.Where(e => e.Mail != null && e.Mail.EndsWith(limitByMailExtension, StringComparison.InvariantCultureIgnoreCase) || limitByMailExtension == "*").ToList();
        }

        /// <summary>
        /// Same search with no mail restriction.
        /// </summary>
        public static List<IUser> SearchUserObjectsLimited(string name)
        {
            return SearchUserObjectsLimited(name, "*");
        }


        /// <summary>
        /// Returns the shared app token unless it is missing or expires within 15 minutes. A token
        /// ending at 10:10 is reused at 09:55 and renewed from just after.
        /// </summary>
        private static async Task<string> GetTokenForApplication()
        {
            if (_appAuthentication == null || _appAuthentication.ExpiresOn < DateTime.UtcNow.AddMinutes(15))
            {
                // The ADAL token cache is keyed by the signed-in user's nameidentifier when one
                // exists, otherwise by the configured client id. The credential itself is always
                // the app's ClientId and AppKey.
                string clientId = ClientId;

                // Use the users claims for a new token
                if (System.Security.Claims.ClaimsPrincipal.Current.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier") != null)// != null == User is authenticated (by AzureAD)
                {
                    string objectId = System.Security.Claims.ClaimsPrincipal.Current.FindFirst("http://schemas.microsoft.com/identity/claims/objectidentifier").Value;
                    clientId = System.Security.Claims.ClaimsPrincipal.Current.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier").Value;
                }

                // Create a member variable to store the signed in user's token
                ClientCredential clientcred = new ClientCredential(ClientId, AppKey);
                AuthenticationContext authenticationContext = new AuthenticationContext(AadInstance + TenantId, new ADALTokenCache(clientId));
                // Client-credential grant, so the token acts as the application, not the user. The
                // call blocks on .Result, and the result is stored for every later request.
                _appAuthentication = authenticationContext.AcquireTokenAsync(MicrosoftAzureActiveDirectory, clientcred).Result;
            }
            return _appAuthentication.AccessToken;
        }

        /// <summary>
        /// Needs a signed-in principal, because a missing nameidentifier or objectidentifier claim
        /// throws on .Value. Reuses the shared token under the same 15-minute rule.
        /// </summary>
        private static async Task<string> GetTokenForApplicationImpersonated()
        {
            if (_appAuthenticationImpersonated == null || _appAuthenticationImpersonated.ExpiresOn < DateTime.UtcNow.AddMinutes(15))
            {
                // Use the users claims for a new token
                string clientId = System.Security.Claims.ClaimsPrincipal.Current.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier").Value;
                string objectId = System.Security.Claims.ClaimsPrincipal.Current.FindFirst("http://schemas.microsoft.com/identity/claims/objectidentifier").Value;

                // Create a member variable to store the signed in user's token
                ClientCredential clientcred = new ClientCredential(ClientId, AppKey);
                AuthenticationContext authenticationContext = new AuthenticationContext(AadInstance + TenantId, new ADALTokenCache(clientId));
                // Silent acquisition draws on the token cache keyed by nameidentifier and names
                // the user by object id; it never prompts.
                AuthenticationResult authenticationResult =
                    await authenticationContext.AcquireTokenSilentAsync(
                        GraphResourceId, clientcred, new UserIdentifier(objectId, UserIdentifierType.UniqueId));

                _appAuthenticationImpersonated = authenticationResult;
            }
            return _appAuthenticationImpersonated.AccessToken;
        }
    }
}
