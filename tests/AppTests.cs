using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GardeRen;
using Newtonsoft.Json.Linq;
using Obrimex.Opc.Common;
using Obrimex.Opc.Da;
using Obrimex.Opc.Hda;
using Syrizo.RPC.Api;
using Xunit;

public class AppTests
{
    const string Da = "opcda://localhost/Matrikon.OPC.Simulation";

    static string Printed(Action action)
    {
        TextWriter console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        Console.SetIn(new StringReader(""));
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return printed.ToString();
    }

    static JObject ReadListOnce(string server, params object[] items)
    {
        return JObject.Parse(new HDaHelperApp().HandleCommand(JObject.FromObject(new { cmd = "read_list_once", id = "9", ip = "localhost", server, items }).ToString()));
    }

    static object Item(string name, DateTime start, string num, string aggregate, string interval = "0")
    {
        return new { name, time_start = start.ToString("yyyy/MM/dd HH:mm:ss"), time_end = start.AddHours(1).ToString("yyyy/MM/dd HH:mm:ss"), num, aggregate, aggregate_interval = interval };
    }

    [Fact]
    public void Helper_read_list_once_gives_raw_and_processed_history_in_time_order()
    {
        var history = new Opc.Hda.Server("opchda://localhost/Matrikon.OPC.Simulation");
        history.Connect();
        DateTime start = DateTime.Today.AddDays(-3);
        foreach (var (minutes, value) in new[] { (30, "3"), (10, "1"), (20, "2") })
        {
            history.InsertReplace(new Opc.ItemIdentifier("Plant.Tank1.Level"), start.AddMinutes(minutes), value);
        }
        JObject result = ReadListOnce("Matrikon.OPC.Simulation",
            Item("Plant.Tank1.Level", start, "2", "0"),
            Item("Plant.Nothing", start, "2", "0"),
            Item("Plant.Tank1.Level", start, "0", "3", "3600"),
            Item("Plant.Tank1.Level", start, "0", "99", "3600"));
        Assert.Equal("success", (string)result["result"]);
        Assert.Equal(2, result["items"].Count());
        Assert.Equal(new[] { "1", "2" }, result["items"][0]["values"].Select(v => (string)v["value"]));
        Assert.Equal(new[] { "2" }, result["items"][1]["values"].Select(v => (string)v["value"]));
    }

    [Fact]
    public void Helper_commands_fail_as_they_say()
    {
        var app = new HDaHelperApp();
        Assert.Equal("failed", (string)ReadListOnce("No.Such.Server", Item("Random.Int1", DateTime.Today, "1", "0"))["result"]);
        // a time_start that is not yyyy/MM/dd HH:mm:ss becomes now, so nothing is counted after it
        JObject counted = ReadListOnce("Matrikon.OPC.Simulation", new { name = "Random.Int1", time_start = "yesterday", time_end = "2099/01/01 00:00:00", num = "0", aggregate = "5", aggregate_interval = "0" });
        Assert.Equal("0", (string)counted["items"][0]["values"][0]["value"]);
        Assert.Equal("failed, command not process", (string)JObject.Parse(app.HandleCommand("{\"cmd\":\"fly\",\"id\":\"1\"}"))["result"]);
        Assert.Equal("success_hda", (string)JObject.Parse(app.HandleCommand("{\"cmd\":\"info\",\"id\":\"1\"}"))["result"]);
        Assert.Equal("success", (string)JObject.Parse(app.HandleCommand("{\"cmd\":\"try_connect_server\",\"id\":\"1\",\"ip\":\"localhost\",\"server\":\"Matrikon.OPC.Simulation\"}"))["result"]);
        Assert.Equal("failed", (string)JObject.Parse(app.HandleCommand("{\"cmd\":\"try_connect_server\",\"id\":\"1\",\"ip\":\"plant-pc\",\"server\":\"Matrikon.OPC.Simulation\"}"))["result"]);
        string printed = Printed(app.test1);
        Assert.Contains("TimeStamp\tValue\tQuality", printed);
        Assert.Contains(" 7 Good", printed);
    }

