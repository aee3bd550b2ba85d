// STAND-IN, not the real thing. It stands in for the OPC Foundation's .NET API (namespaces Opc,
// Opc.Da, Opc.Hda, OpcCom) and for the few members of the OPC UA stack (Opc.Ua,
// Opc.Ua.Configuration) that GardeRen calls, none of which NuGet serves, and for the OPC DA/HDA
// servers behind them, which are Windows COM servers. It holds only the members GardeRen's code
// calls, written from those callers. The simulated servers, their folders and items come from
// opc_servers.txt beside the program; one address space serves a server's DA and HDA side.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Opc
{
    /// <summary>
    /// An OPC specification; its scheme starts the urls of the servers that follow it.
    /// </summary>
    public class Specification
    {
        public static readonly Specification COM_DA_30 = new Specification("opcda");

        public readonly string Scheme;

        private Specification(string scheme)
        {
            Scheme = scheme;
        }
    }

    public class ItemIdentifier
    {
        public ItemIdentifier(string itemName)
        {
            ItemName = itemName;
        }

        public string ItemName { get; }
    }

    /// <summary>
    /// One value with its quality ("Good" or "Bad") and time, and the status of the call that gave it.
    /// </summary>
    public class ItemValue
    {
        public object Value;
        public string Quality = "Bad";
        public DateTime Timestamp;
        public Ua.StatusCode Status = Ua.StatusCodes.Good;
    }

    internal class Item
    {
        public Type Type;

        /// <summary>
        /// Oldest first; the newest entry is the item's present value.
        /// </summary>
        public readonly List<ItemValue> History = new List<ItemValue>();
    }

    /// <summary>
    /// The simulated servers read from opc_servers.txt, by host and server name.
    /// </summary>
    internal static class AddressSpace
    {
        public static readonly DateTime LoadTime = DateTime.Now;

        public static readonly Dictionary<(string Host, string Name), Dictionary<string, Item>> Servers = Load();

        private static Dictionary<(string, string), Dictionary<string, Item>> Load()
        {
            var servers = new Dictionary<(string, string), Dictionary<string, Item>>();
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "opc_servers.txt")))
            {
                // host server item type value quality
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 6 || f[0].StartsWith("#"))
                {
                    continue;
                }
                if (!servers.TryGetValue((f[0], f[1]), out var items))
                {
                    servers[(f[0], f[1])] = items = new Dictionary<string, Item>();
                }
                var item = new Item { Type = Type.GetType("System." + f[3], true) };
                item.History.Add(new ItemValue { Value = Server.Parse(f[4], item.Type), Quality = f[5], Timestamp = LoadTime });
                items[f[2]] = item;
            }
            return servers;
        }
    }

    /// <summary>
    /// A server named by a url such as opcda://localhost/Matrikon.OPC.Simulation.
    /// </summary>
    public class Server
    {
        private Dictionary<string, Item> items;

        public Server(string url)
        {
            var uri = new Uri(url);
            Url = url;
            Host = uri.Host;
            Name = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
        }

        public string Url { get; }

        public string Host { get; }

        public string Name { get; }

        public bool IsConnected => items != null;

        public void Connect()
        {
            if (!AddressSpace.Servers.TryGetValue((Host, Name), out items))
            {
                throw new InvalidOperationException("No OPC server " + Name + " on " + Host);
            }
            Ua.Configuration.ApplicationInstance.MessageContext.Factory.TransportChannels[Url] = this;
        }

        public void Disconnect()
        {
            items = null;
            Ua.Configuration.ApplicationInstance.MessageContext.Factory.TransportChannels.TryRemove(Url, out _);
        }

        public override string ToString()
        {
            return Name;
        }

        internal Dictionary<string, Item> Items => items ?? throw new InvalidOperationException("Not connected to " + Url);

        internal Item Find(string itemId)
        {
            return items != null && items.TryGetValue(itemId, out var item) ? item : null;
        }

        internal Ua.StatusCode Missing => IsConnected ? Ua.StatusCodes.BadNodeIdUnknown : Ua.StatusCodes.BadNotConnected;

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(bool) && (text == "1" || text == "0"))
            {
                return text == "1";
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses the text to the item's type and puts it into the item's history at that time,
        /// in place of a value at the very same time. Text the type refuses changes nothing.
        /// </summary>
        internal Ua.StatusCode Store(string itemId, DateTime time, string text)
        {
            Item item = Find(itemId);
            if (item == null)
            {
                return Missing;
            }
            object value;
            try
            {
                value = Parse(text, item.Type);
            }
            catch (Exception)
            {
                return Ua.StatusCodes.BadTypeMismatch;
            }
            lock (item.History)
            {
                item.History.RemoveAll(v => v.Timestamp == time);
                item.History.Insert(item.History.FindLastIndex(v => v.Timestamp < time) + 1,
                    new ItemValue { Value = value, Quality = "Good", Timestamp = time });
            }
            return Ua.StatusCodes.Good;
        }

        internal List<ItemValue> History(string itemId)
        {
            Item item = Find(itemId) ?? throw new ArgumentException(Missing.Description + " " + itemId);
            lock (item.History)
            {
                return item.History.ToList();
            }
        }
    }
}

