/*
 * Answers JSON commands about OPC HDA servers. HandleCommand parses a command string, branches on
 * its "cmd" field, and returns a JSON string that always echoes the request's "id" together with a
 * "result" value. For "read_list_once" it connects a syrizo.OPCHDAClient, reads each listed item
 * as raw or aggregated history, and turns the rows into JSON before disconnecting. test1 is a
 * fixed console demo of the same raw read, and Main picks SP_Server or SP_Client depending on
 * whether an argument was given.
 */
using syrizo;
using Opc;
using Opc.Hda;
using System;
using System.Data;
using Opc.Ua;
using Opc.Ua.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Net.Sockets;

namespace GardeRen
{
    class HDaHelperApp
    {
        private Opc.Hda.Server _server;

        public HDaHelperApp() { }

        /// <summary>
        /// The result is the local time in brackets with milliseconds after a colon, and it ends
        /// with a space so a message can follow it directly.
        /// </summary>
        public string CurrentTime()
        {
            return DateTime.Now.ToString("[yyyy/MM/dd HH:mm:ss:fff] ");
        }

        /// <summary>
        /// Connects to a local simulation server and reads one item's raw history from the past 24
        /// hours, passing 32 and true to ReadRaw. It prints the rows and then waits for Enter.
        /// </summary>
        public void test1()
        {
            string serverName = "Matrikon.OPC.Simulation";
            syrizo.OPCHDAClient client = new syrizo.OPCHDAClient();
            bool ret = client.Connect("localhost", serverName);
            // On a failed connection it returns at once, without calling Disconnect and without
            // waiting for input.
            if (!ret)
            {
                return;
            }

            client.AddItem("Random.Int1");

            DateTime dt_start = DateTime.Now.AddDays(-1);
            DateTime dt_end = DateTime.Now;

            DataTable dt = client.ReadRaw(dt_start, dt_end, 32, true);
            Console.WriteLine("Read done");

            foreach (DataColumn column in dt.Columns)
            {
                Console.Write(column.ColumnName);
                Console.Write("\t");
            }
            Console.WriteLine("");

            foreach (DataRow dr_dt in dt.Rows)
            {
                // The table must have TimeStamp, Value and Quality columns, because indexing a
                // missing column throws.
                Console.WriteLine("{0} {1} {2}", dr_dt["TimeStamp"], dr_dt["Value"], dr_dt["Quality"]);
            }

            client.Disconnect();
            Console.ReadLine();
        }

