/*
 * Bridges a hosted WebBrowser page and InstallerManager. The page starts an install or uninstall,
 * and each manager event comes back to the page as a call to a script function of the same name,
 * with a JSON argument. StartInstaller and StartUninstaller each create a fresh InstallerManager,
 * subscribe handlers and run it. Manager events arrive on worker threads, so InvokeScript marshals
 * every call onto the browser's UI thread with BeginInvoke. InstallSuccessfull is set true when a
 * run starts and false when any error event arrives.
 */
using System;
using Telvovo.Core.Player;
using System.Windows.Forms;
using Telvovo.Core.Diagnostics;
using Telvovo.Core;
using System.Runtime.InteropServices;
using Telvovo.Core.Messages;
using Object = Telvovo.Core.Messages.Object;

namespace Telvovo.Installer
{
    /// <summary>
    /// Marked COM-visible so that its public members can be reached through COM.
    /// </summary>
    [ComVisible(true)]
    public class ScriptableInstaller : ScriptablePlayer
    {
        public event EventHandler OnClose;
        public event EventHandler OnTextChanged;

        private Partner _partner;
        private InstallerConfig _config;
        private WebBrowser _webBrowser;

        private string _title;
        /// <summary>
        /// Set true at each start and false by _installer_OnInstallError. Because events are
        /// asynchronous, it reflects the run's outcome only after a completion or error event.
        /// </summary>
        public bool InstallSuccessfull { get; set; }

        /// <summary>
        /// The setter raises OnTextChanged with null arguments on every assignment, including when
        /// the value is unchanged.
        /// </summary>
        public string Text
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;

                if (OnTextChanged != null)
                    OnTextChanged(this, null);
            }
        }

        public ScriptableInstaller(WebBrowser webBrowser, Partner partner, InstallerConfig config)
            : base(null)
        {
            _webBrowser = webBrowser;
            _partner = partner;
            _config = config;
        }

        /// <summary>
        /// Logs a message and notifies the page if a method called on this object fails.
        /// </summary>
        /// <param name="method">
        /// The name of the method where the failure occured.
        /// </param>
        /// <param name="ex">
        /// The error that was caught
        /// </param>
        private void HandleException(string method, Exception ex)
        {
            // Builds one string holding the method name and the full exception, used both for the
            // log and as the page payload.
            string ErrorMessage = String.Format("{0} Exception = {1}", method, ex.ToString());

            // This payload uses an Action key, while the manager event handlers below use a
            // Command key.
            var o = new { Action = "OnInstallError", Data = ErrorMessage};

            LoggingController.Log(ErrorMessage);
            InvokeScript("OnInstallError", new string[]{Object.ToJSON(o)});
        }

        public void Close()
        {
            if (OnClose != null)
            {
                OnClose(this, null);
            }
        }

        public override void InvokeScript(string method, params string[] parameters)
        {
            // BeginInvoke queues the script call on the browser's thread and returns without
            // waiting. A failing script call is logged with its method name and not rethrown.
            _webBrowser.BeginInvoke(new Action(()=>
            {
                try
                {
                    _webBrowser.Document.InvokeScript(method, parameters);
                }
                catch (Exception ex)
                {
                    string debug = ex.Message + ":: " + method;
                    LoggingController.Log(debug);
                }
            }));
        }

        public override void StartInstaller()
        {
            InstallSuccessfull = true;

            // A new manager is created on each call and no reference is kept. The subscribed
            // handlers are the only link back to this object.
            InstallerManager installer = new InstallerManager(_partner, _config);
            installer.OnInstallProgress += new InstallEvent(_installer_OnInstallProgress);
            installer.OnInstallComplete += new InstallEvent(_installer_OnInstallComplete);
            installer.OnInstallError += new InstallEvent(_installer_OnInstallError);
            installer.RunInstall();
        }

        void _installer_OnInstallError(object sender, InstallEventArg e)
        {
            InstallSuccessfull = false;
            // Only the command name is sent to the page. The message and byte counts in e are not
            // forwarded.
            var o = new {Command = "OnInstallError"};
            InvokeScript(o.Command, Object.ToJSON(o));
        }
        
        void _installer_OnInstallComplete(object sender, InstallEventArg e)
        {
            var o = new { Command = "OnInstallComplete" };
            InvokeScript(o.Command, Object.ToJSON(o));
        }

        void _installer_OnInstallProgress(object sender, InstallEventArg e)
        {
            // Forwards every progress field. Message is normally unset for progress events raised
            // by the manager.
            var o = new { Command = "OnInstallProgress", BytesInstalled = e.BytesInstalled, CurrentInstallFile = e.CurrentInstallFile, CurrentInstallFileProgress = e.CurrentInstallFileProgress, Message = e.Message, OverallInstallProgress = e.OverallInstallProgress, TotalInstallSize = e.TotalInstallSize };
            InvokeScript(o.Command, Object.ToJSON(o));
        }

        public void StartUninstaller()
        {
            InstallSuccessfull = true;

            InstallerManager installer = new InstallerManager(_partner, _config);
            installer.OnUninstallProgress += new InstallEvent(_installer_OnUninstallProgress);
            installer.OnUninstallComplete += new InstallEvent(_installer_OnUninstallComplete);
            installer.OnInstallError += new InstallEvent(_installer_OnInstallError);
            installer.RunUninstall();
        }

        void _installer_OnUninstallComplete(object sender, InstallEventArg e)
        {
            var o = new { Command = "OnUninstallComplete" };
            InvokeScript(o.Command, Object.ToJSON(o));
        }

        void _installer_OnUninstallProgress(object sender, InstallEventArg e)
        {
            // Data carries the full destination path of the file about to be removed.
            var o = new { Command = "OnUninstallProgress", Data = e.CurrentInstallFile };
            InvokeScript(o.Command, Object.ToJSON(o));
        }
    }
}