namespace Opc.Da
{
    public class BrowseElement
    {
        public string Name;
        public string ItemName;
        public bool IsItem;
        public bool HasChildren;
    }

    public class ItemProperty
    {
        public int PropertyId;
        public object Data;
    }

    public class ServerStatus
    {
        public string VendorInfo;
        public string ServerState;
        public DateTime StartTime;
        public DateTime CurrentTime;
    }

    public class Server : Opc.Server
    {
        /// <summary>
        /// Property 5018 holds an item's data type, property 2 its value.
        /// </summary>
        public const int DataTypeProperty = 5018, ValueProperty = 2;

        public Server(string url) : base(url)
        {
        }

        public ServerStatus GetStatus()
        {
            return new ServerStatus
            {
                VendorInfo = "GardeRen OPC stand-in: " + Items.Count + " items",
                ServerState = "running",
                StartTime = AddressSpace.LoadTime,
                CurrentTime = DateTime.Now
            };
        }

        /// <summary>
        /// The children of a branch ("" is the root): item ids are the branch names joined by dots.
        /// </summary>
        public BrowseElement[] Browse(string branch)
        {
            string prefix = branch == "" ? "" : branch + ".";
            var children = new List<BrowseElement>();
            foreach (string id in Items.Keys.Where(k => k.StartsWith(prefix) && k.Length > prefix.Length))
            {
                string[] rest = id.Substring(prefix.Length).Split(new[] { '.' }, 2);
                if (children.All(c => c.Name != rest[0]))
                {
                    children.Add(new BrowseElement { Name = rest[0], ItemName = prefix + rest[0], IsItem = rest.Length == 1, HasChildren = rest.Length > 1 });
                }
            }
            return children.ToArray();
        }

        public ItemValue Read(string itemId)
        {
            Item item = Find(itemId);
            if (item == null)
            {
                return new ItemValue { Status = Missing };
            }
            lock (item.History)
            {
                return item.History[item.History.Count - 1];
            }
        }

        public Ua.StatusCode Write(string itemId, string value)
        {
            return Store(itemId, DateTime.Now, value);
        }

        public ItemProperty[] GetProperties(string itemId)
        {
            Item item = Find(itemId);
            if (item == null)
            {
                return new ItemProperty[0];
            }
            return new[]
            {
                new ItemProperty { PropertyId = ValueProperty, Data = Read(itemId).Value },
                new ItemProperty { PropertyId = DataTypeProperty, Data = item.Type }
            };
        }
    }
}

namespace Opc.Hda
{
    public class Server : Opc.Server
    {
        private readonly HashSet<string> created = new HashSet<string>();

        public Server(string url) : base(url)
        {
        }

        public bool CreateItem(ItemIdentifier item)
        {
            if (Find(item.ItemName) == null)
            {
                return false;
            }
            created.Add(item.ItemName);
            return true;
        }

        public bool ReleaseItem(ItemIdentifier item)
        {
            return created.Remove(item.ItemName);
        }

        /// <summary>
        /// The history within [start, end], oldest first, at most max values (0: no limit); with
        /// bounds also the last value before start and the first after end.
        /// </summary>
        public ItemValue[] ReadRaw(ItemIdentifier item, DateTime start, DateTime end, int max, bool bounds)
        {
            List<ItemValue> all = History(item.ItemName);
            IEnumerable<ItemValue> values = all.Where(v => v.Timestamp >= start && v.Timestamp <= end);
            if (bounds)
            {
                values = all.Where(v => v.Timestamp < start).TakeLast(1).Concat(values).Concat(all.Where(v => v.Timestamp > end).Take(1));
            }
            return (max > 0 ? values.Take(max) : values).ToArray();
        }

