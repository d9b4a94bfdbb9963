// Stand-in for the Microsoft.Azure.ActiveDirectory.GraphClient package, which no registry serves here:
// only the members src/Models/AzureAdConnect.cs calls. It reads {serviceRoot}/users, /groups and
// /groups/{id}/members (AD Graph, api-version 1.6) with the bearer token of the given function.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
    public class ActiveDirectoryClient
    {
        const string ApiVersion = "api-version=1.6";

        static readonly HttpClient Http = new HttpClient();

        // Keeps the defaults (e.g. an empty OtherMails) where the directory sends null.
        static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        readonly string _serviceRoot;
        readonly Func<Task<string>> _accessTokenGetter;

        /// <summary>
        /// serviceRoot is the directory's address with the tenant, e.g. https://graph.windows.net/contoso.onmicrosoft.com.
        /// </summary>
        public ActiveDirectoryClient(Uri serviceRoot, Func<Task<string>> accessTokenGetter)
        {
            _serviceRoot = serviceRoot.AbsoluteUri.TrimEnd('/');
            _accessTokenGetter = accessTokenGetter;
        }

        public IReadOnlyQueryableSet<IUser> Users => new QueryableSet<IUser, User>(this, "users");

        public IGroupCollection Groups => new GroupCollection(this);

        /// <summary>
        /// One page of a collection: its objects and the absolute address of the next page, or null.
        /// A relative odata.nextLink is taken from the service root.
        /// </summary>
        internal async Task<(List<TConcrete> Items, string NextLink)> GetPageAsync<TConcrete>(string pathOrLink)
        {
            string url = pathOrLink.StartsWith("https://") || pathOrLink.StartsWith("http://") ? pathOrLink : _serviceRoot + "/" + pathOrLink.TrimStart('/');
            if (!url.Contains("api-version="))
                url += (url.Contains("?") ? "&" : "?") + ApiVersion;

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _accessTokenGetter());
                using (var response = await Http.SendAsync(request))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException("GET " + url + " answered " + (int)response.StatusCode + ": " + body);

                    var page = JObject.Parse(body);
                    return (page["value"].ToObject<List<TConcrete>>(Serializer), (string)page["odata.nextLink"]);
                }
            }
        }
    }

    public interface IGroupCollection : IReadOnlyQueryableSet<IGroup>
    {
        IGroupFetcher GetByObjectId(string objectId);
    }

    public interface IGroupFetcher
    {
        IReadOnlyQueryableSet<IDirectoryObject> Members { get; }
    }

    class QueryableSet<T, TConcrete> : IReadOnlyQueryableSet<T> where TConcrete : T
    {
        protected readonly ActiveDirectoryClient Client;
        readonly string _path;
        readonly Func<T, bool> _predicate;
        readonly bool _expandMembers;

        public QueryableSet(ActiveDirectoryClient client, string path, Func<T, bool> predicate = null, bool expandMembers = false)
        {
            Client = client;
            _path = path;
            _predicate = predicate ?? (_ => true);
            _expandMembers = expandMembers;
        }

        /// <summary>
        /// An object the predicate throws on (e.g. a null Surname) does not match.
        /// </summary>
        public IReadOnlyQueryableSet<T> Where(Expression<Func<T, bool>> predicate)
        {
            // The predicate is compiled and run on each object after its page is downloaded. The
            // real library sends it to the directory as an OData $filter.
            var test = predicate.Compile();
            return new QueryableSet<T, TConcrete>(Client, _path, x => _predicate(x) && Matches(test, x), _expandMembers);
        }

        static bool Matches(Func<T, bool> test, T item)
        {
            try { return test(item); } catch { return false; }
        }

        /// <summary>
        /// Only a group's Members can be expanded; they are read with the group.
        /// </summary>
        public IReadOnlyQueryableSet<T> Expand<TTarget>(Expression<Func<T, TTarget>> navigationPropertyAccessor)
        {
            // Expanding any other navigation property throws here, while the real library can
            // expand other properties too.
            if (!(typeof(IGroup).IsAssignableFrom(typeof(T)) && navigationPropertyAccessor.Body is MemberExpression member && member.Member.Name == nameof(IGroup.Members)))
                throw new NotSupportedException("Only a group's Members can be expanded.");
            return new QueryableSet<T, TConcrete>(Client, _path, _predicate, true);
        }

        public Task<IPagedCollection<T>> ExecuteAsync() => ReadAsync(_path);

        public async Task<T> ExecuteSingleAsync() => (await ExecuteAsync()).CurrentPage.FirstOrDefault();

        /// <summary>
        /// Reads pages from pathOrLink on until one holds matches or none is left.
        /// </summary>
        internal async Task<IPagedCollection<T>> ReadAsync(string pathOrLink)
        {
            // A page with no match is skipped and the next page is read at once. The returned page
            // can therefore come from later in the collection. The real library hands back each
            // server page as it comes.
            while (true)
            {
                var (items, nextLink) = await Client.GetPageAsync<TConcrete>(pathOrLink);
                var matches = items.Cast<T>().Where(_predicate).ToList();
                if (matches.Count > 0 || nextLink == null)
                {
                    if (_expandMembers)
                        foreach (var group in matches.OfType<Group>())
                            group.Members = await new GroupFetcher(Client, group.ObjectId).Members.ExecuteAsync();
                    return new PagedCollection<T, TConcrete>(this, matches, nextLink);
                }
                pathOrLink = nextLink;
            }
        }
    }

    class GroupCollection : QueryableSet<IGroup, Group>, IGroupCollection
    {
        public GroupCollection(ActiveDirectoryClient client) : base(client, "groups") { }

        public IGroupFetcher GetByObjectId(string objectId) => new GroupFetcher(Client, objectId);
    }

    class GroupFetcher : IGroupFetcher
    {
        public GroupFetcher(ActiveDirectoryClient client, string objectId)
        {
            Members = new QueryableSet<IDirectoryObject, DirectoryObject>(client, "groups/" + Uri.EscapeDataString(objectId) + "/members");
        }

        public IReadOnlyQueryableSet<IDirectoryObject> Members { get; }
    }

    class PagedCollection<T, TConcrete> : IPagedCollection<T> where TConcrete : T
    {
        readonly QueryableSet<T, TConcrete> _set;
        readonly string _nextLink;

        public PagedCollection(QueryableSet<T, TConcrete> set, IReadOnlyList<T> currentPage, string nextLink)
        {
            _set = set;
            CurrentPage = currentPage;
            _nextLink = nextLink;
        }

        public IReadOnlyList<T> CurrentPage { get; }

        public bool MorePagesAvailable => _nextLink != null;

        public Task<IPagedCollection<T>> GetNextPageAsync() => MorePagesAvailable ? _set.ReadAsync(_nextLink) : Task.FromResult<IPagedCollection<T>>(null);
    }

    public interface IDirectoryObject
    {
        string ObjectId { get; }
    }

    public interface IUser : IDirectoryObject
    {
        string UserPrincipalName { get; }
        string DisplayName { get; }
        string GivenName { get; }
        string Surname { get; }
        string Mail { get; }
        IList<string> OtherMails { get; }
        bool? AccountEnabled { get; }
    }

    public interface IGroup : IDirectoryObject
    {
        string DisplayName { get; }

        /// <summary>
        /// Filled only when the query expanded it.
        /// </summary>
        IPagedCollection<IDirectoryObject> Members { get; }
    }

    public class DirectoryObject : IDirectoryObject
    {
        public string ObjectId { get; set; }
    }

    public class User : DirectoryObject, IUser
    {
        public string UserPrincipalName { get; set; }
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Mail { get; set; }
        public IList<string> OtherMails { get; set; } = new List<string>();
        public bool? AccountEnabled { get; set; }
    }

    public class Group : DirectoryObject, IGroup
    {
        public string DisplayName { get; set; }

        [JsonIgnore]
        public IPagedCollection<IDirectoryObject> Members { get; set; }
    }
}
