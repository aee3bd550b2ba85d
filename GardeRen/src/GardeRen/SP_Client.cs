/*
 * Runs a websocket worker that connects to a server URL, waits for text messages, hands each one
 * to a DaClientApp command handler and sends the handler's string reply back. Run starts a
 * dedicated thread and joins it, so the caller is blocked until the receive loop ends. Connect,
 * receive and send all share the webSocket field, and reconnecting replaces it, so the other
 * methods then use the new socket. A failed connection is retried every second with no limit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Opc.Ua;
using Opc.Ua.Configuration;

namespace GardeRen
{
    public class SP_Client
    {
        string server_url = "";
        ClientWebSocket webSocket = null;
        int running = 1;
        public SP_Client()
        {

        }

        public string CurrentTime()
        {
            // Local time in brackets, down to milliseconds, followed by a space so it can be used
            // as a log prefix.
            return System.DateTime.Now.ToString("[yyyy/MM/dd HH:mm:ss:fff] ");
        }

        async Task WebsocketSend(ClientWebSocket socket, string message)
        {
            // When the socket is not open, the reply is logged and dropped rather than queued.
            if (socket.State != WebSocketState.Open)
            {
                Console.WriteLine("Server websocket not opened");
                return;
            }
            try
            {
                await webSocket.SendAsync(new ArraySegment<byte>(UTF8Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception e)
            {
                // Send failures are only logged, so the caller's loop keeps going.
                Console.WriteLine("WebsocketSend exception:" + e);
            }
        }

        async Task<string> WebsocketReceive(ClientWebSocket socket)
        {
            // On a closed socket this waits a second and returns empty, so the main loop reaches
            // its reconnect check without spinning.
            if (socket.State != WebSocketState.Open)
            {
                Console.WriteLine("Server websocket not opened");
                Thread.Sleep(1000);
                return "";
            }
            Console.WriteLine("WebsocketReceive");
            // A message larger than the buffer arrives in chunks, for example 20000 bytes as 8192,
            // 8192 and 3616. Each chunk is appended to the stream until EndOfMessage.
            var buffer = new ArraySegment<byte>(new byte[8192]);
            WebSocketReceiveResult result = null;
            using (var ms = new MemoryStream())
            {
                do
                {
                    try
                    {
                        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        ms.Write(buffer.Array, buffer.Offset, result.Count);
                    }
                    catch (Exception e)
                    {
                        // Any partial data is discarded on failure and the caller gets an empty
                        // string.
                        Console.WriteLine("WebsocketReceive Failed:" + e);
                        return "";
                    }
                }
                while (!result.EndOfMessage);
                // The stream is rewound so the reader starts at the first byte written.
                ms.Seek(0, SeekOrigin.Begin);
                // Binary and close frames produce an empty string, which means nothing is sent
                // back.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    using (var reader = new StreamReader(ms, Encoding.UTF8))
                    {
                        Console.WriteLine(CurrentTime() + " Received data at");
                        string ret = reader.ReadToEnd();
                        return ret;
                    }
                }

                return "";
            }
        }

        async Task WebsocketConnect(string server_url)
        {
            bool connected = false;
            while (!connected)
            {
                try
                {
                    // A ClientWebSocket cannot connect a second time, so each attempt disposes the
                    // old instance and builds a new one.
                    webSocket?.Dispose();
                    webSocket = new ClientWebSocket();
                    Console.WriteLine("Connect to Websocket Server:" + server_url);
                    await webSocket.ConnectAsync(new Uri(server_url), CancellationToken.None);
                    connected = true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Websocket connect failed:" + e.Message);
                    Thread.Sleep(1000);
                }
            }
        }
        async Task ThreadMethodAsync()
        {
            await WebsocketConnect(server_url);
            // A single handler instance serves every command, so any state it holds carries over
            // between messages.
            DaClientApp app = new DaClientApp();
            Console.WriteLine("Syrizo thread starts");
            while (running == 1)
            {
                Console.WriteLine("Running");
                // Checked before every receive, so a dropped connection is rebuilt before the next
                // read.
                if (webSocket.State != WebSocketState.Open)
                {
                    Console.WriteLine("Server websocket is closed");
                    await WebsocketConnect(server_url);
                }
                var message = await WebsocketReceive(webSocket);
                // An empty string means no usable message, so no reply is sent.
                if (message.Length>0)
                {
                    string response;
                    try
                    {
                        response = app.HandleCommand(message);
                    }
                    catch (Exception e)
                    {
                        // A bad command gets its error back; the worker keeps running.
                        response = JsonConvert.SerializeObject(new { error = e.Message });
                    }
                    await WebsocketSend(webSocket, response);
                }
            }
            Console.WriteLine("Running Exit");
            // Sends a normal close handshake before disposing the socket.
            await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "1", CancellationToken.None);
            webSocket.Dispose();
        }
        public void Run(string server_url)
        {
            this.server_url = server_url;
            // Wait blocks this thread on the async loop, and Join then holds the caller of Run
            // until the loop finishes.
            Thread threadObj = new Thread(new ThreadStart(() => ThreadMethodAsync().Wait()));
            threadObj.Start();
            threadObj.Join();
        }

        public void performance_test_variable_fps()
        {
            return;
        }
    }
}
