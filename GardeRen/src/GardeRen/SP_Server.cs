/*
 * Hosts two WebSocket endpoints on all IPv4 interfaces: port 12000 for DA commands and port 13000
 * for HDA commands. Each is bound at path / to a behavior that hands every text message to a
 * command handler and sends back its reply. Run starts a worker thread and blocks on it; that
 * thread starts both servers and then polls running once a second.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Syrizo.RPC;
using System.Threading;

using WebSocketSharp.Server;
using WebSocketSharp;
using Newtonsoft.Json.Linq;

namespace GardeRen
{
    /// <summary>
    /// WebSocketSharp creates a behavior instance per session, so each DA connection gets its own
    /// DaClientApp, created in OnOpen. Clients and cached values still live in the static
    /// DaCacheManager and are shared by all sessions.
    /// </summary>
    public class OPC_WS_Server : WebSocketBehavior
    {
        private string _name;

        private DaClientApp app;

        protected override void OnClose(CloseEventArgs e)
        {
            Console.WriteLine("OnClose");
        }

        protected override void OnOpen()
        {
            System.Console.WriteLine("OnOpen");

            app = new DaClientApp();
        }

        /// <summary>
        /// Every message gets exactly one reply, even when HandleCommand returns an empty string.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            var res = app.HandleCommand(e.Data);

            Send(res);
        }
    }

    /// <summary>
    /// Serves HDA commands the same way: a fresh HDaClientApp per session, backed by the shared
    /// HDaCacheManager.
    /// </summary>
    public class OPC_HDA_WS_Server : WebSocketBehavior
    {
        private string _name;

        private HDaClientApp app;

        protected override void OnClose(CloseEventArgs e)
        {
            Console.WriteLine("OnClose");
        }

        protected override void OnOpen()
        {
            System.Console.WriteLine("OnOpen");

            app = new HDaClientApp();
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var res = app.HandleCommand(e.Data);

            Send(res);
        }
    }


    public class SP_Server
    {
        private int running;

        public SP_Server()
        {
            this.running = 1;
        }

        public string CurrentTime()
        {
            return System.DateTime.Now.ToString("[yyyy/MM/dd HH:mm:ss:fff] ");
        }

        private async Task WebsocketSend(string message)
        {
        }

        private async Task<string> WebsocketReceive()
        {
            return "";
        }

        /// <summary>
        /// Both start methods assign this one field. After startup it refers to the HDA server,
        /// which is the one stopped after the loop.
        /// </summary>
        WebSocketServer webSocketServer;

        private void Websocket_Server_Start_Da()
        {
            webSocketServer = new WebSocketServer("ws://0.0.0.0:12000");

            webSocketServer.AddWebSocketService<OPC_WS_Server>("/");

            webSocketServer.Log.Level = LogLevel.Debug;

            webSocketServer.AllowForwardedRequest = true;

            webSocketServer.Start();

            if (webSocketServer.IsListening)
            {
                Console.WriteLine("OPC-DA Listening on port 12000");
                foreach (string path in webSocketServer.WebSocketServices.Paths)
                    Console.WriteLine("- {0}", path);
            }
        }

        private void Websocket_Server_Start_Hda()
        {
            webSocketServer = new WebSocketServer("ws://0.0.0.0:13000");

            webSocketServer.AddWebSocketService<OPC_HDA_WS_Server>("/");

            webSocketServer.Log.Level = LogLevel.Debug;

            webSocketServer.AllowForwardedRequest = true;

            // Only the HDA start is guarded. On failure it prints and returns, and the DA server
            // started earlier keeps running.
            try
            {
                webSocketServer.Start();
            }
            catch
            {
                System.Console.WriteLine("OPC-HDA Start failed on port 13000, will exit");
                return;
            }
            if (webSocketServer.IsListening)
            {
                Console.WriteLine("OPC-HDA: Listening on port 13000");
                foreach (string path in webSocketServer.WebSocketServices.Paths)
                    Console.WriteLine("- {0}", path);
            }
        }

        private async void ThreadMethodAsync()
        {
            System.Console.WriteLine("Version 1.6(20201127)");

            Websocket_Server_Start_Da();
            Websocket_Server_Start_Hda();

            System.Console.WriteLine("Running");

            // Polls once a second while running is 1; the constructor sets it to 1.
            while (running == 1)
            {
                Thread.Sleep(1000);
            }
            System.Console.WriteLine("Exit");
            webSocketServer.Stop();
        }

        public void Run(string server_url)
        {
            // ThreadMethodAsync has no await, so it runs to completion on this thread. Join keeps
            // Run blocked until the loop ends.
            System.Threading.Thread thread = new Thread(ThreadMethodAsync);

            thread.Start();
            thread.Join();
        }
    }
}
