/*
 * Part of the DaClientApp class: it reads report flags from an ini file, browses an OPC DA
 * server's address space into JSON, lists servers on the console, and formats array read values as
 * text. The constructor loads the flags into report and creates the two dictionaries.
 * find_all_nodes and find_sub_nodes both call DaClient.FindChildNodes and append one JObject per
 * named child to an array the caller supplies, with find_all_nodes recursing and find_sub_nodes
 * stopping at one level. test1 and test2 print servers found through OpcCom.ServerEnumerator, and
 * array_to_string turns a ReadEvent's array value into a comma-joined string.
 */
using Obrimex.Opc;
using Obrimex.Opc.Common;
using Obrimex.Opc.Da;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

using WebSocketSharp;
using WebSocketSharp.Server;

using OpcCom;


namespace GardeRen
{
    partial class DaClientApp
    {
        /// <summary>
        /// Maps strings to strings; created empty in the constructor.
        /// </summary>
        private Dictionary<string, string> item_tree_cache;

        /// <summary>
        /// Maps a string key to a DaClient; created empty in the constructor.
        /// </summary>
        private Dictionary<string, DaClient> monitorClientDic;

        /// <summary>
        /// Holds the report flags read from the ini file, each an integer.
        /// </summary>
        private report_config report;
        
        

        public DaClientApp()
        {
            Console.WriteLine("opcda proxy version 1.1");

            // The ini file is opcda_config.ini in the current user's desktop folder, joined with a
            // backslash, so the path is Windows-style.
            String folderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            IniFiles ini = new IniFiles(folderPath + "\\opcda_config.ini");
            // The first five flags default to 1 when the key is missing from the report section.
            report.enable_key = ini.ReadInteger("report", "enable_key", 1);
            report.enable_server_time = ini.ReadInteger("report", "enable_server_time", 1);
            report.enable_source_time = ini.ReadInteger("report", "enable_source_time", 1);
            report.enable_quality = ini.ReadInteger("report", "enable_quality", 1);
            report.enable_type = ini.ReadInteger("report", "enable_type", 1);

            // These two flags default to 0 when the key is missing.
            report.enable_local_time = ini.ReadInteger("report", "enable_local_time", 0);
            report.enable_report_bad = ini.ReadInteger("report", "enable_report_bad", 0);

            item_tree_cache = new Dictionary<string, string>();
            monitorClientDic = new Dictionary<string, DaClient>();

            // Prints the effective values after defaults are applied.
            Console.WriteLine("enable_key={0}\nenable_server_time={1}\nenable_source_time={2}\nenable_quality={3}\nenable_type={4}\nenable_local_time={5}\nenable_report_bad={6}\n",
                report.enable_key, report.enable_server_time, report.enable_source_time, report.enable_quality, report.enable_type, report.enable_local_time, report.enable_report_bad);
        }


        public string CurrentTime()
        {
            // Includes milliseconds after a colon and ends with a space, so it can be put directly
            // in front of a log message.
            return DateTime.Now.ToString("[yyyy/MM/dd HH:mm:ss:fff] ");
        }

        

        /// <summary>
        /// Builds the full subtree below node_name depth-first. Each child becomes {text, ItemName,
        /// HasChildren, IsItem} with the flags as 0 or 1, plus a nodes array when it has children.
        /// </summary>
        public void find_all_nodes(DaClient client, string node_name, ref JArray _parent_array)
        {
            Console.WriteLine("find:"+node_name);

            try
            {
                IEnumerable<NodeInfo> items = client.FindChildNodes(node_name);
                // A null result means the node has no children, and the caller's array is left
                // unchanged.
                if (items == null)
                {
                    Console.WriteLine("no subnodes");
                    return;
                }

                foreach (NodeInfo info in items)
                {
                    // Children without a Name are skipped and produce no JSON entry.
                    if (info.Name == null)
                    {
                        Console.WriteLine("null name");
                        continue;
                    }

                    dynamic this_node = new JObject();

                    this_node.text = info.Name;
                    this_node.ItemName = info.ItemName;
                    // Convert.ToInt32 on a bool gives 1 for true and 0 for false.
                    this_node.HasChildren = Convert.ToInt32(info.HasChildren);
                    this_node.IsItem = Convert.ToInt32(info.IsItem);

                    JArray subNodes = new JArray();

                    if (info.HasChildren)
                    {
                        // Recursion uses ItemName, not the display Name, as the next browse path.
                        // An exception deeper down is caught inside that call, so the subtree
                        // keeps what it gathered before the failure and the siblings are still
                        // browsed.
                        find_all_nodes(client, info.ItemName, ref subNodes);
                        this_node.nodes = subNodes;
                    }

                    _parent_array.Add(this_node);
                }
            }
            catch (Exception e)
            {
                // Entries added to _parent_array before the exception stay in it.
                Console.WriteLine("Error Browsing:" + node_name + " " + e.Message);
            }
        }



        


