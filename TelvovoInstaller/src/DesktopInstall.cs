using System;
using System.Windows.Forms;
using Telvovo.Core.Messages;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using Telvovo.Core.Downloads;
using Telvovo.Core.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Resources;
using Telvovo.Core;
using Telvovo.Utils;
using System.Net.NetworkInformation;
using Telvovo.Core.Player;

namespace Telvovo.Installer
{
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    [ComVisibleAttribute(true)]
    public partial class DesktopInstall : Form
    {
        const string JSEventHandler = "OnInstallerMessage";

        #region Private Members
        private Partner _partner;
        private InstallerConfig _config;
        private InstallerManager _installer;
        private ScriptableInstaller _scriptableInstaller;
        private bool _isUninstalling;
        #endregion

        
        #region Public Methods

        /// <summary>
        /// Get value indicating whether installation was successfull or not
        /// </summary>
        public bool InstallSuccessfull
        {
            get
            {
                return _scriptableInstaller != null ? _scriptableInstaller.InstallSuccessfull : false;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DesktopInstall" /> class.
        /// </summary>
        public DesktopInstall(Partner partner, InstallerConfig config, bool isUninstalling = false)
        {
            InitializeComponent();
            
            _partner = partner;
            _config = config;
            _isUninstalling = isUninstalling;

            _scriptableInstaller = new ScriptableInstaller(webBrowser, _partner, _config);
            _scriptableInstaller.OnClose += new EventHandler(_scriptableInstaller_OnClose);
            _scriptableInstaller.OnTextChanged += new EventHandler(_scriptableInstaller_OnTextChanged);
            

        }
        #endregion
        #region ScriptInterface

        /// <summary>
        /// Handles the OnTextChanged event of the _scriptableInstaller control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void _scriptableInstaller_OnTextChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_scriptableInstaller.Text))
                this.Text = _scriptableInstaller.Text;
        }

        /// <summary>
        /// Handles the OnClose event of the _scriptableInstaller control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void _scriptableInstaller_OnClose(object sender, EventArgs e)
        {
            this.Close();
        }
        #endregion


        /// <summary>
        /// Gets the install page URL.
        /// </summary>
        /// <returns></returns>
        private string GetInstallPageURL()
        {
            string url = null;
            // for uninstall use UninstallPage  
            if (_isUninstalling)
            {
                if (!string.IsNullOrEmpty(_config.UninstallPage))
                {
                    url = _config.UninstallPage;
                }
                else
                {
                    url = "https://" + _partner.Host + "/telvovo/installer/";
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(_config.StartPage))
                {
                    url = _config.StartPage;
                }
                else
                {
                    url = "https://" + _partner.Host + "/telvovo/installer";
                }

            }
            return url;
        }
        /// <summary>
        /// Handles the Load event of the UI control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void DesktopInstall_Load(object sender, EventArgs e)
        {
            webBrowser.ObjectForScripting = _scriptableInstaller;

            // initialize for uninstall
            if (_isUninstalling)
            {
                this.Text = "Uninstalling " + _partner.Host + " Player";
                _scriptableInstaller.Initialize(new TelvovoPlayer(_partner));
            }
            else
            {
                this.Text = "Installing " + _partner.Host + " Player";
            }

           webBrowser.Navigate(GetInstallPageURL());
        }

        /// <summary>
        /// Handles the execption.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="ex">The ex.</param>
        private void HandleException(string method, Exception ex)
        {
            // Log the exception 
            string msg = string.Format("{0} Exception = {1}", method, ex.ToString());
            var args = new { Command = "OnInstallError", Message = msg };
            
            LoggingController.Log(msg);

            this.InvokeScript("OnInstallError", Telvovo.Core.Messages.Object.ToJSON(args));
        }

        /// <summary>
        /// Starts the installer
        /// </summary>
        public void StartInstaller()
        {
            _installer = new InstallerManager(_partner, _config);
            _installer.OnInstallProgress += new InstallEvent(_installer_OnInstallProgress);
            _installer.OnInstallComplete += new InstallEvent(_installer_OnInstallComplete);
            _installer.OnInstallError += new InstallEvent(_installer_OnInstallError);
            _installer.RunInstall();
        }

        /// <summary>
        /// Starts the uninstaller
        /// </summary>
        public void StartUninstaller()
        {
            _installer = new InstallerManager(_partner, _config);
            _installer.OnUninstallProgress += new InstallEvent(_installer_OnUninstallProgress);
            _installer.OnUninstallComplete += new InstallEvent(_installer_OnUninstallComplete);       
            _installer.OnInstallError += new InstallEvent(_installer_OnInstallError);
            _installer.RunUninstall();
        }

        /// <summary>
        /// Handles the OnUninstallComplete event of the _installer control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Telvovo.Installer.InstallEventArg"/> instance containing the event data.</param>
        void _installer_OnUninstallComplete(object sender, InstallEventArg e)
        {
            var args = new { Command = "OnUninstallComplete" };
            this.InvokeScript(args.Command, Telvovo.Core.Messages.Object.ToJSON(args));
        }

        /// <summary>
        /// Handles the OnUninstallProgress event of the _installer control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Telvovo.Installer.InstallEventArg"/> instance containing the event data.</param>
        void _installer_OnUninstallProgress(object sender, InstallEventArg e)
        {
            var args = new { Command = "OnUninstallProgress", e.CurrentInstallFile };
            this.InvokeScript(args.Command, Telvovo.Core.Messages.Object.ToJSON(args));
        }

        /// <summary>
        /// Handles the OnInstallError event of the _installer control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Telvovo.Installer.InstallEventArg"/> instance containing the event data.</param>
        void _installer_OnInstallError(object sender, InstallEventArg e)
        {
            var args = new { Command = "OnInstallError" };
            InvokeScript(args.Command, Telvovo.Core.Messages.Object.ToJSON(args));
        }

        /// <summary>
        /// Handles the OnInstallComplete event of the _installer control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Telvovo.Installer.InstallEventArg"/> instance containing the event data.</param>
        void _installer_OnInstallComplete(object sender, InstallEventArg e)
        {
            var args = new { Command = "OnInstallComplete" };
            InvokeScript(args.Command, Telvovo.Core.Messages.Object.ToJSON(args));
        }

        /// <summary>
        /// Invokes the script.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="parameters">The parameters.</param>
        private void InvokeScript(string method, params string[] parameters)
        {
            Action invoker = null;

            try
            {
                if (String.IsNullOrEmpty(method))
                    return;

                // important to do this on the UI thread 
                if (invoker == null)
                {
                    invoker = new Action(() =>
                    {
                        try
                        {
                            webBrowser.Document.InvokeScript(method, parameters);
                        }
                        catch (Exception ex)
                        {
                            string msg = ex.Message + ":: " + method;
                            LoggingController.Log(msg);
                        }
                    });
                }

                this.BeginInvoke(invoker);
            }
            catch (Exception ex)
            {
                LoggingController.Log(ex.Message);
            }
        }

        private void _installer_OnInstallProgress(object sender, InstallEventArg e)
        {
            var args = new { Command = "OnInstallProgress", e.BytesInstalled, e.CurrentInstallFile, e.CurrentInstallFileProgress, e.Message, e.OverallInstallProgress, e.TotalInstallSize };
            InvokeScript(args.Command, Telvovo.Core.Messages.Object.ToJSON(args));
        }

        private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            
        }

        private void DesktopInstall_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_scriptableInstaller != null)
            {
                _scriptableInstaller.Dispose();
            }
        }
    }

}
