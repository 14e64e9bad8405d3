using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using DM.Library.Collections.Threaded;
using DM.Library.Domain;

using Newtonsoft.Json;

namespace DM.Service
{
    public class EndpointCacheElement
    {
        public DateTime Expires { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
        public Object Result { get; set; }
    }

	public static class EndpointCacheManager
	{

		internal static TDictionary<string, EndpointCacheElement> EndpointCache = new TDictionary<string, EndpointCacheElement>();
		internal static TDictionary<string, long> CacheLifetimes = new TDictionary<string, long>();

		public static string GetMd5Sum(string str)
		{
			Encoder enc = Encoding.Unicode.GetEncoder();
			// Two bytes per char for UTF-16; the hash is 16 bytes, giving a 32-character uppercase
			// hex string.
			byte[] unicodeText = new byte[str.Length * 2];
			enc.GetBytes(str.ToCharArray(), 0, str.Length, unicodeText, 0, true);
			MD5 md5 = new MD5CryptoServiceProvider();
			byte[] result = md5.ComputeHash(unicodeText);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < result.Length; i++)
				sb.Append(result[i].ToString("X2"));

			return sb.ToString();
		}

        /// <summary>
        /// Checks local cache to see if the call can be satisfied from cache.
        /// </summary>                
        public static EndpointCacheElement CheckEndPointCache(DispatchMessageType dispatchMessageType, string name, string content)
        {
            if (!EndpointCacheManager.CacheLifetimes.ContainsKey(name))
            {
                var endpointProperties = JsonConvert.DeserializeObject<EndpointProperties>(dispatchMessageType.Configuration);

                EndpointCacheManager.CacheLifetimes[name] = endpointProperties.CacheLifeInSeconds;
            }

            // Return null (or request a new message) if by chance the cache lifetime has been disabled since loading the cache. This check happens first in the event of
            // stuff being cached already, better to return null to request a new message from the endpoint.
            if (EndpointCacheManager.CacheLifetimes[name] <= 0)
                return null;

            string key;
            
            // Empty or null content shares one key per name built from the empty Guid, so it never
            // collides with a hex hash.
            if (string.IsNullOrEmpty(content))
                key = string.Format("{0}-{1}", name, Guid.Empty);                
            else
                key = string.Format("{0}-{1}", name, EndpointCacheManager.GetMd5Sum(content));

			if (EndpointCacheManager.EndpointCache.ContainsKey(key))
			{
				// Expiry is compared in UTC, matching how entries are stamped in AddCacheItem.
				if (EndpointCacheManager.EndpointCache[key].Expires <= DateTime.UtcNow)
				{
					return null;
				}
				// Return the cache item that's stored
				return EndpointCacheManager.EndpointCache[key];
			}
			return null;
        }

		public static void AddCacheItem(string name, string content, Object result) {
		    // Caching only happens after CheckEndPointCache has loaded a lifetime for this name.
		    if (!EndpointCacheManager.CacheLifetimes.ContainsKey(name)) {
		        return;
		    }

		    if (EndpointCacheManager.CacheLifetimes[name] <= 0) {
		        return;
		    }

		    if (string.IsNullOrEmpty(content)) {
		        string key = string.Format("{0}-{1}", name, Guid.Empty.ToString());
				// Unlike the hashed branch, this overwrites even an entry that has not yet
				// expired.
				EndpointCacheManager.EndpointCache[key] = new EndpointCacheElement() {
					Expires = DateTime.UtcNow.AddSeconds(EndpointCacheManager.CacheLifetimes[name]),
					Hash = Guid.Empty.ToString(),
					Name = name,
					Result = result
				};
			}
		    else
		    {
		        var hash = EndpointCacheManager.GetMd5Sum(content);
		        var key = string.Format("{0}-{1}", name, hash);

		        // A live entry is kept as is; only a missing or expired entry is replaced.
		        if (EndpointCacheManager.EndpointCache.ContainsKey(key)) {
                    if (EndpointCacheManager.EndpointCache[key].Expires > DateTime.UtcNow) {
						// We're not overwriting an existing cache item. The cache item must expire before it can be overwritten.
						return;
					}
		        }
				EndpointCacheManager.EndpointCache[key] = new EndpointCacheElement() {
					Expires = DateTime.UtcNow.AddSeconds(EndpointCacheManager.CacheLifetimes[name]),
					Hash = key,
					Name = name,
					Result = result
				};
			}
		}

        public static void PurgeCache()
		{
			// Keys are copied to a list first so removal does not change the collection being
			// enumerated.
			foreach (var key in EndpointCacheManager.EndpointCache
				.Where(a => a.Value.Expires < DateTime.UtcNow)
				.Select(a => a.Key).ToList())
			{
				EndpointCacheManager.EndpointCache.Remove(key);
			}				
		}
	}
}
