// STAND-IN, not the real thing: the control server that commands a GardeRen helper in client mode.
// It listens on ws://127.0.0.1:PORT/ (PORT from the command line), sends each line typed on its
// input to the connected helper as one text message, and prints each reply.
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

class Helper : WebSocketBehavior
{
    protected override void OnOpen()
    {
        Console.WriteLine("helper connected");
    }

    protected override void OnMessage(MessageEventArgs e)
    {
        Console.WriteLine("reply: " + e.Data);
    }
}

static class ControlServer
{
    static void Main(string[] args)
    {
        var server = new WebSocketServer("ws://127.0.0.1:" + args[0]);
        server.AddWebSocketService<Helper>("/");
        server.Start();
        Console.WriteLine("control server on ws://127.0.0.1:" + args[0] + "/, one command a line");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            server.WebSocketServices["/"].Sessions.Broadcast(line);
        }
        server.Stop();
    }
}
