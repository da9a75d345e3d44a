/*
 * Connects a local TCP channel to game players. Each incoming raw request is parsed into a
 * PlayerMessage and routed to a player from the GetPartnerPlayer delegate. ExecuteCommand runs it
 * and sends the response back over the same channel. Player events are serialized to JSON and
 * pushed to the channel unasked, and players are wired to these handlers only the first time they
 * are seen. Static helpers let another process on the same machine connect to the listener, probe
 * it, send it a message or ask it to quit. Set GetPartnerPlayer and call Start before any messages
 * can flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;

using Telvovo.Core.Diagnostics;
using Telvovo.Core.Player;
using Telvovo.Core.Coms.TCP;

using Telvovo.Core.Coms;

namespace Telvovo.Core.Messages
{
    /// <summary>
    /// Signature of OnTerminate; the argument is the controller that is shutting down.
    /// </summary>
    public delegate void TCPMessageControllerDelegate(TCPMessageController controller);

    public class TCPMessageController
    {
        // Listens for instructions from the GUI client.

        ICommunicationsChannel _commsChannel;
        /// <summary>
        /// Players already wired to this controller's handlers. HashSet.Add returns false for a
        /// player already present, which keeps a handler from being attached twice and sending
        /// every event twice.
        /// </summary>
        HashSet<TelvovoPlayer> _createdPlayers;

        /// <summary>
        /// Must be assigned before the first request arrives. GetPlayer calls it unconditionally,
        /// so a null delegate throws, and the message handler turns that into an error reply.
        /// </summary>
        public GetPartnerPlayer GetPartnerPlayer { get; set; }
        private bool _initialized;

        /// <summary>
        /// Raised by TerminateListener in two cases: when the channel reports it is terminating,
        /// and when a Terminate command arrives.
        /// </summary>
        public event TCPMessageControllerDelegate OnTerminate;

        /// <summary>
        /// Creates and wires the channel but does not listen yet; Start opens the port.
        /// </summary>
        public TCPMessageController()
        {
            _createdPlayers = new HashSet<TelvovoPlayer>();

            // use TCP
            _commsChannel = new TCPCommunicationsChannel();
            _commsChannel.OnConnectionClosed += new CommChannelDelegate(_commsChannel_OnConnectionClosed);
            _commsChannel.OnConnectionOpened += new CommChannelDelegate(_commsChannel_OnConnectionOpened);
            _commsChannel.OnError += new CommChannelDelegate(_commsChannel_OnError);
            _commsChannel.OnMessageReceived += new CommChannelDelegate(_commsChannel_OnMessageReceived);
            _commsChannel.OnMessageSent += new CommChannelDelegate(_commsChannel_OnMessageSent);
            // Routes a shutdown started by the channel itself to subscribers of OnTerminate.
            _commsChannel.OnTerminating += new CommChannelDelegate(TerminateListener);
        }

        /// <summary>
        /// The message handler calls this with null sender and message, so it must not use its
        /// arguments. Subscriber exceptions are logged here instead of being thrown back into the
        /// channel or message handler.
        /// </summary>
        private void TerminateListener(object sender, CommMessage e)
        {
            LoggingController.Log("Terminating Listener...");

            try
            {
                // Checks for null because there may be no subscriber, and invoking an event with
                // no handlers would throw.
                if (OnTerminate != null)
                    OnTerminate(this);
            }
            catch (Exception ex)
            {
                LoggingController.LogError(ex);
            }
        }

        /// <summary>
        /// Returns whatever the delegate supplies for this partner, host and source. On null the
        /// caller skips the command and sends no reply. Subscription happens here, so a player only
        /// starts reporting events after its first request.
        /// </summary>
        private TelvovoPlayer GetPlayer(string partnerID, string partnerHost, Telvovo.Core.Partner.InitSource source)
        {
            TelvovoPlayer player = null;
            player = GetPartnerPlayer(partnerID, partnerHost, source);

            if (player != null)
            {
                // True only the first time a player is added, so events are subscribed once per
                // player.
                if (_createdPlayers.Add(player))
                {
                    player.OnDownloadProgress += new PlayerProgressDelegate(player_OnDownloadProgress);
                    player.OnInstallComplete += new PlayerEventDelegate(player_OnInstallComplete);
                    player.OnPreCacheComplete += new PlayerEventDelegate(player_OnPreCacheComplete);
                    player.OnCacheComplete += new PlayerEventDelegate(player_OnCacheComplete);
                    player.OnGameStarted += new PlayerEventDelegate(player_OnGameStarted);
                    player.OnGameEnded += new PlayerEventDelegate(player_OnGameEnded);
                    player.OnGameSessionViolation += new PlayerEventDelegate(player_OnGameSessionViolation);
                    player.OnGameUpdate += new PlayerEventDelegate(player_OnGameUpdate);
                    player.OnUpdateAvailable += new EventHandler(player_OnUpdateAvailable);
                }
            }
            return player;
        }

        /// <summary>
        /// Each player event handler follows the same pattern. It creates a fresh external-event
        /// message instead of reusing a request, serializes an anonymous object naming the event
        /// and product to JSON as Response, and sends it.
        /// </summary>
        void player_OnGameUpdate(object sender, PlayerEventArgs args)
        {
            PlayerMessage msg = PlayerMessage.CreateExternalEvent();
            var content = new { Command = PlayerEvent.OnGameUpdate.ToString(), ProductID = args.ProductID };
            msg.Response = Object.ToJSON(content);
            _commsChannel.SendMessage(msg);
        }

        /// <summary>
        /// The plain EventArgs carries no product, so only the command name is sent.
        /// </summary>
        void player_OnUpdateAvailable(object sender, EventArgs e)
        {
            PlayerMessage msg = PlayerMessage.CreateExternalEvent();
            var content = new { Command = PlayerEvent.OnPlayerUpdateAvailable.ToString() };
            msg.Response = Object.ToJSON(content);
            _commsChannel.SendMessage(msg);
        }

        void player_OnGameSessionViolation(object sender, PlayerEventArgs args)
        {
            PlayerMessage msg = PlayerMessage.CreateExternalEvent();
            var content = new { Command = PlayerEvent.OnGameSessionViolation.ToString(), ProductID = args.ProductID };
            msg.Response = Object.ToJSON(content);
            _commsChannel.SendMessage(msg);
        }

        void player_OnGameEnded(object sender, PlayerEventArgs args)
        {
            PlayerMessage msg = PlayerMessage.CreateExternalEvent();
            var content = new { Command = PlayerEvent.OnGameEnded.ToString(), ProductID = args.ProductID };
            msg.Response = Object.ToJSON(content);
            _commsChannel.SendMessage(msg);
        }

        void player_OnGameStarted(object sender, PlayerEventArgs args)
        {
            PlayerMessage msg = PlayerMessage.CreateExternalEvent();
            var content = new { Command = PlayerEvent.OnGameStarted.ToString(), ProductID = args.ProductID };
            msg.Response = Object.ToJSON(content);
            _commsChannel.SendMessage(msg);
        }

        /// <summary>
        /// Reported to the client under the PlayerEvent.OnPrecacheComplete name.
        /// </summary>
        void player_OnPreCacheComplete(object sender, PlayerEventArgs args)
        {
            PlayerMessage msg = PlayerMessage.CreateExternalEvent();
            var content = new { Command = PlayerEvent.OnPrecacheComplete.ToString(), ProductID = args.ProductID };
            msg.Response = Object.ToJSON(content);
            _commsChannel.SendMessage(msg);
        }

        void player_OnInstallComplete(object sender, PlayerEventArgs args)
        {
            PlayerMessage msg = PlayerMessage.CreateExternalEvent();
            var content = new { Command = PlayerEvent.OnInstallComplete.ToString(), ProductID = args.ProductID };
            msg.Response = Object.ToJSON(content);
            _commsChannel.SendMessage(msg);
        }

        /// <summary>
        /// Copies every progress figure from the event args into the JSON under the same names, so
        /// the client reads them by these field names.
        /// </summary>
        void player_OnDownloadProgress(object sender, DownloadProgressEventArgs args)
        {
            PlayerMessage msg = PlayerMessage.CreateExternalEvent();
            var content = new { Command = PlayerEvent.OnDownloadProgress.ToString(), ProductID = args.ProductID, DownloadedBytes = args.DownloadedBytes,
                TotalBytesToPlay = args.TotalBytesToPlay, TotalBytes = args.TotalBytes, SpeedKBSec = args.SpeedKBSec, TimeRemainingSecs = args.TimeRemainingSecs,
                PercentDownloaded = args.PercentDownloaded };
            msg.Response = Object.ToJSON(content);
            _commsChannel.SendMessage(msg);
        }

        /// <summary>
        /// A completed cache is reported to the client as OnDownloadComplete, not under a name of
        /// its own.
        /// </summary>
        void player_OnCacheComplete(object sender, PlayerEventArgs args)
        {
            PlayerMessage msg = PlayerMessage.CreateExternalEvent();
            var content = new { Command = PlayerEvent.OnDownloadComplete.ToString(), ProductID = args.ProductID };
            msg.Response = Object.ToJSON(content);
            _commsChannel.SendMessage(msg);
        }

        /// <summary>
        /// Validates the message and player, hands any additional data to the ScriptablePlayer,
        /// then dispatches on Command. Most cases read RequestParams, call the player, put JSON in
        /// Response and send the message back. Any exception in any case is logged and answered
        /// with an error reply carrying the request's MsgID and the exception message; examples are
        /// a bad parameter or a failure in the player.
        /// </summary>
        public void ExecuteCommand(TelvovoPlayer player, PlayerMessage message)
        {
            String productId;
            String launchSessionId;

            try
            {
                // do any additional processing
                if (message.HasError)
                    throw new Exception(message.LastError);

                // An uninitialized player gets an error reply rather than running the command.
                if (!player.Initialized)
                    throw new Exception("Player not initialized");

                // The ScriptablePlayer is created only when additional data arrives. Later cases
                // call the script's OnPlayerMessage only if one exists.
                if (message.AdditionalData != null && message.AdditionalData.Count > 0)
                {
                    if (player.ScriptablePlayer == null)
                        player.ScriptablePlayer = new ScriptablePlayer(player);

                    player.ScriptablePlayer.AddAdditionalData(message.AdditionalData);
                }

                // uninstallOption starts at KeepSaves, which is also the fallback when parsing
                // fails below.
                productId = String.Empty;
                launchSessionId = String.Empty;
                PlayerUninstallOptions uninstallOption = PlayerUninstallOptions.KeepSaves;

                switch (message.Command)
                {
                    // The reply is sent before Response is filled, so the JSON built next reaches
                    // only the script callback.
                    case PlayerCommand.Initialize:
                        _commsChannel.SendMessage(message);

                        var response = new { Command = message.Command.ToString() };
                        message.Response = Object.ToJSON(response);
                        if (player.ScriptablePlayer != null)
                        {
                            player.ScriptablePlayer.InvokeScript("OnPlayerMessage", new string[] { message.Response });
                        }

                        break;
                    // The installed list goes out as a Games array, and the same JSON string is
                    // also passed to the script.
                    case PlayerCommand.GetInstalledGames:
                        List<ClientGameService.Game> installed = player.GetInstalledGames();

                        var installedGamesResponse = new { Command = message.Command.ToString(), Games = installed.ToArray() };
                        message.Response = Object.ToJSON(installedGamesResponse);

                        _commsChannel.SendMessage(message);
                        if (player.ScriptablePlayer != null)
                        {
                            player.ScriptablePlayer.InvokeScript("OnPlayerMessage", new string[] { message.Response });
                        }
                        break;
                    case PlayerCommand.GetGame:

                        // Convert.ToInt32 throws FormatException for non-numeric text, which the
                        // outer catch turns into an error reply; a null string converts to 0.
                        productId = message.RequestParams["productid"];

                        // Convert the string to an integer.
                        Int32 liGameId = Convert.ToInt32(productId);

                        ClientGameService.Game game = player.GetGame(liGameId);

                        var gameResponse = new { Command = message.Command.ToString(), Game = game };
                        message.Response = Object.ToJSON(gameResponse);
                        _commsChannel.SendMessage(message);
                        break;
                    // The result goes out as a new external event, not as the request. It copies
                    // the command, partner ID and host so the client can match it, and Index holds
                    // the value returned by QueueGame.
                    case PlayerCommand.QueueGame:

                        productId = message.RequestParams["productid"];

                        int result = player.QueueGame(productId);

                        var queueResponse = new { Command = message.Command.ToString(), ProductID = productId, Index = result };

                        // send queue that returns from TelvovoPlayer call as a OnPlayerMessage event
                        PlayerMessage msg = PlayerMessage.CreateExternalEvent();
                        msg.Command = message.Command;
                        msg.PartnerID = message.PartnerID;
                        msg.PartnerHost = message.PartnerHost;
                        msg.Response = Object.ToJSON(queueResponse);

                        _commsChannel.SendMessage(msg);
                        if (player.ScriptablePlayer != null)
                        {
                            player.ScriptablePlayer.InvokeScript("OnPlayerMessage", new string[] { msg.Response });
                        }

                        break;
                    case PlayerCommand.CheckSystem:

                        productId = message.RequestParams["productid"];

                        // Convert the string to an integer.
                        Int32 gameId = Convert.ToInt32(productId);
                        SystemCheckType checkType = SystemCheckType.ForInstall;
                        try
                        {
                            // Parsed case-insensitively, so "FORINSTALL" gives ForInstall. A
                            // missing or unknown value falls back to ForInstall instead of failing
                            // the command.
                            checkType = (SystemCheckType)Enum.Parse(typeof(SystemCheckType), message.RequestParams["systemchecktype"], true);
                        }
                        catch
                        {
                            checkType = SystemCheckType.ForInstall;
                        }
                        ClientGameService.Game pgame = null;
                        // CheckSystem fills pgame through its out parameter, and both the game and
                        // the results go into the reply.
                        SystemCheckResults results = player.CheckSystem(gameId, checkType, out pgame);

                        var systemCheckResponse = new { Command = message.Command.ToString(), Game = pgame, SystemCheckType = checkType.ToString(), SystemCheckResults = results };
                        message.Response = Object.ToJSON(systemCheckResponse);
                        _commsChannel.SendMessage(message);
                        break;
                    // Needs both productid and launchsessionid in the request.
                    case PlayerCommand.InstallGame:
                        productId = message.RequestParams["productid"];
                        launchSessionId = message.RequestParams["launchsessionid"];
                        player.InstallGame(productId, launchSessionId);

                        var installResponse = new { Command = message.Command.ToString(), ProductID = productId };
                        message.Response = Object.ToJSON(installResponse);
                        _commsChannel.SendMessage(message);
                        break;
                    // PlayGame, PauseDownload and UninstallGame echo the request back unchanged
                    // once the player call returns.
                    case PlayerCommand.PlayGame:
                        productId = message.RequestParams["productid"];
                        launchSessionId = message.RequestParams["launchsessionid"];
                        player.PlayGame(productId, launchSessionId);

                        _commsChannel.SendMessage(message);
                        break;

                    case PlayerCommand.PauseDownload:
                        productId = message.RequestParams["productid"];
                        player.PauseDownload(productId);

                        _commsChannel.SendMessage(message);
                        break;


                    case PlayerCommand.UninstallGame:
                        productId = message.RequestParams["productid"];

                        try
                        {
                            // Case-insensitive parse; a missing or unrecognized option falls back
                            // to KeepSaves.
                            uninstallOption = (PlayerUninstallOptions)Enum.Parse(typeof(PlayerUninstallOptions), message.RequestParams["uninstalloption"], true);
                        }
                        catch
                        {
                            uninstallOption = PlayerUninstallOptions.KeepSaves;
                        }
                        player.UninstallGame(productId, uninstallOption);

                        _commsChannel.SendMessage(message);
                        break;
                    // Terminate never reaches this point, because the message handler deals with
                    // it before any player lookup.
                    default:
                        _commsChannel.SendMessage(PlayerMessage.CreateError(message.MsgID, "Command not implemented"));
                        break;
                }
            }
            catch (Exception ex)
            {
                LoggingController.LogError(ex);
                _commsChannel.SendMessage(PlayerMessage.CreateError(message.MsgID, ex.Message));
            }
        }

        void _commsChannel_OnMessageSent(object sender, CommMessage e)
        {
        }

        /// <summary>
        /// Parses the channel's raw request under the channel's MsgID. A request that fails to
        /// parse is echoed back with its error flag. Terminate skips the player lookup entirely.
        /// Errors from the lookup or execution are recorded on the message itself and sent back.
        /// </summary>
        void _commsChannel_OnMessageReceived(object sender, CommMessage e)
        {
            try
            {
                PlayerMessage message = new PlayerMessage(e.MsgID, e.RawRequest);
                if (message.HasError)
                {
                    _commsChannel.SendMessage(message);
                }
                else
                {
                    if (message.Command == PlayerCommand.Terminate)
                    {
                        TerminateListener(null, null);
                    }
                    else
                    {
                        try
                        {
                            // if PartnerID not sent, use default partner
                            TelvovoPlayer player = GetPlayer(message.PartnerID, message.PartnerHost, message.Source);
                            if (player != null)
                            {
                                ExecuteCommand(player, message);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Marks the client's own message as failed, so the client receives its
                            // request back with LastError set.
                            message.HasError = true;
                            message.LastError = ex.Message;
                            _commsChannel.SendMessage(message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingController.LogError(ex);
                // Errors at this level send the whole exception text, stack trace included, while
                // the inner handler sends only the message.
                _commsChannel.SendMessage(PlayerMessage.CreateError(e.MsgID, ex.ToString()));
            }

        }

        void thisPlayer_OnPlayerInitialized(object sender, CommMessage e)
        {
            PlayerMessage pm = new PlayerMessage(e.MsgID, e.RawRequest);
        }

        void _commsChannel_OnError(object sender, CommMessage e)
        {
            PlayerMessage pm = new PlayerMessage(e.MsgID, e.RawRequest);
        }

        void _commsChannel_OnConnectionOpened(object sender, CommMessage e)
        {
            PlayerMessage pm = new PlayerMessage(e.MsgID, e.RawRequest);
        }

        void _commsChannel_OnConnectionClosed(object sender, CommMessage e)
        {
            PlayerMessage pm = new PlayerMessage(e.MsgID, e.RawRequest);
        }

        /// <summary>
        /// Stops the listener
        /// </summary>
        public void Stop()
        {
            _commsChannel.Stop();
        }

        /// <summary>
        /// Starts a listener instance
        /// </summary>
        public void Start()
        {
            // Port 40000 is also the port the static helpers dial, so the two must change
            // together.
            _commsChannel.Start(40000);
        }

        /// <summary>
        /// Creates a new connection to the Listener.
        /// </summary>
        /// <param name="timeout">time in miliseconds</param>
        /// <returns>The active TcpClient, or null if cannot connect</returns>
        public static TcpClient ConnectToListener(int timeout)
        {
            // Starts an asynchronous connect and waits up to timeout milliseconds. A timeout, a
            // refused connection or any other failure ends in null, so callers test for null
            // instead of catching. For example, ConnectToListener(500) with nothing listening
            // returns null within about half a second.
            TcpClient client = null;
            try
            {
                TcpClient connectingClient = new TcpClient();
                // Dials the loopback address, so only a listener on this machine is found.
                IAsyncResult ar = connectingClient.BeginConnect(IPAddress.Parse("127.0.0.1"), 40000, null, null);
                WaitHandle wh = ar.AsyncWaitHandle;
                try
                {
                    if (!ar.AsyncWaitHandle.WaitOne(timeout, false))
                    {
                        connectingClient.Close();
                        throw new TimeoutException();
                    }

                    // Connection failures such as a refused connection surface here as exceptions.
                    connectingClient.EndConnect(ar);


                }
                catch
                {
                    // A refused connection leaves nothing to hand back, so its socket is closed.
                    connectingClient.Close();
                    // The rethrow lets the outer catch turn every failure into a null result.
                    throw;
                }
                finally
                {
                    // Runs on every path, so the wait handle is released even after a timeout.
                    wh.Close();
                }
                // Reached only after EndConnect succeeds.
                client = connectingClient;
            }
            catch (Exception)
            {
                client = null;
            }

            return client;
        }

        /// <summary>
        /// Tests whether the Listener is accepting connections at a shallow level
        /// </summary>
        /// <returns></returns>
        public static bool IsListenerRunning()
        {
            // A connection accepted within 500 ms counts as running; nothing is sent. The using
            // block accepts a null client without calling Dispose.
            bool isRunning = false;
            using (TcpClient tClient = ConnectToListener(500))
            {
                if (tClient != null)
                {
                    isRunning = true;
                    tClient.Close();
                }
            }

            return isRunning;
        }

        /// <summary>
        /// Sends a message to the running Listener
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="waitForResponse"></param>
        /// <returns></returns>
        public static PlayerMessage SendListenerMessage(PlayerMessage msg, bool waitForResponse)
        {
            // Allows up to 5000 ms to connect. The result is null if no connection can be made or
            // the send throws; otherwise the raw response is parsed under the original MsgID.
            PlayerMessage pResult = null;

            using (TcpClient tClient = ConnectToListener(5000))
            {
                if (tClient != null)
                {
                    try
                    {
                        string response = TCPCommunicationsChannel.SendClientMessage(tClient, msg.ToString(), waitForResponse);
                        pResult = new PlayerMessage(msg.MsgID, response);
                    }
                    catch (Exception ex)
                    {
                        LoggingController.LogError(ex);
                        pResult = null;
                    }
                    finally
                    {
                        tClient.Close();
                    }
                }
            }

            return pResult;
        }

        /// <summary>
        /// Sends a message to the Listener to terminate
        /// </summary>
        public static void TerminateListener()
        {
            // Sends the channel's quit message without waiting for a reply. Failures are only
            // logged, so the caller cannot tell whether the listener received it.
            using (TcpClient tClient = ConnectToListener(500))
            {
                if (tClient != null)
                {
                    try
                    {
                        TCPCommunicationsChannel.SendClientMessage(tClient, TCPCommunicationsChannel.QUIT_LISTENER_MESSAGE, false);
                    }
                    catch (Exception ex)
                    {
                        LoggingController.LogError(ex);
                    }
                    finally
                    {
                        tClient.Close();
                    }
                }
            }
        }
    }
}
