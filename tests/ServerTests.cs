using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using GardeRen;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;
using Xunit;

// The services, the caches and the simulated servers are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServerTests
{
    const string Da = "opcda://localhost/Matrikon.OPC.Simulation";
    const string Hda = "opchda://localhost/Matrikon.OPC.Simulation";

    static readonly Lazy<bool> server = new Lazy<bool>(() =>
    {
        // as Main does in server mode
        new Thread(() => new SP_Server().Run(null)) { IsBackground = true }.Start();
        Thread.Sleep(1000);
        return true;
    });

    internal static string Cmd(string verb, object dataItems, string task = "t1")
    {
        return new JObject { ["task"] = task, ["verb"] = new JObject { ["t1"] = verb }, ["taskID"] = 1, ["messageID"] = 7, ["dataItems"] = JObject.FromObject(dataItems) }.ToString();
    }

    static string[] Talk(int port, params string[] messages)
    {
        Assert.True(server.Value);
        using var socket = new ClientWebSocket();
        socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait();
        // websocket-sharp 1.0.1 drops a session whose first message comes while OnOpen still runs
        Thread.Sleep(300);
        return messages.Select(m =>
        {
            if (m.StartsWith("sleep"))
            {
                Thread.Sleep(500);
                return m;
            }
            socket.SendAsync(Encoding.UTF8.GetBytes(m), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            var buffer = new byte[1 << 16];
            int count = 0;
            WebSocketReceiveResult result;
            do
            {
                // a command that throws on the server gets no reply
                result = socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), new CancellationTokenSource(10000).Token).Result;
                count += result.Count;
            }
            while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(buffer, 0, count);
        }).ToArray();
    }

    static JArray Nodes(string reply)
    {
        return (JArray)JObject.Parse(reply)["result"]["nodes"];
    }

    [Fact]
    public void Server_mode_answers_on_both_ports()
    {
        string[] da = Talk(12000, Cmd("READ", new { }, "t9"), Cmd("FLY", new { }),
            "{\"task\":\"Stop\",\"verb\":{\"Stop\":\"Stop\"},\"taskID\":3,\"messageID\":7,\"dataItems\":{}}");
        Assert.Equal("{\"error\":\"No such Task t9\"}", da[0]);
        Assert.Equal("{\"error\":\"No such Verb FLY\"}", da[1]);
        Assert.Equal(8, (int)JObject.Parse(da[2])["response"]);
        Assert.Equal("{}", Talk(13000, Cmd("READ", new { }, "t9"))[0]);
    }

    [Fact]
    public void Da_connect_and_disconnect_tell_when_they_already_apply()
    {
        var args = new { args = new { url = Da } };
        string[] replies = Talk(12000, Cmd("CREATE", new { url = Da }), Cmd("CONNECT", args), Cmd("DISCONNECT", args),
            Cmd("DISCONNECT", args), Cmd("CONNECT", args), Cmd("DESTROY", args), Cmd("DISCONNECT", args));
        Assert.Equal(new[] { "", Da + " had been connected!", "", Da + " had been disconnected!", "", "", "" },
            replies.Select(r => r == "" ? "" : (string)JObject.Parse(r)["error"]));
    }

    [Fact]
    public void Da_browse_lists_each_folder_and_each_tag_once_and_read_reads_every_tag()
    {
        var args = new { args = new { url = Da } };
        string[] replies = Talk(12000, Cmd("BROWSE", args), Cmd("READ", args), Cmd("INFO", args), Cmd("DISCOVER", args));
        JArray browsed = Nodes(replies[0]);
        Assert.Equal(new[] { "\\Random", "\\Plant", "\\Plant\\Tank1", "\\Plant\\Pump" }, browsed.Where(n => !(bool)n["leaf"]).Select(n => (string)n["value"]));
        string[] tags = browsed.Where(n => (bool)n["leaf"]).Select(n => (string)n["value"]).ToArray();
        Assert.Equal(9, tags.Distinct().Count());
        JArray read = Nodes(replies[1]);
        Assert.Equal(tags.OrderBy(t => t), read.Select(n => (string)n["name"]).OrderBy(t => t));
        JToken counter = read.Single(n => (string)n["name"] == "\\Counter");
        Assert.Equal(("0", "Good", "UInt32"), ((string)counter["value"], (string)counter["quality"], (string)counter["type"]));
        Assert.Equal("Bad", (string)read.Single(n => (string)n["name"] == "\\Plant\\Pump\\Fault")["quality"]);
        Assert.Equal("running", (string)JObject.Parse(replies[2])["result"]["ServerState"]);
        Assert.Contains("opcda://plant-pc/Syrizo.Demo.Server", replies[3]);
    }

    [Fact]
    public void Da_write_changes_the_value_and_a_refused_value_gives_its_status()
    {
        string[] replies = Talk(12000,
            Cmd("WRITE", new { args = new { url = Da, name = "\\Random\\Int1", value = "42" } }),
            Cmd("WRITE", new { args = new { url = Da, name = "\\Random\\Int1", value = "4.2x" } }),
            Cmd("WRITE-ITEM", new { args = new { url = Da }, name = "Random.Boolean", value = "false" }),
            Cmd("WRITE-ITEM", new { args = new { url = Da }, name = "Random.Nothing", value = "1" }),
            Cmd("READ", new { args = new { url = Da } }));
        Assert.Equal("{\"result\":\"\",\"error\":\"\"}", replies[0]);
        Assert.Equal("The value can't be converted to the item's data type.", (string)JObject.Parse(replies[1])["error"]);
        Assert.Equal("{\"result\":\"\",\"error\":\"\"}", replies[2]);
        Assert.Equal("The item is not in the server's address space.", (string)JObject.Parse(replies[3])["error"]);
        JArray read = Nodes(replies[4]);
        Assert.Equal("42", (string)read.Single(n => (string)n["name"] == "\\Random\\Int1")["value"]);
        Assert.Equal("false", (string)read.Single(n => (string)n["name"] == "\\Random\\Boolean")["value"]);
    }

    [Fact]
    public void Da_monitored_items_are_read_from_the_cache_until_unmonitored()
    {
        var args = new { url = Da };
        string[] replies = Talk(12000,
            Cmd("CREATE-ITEM", new { args, items = new[] { "\\Plant\\Tank1\\Level" } }),
            Cmd("READ-ITEM", new { args, items = new[] { "\\Plant\\Tank1\\Level" } }),
            Cmd("MONITOR-ITEM", new { args, items = new[] { "\\Plant\\Pump\\Speed", "\\Plant\\Pump\\Fault" } }),
            Cmd("Append", new { args, item = new { name = "Random.String" } }),
            "sleep",
            Cmd("READ-ITEM", new { args, items = new[] { "\\Plant\\Pump\\Speed", "\\Plant\\Pump\\Fault", "Random.String" } }),
            Cmd("UNMONITOR-ITEM", new { args }),
            "sleep",
            Cmd("WRITE-ITEM", new { args, name = "\\Plant\\Pump\\Speed", value = "5" }),
            "sleep",
            Cmd("READ-ITEM", new { args, items = new[] { "\\Plant\\Pump\\Speed" } }));
        Assert.Equal("Single", (string)Nodes(replies[1])[0]["type"]);
        JArray read = Nodes(replies[5]);
        Assert.Equal(("1200", "Good", "Int16"), ((string)read[0]["value"], (string)read[0]["quality"], (string)read[0]["type"]));
        Assert.Equal(("", "Bad", "Unknown"), ((string)read[1]["value"], (string)read[1]["quality"], (string)read[1]["type"]));
        Assert.Equal("hello", (string)read[2]["value"]);
        Assert.Equal("1200", (string)Nodes(replies[10])[0]["value"]);
    }

    [Fact]
    public void Hda_write_goes_into_history_and_monitor_item_caches_the_newest_value()
    {
        var args = new { url = Hda };
        string[] replies = Talk(13000,
            Cmd("CREATE", new { url = Hda }),
            Cmd("CONNECT", new { args }),
            Cmd("WRITE", new { args = new { url = Hda, name = "\\Random\\Real8", value = "7.25" } }),
            Cmd("WRITE-ITEM", new { args, name = "\\Random\\Real8", value = "x" }),
            Cmd("MONITOR-ITEM", new { args, items = new[] { "\\Random\\Real8" } }),
            Cmd("READ-ITEM", new { args, items = new[] { "\\Random\\Real8" } }),
            Cmd("READ", new { args }));
        Assert.Equal(Hda + " had been connected!", (string)JObject.Parse(replies[1])["error"]);
        Assert.Equal("{\"result\":\"\",\"error\":\"\"}", replies[2]);
        Assert.Equal("The value can't be converted to the item's data type.", (string)JObject.Parse(replies[3])["error"]);
        JToken cached = Nodes(replies[5])[0];
        Assert.Equal(("7.25", "Good", "Double"), ((string)cached["value"], (string)cached["quality"], (string)cached["type"]));
        Assert.Equal("7.25", (string)Nodes(replies[6]).Single(n => (string)n["name"] == "\\Random\\Real8")["value"]);
    }

    class ControlServer : WebSocketBehavior
    {
        internal static readonly BlockingCollection<string> Replies = new BlockingCollection<string>();

        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            Replies.Add(e.Data);
        }
    }

    [Fact]
    public void Client_mode_answers_the_control_server()
    {
        var control = new WebSocketServer("ws://127.0.0.1:17321");
        control.AddWebSocketService<ControlServer>("/");
        control.Start();
        // as Main does in client mode: Run keeps the helper going
        var helper = new Thread(() => new SP_Client().Run("ws://127.0.0.1:17321/")) { IsBackground = true };
        helper.Start();
        for (int i = 0; i < 50 && control.WebSocketServices["/"].Sessions.Count == 0; i++)
        {
            Thread.Sleep(100);
        }
        control.WebSocketServices["/"].Sessions.Broadcast(Cmd("CREATE", new { }));
        Assert.True(ControlServer.Replies.TryTake(out string reply, 5000));
        Assert.Equal("{\"error\":\"Cannot perform runtime binding on a null reference\"}", reply);
        control.WebSocketServices["/"].Sessions.Broadcast(Cmd("READ", new { }, "t9"));
        Assert.True(ControlServer.Replies.TryTake(out reply, 5000));
        Assert.Equal("{\"error\":\"No such Task t9\"}", reply);
        Assert.True(helper.IsAlive);
        control.Stop();
    }
}
