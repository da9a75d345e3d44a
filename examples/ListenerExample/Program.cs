/*
 * The launcher's part of the core, in short: start the ClientManager listener, send it an
 * Initialize and a QueueGame message for a partner, feed one JSON command to the script bridge,
 * then close the listener. Usage: ListenerExample.exe [partnerID] [partnerHost]
 */
using System;
using System.Threading;
using Telvovo.Core;
using Telvovo.Core.Player;

class Program
{
    static void Main(string[] args)
    {
        string partnerID = args.Length > 0 ? args[0] : "demo";
        string partnerHost = args.Length > 1 ? args[1] : "games.demo.example";

        var manager = new ClientManager();
        // A launcher ends its listener when asked to quit (CloseAllClients).
        manager.OnPartnerTerminate += (sender, e) => manager.Dispose();
        // The listener opens its socket on its own thread: wait until it accepts.
        for (int i = 0; i < 50 && !ClientManager.IsClientManagerRunning(); i++)
            Thread.Sleep(100);
        PlayerMessage initialize = PlayerMessage.CreateMessageFromCommandLine(partnerID, partnerHost, new string[0]);
        Print("Initialize", ClientManager.SendListenerMessage(initialize, true));
        Console.WriteLine("Listener running: " + ClientManager.IsClientManagerRunning());

        PlayerMessage queueGame = PlayerMessage.CreateMessageFromCommandLine(partnerID, partnerHost,
            new[] { "ListenerExample.exe", "command", "QueueGame", "productid", "1001" });
        Print("QueueGame", ClientManager.SendListenerMessage(queueGame, true));

        var answered = new ManualResetEvent(false);
        var bridge = new ScriptablePlayer(manager.GetPartnerPlayer(partnerID, partnerHost, Partner.InitSource.Applet));
        bridge.OnScriptInvoked += (sender, e) =>
        {
            Console.WriteLine("Script bridge -> {0}({1})", e.MethodName, string.Join(", ", e.Params));
            answered.Set();
        };
        var command = new JSMessage { Command = "DebugMessage", Params = new NameValueCollection { { "message", "hello from the example" } } };
        bridge.sendCommand(Telvovo.Core.Messages.MessageSerializer.JsonSerialise(command));
        answered.WaitOne(10000);

        ClientManager.CloseAllClients();
        Console.WriteLine("Listener running: " + ClientManager.IsClientManagerRunning());
    }

    static void Print(string what, PlayerMessage answer)
    {
        if (answer == null)
            Console.WriteLine("{0} -> no answer", what);
        else
            Console.WriteLine("{0} -> command {1}, event {2}, error {3} {4}", what, answer.Command,
                answer.Headers.ContainsKey("eventname") ? answer.Headers["eventname"] : "-", answer.HasError, answer.LastError);
    }
}