        /// <summary>
        /// One value per interval from start (the whole span when interval is zero), computed by the
        /// OPC HDA aggregate number: 3 average, 5 count, 8 minimum, 10 maximum, 11 start, 12 end.
        /// An interval without values gives a Bad value, except for count.
        /// </summary>
        public ItemValue[] ReadProcessed(ItemIdentifier item, DateTime start, DateTime end, int aggregate, TimeSpan interval)
        {
            Func<List<ItemValue>, object> compute = Aggregate(aggregate);
            List<ItemValue> all = History(item.ItemName);
            if (interval <= TimeSpan.Zero)
            {
                interval = end - start;
            }
            var result = new List<ItemValue>();
            for (DateTime t = start; t < end; t += interval)
            {
                List<ItemValue> slice = all.Where(v => v.Timestamp >= t && v.Timestamp < t + interval).ToList();
                bool good = slice.Count > 0 || aggregate == 5;
                result.Add(new ItemValue { Timestamp = t, Value = good ? compute(slice) : null, Quality = good ? "Good" : "Bad" });
            }
            return result.ToArray();
        }

        private static Func<List<ItemValue>, object> Aggregate(int aggregate)
        {
            switch (aggregate)
            {
                case 3:
                    return s => s.Average(v => Convert.ToDouble(v.Value));
                case 5:
                    return s => s.Count;
                case 8:
                    return s => s.Min(v => Convert.ToDouble(v.Value));
                case 10:
                    return s => s.Max(v => Convert.ToDouble(v.Value));
                case 11:
                    return s => s[0].Value;
                case 12:
                    return s => s[s.Count - 1].Value;
                default:
                    throw new NotSupportedException("OPC HDA aggregate " + aggregate + " is not supported");
            }
        }

        /// <summary>
        /// Inserts the value at that time into the history, or replaces the value there.
        /// </summary>
        public Ua.StatusCode InsertReplace(ItemIdentifier item, DateTime time, string value)
        {
            return Store(item.ItemName, time, value);
        }
    }
}

namespace OpcCom
{
    public class ServerEnumerator
    {
        public string[] EnumerateHosts()
        {
            return Opc.AddressSpace.Servers.Keys.Select(k => k.Host).Distinct().ToArray();
        }

        public Opc.Server[] GetAvailableServers(Opc.Specification spec)
        {
            return GetAvailableServers(spec, "localhost", null);
        }

        public Opc.Server[] GetAvailableServers(Opc.Specification spec, string host, object connectData)
        {
            return Opc.AddressSpace.Servers.Keys.Where(k => k.Host == host)
                .Select(k => new Opc.Server(spec.Scheme + "://" + host + "/" + k.Name)).ToArray();
        }
    }
}

namespace Opc.Ua
{
    public readonly record struct StatusCode(uint Code, string Description);

    public static class StatusCodes
    {
        public static readonly StatusCode Good = new StatusCode(0, "Good");
        public static readonly StatusCode BadNodeIdUnknown = new StatusCode(0x80340000, "The item is not in the server's address space.");
        public static readonly StatusCode BadTypeMismatch = new StatusCode(0x80740000, "The value can't be converted to the item's data type.");
        public static readonly StatusCode BadNotConnected = new StatusCode(0x808A0000, "The server is not connected.");

        public static string GetDescription(StatusCode code)
        {
            return code.Description;
        }
    }

    public class ChannelContext
    {
        public readonly ChannelFactory Factory = new ChannelFactory();
    }

    public class ChannelFactory
    {
        /// <summary>
        /// The urls that have an open connection: a connection adds its url, its close removes it.
        /// </summary>
        public readonly ConcurrentDictionary<string, Opc.Server> TransportChannels = new ConcurrentDictionary<string, Opc.Server>();
    }
}

namespace Opc.Ua.Configuration
{
    public static class ApplicationInstance
    {
        public static readonly ChannelContext MessageContext = new ChannelContext();
    }
}
