/*
 * Runs an install with no UI and reports its progress over a TCP channel started on port 41000.
 * Run prepares the install, adds a firewall exception if one is configured, opens the channel,
 * then creates an InstallerManager, subscribes to its progress, complete and error events, and
 * starts it. Each handler turns the InstallEventArg into a PlayerEvent message with an "eventname"
 * header and sends it. The error and complete handlers then call Terminate, which stops the
 * channel and sets InstallCompleteEvent so that a waiting Run returns.
 */
using System;
using Telvovo.Core;

using Telvovo.Core.Diagnostics;
using Telvovo.Core.Player;
using Telvovo.Core.Coms;

namespace Telvovo.Installer
{
    public class SilentInstaller : BaseInstaller
    {
        #region constants
        /// <summary>
        /// Passed to the channel's Start in Run; the port is not read from Config.
        /// </summary>
        const int DEFAULT_PORT = 41000;
        #endregion

        #region private members
        /// <summary>
        /// Listens for anyone (the Player) who needs to know
        /// how the installation is progressing.
        /// </summary>
        Core.Coms.TCP.TCPCommunicationsChannel _tcp;
        #endregion

        #region public members
        /// <summary>
        /// Three states: null while the install runs, false once the error handler runs, and true
        /// only if completion arrives while it is still null, so an earlier error survives a later
        /// completion.
        /// </summary>
        public bool? InstallSuccess
        {
            get { return _installSuccess; }
            set { _installSuccess = value; }
        }
        private bool? _installSuccess = null;
        #endregion


        public override bool Run(bool waitUntilFinished)
        {
            base.Run(waitUntilFinished);

            // A failed preparation starts nothing: no firewall change, no channel and no
            // installer.
            if (!PrepareForInstall())
                return false;

            //Add Firewall exceptions
            if (Config.FirewallExceptions.ContainsKey(Partner.Security.InstallerName))
            {
                Core.FirewallException firewallException = Config.FirewallExceptions[Partner.Security.InstallerName];
                // A null description falls back to the file name, so the exception is always added
                // with some label.
                FirewallManager.AddFireWallException(firewallException.FileName, firewallException.Description ?? firewallException.FileName, firewallException.Ports);
            }

            //open the channel that keeps the Player informed
            _tcp = new Core.Coms.TCP.TCPCommunicationsChannel();
            // The channel must exist before RunInstall, because every handler sends through _tcp.
            _tcp.Start(DEFAULT_PORT);

            this.Installer = new InstallerManager(Partner, Config);
            // Handlers are attached before RunInstall so that no early event is raised with nobody
            // listening.
            this.Installer.OnInstallProgress += _installer_OnInstallProgress;
            this.Installer.OnInstallComplete += _installer_OnInstallComplete;
            this.Installer.OnInstallError += _installer_OnInstallError;
            Installer.RunInstall();

            // Blocks until InstallCompleteEvent is set, which Terminate does after the error or
            // complete handler.
            if(waitUntilFinished)
                InstallCompleteEvent.WaitOne();
            // An install that is still running has not succeeded yet.
            return InstallSuccess.GetValueOrDefault();
        }

        void _installer_OnInstallError(object sender, InstallEventArg e)
        {
            try
            {
                // The result is recorded before anything that can throw, so a failed send still
                // leaves false.
                _installSuccess = false;

                LoggingController.Log("OnInstallError: " + e.Message);

                //send notice of the error to the Player
                PlayerMessage message = PlayerMessage.CreateInternalEvent();
                message.Command = PlayerCommand.PlayerEvent;
                message.Headers.Add("eventname", "OnInstallerError");
                // Numeric fields travel as strings produced by ToString, the same headers the
                // progress message carries plus "Message".
                message.Headers.Add("TotalInstallSize", e.TotalInstallSize.ToString());
                message.Headers.Add("BytesInstalled", e.BytesInstalled.ToString());
                message.Headers.Add("CurrentInstallFile", e.CurrentInstallFile);
                message.Headers.Add("CurrentInstallFileProgress", e.CurrentInstallFileProgress.ToString());
                message.Headers.Add("OverallInstallProgress", e.OverallInstallProgress.ToString());
                message.Headers.Add("Message", e.Message);

                _tcp.SendMessage(message);
            }
            catch (Exception ex)
            {
                Core.Diagnostics.LoggingController.LogError(ex, "");
            }

            // Outside the try, so shutdown and the wake-up of Run happen even when building or
            // sending the message fails.
            Terminate();            
        }

        void _installer_OnInstallComplete(object sender, InstallEventArg e)
        {
            try
            {
                Core.Diagnostics.LoggingController.Log(string.Format("OnInstallComplete InstallSuccess = {0}", _installSuccess));

                // Completion only fills in success when no error has already written false.
                if (!_installSuccess.HasValue)
                    _installSuccess = true;

                //send notice of completion to the Player
                PlayerMessage message = PlayerMessage.CreateInternalEvent();
                message.Command = PlayerCommand.PlayerEvent;
                message.Headers.Add("eventname", "OnInstallerComplete");

                _tcp.SendMessage(message);
            }
            catch (Exception ex)
            {
                Core.Diagnostics.LoggingController.LogError(ex, "");
            }

            Terminate();
        }

        /// <summary>
        /// Progress only informs the listener; unlike error and completion it never calls
        /// Terminate, and a failed send is just logged.
        /// </summary>
        void _installer_OnInstallProgress(object sender, InstallEventArg e)
        {
            try
            {
                PlayerMessage message = PlayerMessage.CreateInternalEvent();
                message.Command = PlayerCommand.PlayerEvent;
                message.Headers.Add("eventname", "OnInstallerProgress");
                message.Headers.Add("TotalInstallSize", e.TotalInstallSize.ToString());
                message.Headers.Add("BytesInstalled", e.BytesInstalled.ToString());
                message.Headers.Add("CurrentInstallFile", e.CurrentInstallFile);
                message.Headers.Add("CurrentInstallFileProgress", e.CurrentInstallFileProgress.ToString());
                message.Headers.Add("OverallInstallProgress", e.OverallInstallProgress.ToString());

                _tcp.SendMessage(message);
            }
            catch (Exception ex)
            {
                Core.Diagnostics.LoggingController.LogError(ex, "");
            }
        }

        /// <summary>
        /// Stop runs before Set, so a caller released from WaitOne finds the channel already
        /// stopped.
        /// </summary>
        private void Terminate()
        {
            try
            {
                LoggingController.Log("SilentInstaller >> Terminate");
                _tcp.Stop();
                InstallCompleteEvent.Set();
            }
            catch (Exception ex)
            {
                Core.Diagnostics.LoggingController.LogError(ex, "");
            }
        }
    }

    
}
