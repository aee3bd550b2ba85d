using Obrimex.Opc.Common;
using System.Collections.Concurrent;

namespace Obrimex.Opc.Da
{
    /// <summary>
    /// Keeps, by url, the clients, the last value read of each item and the tag monitors, for every
    /// connection alike. Each TClient has its own store.
    /// </summary>
    public class CacheManager<TClient>
    {
        private static readonly ConcurrentDictionary<string, TClient> clients = new ConcurrentDictionary<string, TClient>();

        private static readonly ConcurrentDictionary<(string, string), ReadEvent<object>> values = new ConcurrentDictionary<(string, string), ReadEvent<object>>();

        private static readonly ConcurrentDictionary<string, DaTagMonitor> monitors = new ConcurrentDictionary<string, DaTagMonitor>();

        public static bool ContainsCacheClient(string url)
        {
            return clients.ContainsKey(url);
        }

        public static void AddCacheClient(string url, TClient client)
        {
            clients[url] = client;
        }

        public static TClient GetCacheClient(string url)
        {
            return clients[url];
        }

        public static void RemoveCacheClient(string url)
        {
            clients.TryRemove(url, out _);
        }

        public static void AddCache(string url, string item, ReadEvent<object> value)
        {
            values[(url, item)] = value;
        }

        public static bool ContainsCache(string url, string item)
        {
            return values.ContainsKey((url, item));
        }

        /// <summary>
        /// An item not cached gives a fresh event.
        /// </summary>
        public static ReadEvent<dynamic> GetCache(string url, string item)
        {
            return values.TryGetValue((url, item), out var value) ? value : new ReadEvent<dynamic>();
        }

        /// <summary>
        /// The cached value as text, "" when there is none.
        /// </summary>
        public static string GetCacheValue(string url, string item)
        {
            return values.TryGetValue((url, item), out var value) ? DaClient.ValueText(value.Value) : "";
        }

        public static void AddTagMonitor(string url, DaTagMonitor monitor)
        {
            monitors[url] = monitor;
        }

        public static bool ContainsTagMonitor(string url)
        {
            return monitors.ContainsKey(url);
        }

        public static DaTagMonitor GetTagMonitor(string url)
        {
            return monitors[url];
        }

        public static void RemoveTagMonitor(string url)
        {
            monitors.TryRemove(url, out _);
        }
    }

    public class DaCacheManager : CacheManager<DaClient>
    {
    }
}
