/*
 * Bridges a TelvovoPlayer to page script through COM. Script calls sendCommand or the
 * callback-style methods, and player events are turned into JSON and pushed back. Every entry
 * point runs its work on a new thread and returns at once. Results, events and errors all go
 * through InvokeScript, which raises OnScriptInvoked on yet another thread so the subscriber
 * performs the actual script call. sendCommand parses a JSMessage, dispatches it in ProcessCommand
 * and sends the JSON reply to OnPlayerMessage. Initialize must run before any call that touches
 * the player, and it links the player back to this instance.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Telvovo.Core.ClientGameService;
using Telvovo.Core.Diagnostics;
using Telvovo.Core.Messages;
using System.Security.Permissions;
using Newtonsoft.Json;
using System.Threading;

namespace Telvovo.Core.Player
{
    [ComVisible(true)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class ScriptablePlayer : IDisposable
    {
        /// <summary>
        /// Carries the script function name and its string arguments to OnScriptInvoked handlers.
        /// Params is the params array passed to InvokeScript and may be empty.
        /// </summary>
        public class ScriptEventArgs
        {

            public string MethodName { get; set; }
            public string[] Params { get; set; }

        }

        public delegate void ScriptEventDelegate(object sender, ScriptEventArgs e);

        /// <summary>
        /// Raised from a thread created in InvokeScript, so handlers run off the thread that made
        /// the call.
        /// </summary>
        public event ScriptEventDelegate OnScriptInvoked;

        /// <summary>
        /// Read by GetDataValue and filled by AddAdditionalData. It starts empty, so lookups return
        /// empty strings until data is added.
        /// </summary>
        private NameValueCollection AdditionalData = new NameValueCollection();


        #region ScriptablePlayer Constructors and Init

        /// <summary>
        /// A null player is allowed and leaves the instance unbound until Initialize is called.
        /// Members that use _player cannot work until then.
        /// </summary>
        public ScriptablePlayer(TelvovoPlayer player)
        {
            if (player != null)
            {
                Initialize(player);
            }
        }

        /// <summary>
        /// Subscribes every player event, then records this instance on the player. A player that
        /// already has a ScriptablePlayer raises ApplicationException, so one player serves only
        /// one instance.
        /// </summary>
        public void Initialize(TelvovoPlayer player)
        {
            _player = player;
            _player.OnDownloadProgress += new PlayerProgressDelegate(_player_OnDownloadProgress);
            _player.OnCacheComplete += new PlayerEventDelegate(_player_OnCacheComplete);
            _player.OnGameEnded += new PlayerEventDelegate(_player_OnGameEnded);
            _player.OnGameQueued += new PlayerEventDelegate(_player_OnGameQueued);
            _player.OnGameSessionViolation += new PlayerEventDelegate(_player_OnGameSessionViolation);
            _player.OnGameStarted += new PlayerEventDelegate(_player_OnGameStarted);
            _player.OnGameUpdate += new PlayerEventDelegate(_player_OnGameUpdate);
            _player.OnInstallComplete += new PlayerEventDelegate(_player_OnInstallComplete);
			_player.OnPreCacheComplete += new PlayerEventDelegate(_player_OnPreCacheComplete);
            _player.OnUpdateAvailable += new EventHandler(_player_OnUpdateAvailable);

            if (player.ScriptablePlayer == null)
            {
                player.ScriptablePlayer = this;
            }
            else
            {
                throw new ApplicationException("player.ScriptablePlayer != null, Invalid Assumptions Have Been Made");
            }

        }

        #endregion

        void _player_OnUpdateAvailable(object sender, EventArgs e)
        {
            // Update notices carry only the command name, with no product ID.
            var eventParams = new { Command = "OnPlayerUpdateAvailable" };
            InvokeScript(JSEventHandler, new string[] { eventParams.ToJSON() });
        }

        /// <summary>
        /// Shared by the player event handlers below. Each sends a JSON object holding the event
        /// name and product ID to the OnPlayerMessage script function.
        /// </summary>
        public void ForwardPlayerEventToScript(string command, PlayerEventArgs e)
        {
            var eventParams = new { Command = command, ProductID = e.ProductID };
            InvokeScript(JSEventHandler, new string[] { eventParams.ToJSON() });
        }

        void _player_OnPreCacheComplete(object sender, PlayerEventArgs e)
        {
            ForwardPlayerEventToScript("OnPreCacheComplete", e);
        }

        void _player_OnInstallComplete(object sender, PlayerEventArgs e)
        {
            ForwardPlayerEventToScript("OnInstallComplete", e);
        }

        void _player_OnGameUpdate(object sender, PlayerEventArgs e)
        {
            ForwardPlayerEventToScript("OnGameUpdate", e);
        }

        void _player_OnGameStarted(object sender, PlayerEventArgs e)
        {
            ForwardPlayerEventToScript("OnGameStarted", e);
        }

        void _player_OnGameSessionViolation(object sender, PlayerEventArgs e)
        {
            ForwardPlayerEventToScript("OnGameSessionViolation", e);
        }
       
        void _player_OnGameQueued(object sender, PlayerEventArgs e)
        {
            ForwardPlayerEventToScript("OnGameQueued", e);
        }

        void _player_OnGameEnded(object sender, PlayerEventArgs e)
        {
            ForwardPlayerEventToScript("OnGameEnded", e);
        }

        void _player_OnCacheComplete(object sender, PlayerEventArgs e)
        {
            ForwardPlayerEventToScript("OnCacheComplete", e);
        }

        void _player_OnDownloadProgress(object sender, DownloadProgressEventArgs e)
        {
            // Numeric progress fields are converted with ToString before serialization, so script
            // receives them as strings, not numbers.
            var eventParams = new { Command = "OnDownloadProgress", ProductID = e.ProductID, DownloadedBytes = e.DownloadedBytes.ToString(), TotalBytesToPlay = e.TotalBytesToPlay.ToString(), TotalBytes = e.TotalBytes.ToString(), SpeedKBSec = e.SpeedKBSec.ToString(), TimeRemainingSecs = e.TimeRemainingSecs.ToString(), PercentDownloaded = e.PercentDownloaded.ToString() };
            InvokeScript(JSEventHandler, new string[] { eventParams.ToJSON() });
        }


        private TelvovoPlayer _player;

		/// <summary>
		/// Script function name used for all events, command replies and error reports.
		/// </summary>
		public const string JSEventHandler = "OnPlayerMessage";

		#region JavaScript Wrapper Methods

		/// <summary>
		/// Returns before handlers run, and does nothing when OnScriptInvoked has no subscriber.
		/// Each call gets its own thread, so consecutive invocations may reach script in any order.
		/// </summary>
		public virtual void InvokeScript(string methodName, params string[] parameters)
		{
            var scriptInvoker = new Thread(() =>
                {
                    try
                    {
                        var args = new ScriptEventArgs() {MethodName = methodName, Params = parameters};

                        if (OnScriptInvoked != null)
                        {
                            OnScriptInvoked(this, args);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are reported through JSEventHandler, so a failure of that handler
                        // itself is only logged; reporting it there would fail again, without end.
                        if (methodName == JSEventHandler)
                            LoggingController.LogError(ex);
                        else
                            this.HandleException(methodName, ex);
                    }
                });
            scriptInvoker.Start();
		}

		private void DebugMessage(string msg)
		{
			LoggingController.Log(msg);
		}

		/// <summary>
		/// Parses the command name case-sensitively, unlike PlayerMessage, so an unknown or
		/// differently cased name throws and reaches sendCommand's error path. Each branch pulls
		/// named values from Params and returns a JSON object whose Command echoes the name.
		/// </summary>
		private string ProcessCommand(JSMessage message)
		{
			PlayerCommand cmd = (PlayerCommand)Enum.Parse(typeof(PlayerCommand), message.Command);
			string ret = "";

			switch (cmd) 
			{
				case PlayerCommand.DebugMessage:
					var msg = message.Params["message"];
					this.DebugMessage(msg);
					var debugCommand = new {Command = cmd.ToString()};
					ret = debugCommand.ToJSON();
					break;
				case PlayerCommand.GetInstalledGames:
					var installedGames = this._player.GetInstalledGames();
					var installedGamesCommand = new { Command = cmd.ToString(), Games = installedGames.ToArray()};
					ret = installedGamesCommand.ToJSON();
					break;
				case PlayerCommand.GetInstalledGamesLocalOnly:
					var installedGamesLocal = this._player.GetInstalledGamesLocalOnly();
					var installedGamesLocalCommand = new { Command = cmd.ToString(), Games = installedGamesLocal.ToArray() };
					ret = installedGamesLocalCommand.ToJSON();
					break;
				case PlayerCommand.GetGame:
					var gid = message.Params["productid"];
					// GetGame needs a numeric product ID, so productid "42" becomes 42. A
					// non-numeric value makes Convert.ToInt32 throw FormatException.
					var gidInt = Convert.ToInt32(gid);
					var game = this._player.GetGame(gidInt);
					var gameCommand = new { Command = cmd.ToString(), Game = game };
					ret = gameCommand.ToJSON();
					break;
				case PlayerCommand.QueueGame:
					var gameid = message.Params["productid"];
					var queueIndex = this._player.QueueGame(gameid);
					var queueCommand = new { Command = cmd.ToString(), ProductID = gameid, Index = queueIndex };
					ret = queueCommand.ToJSON();
					break;
				case PlayerCommand.CheckSystem:
					var scProductId = message.Params["productid"];
					var scProductIdInt = Convert.ToInt32(scProductId);
					// ForInstall is the fallback when systemchecktype is missing or is not a
					// SystemCheckType name, in any letter case.
					var scCheckType = SystemCheckType.ForInstall;
                    try
                    {
                        scCheckType = (SystemCheckType)Enum.Parse(typeof(SystemCheckType), message.Params["systemchecktype"], true);
                    }
                    catch (Exception e) { scCheckType = SystemCheckType.ForInstall; }
                    Game gameInfo = null;
					// CheckSystem fills gameInfo through the out parameter. The reply carries it
					// together with the results and the check type actually used.
					var scResult = this._player.CheckSystem(scProductIdInt, scCheckType, out gameInfo);
                    var scCommand = new { Command = cmd.ToString(), Game = gameInfo, SystemCheckType = scCheckType.ToString(), SystemCheckResults = scResult };
					ret = scCommand.ToJSON();
					break;
				case PlayerCommand.InstallGame:
					var gameToInstallID = message.Params["productid"];
					var gameToInstallSessionID = message.Params["launchsessionid"];
					this._player.InstallGame(gameToInstallID, gameToInstallSessionID);
					var installCommand = new { Command = cmd.ToString(),  ProductID = gameToInstallID };
					ret = installCommand.ToJSON();
					break;
				case PlayerCommand.PlayGame:
					var gameToPlayID = message.Params["productid"];
					var gameToPlaySessionID = message.Params["launchsessionid"];
					this._player.PlayGame(gameToPlayID, gameToPlaySessionID);
					var playCommand = new { Command = cmd.ToString(),  ProductID = gameToPlayID };
					ret = playCommand.ToJSON();
					break;
				case PlayerCommand.PauseDownload:
					var gamePausedID = message.Params["productid"];
					this._player.PauseDownload(gamePausedID);
					var pauseCommand = new { Command = cmd.ToString(), ProductID = gamePausedID };
					ret = pauseCommand.ToJSON();
					break;
				case PlayerCommand.UninstallGame:
					var gameID = message.Params["productid"];
                    PlayerUninstallOptions uninstallOption;
                    try
                    {
                        // A missing or unparseable uninstalloption falls back to KeepSaves.
                        uninstallOption = (PlayerUninstallOptions)Enum.Parse(typeof(PlayerUninstallOptions), message.Params["uninstalloption"], true);
                    }
                    catch (Exception e) { uninstallOption = PlayerUninstallOptions.KeepSaves; }
                    this._player.UninstallGame(gameID, uninstallOption);
					var uninstallCommand = new { Command = cmd.ToString(), ProductID = gameID };
					ret = uninstallCommand.ToJSON();
					break;
				default:
					// Enum values without a branch here are still answered, with an UNKNOWN
					// COMMAND message naming the value.
					var defaultCommand = new { Command = cmd.ToString(), Message = "UNKNOWN COMMAND::" + cmd};
					ret = defaultCommand.ToJSON();
					break;
			}
			return ret;
		}

		#endregion

		#region JavaScript APIs

		/// <summary>
		/// Example: a JSMessage with Command QueueGame and productid 42 is logged and dispatched to
		/// _player.QueueGame("42"). The reply, with ProductID "42" and the returned Index, goes to
		/// OnPlayerMessage. Any exception becomes an onplayererror message there instead.
		/// </summary>
		public void sendCommand(string command)
		{
            var sendCommandRunner = new Thread(() =>
                {
                    try
                    {
                        LoggingController.Log(string.Format("JS Command = {0}", command));
                        var jsmessage = MessageSerializer.JsonDeserialise<JSMessage>(command);
                        var response = ProcessCommand(jsmessage);
                        this.InvokeScript(JSEventHandler, response);
                    }
                    catch (Exception ex)
                    {
                        this.HandleException(JSEventHandler, ex);
                    }
                });
            sendCommandRunner.Start();
		}

		public bool IsEmbeddedSite()
		{
			// Returns true unconditionally to script callers.
			return true;
		}

		/// <summary>
		/// callback names the script function that receives the result. Failures go to
		/// OnPlayerMessage as onplayererror, not to callback.
		/// </summary>
		public void GetInstalledGames(string callback)
		{
            var gettingInstalledGames = new Thread(() =>
                {
                    try
                    {
                        var installedGames = this._player.GetInstalledGames();
                        this.InvokeScript(callback, installedGames.ToJSON());
                    }
                    catch (Exception ex)
                    {
                        HandleException("GetInstalledGames", ex);
                    }

                });
            gettingInstalledGames.Start();
		}

		public void InstallGame(string gameID, string sessionID, string callback)
		{
            var installGame = new Thread(() =>
                {
                    try
                    {
                        this._player.InstallGame(gameID, sessionID);
                        // The game ID is parsed again as an int to fetch the game's details. A
                        // non-numeric ID therefore throws only after InstallGame has already run.
                        var installGameInfo = this._player.GetGame(int.Parse(gameID));
                        this.InvokeScript(callback, installGameInfo.ToJSON());
                    }
                    catch (Exception ex)
                    {
                        HandleException("InstallGame", ex);
                    }
                });
            installGame.Start();
		}

		public void UninstallGame(string gameID, bool keepSaves, string callback)
		{
            var uninstallGame = new Thread(() =>
                {
                    try
                    {
                        // keepSaves true maps to KeepSaves and false to RemoveAll.
                        var options = (keepSaves ? PlayerUninstallOptions.KeepSaves : PlayerUninstallOptions.RemoveAll);
                        this._player.UninstallGame(gameID, options);
                        this.InvokeScript(callback, gameID);
                    }
                    catch (Exception ex)
                    {
                        HandleException("PlayGame", ex);
                    }
                });
            uninstallGame.Start();

		}

		public void PauseDownload(string gameID, string callback)
		{
            var pauseDownload = new Thread(() =>
                {
                    try
                    {
                        this._player.PauseDownload(gameID);
                        this.InvokeScript(callback, gameID);
                    }
                    catch (Exception ex)
                    {
                        HandleException("PauseDownload", ex);
                    }
                });
            pauseDownload.Start();

		}

		public void PlayGame(string gameID, string sessionID, string callback)
		{
            var playGame = new Thread(() =>
                {
                    try
                    {
                        this._player.PlayGame(gameID, sessionID);
                        // The callback receives no arguments and only signals completion.
                        this.InvokeScript(callback);
                    }
                    catch (Exception ex)
                    {
                        HandleException("PlayGame", ex);
                    }
                });
            playGame.Start();
		}

		public virtual void StartInstaller()
		{
            var startInstaller = new Thread(() =>
                {
                    try
                    {
                        // The installer is started through the partner's security object on a
                        // background thread. Failures become onplayererror messages like those of
                        // the other APIs.
                        this._player.Partner.Security.RunInstaller(true);
                    }
                    catch (Exception ex)
                    {
                        HandleException("StartInstaller", ex);
                    }
                });
            startInstaller.Start();
		}

		/// <summary>
		/// Returns an empty string for unknown keys rather than null.
		/// </summary>
		public string GetDataValue(string key)
		{
			var value = string.Empty;
			if(this.AdditionalData.ContainsKey(key))
			{
				value = this.AdditionalData[key];
			}
			return value;
		}

		#endregion



		/// <summary>
		/// Logs the method label with the full exception text and sends it to OnPlayerMessage as an
		/// onplayererror JSON message. The report goes through InvokeScript, so it runs on another
		/// thread.
		/// </summary>
		private void HandleException(string method, Exception ex)
		{
			string exMessage = String.Format("{0} Exception = {1}", method, ex.ToString());
			var errorResponse = new {Command = "onplayererror", Message = exMessage};
			LoggingController.Log(exMessage);
			this.InvokeScript(JSEventHandler, errorResponse.ToJSON());
		}

        /// <summary>
        /// Merges entries into the stored data. A key already present takes the new value, so the
        /// last call wins.
        /// </summary>
        internal void AddAdditionalData(NameValueCollection additionalData)
        {
            foreach(var kvp in additionalData)
            {
                if(AdditionalData.ContainsKey(kvp.Key))
                {
                    AdditionalData[kvp.Key] = kvp.Value;
                }
                else
                {
                    AdditionalData.Add(kvp.Key, kvp.Value);
                }
            }
        }

		#region IDisposable Members

		/// <summary>
		/// Disposes the wrapped player and logs any exception instead of throwing. Event
		/// subscriptions on the player are left in place.
		/// </summary>
		public void Dispose()
		{
            try
            {
                if (_player != null)
                {
                    this._player.Dispose();
                }
            }
            catch (Exception ex)
            {
                LoggingController.LogError(ex);
            }
		}

		#endregion
    }
}
