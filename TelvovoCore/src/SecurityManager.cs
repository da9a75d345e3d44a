/*
 * Names the partner's server locations and files: the installer folder on the partner server, the
 * installer and its config, the launcher, the link protocol and the temp folder, all derived from
 * the partner's ID and host and from the settings in Properties. It also starts the installer with
 * the partner's command line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Telvovo.Core.Diagnostics;
using Telvovo.Core.Properties;
using Telvovo.Utils;

namespace Telvovo.Core
{
    public class SecurityManager
    {
        private readonly bool _isInstaller;

        public Partner Partner { get; private set; }

        public SecurityManager(Partner partner, bool isInstaller)
        {
            Partner = partner;
            _isInstaller = isInstaller;
        }

        /// <summary>
        /// Builds the partner from its ID and host; without them there is no partner to build.
        /// </summary>
        public SecurityManager(bool isInstaller, string partnerID, string partnerHost)
        {
            if (string.IsNullOrEmpty(partnerID) || string.IsNullOrEmpty(partnerHost))
                throw new ArgumentException("No partner ID and host to build a partner from");
            _isInstaller = isInstaller;
            Partner = new Partner(this, partnerID, partnerHost, Partner.InitSource.Core, isInstaller);
        }

        public bool IsValid()
        {
            return Partner != null && !string.IsNullOrEmpty(Partner.PartnerID) && !string.IsNullOrEmpty(Partner.Host)
                && Uri.IsWellFormedUriString(InstallerLocation, UriKind.Absolute);
        }

        /// <summary>
        /// The catalog web service.
        /// </summary>
        public string PhoenixUrl
        {
            get { return Settings.Default.Telvovo_Core_ClientGameService_ClientService; }
        }

        public string InstallerLocation
        {
            get { return string.Format(Settings.Default.InstallerLocation, Partner.Host, Partner.PartnerID); }
        }

        public string InstallerName
        {
            get { return Settings.Default.InstallerName; }
        }

        public string InstallerConfigName
        {
            get { return Partner.PartnerID + "-installer-config.xml"; }
        }

        public string LauncherName
        {
            get { return Settings.Default.LauncherName; }
        }

        public string ProtocolName
        {
            get { return "telvovo-" + Partner.PartnerID.ToLower(); }
        }

        public string ApplicationTempPath
        {
            get { return Path.Combine(Path.GetTempPath(), "Telvovo", Partner.PartnerID); }
        }

        /// <summary>
        /// Starts the installer that lies beside the running program.
        /// </summary>
        public void RunInstaller(bool elevated)
        {
            RunInstaller(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, InstallerName), elevated);
        }

        /// <summary>
        /// Starts the installer at path with the partner's command line; an installer passes its own
        /// arguments (its mode) on as well.
        /// </summary>
        public void RunInstaller(string path, bool elevated)
        {
            string commandLine = Partner.ToCommandLine(Partner);
            if (_isInstaller)
                commandLine = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => a.Contains(" ") ? "\"" + a + "\"" : a).ToArray()) + commandLine;
            LoggingController.Log(string.Format("RunInstaller {0} {1}", path, commandLine));
            if (elevated)
                Helper.LaunchElevated(path, commandLine);
            else
                Process.Start(path, commandLine);
        }
    }
}
