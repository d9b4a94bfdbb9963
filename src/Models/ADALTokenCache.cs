using System.Collections.Concurrent;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace WVDStarter.Models
{
    /// <summary>
    /// ADAL token cache whose contents are kept per signed-in user id for the life of the process.
    /// </summary>
    public class ADALTokenCache : TokenCache
    {
        private static readonly ConcurrentDictionary<string, byte[]> Caches = new ConcurrentDictionary<string, byte[]>();
        private readonly string _userId;

        public ADALTokenCache(string signedInUserId)
        {
            _userId = signedInUserId;
            BeforeAccess = args =>
            {
                if (Caches.TryGetValue(_userId, out var state))
                    DeserializeAdalV3(state);
            };
            AfterAccess = args =>
            {
                if (HasStateChanged)
                {
                    Caches[_userId] = SerializeAdalV3();
                    HasStateChanged = false;
                }
            };
        }
    }
}