        /// <summary>
        /// The input must be valid JSON with "cmd" and "id" keys. JObject.Parse throws on bad JSON,
        /// and a missing key makes ToString throw a NullReferenceException.
        /// </summary>
        public string HandleCommand(string json_command)
        {
            JObject json = JObject.Parse(json_command);
            string cmd = json["cmd"].ToString();

            if (cmd == "read_list_once")
            {
                syrizo.OPCHDAClient client = new syrizo.OPCHDAClient();
                bool ret = client.Connect(json["ip"].ToString(), json["server"].ToString());

                dynamic result_json = new JObject();
                result_json.id = json["id"].ToString(); //如果找不到server，则返回未连接的数据

                // A failed connection gives only id and result, with no "items" array.
                if (ret == false)
                {
                    result_json.result = "failed";
                    client.Disconnect();
                    return result_json.ToString();
                }

                result_json.result = "success";



                JArray items_json = new JArray();
                // If "items" is missing, the cast yields null and the foreach throws.
                JArray items = (JArray)json["items"];

                // Every item needs all six keys, even one its branch ignores: "num" is unused on
                // the processed path and "aggregate_interval" on the raw path.
                foreach (JObject item in items)
                {
                    //读取连接配置信息
                    string name = item["name"].ToString();
                    string time_start = item["time_start"].ToString();
                    string time_end = item["time_end"].ToString();
                    string num = item["num"].ToString();
                    string aggregate = item["aggregate"].ToString(); //聚合函数类型
                    string aggregate_interval = item["aggregate_interval"].ToString();

                    DataTable dt = null;

                    // A badly formatted time quietly becomes the current time, so a bad time_start
                    // with a valid past time_end gives a start later than the end.
                    DateTime dt_start = StringToDateTime(time_start);
                    DateTime dt_end = StringToDateTime(time_end);

                    // "0" selects a raw read. Any other value goes through int.Parse as the
                    // aggregate id, so non-numeric text throws a FormatException.
                    if (aggregate.Equals("0"))
                    {
                        Opc.ItemIdentifier itemId = client.AddItem(name);
                        if (itemId == null)
                        {
                            // An item that cannot be added is skipped without any message and is
                            // left out of the response.
                            continue;
                        }

                        dt = client.ReadRaw_One_Item(itemId, dt_start, dt_end, int.Parse(num), true);

                        // The item is cleared after every raw read, and a failed release is only
                        // logged.
                        bool ret_modify = client.ClearItem(itemId);
                        if (!ret_modify)
                        {
                            Console.WriteLine("Release " + name + " failed");
                        }
                    }
                    else
                    {
                        dt = client.ReadProcessed_One_Item(name, dt_start, dt_end,
                                int.Parse(aggregate), int.Parse(aggregate_interval));
                    }





                    // A null table is logged and left out, so the response can list fewer items
                    // than were asked for while result stays "success".
                    if (dt != null)
                    {
                        //创建一个JSON对象，保存点的信息
                        JObject item_json = new JObject();

                        JArray values_json = new JArray();
                        foreach (DataRow dr_dt in dt.Rows)
                        {
                            JObject value_json = new JObject();
                            // Cells pass through ToString, so the timestamp uses the current
                            // culture's default format, not the format of the request.
                            value_json["time"] = dr_dt["TimeStamp"].ToString();
                            value_json["value"] = dr_dt["Value"].ToString();
                            value_json["quality"] = dr_dt["Quality"].ToString();

                            values_json.Add(value_json);
                        }

                        item_json["values"] = values_json;
                        item_json["name"] = name;

                        items_json.Add(item_json);
                    }
                    else
                    {
                        Console.WriteLine("Read failed: " + name + "  " + aggregate);
                    }

                }

                result_json["items"] = items_json;
                // An exception inside the loop skips this Disconnect.
                client.Disconnect();

                return result_json.ToString();
            }

            else if (cmd == "info")
            {
                // "info" answers without contacting any server.
                dynamic result_json = new JObject();
                result_json.id = json["id"].ToString();

                result_json.result = "success_hda";
                result_json.version = "v0.1";

                return result_json.ToString();
            }

            else if (cmd == "try_connect_server")
            {
                syrizo.OPCHDAClient client = new syrizo.OPCHDAClient();
                bool ret = client.Connect(json["ip"].ToString(), json["server"].ToString());

                dynamic result_json = new JObject();
                result_json.id = json["id"].ToString();

                if (!ret)
                {
                    result_json.result = "failed";
                }
                else
                {
                    result_json.result = "success";
                }

                // Disconnect runs whether or not Connect succeeded.
                client.Disconnect();
                return result_json.ToString();
            }


            else
            {
                // An unknown command still needs "id", or it throws.
                dynamic result_json = new JObject();
                result_json.id = json["id"].ToString();
                result_json.result = "failed, command not process";

                return result_json.ToString();
            }
        }
    

        /// <summary>
        /// Parses exactly a four-digit year, slashes, and a 24-hour time with seconds, using the
        /// invariant culture. On a FormatException it logs the string and returns DateTime.Now.
        /// </summary>
        private DateTime StringToDateTime(string dateString)
        {
            string dtFormat = "yyyy/MM/dd HH:mm:ss";
            CultureInfo provider = CultureInfo.InvariantCulture;

            try
            {
                DateTime date = DateTime.ParseExact(dateString, dtFormat, provider);
                return date;
            }
            catch (FormatException)
            {
                Console.WriteLine("{0} is not in the correct format.", dateString);
                return DateTime.Now;
            }
        }


    }

    class Program
    {
        // 没有参数：服务模式（12000 端口 OPC-DA，13000 端口 OPC-HDA）；一个参数：连到控制服务器的 ws:// 地址
        static void Main(string[] args)
        {
            // Extra arguments after the first are ignored.
            if (args.Length == 0)
            {
                new SP_Server().Run(null);
                return;
            }

            new SP_Client().Run(args[0]);
        }
    }
}