        /// <summary>
        /// Browses a single level only. A child that has children gets an empty nodes array instead
        /// of a recursive fetch, so its entry shows children exist without listing them.
        /// </summary>
        public void find_sub_nodes(DaClient client, string node_name, ref JArray _parent_array)
        {
            Console.WriteLine("find:" + node_name);

            try
            {
                IEnumerable<NodeInfo> items = client.FindChildNodes(node_name);
                if (items == null)
                {
                    Console.WriteLine("no subnodes");
                    return;
                }

                foreach (NodeInfo info in items)
                {
                    if (info.Name == null)
                    {
                        Console.WriteLine("null name");
                        continue;
                    }
                    
                    dynamic this_node = new JObject();
                    this_node.text = info.Name;
                    this_node.ItemName = info.ItemName;
                    this_node.HasChildren = Convert.ToInt32(info.HasChildren);

                    if (info.HasChildren)
                    {
                        JArray subNodes = new JArray();
                        this_node.nodes = subNodes;
                    }

                    this_node.IsItem = Convert.ToInt32(info.IsItem);

                    _parent_array.Add(this_node);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error Browsing:" + node_name + " " + e.Message);
            }
        }

        


        /// <summary>
        /// Lists the servers for the given specification using the enumerator's default host,
        /// prefixing each line with name. An enumeration failure is printed rather than thrown.
        /// </summary>
        public void test1(Opc.Specification spec, string name)
        {
            var opcEnum = new OpcCom.ServerEnumerator();
            try
            {
                Opc.Server[] servers = opcEnum.GetAvailableServers(spec);
                foreach (Opc.Server s in servers)
                {
                    Console.WriteLine(name + " found server:" + s.Name);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(name + e.Message);
            }

        }

        /// <summary>
        /// Enumerates hosts and then queries each one for DA 3.0 servers.
        /// </summary>
        public void test2()
        {
            var opcEnum = new OpcCom.ServerEnumerator();
            string[] hosts = opcEnum.EnumerateHosts();


            foreach (var host in hosts)
            {
                Console.WriteLine("one host=" + host);

                try
                {
                    // The try sits inside the loop, so a host that fails only logs "EXP" and the
                    // remaining hosts are still queried.
                    Opc.Server[] servers = opcEnum.GetAvailableServers(Opc.Specification.COM_DA_30, host, null);
                    foreach (var server in servers)
                    {
                        Console.WriteLine("one sub=" + server);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("EXP" + e.Message);
                }
            }
        }
        



        /// <summary>
        /// Matches the exact runtime type of result.Value against twelve array types and joins the
        /// elements with commas. For example, a double[] of {1.5, 2} gives "1.5,2" under a culture
        /// that uses a period for decimals, since each element uses its default ToString. A null
        /// Value throws on GetType.
        /// </summary>
        public string array_to_string(ReadEvent<object> result)
        {
            if (result.Value.GetType() == typeof(System.String[]))
            {
                string[] vals = (string[])result.Value;
                return string.Join(",", vals);
            }
            else if (result.Value.GetType() == typeof(System.Double[]))
            {
                double[] vals = (double[])result.Value;
                return string.Join<double>(",", vals);
            }
            else if (result.Value.GetType() == typeof(System.Decimal[]))
            {
                decimal[] vals = (decimal[])result.Value;
                return string.Join<decimal>(",", vals);
            }
            else if (result.Value.GetType() == typeof(System.DateTime[]))
            {
                DateTime[] vals = (DateTime[])result.Value;
                // Each DateTime is written with its default ToString, so the output depends on the
                // current culture.
                return string.Join<DateTime>(",", vals);
            }
            else  if (result.Value.GetType() == typeof(System.Boolean[]))
            {
                bool[] vals = (bool[])result.Value;
                return string.Join<bool>(",", vals);
            }
            else  if (result.Value.GetType() == typeof(System.Byte[]))
            {
                byte[] vals = (byte[])result.Value;
                return string.Join<byte>(",", vals);
            }
            else  if (result.Value.GetType() == typeof(System.Single[]))
            {
                // the name of this type is FLoat in opc
                float[] vals = (float[])result.Value;
                return string.Join<float>(",", vals);
            }
            else  if (result.Value.GetType() == typeof(System.SByte[]))
            {
                sbyte[] vals = (sbyte[])result.Value;
                return string.Join<sbyte>(",", vals);
            }
            else  if (result.Value.GetType() == typeof(System.Int16[]))
            {
                short[] vals = (short[])result.Value;
                return string.Join<short>(",", vals);
            }
            else  if (result.Value.GetType() == typeof(System.Int32[]))
            {
                Int32[] vals = (int[])result.Value;
                return string.Join<Int32>(",", vals);
            }
            else  if (result.Value.GetType() == typeof(System.UInt16[]))
            {
                ushort[] vals = (ushort[])result.Value;
                return string.Join<ushort>(",", vals);
            }
            else  if (result.Value.GetType() == typeof(System.UInt32[]))
            {
                uint[] vals = (uint[])result.Value;
                return string.Join<uint>(",", vals);
            }
            // Any other type, including a scalar or an array type not listed such as Int64[],
            // returns only its type name, for example "System.Int64[]".
            return result.Value.GetType().ToString();
        }


    }
}
