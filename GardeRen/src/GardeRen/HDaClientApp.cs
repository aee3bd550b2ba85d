/*
 * Handles JSON text commands for OPC HDA servers in the same shape as the DA command handler.
 * HandleCommand routes each task's verb to a handler that gets or creates the HDaClient cached in
 * the static HDaCacheManager under the command's url, calls ConnectIfNot and stores the client
 * back. Instead of change monitors, monitor_item reads each item once and stores that snapshot in
 * HDaCacheManager. read_item replies only from that cache, so its values stay as of the last
 * monitor_item call. create_item fills DataTypeDictionaryByUrl, which SerializeValue reads.
 */
using Obrimex.Opc.Common;
using Obrimex.Opc.Da;
using Obrimex.Opc.Hda;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Newtonsoft.Json;
using WebSocketSharp.Server;
using WebSocketSharp;

namespace GardeRen
{
    /// <summary>
    /// Holds no state of its own. Every handler works through the static HDaCacheManager, so all
    /// instances share the same clients and cached values.
    /// </summary>
    public class HDaClientApp
    {
        public HDaClientApp()
        {
        }

        /// <summary>
        /// Returns the cached value as JSON text. Types named in the list pass through unquoted, so
        /// Int32 with text 42 gives 42. Any other type is quoted and escaped, so abc gives "abc".
        /// create_item must already have recorded a type for url and name.
        /// </summary>
        public string SerializeValue(HDaClient client, string name, string url)
        {
            string type = client.DataTypeDictionaryByUrl[url][name];
            string val = HDaCacheManager.GetCacheValue(url, name);
            var serializedObject = JsonConvert.ToString(val);

            switch (type)
            {
                case "Byte":
                case "Int64":
                case "Int16":
                case "Double":
                case "Single":
                case "Boolean":
                case "SByte":
                case "Int32":
                    serializedObject = val;
                    break;
            }

            return serializedObject;
        }

        private async void ProcessStop()
        {
            System.Console.WriteLine("Exit!");
        }

