/*
 * Wraps a native player component behind one object that finds the games on the machine, queues,
 * downloads, launches and uninstalls them, and re-raises the player's callbacks as .NET events.
 * The constructor stores the Partner and then creates the COM wrapper, starts an update checker
 * and starts a thread that saves the player's state about once a minute. Game details are cached
 * in _installedGames, which GetInstalledGamesLocalOnly fills and GetGame, CheckSystem and
 * UninstallGame read or trim. A catalog web service proxy is created lazily from the partner's URL
 * and used only when a game is not in that cache. Dispose stops the save thread, the update
 * checker and the player.
 */
namespace Telvovo.Core.Player
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using System.Diagnostics;
    using System.Threading;
    using System.Net;
    using System.Linq;
    using System.Xml.Linq;
    using System.Runtime.InteropServices;
    using Telvovo.Core.ClientGameService;

    /// <summary>
    /// Telvovo Player Interface
    /// </summary>
    public class TelvovoPlayer : IDisposable
    {
        #region Win32 stuff

        /// <summary>
        /// user32 functions used only by BringGameToFront to move the current process's main window
        /// to the foreground and give it focus.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);
        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(int idAttach, int idAttachTo, bool fAttach);
        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern IntPtr SetActiveWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern Boolean ShowWindowAsync(IntPtr hWnd, Int32 nCmdShow);
        [DllImport("user32.dll")]
        private static extern Boolean IsIconic(IntPtr hWnd);
        /// <summary>
        /// Win32 ShowWindow command codes; BringGameToFront passes SW_RESTORE for a minimized
        /// window and SW_SHOW otherwise.
        /// </summary>
        private const Int32 SW_HIDE = 0;
        private const Int32 SW_SHOWNORMAL = 1;
        private const Int32 SW_SHOWMINIMIZED = 2;
        private const Int32 SW_SHOWMAXIMIZED = 3;
        private const Int32 SW_SHOWNOACTIVATE = 4;
        private const Int32 SW_SHOW = 5;
        private const Int32 SW_RESTORE = 9;
        private const Int32 SW_SHOWDEFAULT = 10;
        #endregion

        /// <summary>
        /// Guards the second check of _isInitialized so that two threads calling InitializePlayer
        /// at once create only one player, update checker and save thread.
        /// </summary>
        private object _initializeLock = new object();

        /// <summary>
        /// Set only after every step of InitializePlayer has succeeded, so after a failure a later
        /// call tries the whole setup again.
        /// </summary>
        private bool _isInitialized = false;
        private UpdateManager _updateChecker;

        /// <summary>
        /// Raised when the UpdateManager reports an update; it is forwarded through
        /// DoUpdateAvailable.
        /// </summary>
        public event EventHandler OnUpdateAvailable;

        /// <summary>
        /// Calls the handlers only when there are any, and logs an exception from a handler instead
        /// of letting it reach the update checker that raised it.
        /// </summary>
        public void DoUpdateAvailable()
        {
            try
            {
                if (OnUpdateAvailable != null)
                {
                    OnUpdateAvailable(this, new EventArgs());
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LoggingController.LogError(ex, "");
            }
        }

        /// <summary>
        /// Create the player and use the partner object to set location to look for games and outside services
        /// </summary>
        /// <param name="partner"></param>
        public TelvovoPlayer(Partner partner)
        {
#pragma warning disable 612 // Disable obsolete warnings
            // This is a process-wide ServicePointManager setting, so later HTTP requests,
            // including the web service calls, are sent without waiting for a 100-Continue reply.
            System.Net.ServicePointManager.Expect100Continue = false;
#pragma warning restore 612

            // Partner must be set before InitializePlayer, because CreatePlayerObject and
            // UpdateManager both read it.
            this.Partner = partner;
            // Any failure is logged inside InitializePlayer, so the constructor still returns;
            // callers can check Initialized or call InitializePlayer again.
            InitializePlayer();
        }

        /// <summary>
        /// Signalled by Dispose so the save thread wakes from its 60-second wait at once instead of
        /// finishing the interval.
        /// </summary>
        AutoResetEvent _exitEvent = new AutoResetEvent(false);
        /// <summary>
        /// Read by the save thread's loop; Dispose sets it to true before signalling _exitEvent so
        /// the woken thread sees it and stops.
        /// </summary>
        bool _exit = false;

        /// <summary>
        /// Spin up the player if its not already going
        /// </summary>
        public void InitializePlayer()
        {
            // The unlocked check avoids taking the lock on every call once setup is done; the
            // check inside the lock catches a thread that finished setup while this one was
            // waiting.
            if (!_isInitialized)
            {
                lock (_initializeLock)
                {
                    if (!_isInitialized)
                    {
                        try
                        {
                            // Must come first, because the save thread started below calls
                            // _playerInterface.SaveIfDirty straight away.
                            CreatePlayerObject();

                            // The checker's own event is forwarded through
                            // _updater_OnUpdateAvailable to DoUpdateAvailable, and it is stopped
                            // again in the public Dispose.
                            _updateChecker = new UpdateManager(this.Partner);
                            _updateChecker.OnUpdateAvailable += new EventHandler(_updater_OnUpdateAvailable);
                            _updateChecker.Start();

                            // The save thread is started before the flag is set; if this call
                            // fails, the thread may already be running when the flag is left
                            // false.
                            StartBackgroundQueueThread();
                            _isInitialized = true;
                        }
                        catch (Exception ex)
                        {
                            // The error is logged and swallowed, so a failed setup shows up only
                            // as false state, and calls that use _playerInterface can then fail.
                            // A player made before the failure is disposed, so a later call does
                            // not leave it running beside the one it makes.
                            Diagnostics.LoggingController.LogError(ex, "");
                            if (_playerInterface != null)
                            {
                                _playerInterface.Dispose();
                                _playerInterface = null;
                            }
                            _isInitialized = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the underlying COM object, subscribes to events, and initializes
        /// </summary>
        private void CreatePlayerObject()
        {
            // Builds the COM wrapper from the current partner and subscribes to each of its
            // callbacks; every handler below forwards to the matching Do method, which shields the
            // player from exceptions in subscribers.
            _playerInterface = new PlayerCOMInterface(_partner);
            _playerInterface.OnDownloadProgress += new PlayerProgressDelegate(_playerInterface_OnDownloadProgress);
            _playerInterface.OnInstallComplete += new PlayerEventDelegate(_playerInterface_OnInstallComplete);
            _playerInterface.OnPreCacheComplete += new PlayerEventDelegate(_playerInterface_OnPreCacheComplete);
            _playerInterface.OnCacheComplete += new PlayerEventDelegate(_playerInterface_OnCacheComplete);
            _playerInterface.OnGameStarted += new PlayerEventDelegate(_playerInterface_OnGameStarted);
            _playerInterface.OnGameEnded += new PlayerEventDelegate(_playerInterface_OnGameEnded);
            _playerInterface.OnGameSessionViolation += new PlayerEventDelegate(_playerInterface_OnGameSessionViolation);
            _playerInterface.OnGameUpdate += new PlayerEventDelegate(_playerInterface_OnGameUpdate);
        }

        /// <summary>
        /// These handlers only re-raise the player's events with this TelvovoPlayer as sender, so
        /// subscribers never see the COM wrapper itself.
        /// </summary>
        void _playerInterface_OnGameUpdate(object sender, PlayerEventArgs e)
        {
            DoOnGameUpdate(e);
        }

        void _playerInterface_OnGameSessionViolation(object sender, PlayerEventArgs e)
        {
            DoOnGameSessionViolation(e);
        }

        void _playerInterface_OnGameEnded(object sender, PlayerEventArgs e)
        {
            DoOnGameEnded(e);
        }

        void _playerInterface_OnGameStarted(object sender, PlayerEventArgs e)
        {
            DoOnGameStarted(e);
        }

        void _playerInterface_OnCacheComplete(object sender, PlayerEventArgs e)
        {
            DoOnCacheComplete(e);
        }

        void _playerInterface_OnPreCacheComplete(object sender, PlayerEventArgs e)
        {
            DoOnPreCacheComplete(e);
        }

        void _playerInterface_OnInstallComplete(object sender, PlayerEventArgs e)
        {
            DoOnInstallComplete(e);
        }

        void _playerInterface_OnDownloadProgress(object sender, DownloadProgressEventArgs e)
        {
            DoOnDownloadProgress(e);
        }

        /// <summary>
        /// Forwards the UpdateManager's event to the public OnUpdateAvailable.
        /// </summary>
        void _updater_OnUpdateAvailable(object sender, EventArgs e)
        {
            DoUpdateAvailable();
        }

        /// <summary>
        /// Serializes the calls made through the single shared ClientService proxy in CheckSystem.
        /// </summary>
        private object _clientWSLock = new object();

        /// <summary>
        /// Cache of Game objects keyed by product ID; the dictionary itself is also the lock object
        /// for every read or change of it.
        /// </summary>
        private Dictionary<int, Game> _installedGames = new Dictionary<int, Game>();
        private Dictionary<string, List<int>> _productsNotFoundOnServer = new Dictionary<string, List<int>>();

        #region Backing Thread

        private void StartBackgroundQueueThread()
        {
            // Runs a loop that asks the player to save any changed state, then waits up to 60000
            // ms (one minute) or until Dispose signals. It runs until Dispose sets _exit, as a
            // background thread, so a player that is never disposed does not keep the process open.
            new Thread(new ThreadStart(() =>
            {
                while (!_exit)
                {
                    try
                    {
                        // The player decides whether anything has changed; this loop only sets how
                        // often it is asked.
                        _playerInterface.SaveIfDirty();
                    }
                    catch (Exception ex)
                    {
                        // An error in one pass is logged and the loop goes on, so one failed save
                        // does not stop later ones.
                        Diagnostics.LoggingController.LogError(ex, "");
                    }

                    // WaitOne returns early when Dispose calls Set, so shutdown does not wait
                    // out the rest of the minute.
                    _exitEvent.WaitOne(60000);
                }
            })) { IsBackground = true }.Start();
        }

        #endregion

        #region Game Interface
        /// <summary>
        /// Returns the details for the game identified with the passed ID
        /// </summary>
        /// <param name="gameID">ID of the game to get</param>
        /// <returns>Game object with all the detail information</returns>
        public Game GetGame(int gameID)
        {
            // Returns null when the game is not cached; the cache is filled only by
            // GetInstalledGamesLocalOnly, so a game must have been listed there before this finds
            // it.
            Game retVal = null;

            int indexOfGame;

            lock (_installedGames)
            {
                if (_installedGames.ContainsKey(gameID))
                {
                    retVal = _installedGames[gameID];
                }
                if (retVal != null)
                {
                    //get the real status of the game
                    indexOfGame = _playerInterface.GetGameIndex(retVal.ProductID.ToString());
                    // An index of -1 means the player no longer knows the product; the cached
                    // values are then returned unchanged.
                    if (indexOfGame != -1)
                    {
                        // Enum.ToObject accepts any integer, so a status code the GameStatus enum
                        // does not name is still stored without error.
                        retVal.Status = (GameStatus)Enum.ToObject(typeof(GameStatus), _playerInterface.GetGameStatus(indexOfGame));
                        retVal.BytesDownloaded = _playerInterface.GetGameDownloadedBytes(indexOfGame);
                        retVal.ArchiveSize = _playerInterface.GetGameArchiveSize(indexOfGame);
                        retVal.PreCacheSize = _playerInterface.GetGamePrecacheSize(indexOfGame);
                        if (retVal.ArchiveSize > 0)
                        {
                            // Integer percentage of the archive downloaded, e.g. 250 bytes of 1000
                            // gives 250*100/1000 = 25. With an archive size of 0 the division is
                            // skipped and the last PercentComplete is kept.
                            retVal.PercentComplete = (int)((retVal.BytesDownloaded * 100) / retVal.ArchiveSize);
                        }
                        // A game counts as precached once its percentage reaches PreCachePercent,
                        // e.g. 25 against a PreCachePercent of 20 gives true.
                        retVal.IsPrecached = retVal.PercentComplete >= retVal.PreCachePercent;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Not supported; use GetInstalledGamesLocalOnly instead.
        /// </summary>
        public List<Game> GetInstalledGames()
        {
            // Always throws; GetInstalledGamesLocalOnly takes its place.
            throw new NotSupportedException("Call localonly");
        }

        /// <summary>
        /// Returns the list of Games installed by the player or playing/installing. This is a local
        /// call only, so any games which are uninstalled outside of the player client will not be included.
        /// </summary>
        /// <returns></returns>
        public List<Game> GetInstalledGamesLocalOnly()
        {
            int indexOfGame = -1;
            // Also reconciles the player's queue with its list of installed games, so calling this
            // method can delete or append queue entries.
            var productIDs = GetUniqueProductIDs();

            Game gameInfo;

            // Entries for new product IDs are added to the cache, but no entry is ever removed
            // here; only UninstallGame removes one.
            lock (_installedGames)
            {
                foreach (int gameid in productIDs)
                {
                    gameInfo = null;
                    if (_installedGames.ContainsKey(gameid))
                    {
                        gameInfo = _installedGames[gameid];
                    }
                    else
                    {
                        // A product the player reports but the cache lacks gets a bare Game with
                        // only its ID, filled in below from the player.
                        gameInfo = new Game();
                        gameInfo.ProductID = gameid;
                        gameInfo.ProductIDSpecified = true;
                        _installedGames.Add(gameid, gameInfo);
                    }

                    // Same refresh as in GetGame, plus the product name; -1 leaves the entry with
                    // whatever values it already has.
                    indexOfGame = _playerInterface.GetGameIndex(gameInfo.ProductID.ToString());
                    if (indexOfGame != -1)
                    {
                        gameInfo.ProductName = _playerInterface.GetGameProductName(indexOfGame);
                        gameInfo.Status = (GameStatus)Enum.ToObject(typeof(GameStatus), _playerInterface.GetGameStatus(indexOfGame));
                        gameInfo.BytesDownloaded = _playerInterface.GetGameDownloadedBytes(indexOfGame);
                        gameInfo.ArchiveSize = _playerInterface.GetGameArchiveSize(indexOfGame);
                        gameInfo.PreCacheSize = _playerInterface.GetGamePrecacheSize(indexOfGame);
                        if (gameInfo.ArchiveSize > 0)
                        {
                            gameInfo.PercentComplete = (int)((gameInfo.BytesDownloaded * 100) / gameInfo.ArchiveSize);
                        }
                        // Precached means the percentage has reached PreCachePercent, as in
                        // GetGame.
                        gameInfo.IsPrecached = gameInfo.PercentComplete >= gameInfo.PreCachePercent;
                    }
                }

                // Returns every cached game, including ones added earlier that the player did not
                // list this time; copied under the lock, as another thread may change the cache.
                return _installedGames.Values.ToList();
            }
        }

        /// <summary>
        /// Merges the IDs in the player's queue with the IDs in its installed-games XML into one
        /// set, changing the queue on the way: entries that are not numbers are deleted, and
        /// installed games not yet queued are appended.
        /// </summary>
        private HashSet<int> GetUniqueProductIDs()
        {
            HashSet<int> retVal = null;

            //begin game discovery
            XDocument doc = XDocument.Parse(_playerInterface.GetInstalledGames());
            // Takes the text of every ProductID element at any depth of the XML; entries that do
            // not parse as integers are skipped below.
            var productIDs = from productID in doc.Descendants("ProductID") select productID.Value;

            List<string> resultList = productIDs.ToList();

            retVal = new HashSet<int>();
            // Read once before the loop; queueSize is lowered by hand below when an entry is
            // deleted.
            int queueSize = _playerInterface.GetQueueSize();
            int gameID = 0;

            for (int i = 0; i < queueSize; i++)
            {
                // Numeric queue entries go into the set; a repeated ID is simply not added twice.
                if (Int32.TryParse(_playerInterface.GetGameID(i), out gameID))
                    retVal.Add(gameID);
                else
                {
                    // Deleting the entry moves the later entries down one place, so i and
                    // queueSize are both lowered to look at the same index again. E.g. with the
                    // queue 12, x, 34: i=1 deletes x, i goes back to 1 after the loop step,
                    // queueSize becomes 2, and 34 is read at index 1.
                    _playerInterface.DeleteGame(i);
                    //previously deleted item, shuffles items over, so we need to decrement to start looking at the same spot again

                    i--;
                    queueSize--;
                }
            }

            // IDs from the installed-games XML that are not already in the queue are appended, so
            // after this the queue holds every installed game.
            foreach (string installedGameID in resultList)
            {
                if (Int32.TryParse(installedGameID, out gameID))
                {
                    // HashSet.Add returns false for an ID already in the set, which keeps a game
                    // from being appended to the queue twice.
                    if (retVal.Add(gameID)) //Did this item get added to the set or does it already exist
                    {
                        _playerInterface.AppendGame(installedGameID);
                        //Add to queue
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Queue a game for installation
        /// </summary>
        /// <param name="gameID">ID of the game to queue for installation</param>
        /// <returns>this returns the 0 based position the game was placed in the queue</returns>
        public int QueueGame(string gameID)
        {
            // A null or empty ID throws before the player is called.
            if (!string.IsNullOrEmpty(gameID))
            {
                // The player returns the 0-based queue position; a negative value means the game
                // was not queued.
                int retVal = _playerInterface.AppendGame(gameID);
                // OnGameQueued is raised only when the player accepted the game.
                if (retVal >= 0)
                {
                    DoOnGameQueued(new PlayerEventArgs()
                    {
                        ProductID = gameID
                    });
                }
                return retVal;
            }
            else
            {
                throw new Exception("Invalid gameID");
            }
        }

        /// <summary>
        /// Start downloading the game, this assumes the game was queued first
        /// </summary>
        /// <param name="gameID">id of the game to install</param>
        /// <param name="sessionID">the session ID of the user</param>
        public void InstallGame(string gameID, string sessionID)
        {
            // Both IDs must be non-empty; the game is expected to be queued through QueueGame
            // first.
            if (!string.IsNullOrEmpty(gameID) && !string.IsNullOrEmpty(sessionID))
            {
                // A false return becomes an exception carrying the player's last error text for
                // this game.
                if (!_playerInterface.DownloadGame(gameID, sessionID))
                {
                    throw new Exception("Error starting download: " + _playerInterface.GetGameLastError(gameID));
                }
            }
            else
            {
                throw new Exception("Invalid gameID or sessionID");
            }
        }

        /// <summary>
        /// Gets the path to the installation location.
        /// </summary>
        /// <returns>Install path</returns>
        public string GetGameInstallPath()
        {
            // The path comes from the player; CheckSystem passes it to the system checks.
            return _playerInterface.GetGameInstallPath();
        }

        /// <summary>
        /// This changes the current game installation location. this only affects new installations
        /// and does not change the location for where existing installations where installed
        /// </summary>
        /// <param name="path">Full path to new game location</param>
        public void ChangeGameInstallPath(string path)
        {
            // Only installs started after this call use the new path.
            _playerInterface.ChangeGameInstallPath(path);
        }

        /// <summary>
        /// Determine if the passed game can be installed and or run on the client system
        /// </summary>
        /// <param name="gameID">ID of game to check</param>
        /// <param name="checkType">Type of check to perform, Install or Play</param>
        /// <returns>A result object with details about version compatibility</returns>
        public SystemCheckResults CheckSystem(int gameID, SystemCheckType checkType, out Game game)
        {
            // The local cache is tried first, so a cached game needs no web service call.
            game = GetGame(gameID);
            if (game == null)
            {
                // The lock stops two threads from using the shared ClientService proxy at the same
                // time.
                lock (_clientWSLock)
                {
                    int[] productIDs = { gameID };
                    // ClientWS throws ApplicationException when the partner has no service URL, so
                    // this path needs a configured Partner.Security.
                    Game[] srchResults = ClientWS.GetCatalogGamesByProductID(productIDs);
                    // Only the first match is used; a null or empty result leaves game null and
                    // leads to the ArgumentException below.
                    if (srchResults != null && srchResults.Count() > 0)
                    {
                        game = srchResults[0];
                    }
                }
            }
            // The out parameter game holds the cached or fetched Game, or null when this method
            // throws.
            if (game != null)
            {
                // Any check type other than ForPlay runs the install check.
                if (checkType == SystemCheckType.ForPlay)
                {
                    return Diagnostics.SystemChecker.CheckSystemForPlay(game, GetGameInstallPath());
                }
                else
                {
                    return Diagnostics.SystemChecker.CheckSystemForInstall(game, GetGameInstallPath());
                }
            }
            else
            {
                // Thrown when neither the cache nor the catalog service knows the product ID.
                throw new ArgumentException("Invalid product ID");
            }
        }

        /// <summary>
        /// Starts playing the already installed passed game
        /// </summary>
        /// <param name="gameID">ID of the game to start</param>
        /// <param name="sessionID">The session ID of the user</param>
        public void PlayGame(string gameID, string sessionID)
        {
            // Before launching, this process's main window is brought to the front; the player is
            // then asked to start the game, and a false result throws with its last error text.
            if (!string.IsNullOrEmpty(gameID) && !string.IsNullOrEmpty(sessionID))
            {
                //BUG 7175 - bring game window to front
                BringGameToFront(Process.GetCurrentProcess().Id);

                //No other UI for game
                if (!_playerInterface.PlayGame(gameID, sessionID))
                {
                    throw new Exception("Error Launching game: " + _playerInterface.GetGameLastError(gameID));
                }
            }
            else
            {
                throw new Exception("Invalid gameID or sessionID");
            }
        }

        /// <summary>
        /// Pauses a currently downloading game
        /// </summary>
        /// <param name="gameID">ID of the game</param>
        public void PauseDownload(string gameID)
        {
            // Passed straight to the player; an unknown ID is handled by the player.
            _playerInterface.PauseDownload(gameID);
        }

        /// <summary>
        /// Removes all files and game information from the users system
        /// </summary>
        /// <param name="gameID"></param>
        public void UninstallGame(string gameID, PlayerUninstallOptions uninstallOption)
        {
            // The request is logged before anything else, so it appears in the log even when the
            // steps below fail.
            Diagnostics.LoggingController.Log(string.Format("Uninstalling {0} with option {1}", gameID, uninstallOption));

            // Convert.ToInt32 throws for a non-numeric ID, before the cache or the player is
            // touched.
            int id = Convert.ToInt32(gameID);
            // The cache entry is removed before the player uninstalls, so the game is gone from
            // the cache even if the player call then fails.
            lock (_installedGames)
            {
                if (_installedGames.ContainsKey(id))
                {
                    _installedGames.Remove(id);
                }
            }

            // The option is passed to the player as its integer enum value.
            _playerInterface.UninstallGame(gameID, (int)uninstallOption);
        }

        #endregion

        #region Events

        private Partner _partner;
        /// <summary>
        /// Must be set before InitializePlayer runs, because the COM wrapper, the update checker
        /// and the web service URL all read it.
        /// </summary>
        public Partner Partner
        {
            get
            {
                return _partner;
            }
            set
            {
                _partner = value;
            }
        }

        /// <summary>
        /// Write-only; the handle is passed on to the player as the window it notifies.
        /// </summary>
        public IntPtr ParentWindow
        {
            set
            {
                _playerInterface.NotifyWindow = value;
            }
        }


        #region OnGameUpdate

        /// <summary>
        /// Game update event
        /// </summary>
        public event PlayerEventDelegate OnGameUpdate;
        /// <summary>
        /// Fail safe version, in case the handler is not set, so this doesn't cause null exceptions.
        /// </summary>
        private void DoOnGameUpdate(PlayerEventArgs args)
        {
            // Calls the handlers only when there are any and logs exceptions instead of letting
            // them reach the player's callback. Because the delegate is multicast, a handler that
            // throws stops the handlers after it from being called.
            try
            {
                if (OnGameUpdate != null)
                {
                    OnGameUpdate(this, args);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LoggingController.LogError(ex, "");
            }
        }

        #endregion

        #region OnDownloadProgress

        /// <summary>
        /// Download is progressing event
        /// </summary>
        public event PlayerProgressDelegate OnDownloadProgress;
        /// <summary>
        /// Fail safe version, in case the handler is not set, so this doesn't cause null exceptions.
        /// </summary>
        /// <param name="args">Event information</param>
        public void DoOnDownloadProgress(DownloadProgressEventArgs args)
        {
            // Raised from the player's progress callback through
            // _playerInterface_OnDownloadProgress; it is also public, so callers can raise it
            // themselves.
            try
            {
                if (OnDownloadProgress != null)
                {
                    OnDownloadProgress(this, args);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LoggingController.LogError(ex, "");
            }
        }

        #endregion

        #region OnInstallComplete

        /// <summary>
        /// Download of game complete event
        /// </summary>
        public event PlayerEventDelegate OnInstallComplete;
        /// <summary>
        /// Fail safe version, in case the handler is not set, so this doesn't cause null exceptions.
        /// </summary>
        /// <param name="args">Event information</param>
        public void DoOnInstallComplete(PlayerEventArgs args)
        {
            // Raised from the player's install-complete callback; a handler's exception is logged,
            // as in every Do method here.
            try
            {
                if (OnInstallComplete != null)
                {
                    OnInstallComplete(this, args);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LoggingController.LogError(ex, "");
            }
        }

        #endregion

        #region OnPreCacheComplete

        /// <summary>
        /// Pre caching of game complete event
        /// </summary>
        public event PlayerEventDelegate OnPreCacheComplete;
        /// <summary>
        /// Fail safe version, in case the handler is not set, so this doesn't cause null exceptions.
        /// </summary>
        /// <param name="args">Event information</param>
        public void DoOnPreCacheComplete(PlayerEventArgs args)
        {
            // Raised when the player reports that pre-caching has finished.
            try
            {
                if (OnPreCacheComplete != null)
                {
                    OnPreCacheComplete(this, args);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LoggingController.LogError(ex, "");
            }
        }

        #endregion

        #region OnCacheComplete

        /// <summary>
        /// All caching of game complete event
        /// </summary>
        public event PlayerEventDelegate OnCacheComplete;
        /// <summary>
        /// Fail safe version, in case the handler is not set, so this doesn't cause null exceptions.
        /// </summary>
        /// <param name="args">Event information</param>
        public void DoOnCacheComplete(PlayerEventArgs args)
        {
            // Raised when the player reports that all caching has finished.
            try
            {
                if (OnCacheComplete != null)
                {
                    OnCacheComplete(this, args);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LoggingController.LogError(ex, "");
            }
        }

        #endregion

        #region OnGameStarted

        /// <summary>
        /// Game started event
        /// </summary>
        public event PlayerEventDelegate OnGameStarted;
        /// <summary>
        /// Fail safe version, in case the handler is not set, so this doesn't cause null exceptions.
        /// </summary>
        /// <param name="args">Event information</param>
        public void DoOnGameStarted(PlayerEventArgs args)
        {
            // Raised from the player's game-started callback.
            try
            {
                if (OnGameStarted != null)
                {
                    OnGameStarted(this, args);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LoggingController.LogError(ex, "");
            }
        }

        #endregion

        #region OnGameEnded

        /// <summary>
        /// Game ended event
        /// </summary>
        public event PlayerEventDelegate OnGameEnded;
        /// <summary>
        /// Fail safe version, in case the handler is not set, so this doesn't cause null exceptions.
        /// </summary>
        /// <param name="args">Event information</param>
        public void DoOnGameEnded(PlayerEventArgs args)
        {
            // Raised from the player's game-ended callback.
            try
            {
                if (OnGameEnded != null)
                {
                    OnGameEnded(this, args);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LoggingController.LogError(ex, "");
            }
        }

        #endregion
		
		#region OnGameSessionViolation

		/// <summary>
		/// Game Session Violation event
		/// </summary>
		public event PlayerEventDelegate OnGameSessionViolation;
		/// <summary>
		/// Fail safe version, in case the handler is not set, so this doesn't cause null exceptions.
		/// </summary>
		/// <param name="args">Event information</param>
		public void DoOnGameSessionViolation(PlayerEventArgs args)
		{
			// Raised when the player reports a game session violation.
			try
			{
				if (OnGameSessionViolation != null)
				{
					OnGameSessionViolation(this, args);
				}
			}
			catch (Exception ex)
			{
				Diagnostics.LoggingController.LogError(ex, "");
			}
		}

		#endregion

        #region OnGameQueued

        /// <summary>
        /// Game queued event
        /// </summary>
        public event PlayerEventDelegate OnGameQueued;
        /// <summary>
        /// Fail safe version, in case the handler is not set, so this doesn't cause null exceptions.
        /// </summary>
        /// <param name="args">Event information</param>
        public void DoOnGameQueued(PlayerEventArgs args)
        {
            // Raised only by QueueGame, after the player has accepted the game; the player has no
            // queued callback.
            try
            {
                if (OnGameQueued != null)
                {
                    OnGameQueued(this, args);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LoggingController.LogError(ex, "");
            }
        }
        #endregion

        #endregion


        private void BringGameToFront(int ProcessID)
        {
            try
            {
                // GetProcessById throws if the process is gone; any error is logged in the catch
                // and the launch in PlayGame goes ahead.
                Process activeProcess = Process.GetProcessById(ProcessID);
                IntPtr hwnd = activeProcess.MainWindowHandle;

                // The window that has the foreground now, whose thread may need to share input
                // state with ours.
                IntPtr foregroundWindow = GetForegroundWindow();

                int foregroundThreadID, hwndThreadID;
                // The return value is the ID of the thread that owns the window; the out
                // parameter, which receives the process ID, is reused and then overwritten on the
                // next line.
                foregroundThreadID = GetWindowThreadProcessId(foregroundWindow, out hwndThreadID);
                // Thread ID of the thread owning this process's main window, compared with the
                // foreground thread below.
                hwndThreadID = GetWindowThreadProcessId(hwnd, out hwndThreadID);
                Diagnostics.LoggingController.Log(string.Format("Foreground ThreadID = {0}, This Thread ID = {1}", foregroundThreadID, hwndThreadID));
                // When another thread owns the foreground, its input is attached to ours for a
                // moment so SetForegroundWindow and SetFocus can act on our window across threads.
                if (foregroundThreadID != hwndThreadID)
                {
                    AttachThreadInput(foregroundThreadID, hwndThreadID, true);
                    SetForegroundWindow(hwnd);
                    SetFocus(hwnd);
                    // Detaches again straight away so the two threads do not keep sharing input
                    // state.
                    AttachThreadInput(foregroundThreadID, hwndThreadID, false);
                }
                else
                {
                    SetForegroundWindow(hwnd);
                    SetActiveWindow(hwnd);
                }

                // A minimized window is restored; any other window is shown in its current state.
                if (IsIconic(hwnd))
                {
                    ShowWindowAsync(hwnd, SW_RESTORE);
                }
                else
                {
                    ShowWindowAsync(hwnd, SW_SHOW);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LoggingController.LogError(ex, "");
            }
        }

        #region IDisposable

        /// <summary>
        /// Public field; no code here reads or writes it.
        /// </summary>
        public ScriptablePlayer ScriptablePlayer;
        /// <summary>
        /// Created by CreatePlayerObject and used by almost every method; it stays null if creation
        /// fails.
        /// </summary>
        private PlayerCOMInterface _playerInterface;
        /// <summary>
        /// Created on first use by GetClientService and then reused for every call.
        /// </summary>
        private ClientGameService.ClientService _clientWS;

        private ClientGameService.ClientService GetClientService()
        {
            // The URL check runs on every call, so a Partner that loses its URL makes ClientWS
            // throw even after the proxy exists.
            if (this.Partner != null && this.Partner.Security != null && !string.IsNullOrEmpty(this.Partner.Security.PhoenixUrl))
            {
                // The URL is copied only when the proxy is created; a later change to the
                // partner's URL does not reach the existing proxy.
                if (_clientWS == null)
                {
                    _clientWS = new ClientGameService.ClientService();
                    _clientWS.Url = this.Partner.Security.PhoenixUrl;
                }
            }
            else
            {
                // Thrown when Partner, its Security or its URL is missing or empty.
                throw new ApplicationException("GetClientService::Partner.Security.PhoenixUrl is null");
            }
            return _clientWS;
        }

        /// <summary>
        /// Each read goes through GetClientService, so it can throw ApplicationException.
        /// </summary>
        public ClientGameService.ClientService ClientWS
        {
            get
            {
                return GetClientService();
            }
        }

        /// <summary>
        /// True when a Partner is set and InitializePlayer has succeeded.
        /// </summary>
        public bool Initialized
        {
            get
            {
                bool retVal = true;
                try
                {
                    if (_partner == null || !_isInitialized)
                    {
                        throw new Exception();
                    }
                }
                catch
                {
                    retVal = false;
                }
                return retVal;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // _exit is set before the event is signalled, so the save thread sees it when it wakes
            // and leaves its loop.
            _exit = true;
            _exitEvent.Set();
            // Errors from disposing the player, including a null _playerInterface after a failed
            // setup, are swallowed so that disposal finishes.
            try
            {
                _playerInterface.Dispose();
            }
            catch
            {
                //ignore
            }
        }

        /// <summary>
        /// Stops the update checker only on this path; the finalizer stops the save thread and the
        /// player but not the checker.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Null when setup failed before the checker was created.
            if (_updateChecker != null)
                _updateChecker.Stop();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only if Dispose was never called; it ends the save thread and disposes the player.
        /// </summary>
        ~TelvovoPlayer()
        {
            Dispose(false);
        }
        #endregion
    }
}