    [Fact]
    public void Da_app_public_calls_walk_the_tree_list_servers_and_format_values()
    {
        var client = new DaClient(new Uri(Da));
        client.Connect();
        var app = new DaClientApp();
        var all = new JArray();
        var sub = new JArray();
        app.find_all_nodes(client, "", ref all);
        app.find_sub_nodes(client, "\\Plant", ref sub);
        Assert.Equal(new[] { "Random", "Plant", "Counter" }, all.Select(n => (string)n["text"]));
        Assert.Equal("Plant.Tank1.Valve", (string)all[1]["nodes"][0]["nodes"][1]["ItemName"]);
        Assert.Equal(new[] { "Tank1", "Pump" }, sub.Select(n => (string)n["text"]));
        Assert.Empty(sub[0]["nodes"]);

        string printed = Printed(() => { app.test1(Opc.Specification.COM_DA_30, "DA"); app.test2(); });
        Assert.Contains("DA found server:Matrikon.OPC.Simulation", printed);
        Assert.Contains("one host=plant-pc" + Environment.NewLine + "one sub=Syrizo.Demo.Server", printed);

        Assert.Equal("3,7,12", app.array_to_string(new ReadEvent<object> { Value = new[] { 3, 7, 12 } }));
        Assert.Equal("System.Int64[]", app.array_to_string(new ReadEvent<object> { Value = new long[] { 3 } }));

        client.DataTypeDictionaryByUrl[Da] = new Dictionary<string, string> { ["a"] = "Int32", ["b"] = "String" };
        DaCacheManager.AddCache(Da, "a", new ReadEvent<object> { Value = 5 });
        DaCacheManager.AddCache(Da, "b", new ReadEvent<object> { Value = "say \"x\" \\" });
        Assert.Equal(("5", "say \"x\" \\"), (app.SerializeValue(client, "a", Da), (string)JToken.Parse(app.SerializeValue(client, "b", Da))));
        var hda = new HDaClient(new Uri(Da));
        hda.DataTypeDictionaryByUrl[Da] = new Dictionary<string, string> { ["a"] = "Boolean", ["b"] = "String" };
        HDaCacheManager.AddCache(Da, "a", new ReadEvent<object> { Value = true });
        HDaCacheManager.AddCache(Da, "b", new ReadEvent<object> { Value = "say \"x\"" });
        Assert.Equal(("true", "say \"x\""), (new HDaClientApp().SerializeValue(hda, "a", Da), (string)JToken.Parse(new HDaClientApp().SerializeValue(hda, "b", Da))));
    }

    [Fact]
    public void Report_switches_come_from_the_desktop_ini_file_with_defaults()
    {
        string home = Environment.GetEnvironmentVariable("HOME");
        string temp = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(temp, "Desktop"));
        Environment.SetEnvironmentVariable("HOME", temp);
        try
        {
            Assert.Contains("enable_key=1\nenable_server_time=1\nenable_source_time=1\nenable_quality=1\nenable_type=1\nenable_local_time=0\nenable_report_bad=0\n", Printed(() => new DaClientApp()));
            File.WriteAllText(Path.Combine(temp, "Desktop", "opcda_config.ini"), "[report]\nenable_key = 0\nenable_report_bad=1\nenable_quality=x\n[other]\nenable_type=0\n");
            Assert.Contains("enable_key=0\nenable_server_time=1\nenable_source_time=1\nenable_quality=1\nenable_type=1\nenable_local_time=0\nenable_report_bad=1\n", Printed(() => new DaClientApp()));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [Fact]
    public void Rpc_arguments_and_context_convert_arrays_keep_the_last_write_and_refuse_unknown_names()
    {
        var args = new DefaultFuncArgs();
        args.AddAll(JObject.Parse("{\"a\":[1,2],\"n\":5}").ToObject<Dictionary<string, object>>());
        args.AddArg("n", 6);
        Assert.Equal(new[] { 1, 2 }, args.GetArg<int[]>("a"));
        Assert.Throws<InvalidCastException>(() => args.GetArg<List<int>>("a"));
        Assert.Equal(6, args.GetArg<int>("n"));
        Assert.Throws<KeyNotFoundException>(() => args.GetArg<int>("m"));

        var context = new DefaultFuncContext();
        context.SetProperty("keep", "k");
        context.SetProperties(new Dictionary<string, object> { ["a"] = new JArray(1, 2), ["keep"] = "new" });
        Assert.Equal(new[] { 1, 2 }, context.GetProperty<int[]>("a"));
        Assert.Equal("new", context.GetProperty<string>("keep"));
        Assert.Throws<KeyNotFoundException>(() => context.GetProperty<int>("m"));
    }
}
