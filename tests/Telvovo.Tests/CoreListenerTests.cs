using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Telvovo.Core;
using Telvovo.Core.Coms.TCP;
using Telvovo.Core.Messages;
using Telvovo.Core.Player;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// The launcher listener (ClientManager.cs, Messages/TCPMessageController.cs,
    /// Coms/TCP/TCPCommunicationsChannel.cs) and the script bridge (Player/ScriptablePlayer.cs).
    /// A listener that builds a player runs in a launcher process of its own (LauncherHost below), as a
    /// launcher runs it; the test is the second launcher start that forwards its command line to it.
    /// All use of port 40000 is in the "listener" collection, which runs in the parallel phase, before the
    /// installer collection (whose installer runs ask the listener on 40000 to quit).
    /// In the test process itself no TelvovoPlayer may be built: the player's queue events stay
    /// subscribed on the COM stand-in, and when xunit unloads the test AppDomain Mono aborts in the GC;
    /// and a second player in one Mono process fails in Dispatcher.Run.
    /// </summary>
    [Collection("listener")]
    public class CoreListenerTests
    {
        const string PartnerID = "coretests";
        const string Host = "core-tests.example";

        /// <summary>
        /// A launcher: runs the listener until told to quit, reports its partner's initialize, and feeds
        /// each line of its stdin to the script bridge on its partner's player, printing each answer.
        /// </summary>
        const string LauncherHost = @"
using System;
using System.Threading;
using Telvovo.Core;
using Telvovo.Core.Player;

class LauncherHost
{
    static void Main(string[] args)
    {
        var manager = new ClientManager();
        var stopped = new ManualResetEvent(false);
        manager.OnPartnerTerminate += (s, e) => { manager.Dispose(); stopped.Set(); };
        manager.OnPartnerInitialize += (s, e) => Console.WriteLine(""initialized "" + e.Partner.PartnerID + "" "" + e.Partner.Host);
        new Thread(() =>
        {
            ScriptablePlayer bridge = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (bridge == null)
                {
                    bridge = new ScriptablePlayer(manager.GetPartnerPlayer(args[0], args[1], Partner.InitSource.Applet));
                    bridge.OnScriptInvoked += (s, e) => Console.WriteLine(e.MethodName + "" "" + string.Join("" "", e.Params));
                }
                bridge.sendCommand(line);
            }
        }) { IsBackground = true }.Start();
        Console.WriteLine(""started"");
        stopped.WaitOne(120000);
        Environment.Exit(0);
    }
}";

        /// <summary>
        /// Probes with a synchronous connect: a ConnectToListener that times out leaves a pending connect
        /// whose completion, under Mono, throws on a pool thread and ends the process.
        /// </summary>
        static bool ListenerAccepts()
        {
            using (var probe = new TcpClient())
            {
                try
                {
                    probe.Connect(IPAddress.Loopback, 40000);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs the test against a launcher process; the launcher's listener is closed as a launcher
        /// closes it, and the process must then end by itself.
        /// </summary>
        static void WithLauncher(Action<TestSupport.MonoProgram> test)
        {
            string dir = TestSupport.NewTempDirectory();
            try
            {
                string exe = TestSupport.CompileProgram(dir, "LauncherHost", LauncherHost);
                using (var launcher = new TestSupport.MonoProgram(exe, PartnerID + " " + Host))
                {
                    Assert.Equal("started", launcher.NextLine(30000));
                    // The constructor returns before the listener thread accepts connections.
                    Assert.True(TestSupport.WaitUntil(ListenerAccepts, 10000), "listener did not start");

                    test(launcher);

                    ClientManager.CloseAllClients();
                    Assert.False(ClientManager.IsClientManagerRunning());
                    Assert.Equal(0, launcher.WaitForExit(30000));
                }
            }
            finally
            {
                TestSupport.DeleteDirectory(dir);
            }
        }

        static PlayerMessage Send(params string[] commandLine)
        {
            PlayerMessage reply = ClientManager.SendListenerMessage(PlayerMessage.CreateMessageFromCommandLine(PartnerID, Host, commandLine), true);
            Assert.NotNull(reply);
            // A connection closed without a reply also comes back as a message, an empty one;
            // here that means the listener was quit, e.g. by another test run on this machine.
            Assert.False(string.IsNullOrEmpty(reply.RawRequest), "no reply to " + string.Join(" ", commandLine));
            return reply;
        }

        [Fact]
        public void LauncherCommandLineIsForwardedToTheRunningListener()
        {
            WithLauncher(launcher =>
            {
                // Only one listener at a time.
                Assert.Throws<InvalidOperationException>(() => new ClientManager());

                PlayerMessage init = Send("Launcher.exe");
                Assert.False(init.HasError, init.LastError);
                Assert.Equal(PlayerCommand.Initialize, init.Command);
                Assert.Equal(PartnerID, init.PartnerID);
                Assert.Equal("initialized " + PartnerID + " " + Host, launcher.NextLine());

                // A player command that needs no native call: a game not in the player's cache comes back as no game.
                PlayerMessage getGame = Send("Launcher.exe", "command", "GetGame", "productid", "1001");
                Assert.False(getGame.HasError, getGame.LastError);
                Assert.Equal(PlayerCommand.GetGame, getGame.Command);
                Assert.Equal(JTokenType.Null, TestSupport.ReplyBody(getGame)["Game"].Type);

                // A command that reaches the native player is answered with its error here (no WPF Dispatcher on Mono).
                PlayerMessage queue = Send("Launcher.exe", "command", "QueueGame", "productid", "1001");
                Assert.Equal("OnPlayerError", queue.Headers["eventname"]);
                JObject error = TestSupport.ReplyBody(queue);
                Assert.Equal("OnPlayerError", (string)error["Command"]);
                Assert.Contains("Dispatcher", (string)error["Message"]);
            });
        }

        [Fact]
        public void ScriptBridgeAnswersThroughOnScriptInvoked()
        {
            WithLauncher(launcher =>
            {
                string Answer(string command, NameValueCollection parameters = null)
                {
                    launcher.WriteLine(MessageSerializer.JsonSerialise(new JSMessage { Command = command, Params = parameters }));
                    string answer = launcher.NextLine();
                    if (answer == "initialized " + PartnerID + " " + Host)   // the bridge's player is built on the first command
                        answer = launcher.NextLine();
                    Assert.NotNull(answer);
                    Assert.StartsWith(ScriptablePlayer.JSEventHandler + " ", answer);
                    return answer.Substring(ScriptablePlayer.JSEventHandler.Length + 1);
                }

                Assert.Equal("{\"Command\":\"DebugMessage\"}", Answer("DebugMessage", new NameValueCollection { { "message", "hello from a test" } }));

                // A command the bridge does not carry out is named back, not failed.
                Assert.Equal("{\"Command\":\"Initialize\",\"Message\":\"UNKNOWN COMMAND::Initialize\"}", Answer("Initialize"));

                // An unknown command and a failing player command answer with the error form.
                string unknown = Answer("Dance");
                Assert.StartsWith("{\"Command\":\"onplayererror\",\"Message\":\"OnPlayerMessage Exception = System.ArgumentException", unknown);
                Assert.Contains("Dance", unknown);
                string failing = Answer("GetInstalledGames");
                Assert.StartsWith("{\"Command\":\"onplayererror\",\"Message\":\"OnPlayerMessage Exception = System.NotSupportedException: Call localonly", failing);
            });
        }

        /// <summary>
        /// A page whose handler fails on every call (its script not ready): the answer to a command is
        /// lost, but the failure is not reported to that handler again and again without end.
        /// </summary>
        [Fact]
        public void ScriptHandlerThatAlwaysFailsIsNotCalledWithoutEnd()
        {
            var bridge = new ScriptablePlayer(null);
            int calls = 0;
            bridge.OnScriptInvoked += (s, e) => { Interlocked.Increment(ref calls); throw new InvalidOperationException("page not ready"); };

            bridge.sendCommand(MessageSerializer.JsonSerialise(new JSMessage { Command = "DebugMessage", Params = new NameValueCollection { { "message", "hello" } } }));

            Assert.True(TestSupport.WaitUntil(() => calls > 0, 10000), "no answer");
            Thread.Sleep(1000);
            Assert.Equal(1, calls);
        }

        /// <summary>
        /// Requests that build no player, so the listener runs in the test process.
        /// </summary>
        [Fact]
        public void BadRequestsAreAnsweredWithTheirErrorAndTerminateEndsTheListener()
        {
            var manager = new ClientManager();
            manager.OnPartnerTerminate += (sender, e) => manager.Dispose();
            try
            {
                Assert.True(TestSupport.WaitUntil(ListenerAccepts, 10000), "listener did not start");

                // No partner header: the message itself comes back flagged with the parse error.
                const string noPartner = "<PlayerMessage xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\"><MessageType>Internal</MessageType>" +
                    "<Headers><Item><Name>host</Name><Value>" + Host + "</Value></Item><Item><Name>command</Name><Value>Initialize</Value></Item></Headers></PlayerMessage>";
                string raw;
                using (var client = TCPMessageController.ConnectToListener(5000))
                {
                    Assert.NotNull(client);
                    raw = TCPCommunicationsChannel.SendClientMessage(client, noPartner, true);
                }
                var parseError = new PlayerMessage(Guid.NewGuid().ToString("N"), raw);
                Assert.True(parseError.HasError);
                Assert.Equal("Partner ID required", parseError.LastError);

                // The same message in two writes half a second apart, with a character of two bytes
                // (UTF-8, the default encoding here) in a header that the reply carries back: read whole.
                string noted = noPartner.Replace("</Headers>", "<Item><Name>note</Name><Value>Café</Value></Item></Headers>");
                int half = noted.Length / 2;
                using (var client = TCPMessageController.ConnectToListener(5000))
                {
                    Assert.NotNull(client);
                    byte[] first = Encoding.Default.GetBytes(noted.Substring(0, half));
                    client.GetStream().Write(first, 0, first.Length);
                    Thread.Sleep(500);
                    raw = TCPCommunicationsChannel.SendClientMessage(client, noted.Substring(half), true);
                }
                var whole = new PlayerMessage(Guid.NewGuid().ToString("N"), raw);
                Assert.Equal("Partner ID required", whole.LastError);
                Assert.Equal("Café", whole.Headers["note"]);

                // A partner header that names no partner is refused when the listener looks up the player.
                var emptyPartner = new PlayerMessage(Guid.NewGuid().ToString("N")) { PartnerID = "", PartnerHost = Host, Command = PlayerCommand.Initialize };
                PlayerMessage refused = ClientManager.SendListenerMessage(emptyPartner, true);
                Assert.NotNull(refused);
                Assert.True(refused.HasError);
                Assert.Equal("Invalid partner parameter!", refused.LastError);

                // Terminate as a message: no answer; the listener raises OnPartnerTerminate and the launcher disposes it.
                var terminate = new PlayerMessage(Guid.NewGuid().ToString("N")) { PartnerID = PartnerID, PartnerHost = Host, Command = PlayerCommand.Terminate };
                ClientManager.SendListenerMessage(terminate, false);
                Assert.True(TestSupport.WaitUntil(() => !ListenerAccepts(), 10000), "listener still running after Terminate");
                Assert.False(ClientManager.IsClientManagerRunning());
            }
            finally
            {
                if (ListenerAccepts())
                    ClientManager.CloseAllClients();
                manager.Dispose();
            }
        }
    }
}