        /// <summary>
        /// Routes a parsed command by looking up verb[task]; for example,
        /// {"task":"t1","verb":{"t1":"WRITE"}} calls write. An unknown task or verb gets an empty
        /// object {} with no error text. There is no Append verb here.
        /// </summary>
        public string HandleCommand(string data)
        {
            dynamic cmd = JObject.Parse(data);

            // Stop needs no verb entry and only produces the echo reply, with response set to
            // messageID plus one, so 4 gives 5.
            if (cmd.task == "Stop")
            {
                JObject res = new JObject();

                res["verb"] = cmd.verb;
                res["task"] = cmd.task;
                res["taskID"] = cmd.taskID;
                res["error"] = "";
                res["response"] = cmd.messageID + 1;

                return res.ToString(Formatting.None);
            }

            if (!cmd.verb.ContainsKey(cmd.task.ToString()))
            {
                JObject res = new JObject();

                return res.ToString(Formatting.None);
            }

            switch (cmd.verb[cmd.task.ToString()].ToString())
            {
                case "CREATE":
                    return create(cmd);
                case "INFO":
                    return info(cmd);
                case "READ":
                    return read(cmd);
                case "WRITE":
                    return write(cmd);
                case "BROWSE":
                    return browse(cmd);
                case "CREATE-ITEM":
                    return create_item(cmd);
                case "READ-ITEM":
                    return read_item(cmd);
                case "WRITE-ITEM":
                    return write_item(cmd);
                case "MONITOR-ITEM":
                    return monitor_item(cmd);
                case "UNMONITOR-ITEM":
                    return unmonitor_item(cmd);
                case "DESTROY":
                    return destroy(cmd);
                case "DISCOVER":
                    return discover(cmd);
                case "CONNECT":
                    return connect(cmd);
                case "DISCONNECT":
                    return disconnect(cmd);
                default:
                    JObject res = new JObject();

                    return res.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Returns false at once when the UA transport channel table has no entry for the url.
        /// Otherwise, a missing client is created, connected, cached and counted as connected, and
        /// an existing client reports its IsConnected.
        /// </summary>
        private bool is_connected(string url_txt)
        {
            // 判断地址是否BeClient
            if (!Opc.Ua.Configuration.ApplicationInstance.MessageContext.Factory.TransportChannels.ContainsKey(url_txt))
                return false;

            HDaClient client;

            // 判断地址是否使用过DaClient
            if (!HDaCacheManager.ContainsCacheClient(url_txt))
            {
                client = new HDaClient(new Uri(url_txt));

                client.Connect();

                HDaCacheManager.AddCacheClient(url_txt, client);

                return true;
            }

            client =  HDaCacheManager.GetCacheClient(url_txt);

            return client.IsConnected;
        }

        /// <summary>
        /// Replies with an error when already connected; otherwise it ensures a connected cached
        /// client and replies with an empty string. The creation branch only runs when the
        /// transport channel table lacks the url, since is_connected creates the client in the
        /// other case.
        /// </summary>
        private string connect(dynamic cmd)
        {
            string url_txt = cmd.dataItems.args.url.ToString();

            JObject res = new JObject();

            if (!is_connected(url_txt))
            {
                HDaClient client;

                // 判断地址是否使用过DaClient
                if (!HDaCacheManager.ContainsCacheClient(url_txt))
                {
                    client = new HDaClient(new Uri(url_txt));

                    client.Connect();

                    HDaCacheManager.AddCacheClient(url_txt, client);

                    return "";
                }

                client = HDaCacheManager.GetCacheClient(url_txt);

                client.ConnectIfNot();

                HDaCacheManager.AddCacheClient(url_txt, client);

                return "";
            }

            res["error"] = url_txt + " had been connected!";

            return res.ToString(Formatting.None);
        }

        /// <summary>
        /// A url never cached gives an empty reply and nothing else, and a url that is_connected
        /// reports as down gives an error. Otherwise the client is disconnected but stays cached.
        /// </summary>
        private string disconnect(dynamic cmd)
        {
            string url_txt = cmd.dataItems.args.url.ToString();

            JObject res = new JObject();

            HDaClient client;

            // 判断地址是否使用过DaClient
            if (!HDaCacheManager.ContainsCacheClient(url_txt))
            {
                return "";
            }

            client = HDaCacheManager.GetCacheClient(url_txt);

            if (!is_connected(url_txt))
            {
                res["error"] = url_txt + " had been disconnected!";

                return res.ToString(Formatting.None);
            }

            client.Disconnect();

            HDaCacheManager.AddCacheClient(url_txt, client);

            return "";
        }

        /// <summary>
        /// Takes the url from dataItems.url instead of dataItems.args.url and only ensures a
        /// connected cached client. The reply is always empty.
        /// </summary>
        private string create(dynamic cmd)
        {
            string url_txt = cmd.dataItems.url.ToString();

            JObject res = new JObject();

            HDaClient client;

            // 判断地址是否使用过DaClient
            if (!HDaCacheManager.ContainsCacheClient(url_txt))
            {
                client = new HDaClient(new Uri(url_txt));

                client.Connect();

                HDaCacheManager.AddCacheClient(url_txt, client);
            }

            client = HDaCacheManager.GetCacheClient(url_txt);

            client.ConnectIfNot();

            HDaCacheManager.AddCacheClient(url_txt, client);

            return "";
        }

        /// <summary>
        /// Replies with the server information object, converted property by property into JSON,
        /// under result.
        /// </summary>
        private string info(dynamic cmd)
        {
            string url_txt = cmd.dataItems.args.url.ToString();

            JObject res = new JObject();

            HDaClient client;

            // 判断地址是否使用过DaClient
            if (!HDaCacheManager.ContainsCacheClient(url_txt))
            {
                client = new HDaClient(new Uri(url_txt));

                client.Connect();

                HDaCacheManager.AddCacheClient(url_txt, client);
            }

            client = HDaCacheManager.GetCacheClient(url_txt);

            client.ConnectIfNot();

            res["result"] = JObject.FromObject(client.GetServerInfo());

            HDaCacheManager.AddCacheClient(url_txt, client);

            return res.ToString(Formatting.None);
        }

        /// <summary>
        /// Reads every tag of the server afresh. get_tree_leaf lists all tags as backslash paths,
        /// and each is read through HDaStringRead. Name, value, quality, timestamp and converted
        /// type go into the nodes array.
        /// </summary>
        private string read(dynamic cmd)
        {
            string url_txt = cmd.dataItems.args.url.ToString();

            JObject res = new JObject();

            HDaClient client;

            // 判断地址是否使用过DaClient
            if (!HDaCacheManager.ContainsCacheClient(url_txt))
            {
                client = new HDaClient(new Uri(url_txt));

                client.Connect();

                HDaCacheManager.AddCacheClient(url_txt, client);
            }

            client = HDaCacheManager.GetCacheClient(url_txt);

            client.ConnectIfNot();

            var folder = client.GetOpcFolder("");

            // 获取树叶
            List<String> results = new List<String>();

            get_tree_leaf(folder, ref results);

            // 读取 树叶的 value、type、quality
            List<OpcReadNode1> nodes = new List<OpcReadNode1>();

            foreach (var i in results)
            {
                client.ClearCacheClient();

                // Tuple fields are used by position: Item1 is the value, Item3 the timestamp,
                // Item4 the quality and Item5 the type name. Item2 is unused.
                var val = client.HDaStringRead(i);
                OpcReadNode1 tmp = new OpcReadNode1();

                tmp.name = i;
                tmp.timestamp = val.Item3;
                tmp.quality = val.Item4;
                tmp.value = val.Item1;
                tmp.type = client.ConvertDataType(val.Item5);

                nodes.Add(tmp);
            }

            JObject result_json = new JObject();
            JArray nodes_json = new JArray();

            foreach (var i in nodes)
            {
                JObject node_json = new JObject();

                node_json["name"] = i.name;

                node_json["value"] = i.value;
                node_json["quality"] = i.quality;
                node_json["timestamp"] = i.timestamp;
                node_json["type"] = i.type;
                nodes_json.Add(node_json);
            }
            result_json["nodes"] = nodes_json;

            res["result"] = result_json;

            HDaCacheManager.AddCacheClient(url_txt, client);

            return res.ToString(Formatting.None);
        }

        /// <summary>
        /// Converts the args name from backslash to dotted form, so A\B becomes A.B, and writes
        /// through HDaWriteVQT. A Good code replies with empty result and error; any other code
        /// replies with its status description.
        /// </summary>
        private string write(dynamic cmd)
        {
            string url_txt = cmd.dataItems.args.url.ToString();

            string name = cmd.dataItems.args.name;
            string value = cmd.dataItems.args.value;

            JObject res = new JObject();

            HDaClient client;

            // 判断地址是否使用过DaClient
            if (!HDaCacheManager.ContainsCacheClient(url_txt))
            {
                client = new HDaClient(new Uri(url_txt));

                client.Connect();

                HDaCacheManager.AddCacheClient(url_txt, client);
            }

            client = HDaCacheManager.GetCacheClient(url_txt);

            client.ConnectIfNot();

            name = name.Replace("\\", ".");

            var result = client.HDaWriteVQT(name, value);

            if (result.Code == Opc.Ua.StatusCodes.Good)
            {
                res["result"] = "";
                res["error"] = "";
            }
            else
            {
                res["error"] = Opc.Ua.StatusCodes.GetDescription(result.Code);
            }

            HDaCacheManager.AddCacheClient(url_txt, client);

            return res.ToString(Formatting.None);
        }

        /// <summary>
        /// Builds a flat node list from three root listings, each fetched with the client cache
        /// cleared first: branch tags, branches and leaves. Branch tags are added to leaves with
        /// dots turned into backslashes, but no leading backslash is added. Branches do get one, so
        /// a qualified name A.B without a leading separator becomes A\B as a branch tag but \A\B as
        /// a branch.
        /// </summary>
        private string browse(dynamic cmd)
        {
            string url_txt = cmd.dataItems.args.url.ToString();

            JObject res = new JObject();

            HDaClient client;

            // 判断地址是否使用过DaClient
            if (!HDaCacheManager.ContainsCacheClient(url_txt))
            {
                client = new HDaClient(new Uri(url_txt));

                client.Connect();

                HDaCacheManager.AddCacheClient(url_txt, client);
            }

            client = HDaCacheManager.GetCacheClient(url_txt);

            client.ConnectIfNot();

            var root = client.GetServerNamespace();

            client.ClearCacheClient();

            var branch_tags = client.GetOpcTag("", true);

            client.ClearCacheClient();
            var branches = client.GetOpcFolder("", true);

            client.ClearCacheClient();
            var leaves = client.GetOpcFolder("", false);

            foreach (var i in branch_tags)
            {
                var node = i;
                leaves.Add(root.GetQualifiedName(ref node).ToString().Replace(".","\\"));
            }

            JObject result_json = new JObject();
            JArray nodes_json = new JArray();

            foreach (var i in branches)
            {
                var node = i;
                string item = root.GetQualifiedName(ref node).ToString();

                item = item.Replace(".", "\\");

                // item[0] requires a non-empty name; an empty one throws IndexOutOfRangeException.
                if (item[0] != '\\')
                {
                    item = '\\' + item;
                }

                // A branch whose backslash form is found among leaves is skipped, so it appears
                // once, as a leaf. The match is an exact linear search, so \A\B does not match a
                // branch tag stored as A\B.
                if (leaves.IndexOf(item) < 0)
                {
                    JObject node_json = new JObject();

                    node_json["value"] = item;
                    node_json["leaf"] = false;
                    node_json["type"] = "";
                    nodes_json.Add(node_json);
                }
            }

            // Every leaf is emitted with leaf true and an empty type. Plain leaves come first,
            // followed by the branch tags appended above.
            foreach (var i in leaves)
            {
                JObject node_json = new JObject();

                node_json["value"] = i;
                node_json["leaf"] = true;
                node_json["type"] = "";
                nodes_json.Add(node_json);
            }
            result_json["nodes"] = nodes_json;

            res["result"] = result_json;
            res["error"] = "";

            HDaCacheManager.AddCacheClient(url_txt, client);

            return res.ToString(Formatting.None);
        }

        /// <summary>
        /// For each listed item, takes the property whose id prints as 5018 and converts its data
        /// with ConvertDataType. The result is recorded in DataTypeDictionaryByUrl under this url
        /// and the name as sent, replacing any earlier entry. Items without that property get no
        /// entry, and the reply is always empty.
        /// </summary>
        private string create_item(dynamic cmd)
        {
            string url_txt = cmd.dataItems.args.url.ToString();

            JObject res = new JObject();

            HDaClient client;

            // 判断地址是否使用过DaClient
            if (!HDaCacheManager.ContainsCacheClient(url_txt))
            {
                client = new HDaClient(new Uri(url_txt));

                client.Connect();

                HDaCacheManager.AddCacheClient(url_txt, client);
            }

            client = HDaCacheManager.GetCacheClient(url_txt);

            client.ConnectIfNot();

            int n = cmd.dataItems.items.Count;

            for (int i = 0; i < n; i++)
            {
                string property = cmd.dataItems.items[i];

                var prop = client.GetProperties(property);

                foreach (var j in prop)
                {
                    if (j.PropertyId.ToString() == "5018")
                    {
                        // Creates the url's inner map on first use, so the assignment below has a
                        // target.
                        if (!client.DataTypeDictionaryByUrl.ContainsKey(url_txt))
                        {
                            client.DataTypeDictionaryByUrl[url_txt] = new Dictionary<string, string>();
                        }

                        var val = j.Data.ToString();
                        client.DataTypeDictionaryByUrl[url_txt][property] = client.ConvertDataType(val);
                    }
                }
            }

            HDaCacheManager.AddCacheClient(url_txt, client);

            return "";
        }

        /// <summary>
        /// Uses dataItems.name and dataItems.value directly, with no backslash conversion. Only the
        /// exact strings true and false are mapped, to 1 and 0, before HDaWriteVQT. Other text,
        /// including True, is written as sent.
        /// </summary>
        private string write_item(dynamic cmd)
        {
            string url_txt = cmd.dataItems.args.url.ToString();

            JObject res = new JObject();

            HDaClient client;

            // 判断地址是否使用过DaClient
            if (!HDaCacheManager.ContainsCacheClient(url_txt))
            {
                client = new HDaClient(new Uri(url_txt));

                client.Connect();

                HDaCacheManager.AddCacheClient(url_txt, client);
            }

            client = HDaCacheManager.GetCacheClient(url_txt);

            client.ConnectIfNot();

            string name = cmd.dataItems.name;
            string values = cmd.dataItems.value;

            switch (values)
            {
                case "true":
                    values = "1";
                    break;
                case "false":
                    values = "0";
                    break;
            }

            var result = client.HDaWriteVQT(name, values);

            if (result.Code == Opc.Ua.StatusCodes.Good)
            {
                res["result"] = "";
                res["error"] = "";
            }
            else
            {
                res["error"] = Opc.Ua.StatusCodes.GetDescription(result.Code);
            }

            HDaCacheManager.AddCacheClient(url_txt, client);

            return res.ToString(Formatting.None);
        }

        /// <summary>
        /// Replies purely from HDaCacheManager, with no server read and no fallback. Each requested
        /// name must therefore have been cached by monitor_item under the same spelling. The
        /// timestamp is written as year/month/day with 24-hour time and milliseconds.
        /// </summary>
        private string read_item(dynamic cmd)
        {
            string url_txt = cmd.dataItems.args.url.ToString();

            JObject res = new JObject();

            HDaClient client;

            // 判断地址是否使用过DaClient
            if (!HDaCacheManager.ContainsCacheClient(url_txt))
            {
                client = new HDaClient(new Uri(url_txt));

                client.Connect();

                HDaCacheManager.AddCacheClient(url_txt, client);
            }

            client = HDaCacheManager.GetCacheClient(url_txt);

            client.ConnectIfNot();

            int n = cmd.dataItems.items.Count;

            JObject result_json = new JObject();
            JArray nodes_json = new JArray();

            for (int i = 0; i < n;i++)
            {
                JObject node_json = new JObject();

                string item_name = cmd.dataItems.items[i];
                var val = HDaCacheManager.GetCache(url_txt, item_name);

                node_json["name"] = item_name;

                node_json["value"] = val.Value;
                node_json["quality"] = val.Quality.ToString();
                node_json["timestamp"] = val.Timestamp.ToString("yyyy/MM/dd HH:mm:ss.fff");
                node_json["type"] = val.type;

                nodes_json.Add(node_json);
            }
            result_json["nodes"] = nodes_json;

            res["result"] = result_json;
            res["error"] = "";

            HDaCacheManager.AddCacheClient(url_txt, client);

            return res.ToString(Formatting.None);
        }

        /// <summary>
        /// Takes a one-time snapshot of each item rather than starting a monitor. The dotted name,
        /// A.B for A\B, is first read with HDaStringRead, whose value is only printed. It is then
        /// read through HDaReadVQT, whose result is cached under the name as sent, A\B, which is
        /// the key read_item looks up.
        /// </summary>
        private string monitor_item(dynamic cmd)
        {
            string url_txt = cmd.dataItems.args.url.ToString();

            HDaClient client;

            // 判断地址是否使用过DaClient
            if (!HDaCacheManager.ContainsCacheClient(url_txt))
            {
                client = new HDaClient(new Uri(url_txt));

                client.Connect();

                HDaCacheManager.AddCacheClient(url_txt, client);
            }

            client = HDaCacheManager.GetCacheClient(url_txt);

            client.ConnectIfNot();

            int n = cmd.dataItems.items.Count;
            for (int i = 0; i < n; i++)
            {
                string items_name = cmd.dataItems.items[i];
                string item_name = items_name.Replace("\\", ".");

                client.ClearCacheClient();

                var init_read = client.HDaStringRead(item_name);

                Console.WriteLine("read init ret {0}", init_read.Item1);

                HDaCacheManager.AddCache(url_txt, items_name, client.HDaReadVQT(item_name));
            }

            HDaCacheManager.AddCacheClient(url_txt, client);

            return "";
        }

        /// <summary>
        /// Connects the client first, then stops, disposes and removes the tag monitor held under
        /// this url if there is one. When no monitor is held, it only connects and replies empty.
        /// </summary>
        private string unmonitor_item(dynamic cmd)
        {
            string url_txt = cmd.dataItems.args.url.ToString();

            HDaClient client;

            // 判断地址是否使用过DaClient
            if (!HDaCacheManager.ContainsCacheClient(url_txt))
            {
                client = new HDaClient(new Uri(url_txt));

                client.Connect();

                HDaCacheManager.AddCacheClient(url_txt, client);
            }

            client = HDaCacheManager.GetCacheClient(url_txt);

            client.ConnectIfNot();

            if (HDaCacheManager.ContainsTagMonitor(url_txt))
            {
                var tagMonitor = HDaCacheManager.GetTagMonitor(url_txt);
                tagMonitor.Stop();
                tagMonitor.Dispose();
                HDaCacheManager.RemoveTagMonitor(url_txt);
            }

            HDaCacheManager.AddCacheClient(url_txt, client);

            return "";
        }

        /// <summary>
        /// Drops the cached client for the url without calling Disconnect. A later command for the
        /// url creates a new client.
        /// </summary>
        private string destroy(dynamic cmd)
        {
            string url_txt = cmd.dataItems.args.url.ToString();

            if (HDaCacheManager.ContainsCacheClient(url_txt))
            {
                HDaCacheManager.RemoveCacheClient(url_txt);
            }

            return "";
        }

        /// <summary>
        /// Uses the same DaDicover lookup as the DA handler and emits one entry per discovery URL.
        /// Each entry repeats ApplicationUri, ApplicationType and the full security policy list.
        /// DiscoveryUrls is an object wrapping that one URL.
        /// </summary>
        private string discover(dynamic cmd)
        {
            JObject res = new JObject();

            DaDicover dicoverer = new DaDicover();

            List<DaDicover.ServerInfo> results = dicoverer.FindServers();

            JArray results_json = new JArray();

            foreach (var i in results)
            {
                for (var j = 0; j < i.DiscoveryUrls.Count; j++)
                {
                    JObject server_json = new JObject();
                    JObject urls_json = new JObject();
                    urls_json["DiscoveryUrls"] = i.DiscoveryUrls[j];
                    server_json["ApplicationUri"] = i.ApplicationUri;
                    server_json["ApplicationType"] = i.ApplicationType.ToString();
                    List<string> policyUris = new List<string>();
                    for(var k = 0;k< i.SecurityPolicyUris.Count;k++)
                        policyUris.Add(i.SecurityPolicyUris[k]);
                    server_json["SecurityPolicyUris"] = JArray.FromObject(policyUris);
                    server_json["DiscoveryUrls"] = urls_json;
                    results_json.Add(server_json);
                }
            }

            res["results"] = results_json;
            res["error"] = "";

            return res.ToString(Formatting.None);
        }

        /// <summary>
        /// Walks the folder tree depth-first, adding the current folder's tags before recursing
        /// into subfolders and turning a tag A.B into \A\B.
        /// </summary>
        private void get_tree_leaf(DaFolder tags, ref List<string> ret)
        {
            foreach (var tag in tags.Tags)
            {
                ret.Add("\\" + tag.Replace('.', '\\'));
            }

            // 遍历当前节点下的拥有的目标类型
            foreach (var item in tags.Folders)
            {
                get_tree_leaf(item, ref ret);
            }
        }
    }

}
