using Obrimex.Opc.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obrimex.Opc.Da
{
    /// <summary>
    /// One node of the server's address space, as browsing gives it.
    /// </summary>
    public class NodeInfo
    {
        public string Name { get; set; }

        public string ItemName { get; set; }

        public bool HasChildren { get; set; }

        public bool IsItem { get; set; }
    }

    /// <summary>
    /// A folder with the item ids of its tags and its sub folders.
    /// </summary>
    public class DaFolder
    {
        public List<string> Tags { get; } = new List<string>();

        public List<DaFolder> Folders { get; } = new List<DaFolder>();
    }

    /// <summary>
    /// Turns a browse name ("\Random\Int1") into the qualified item id ("Random.Int1").
    /// </summary>
    public class DaNamespace
    {
        public string GetQualifiedName(ref string name)
        {
            name = DaClient.ToItemId(name);
            return name;
        }
    }

    /// <summary>
    /// A client of one OPC DA server, given by a url such as opcda://localhost/Matrikon.OPC.Simulation.
    /// Item names are taken as BROWSE prints them ("\Random\Int1"), with dots (".Random.Int1") or plain
    /// ("Random.Int1").
    /// </summary>
    public class DaClient
    {
        private readonly global::Opc.Da.Server server;

        // 浏览过的分支的子节点，ClearCacheClient 清掉
        private readonly Dictionary<string, List<NodeInfo>> browseCache = new Dictionary<string, List<NodeInfo>>();

        public DaClient(Uri serverUrl)
        {
            Url = serverUrl.OriginalString;
            server = new global::Opc.Da.Server(Url);
        }

        public string Url { get; }

        /// <summary>
        /// url → item → short type name.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> DataTypeDictionaryByUrl { get; } = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// url → item → whether the item's values are arrays, set where the client learns the item's type.
        /// </summary>
        public Dictionary<string, Dictionary<string, bool>> IsCachedValueTypeHeteromerous { get; } = new Dictionary<string, Dictionary<string, bool>>();

        public bool IsConnected => server.IsConnected;

        public virtual void Connect()
        {
            server.Connect();
        }

        public void ConnectIfNot()
        {
            if (!IsConnected)
            {
                Connect();
            }
        }

        public virtual void Disconnect()
        {
            server.Disconnect();
        }

        public void ClearCacheClient()
        {
            browseCache.Clear();
        }

        public global::Opc.Da.ServerStatus GetServerInfo()
        {
            return server.GetStatus();
        }

        public DaNamespace GetServerNamespace()
        {
            return new DaNamespace();
        }

        public static string ToItemId(string name)
        {
            return name.Replace('\\', '.').TrimStart('.');
        }

        /// <summary>
        /// The children of a node, null when it has none.
        /// </summary>
        public IEnumerable<NodeInfo> FindChildNodes(string name)
        {
            List<NodeInfo> nodes = Browse(ToItemId(name));
            return nodes.Count == 0 ? null : nodes;
        }

        /// <summary>
        /// The whole tree below a folder.
        /// </summary>
        public DaFolder GetOpcFolder(string name)
        {
            var folder = new DaFolder();
            foreach (NodeInfo node in Browse(ToItemId(name)))
            {
                if (node.IsItem)
                {
                    folder.Tags.Add(node.ItemName);
                }
                if (node.HasChildren)
                {
                    folder.Folders.Add(GetOpcFolder(node.ItemName));
                }
            }
            return folder;
        }

        /// <summary>
        /// Every node below a folder, as browse names: its branches (folders) when branches is true,
        /// its leaves (tags) when false.
        /// </summary>
        public List<string> GetOpcFolder(string name, bool branches)
        {
            return Walk(name, node => node.HasChildren == branches);
        }

        /// <summary>
        /// Every item below a folder, as browse names: those that are also branches when branches is
        /// true, the plain tags when false.
        /// </summary>
        public List<string> GetOpcTag(string name, bool branches)
        {
            return Walk(name, node => node.IsItem && node.HasChildren == branches);
        }

        private List<string> Walk(string name, Func<NodeInfo, bool> pick)
        {
            var found = new List<string>();
            foreach (NodeInfo node in Browse(ToItemId(name)))
            {
                if (pick(node))
                {
                    found.Add("\\" + node.ItemName.Replace('.', '\\'));
                }
                if (node.HasChildren)
                {
                    found.AddRange(Walk(node.ItemName, pick));
                }
            }
            return found;
        }

        private List<NodeInfo> Browse(string itemId)
        {
            if (!browseCache.TryGetValue(itemId, out List<NodeInfo> nodes))
            {
                nodes = server.Browse(itemId).Select(e => new NodeInfo { Name = e.Name, ItemName = e.ItemName, HasChildren = e.HasChildren, IsItem = e.IsItem }).ToList();
                browseCache[itemId] = nodes;
            }
            return nodes;
        }

        /// <summary>
        /// value text, status text, timestamp text, quality text, type name.
        /// </summary>
        public Tuple<string, string, string, string, string> StringRead(string name)
        {
            return ToStrings(server.Read(ToItemId(name)));
        }

        internal ReadEvent<object> ReadVQT(string name)
        {
            return ToEvent(server.Read(ToItemId(name)));
        }

        public Result<global::Opc.Ua.StatusCode> Write(string name, string value)
        {
            return new Result<global::Opc.Ua.StatusCode>(server.Write(ToItemId(name), value));
        }

        public global::Opc.Da.ItemProperty[] GetProperties(string name)
        {
            global::Opc.Da.ItemProperty[] properties = server.GetProperties(ToItemId(name));
            foreach (var property in properties.Where(p => p.PropertyId == global::Opc.Da.Server.DataTypeProperty))
            {
                if (!IsCachedValueTypeHeteromerous.ContainsKey(Url))
                {
                    IsCachedValueTypeHeteromerous[Url] = new Dictionary<string, bool>();
                }
                IsCachedValueTypeHeteromerous[Url][name] = ((Type)property.Data).IsArray;
            }
            return properties;
        }

        /// <summary>
        /// The tag monitor of this client's url, with the tag added; it is kept by DaCacheManager.
        /// </summary>
        public DaTagMonitor GetTagMonitor(string name, Action<ReadEvent<object>, Action> onRead)
        {
            if (!DaCacheManager.ContainsTagMonitor(Url))
            {
                DaCacheManager.AddTagMonitor(Url, new DaTagMonitor(this));
            }
            DaTagMonitor monitor = DaCacheManager.GetTagMonitor(Url);
            monitor.Add(name, onRead);
            return monitor;
        }

        /// <summary>
        /// "System.Int32", "Int32" → "Int32"; "Int32[]" stays.
        /// </summary>
        public string ConvertDataType(string typeName)
        {
            return typeName.Substring(typeName.LastIndexOf('.') + 1);
        }

        public static string ValueText(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        protected Tuple<string, string, string, string, string> ToStrings(global::Opc.ItemValue read)
        {
            return Tuple.Create(ValueText(read.Value), global::Opc.Ua.StatusCodes.GetDescription(read.Status),
                read.Timestamp.ToString("yyyy/MM/dd HH:mm:ss.fff"), read.Quality, read.Value?.GetType().Name ?? "Unknown");
        }

        protected ReadEvent<object> ToEvent(global::Opc.ItemValue read)
        {
            return new ReadEvent<object>
            {
                Value = read.Value,
                Quality = (Quality)Enum.Parse(typeof(Quality), read.Quality),
                Timestamp = read.Timestamp,
                type = ConvertDataType(read.Value?.GetType().Name ?? "Unknown")
            };
        }
    }
}
