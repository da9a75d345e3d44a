/*
 * Owns the loopback message controller and the list of players, one player per partner ID and host
 * pair, and raises the initialize and terminate events to subscribers on separate threads.
 * Constructing it starts the controller, and it fails if a listener is already running. The
 * controller calls back into GetPartnerPlayer to find or create a player for each request.
 * Disposing stops the controller and disposes every player, and static helpers send a message to
 * the running listener or ask it to quit and wait for it to stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Telvovo.Core.Diagnostics;
using Telvovo.Core.Coms;
using Telvovo.Core.Coms.TCP;
using Telvovo.Core.Messages;
using Telvovo.Core.Player;

namespace Telvovo.Core
{
    /// <summary>
    /// Carries the player and its partner to OnPartnerInitialize subscribers.
    /// </summary>
    public class PartnerEventArgs
    {
        public TelvovoPlayer Player { get; set; }
        public Partner Partner { get; set; }
    }

    public class ClientManager : IDisposable
    {
        #region OnPartnerTerminate
        private TCPMessageController _tcpController = null;
        private List<TelvovoPlayer> _players = new List<TelvovoPlayer>();
        private object _partnerLock = new object();
        
        // Event handler for OnPartnerTerminate event
        public event EventHandler OnPartnerTerminate; 

        // Returns true if app can process messages
        public static bool IsClientManagerRunning()
        {
            return TCPMessageController.IsListenerRunning();
        }

        public ClientManager()
        {
            // Only one listener may run at a time, so a second construction throws instead of
            // starting a second controller.
            if (TCPMessageController.IsListenerRunning())
                throw new InvalidOperationException("Launcher is already running");

            _tcpController = new TCPMessageController();
            _tcpController.OnTerminate += new TCPMessageControllerDelegate(_tcpController_OnTerminate);
            // The terminate handler and the player lookup are both assigned before Start is
            // called.
            _tcpController.GetPartnerPlayer = new GetPartnerPlayer(this.GetPartnerPlayer);
            _tcpController.Start();
        }

        void _tcpController_OnTerminate(object sender)
        {            
            DoOnPartnerTerminate();
        }

        public void DoOnPartnerTerminate()
        {
            // Runs the handlers on a new thread so the caller never waits on them; an exception
            // from a handler is logged there and not thrown back.
            new System.Threading.Thread(() =>
            {
                try
                {
                    if (OnPartnerTerminate != null)
                        OnPartnerTerminate(this, null);
                }
                catch (System.Exception ex)
                {
                    LoggingController.LogError(ex);
                }
            }).Start();
        }
        #endregion

        #region Partner functions
        // Event delegate for handling OnPartnerInitialize event
        public event PartnerInitializeDelegate OnPartnerInitialize;

        // Gets or Creates a new partner player
        public TelvovoPlayer GetPartnerPlayer(string partnerID, string partnerHost, Partner.InitSource source)
        {
            // ID and host together form the key into the player list, so both are required.
            if (string.IsNullOrEmpty(partnerID) || string.IsNullOrEmpty(partnerHost))
                throw new Exception("Invalid partner parameter!");

            TelvovoPlayer player = null;
            bool initialize = false;
            lock (_partnerLock)
            {
                // SingleOrDefault throws if two players share one ID and host; doing the lookup
                // and the insert under one lock keeps this method from creating such a pair.
                player = _players.Where(p => p.Partner != null &&
                                    p.Partner.PartnerID == partnerID &&
                                    p.Partner.Host == partnerHost).SingleOrDefault();

                if (player == null)
                {
                    Partner partner = new Partner(partnerID, partnerHost, source, false);

                    player = new TelvovoPlayer(partner);
                    _players.Add(player);

                    initialize = true;
                }
            }

            // Update source value
            if (player.Partner.Source != source)
                player.Partner.Source = source; //set to new source

            // An existing player is initialized again only when its latest source is CommandLine;
            // otherwise only a newly created player raises the event. For example, a player
            // created from another source and later requested with CommandLine raises
            // OnPartnerInitialize again on that second call.
            if (player.Partner.Source == Partner.InitSource.CommandLine)
                initialize = true; //always initialize for partners from command line

            // Settings are loaded the first time InstallSettings is found null, and not again
            // after that.
            if (player.Partner.InstallSettings == null)
                player.Partner.InitializePartnerSettings();

            // Raised after the lock is released, and on its own thread, so subscribers never run
            // while _partnerLock is held.
            if (initialize)
                DoOnPartnerInitialize(new PartnerEventArgs() { Partner = player.Partner, Player = player });

            return player;
        }

        // Initialize player
        public bool IntializePartner(string partnerID, string partnerHost, Partner.InitSource source)
        {
            // GetPartnerPlayer either returns a player or throws, so this method returns true or
            // lets the exception propagate.
            TelvovoPlayer player = GetPartnerPlayer(partnerID, partnerHost, source);
            return (player != null);
        }

        public void DoOnPartnerInitialize(PartnerEventArgs args)
        {
            new System.Threading.Thread(() =>
            {
                try
                {
                    if (OnPartnerInitialize != null)
                        OnPartnerInitialize(this, args);
                }
                catch (System.Exception ex)
                {
                    LoggingController.LogError(ex);
                }
            }).Start();
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Does the same work on the Dispose and finalizer paths, because the disposing flag is not
        /// checked: it stops the controller and then disposes each player.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_tcpController != null)
                _tcpController.Stop();

            foreach (TelvovoPlayer player in _players)
                player.Dispose();
        }

        // Event handler for the Dispose logic
        public event EventHandler OnDisposing;

        public void Dispose()
        {
            // OnDisposing subscribers run synchronously, before the controller is stopped.
            if (OnDisposing != null)
                OnDisposing(this, null);

            Dispose(true);
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Only called if Dispose did not call GC.SuppressFinalize for this
        ~ClientManager()
        {
            Dispose(false); //this will be not called if Dispose isa called by user since GC.SuppressFinalize is used
        }
        #endregion

        #region Static Functions
        public static PlayerMessage SendListenerMessage(PlayerMessage msg, bool waitForResponse)
        {
            return TCPMessageController.SendListenerMessage(msg, waitForResponse);
        }
        public static void CloseAllClients()
        {
            LoggingController.Log("CloseAllClients >> ");
            // Asks the running listener to quit, then polls every 100 ms up to 100 times (about
            // ten seconds), and throws if the listener is still running after that.
            TCPMessageController.TerminateListener();

            //wait till all clients are closed
            for (int retryCount = 0;
                    TCPMessageController.IsListenerRunning() && retryCount < 100;
                        retryCount++)
                Thread.Sleep(100);

            //throw if listner is still running
            if (TCPMessageController.IsListenerRunning())
                throw new Exception("Failed to terminate launcher");
        }
        #endregion
    }
}
