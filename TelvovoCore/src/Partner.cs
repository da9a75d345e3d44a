/*
 * Holds the partner the core serves: its ID, host, how it was initialized, its security manager,
 * install settings and notifications. Static helpers parse command-line arguments into a Partner
 * and write one back. When the arguments yield no partner, the SecurityManager is asked for one
 * instead. After construction, InitializePartnerSettings reads Partner.xml from a directory
 * derived from Host, which must stay inside the partners root. It fills InstallSettings and
 * Notifications once and then raises OnPartnerInitialized on a background thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

using Telvovo.Core.Diagnostics;

namespace Telvovo.Core
{
    /// <summary>
    /// Represents active partner information
    /// </summary>
    public class Partner
    {
        /// <summary>
        /// How the Partner has been Initialized
        /// </summary>
        public enum InitSource
        {
            /// <summary>
            /// The partner is inited via the core. This class is initalized from the Partner.xml file on disk.
            /// </summary>
            Core,
            /// <summary>
            /// The partner is inited via the applet. This class is initalized from a lightweight xml document containing Partnername, host and security credentials.
            /// </summary>
            Applet,
            /// <summary>
            /// The partner is inited via the commandline (from a protocol handler call).
            /// </summary>
            CommandLine
        }

        public enum LaunchMode
        {
            Silent,
            LaunchPlayer,
            LaunchBrowser
        }

        public event System.EventHandler OnPartnerInitialized;
        /// <summary>
        /// Raises the event on a new thread, so InitializePartnerSettings does not wait on handlers
        /// while it holds its lock. Handler exceptions are logged, and the event args are null.
        /// </summary>
        public void DoOnPartnerInitialized()
        {
            new System.Threading.Thread(new ThreadStart(() =>
                {
                    try
                    {
                        if (OnPartnerInitialized != null)
                            OnPartnerInitialized(this, null);
                    }
                    catch (Exception ex)
                    {
                        LoggingController.LogError(ex);
                    }
                })).Start();
        }

        string _host = string.Empty;
        public string Host
        {
            get { return _host; }
            set { _host = value; }
        }

        /// <summary>
        /// Set only by the constructors.
        /// </summary>
        public string PartnerID { get; private set; }
        public InitSource Source { get; set; }

        /// <summary>
        /// Taken from a url argument and written back as -URL by ToCommandLine.
        /// </summary>
        public string ForcedStartUrl { get; set; }
        
        public SecurityManager Security { get; set; }
        public PartnerInstallationSettings InstallSettings { get; set; }

        public List<Notification> Notifications { get; set; }

        public const string COMMANDLINE_FORMAT = "\"%s\" -PXML \"%s\" -WSURL \"%s\"";
        public const int REQUIRED_ARGS = 3;
        /// <summary>
        /// Checked before and after taking _initLock, so concurrent callers load the settings only
        /// once.
        /// </summary>
        bool _initialized;

        object _initLock = new object();

        bool _isInstaller;
        #region static methods

        /// <summary>
        /// Valid means a non-empty ID and host plus a security manager whose own IsValid returns
        /// true.
        /// </summary>
        private static bool IsValid(Partner partner)
        {
            if (partner == null)
                return false;

            if (String.IsNullOrEmpty(partner.PartnerID))
                return false;

            if (String.IsNullOrEmpty(partner.Host))
                return false;

            if (partner.Security == null)
                return false;

            return (partner.Security.IsValid());
        }

        /// <summary>
        /// Scans from index 1, and commandLine[1] is the default partner ID, which allows the bare
        /// form "app p1 -HOST h1". Flags are matched case-insensitively by substring, in the order
        /// url, partner, host, and ++i consumes the value after each flag. A flag in last position
        /// indexes past the end; that exception, like a throw from the Partner constructor, is
        /// caught and gives null.
        /// </summary>
        private static Partner FromCommandLine(string[] commandLine, bool isInstaller)
        {
            Partner newPartner = null;

            #region throw(commandLine == null)

            try
            {
                // dont check first argument, as it may be args[0]
                if (commandLine != null && commandLine.Count() > 1)
                {
                    //xml or partnerID
                    String partnerID = commandLine[1];
                    String partnerHost = null;
                    String startUrl = null;
                    
                    for(int i = 1; i < commandLine.Count(); i++)
                    {
                        if (commandLine[i].ToLower().Contains("url"))
                        {
                            // Trace of "app -PARTNER p1 -HOST h1 -URL u": i=1 sets partnerID to
                            // p1, i=3 sets partnerHost to h1, i=5 sets startUrl to u.
                            startUrl = commandLine[++i];
                        }
                        else if (commandLine[i].ToLower().Contains("partner"))
                        {
                            partnerID = commandLine[++i];
                        }
                        else if (commandLine[i].ToLower().Contains("host"))
                        {
                            partnerHost = commandLine[++i];
                        }
                    }
                    LoggingController.Log(String.Format("FromCommandLine PartnerID = {0} Host = {1}", partnerID, partnerHost));

                    if (!String.IsNullOrEmpty(partnerID) && !String.IsNullOrEmpty(partnerHost))
                    {
                        // for now, just create the securitymanager
                        newPartner = new Partner(partnerID, partnerHost, InitSource.CommandLine, isInstaller);

                        newPartner.ForcedStartUrl = startUrl;
                        // If cannot create with 2 args, return nulls.
                        if (!IsValid(newPartner))
                            newPartner = null;
                    }             
                }
            }
            catch (Exception ex)
            {
                LoggingController.LogError(ex);
                newPartner = null;  
            }
            #endregion

            return newPartner;
        }

        /// <summary>
        /// Builds flags in the order PARTNER, URL, HOST, each with a leading space; for ID p1, host
        /// h1 and no URL the result is " -PARTNER p1 -HOST h1". FromCommandLine reads these flags
        /// back because they contain partner, url and host. An empty ID or host throws
        /// ArgumentException.
        /// </summary>
        public static string ToCommandLine(Partner partner)
        {
            string returnValue = string.Empty;
            if (string.IsNullOrEmpty(partner.PartnerID))
                throw new ArgumentException("PartnerID required");

            returnValue += " -PARTNER " + partner.PartnerID;

            if (!string.IsNullOrEmpty(partner.ForcedStartUrl))
                returnValue += " -URL " + partner.ForcedStartUrl;

            if (string.IsNullOrEmpty(partner.Host))
                throw new ArgumentException("Host required");

            returnValue += " -HOST " + partner.Host;

            LoggingController.Log(String.Format("Partner.ToCommandLine = {0}", returnValue));
            return returnValue;
        }
        #endregion

        /// <summary>
        /// Creates the SecurityManager from this partner and throws if the result fails IsValid.
        /// Any Partner built this way was valid at construction.
        /// </summary>
        public Partner(string partnerID, string host, InitSource source, bool isInstaller)
        {
            PartnerID = partnerID;
            Host = host;
            Source = source;
            _isInstaller = isInstaller;

            InitializeSecurity();

            if (!IsValid(this))
            {
                throw new Exception("Invalid Partner Parameters");
            }
        }

        /// <summary>
        /// Uses the given security manager as is and runs no validity check.
        /// </summary>
        public Partner(SecurityManager securityManager, string partnerID, string partnerHost, InitSource initSource, bool isInstaller)
        {
            PartnerID = partnerID;
            Host = partnerHost;
            Source = initSource;
            Security = securityManager;
            _isInstaller = isInstaller;
        }

        private void InitializeSecurity()
        {
            Security = new SecurityManager(this, _isInstaller);
        }

        /// <summary>
        /// Gets the directory where the cache information will be stored for the selected partner
        /// </summary>
        /// <returns></returns>
        public string GetPartnerRootDirectory()
        {
            if (String.IsNullOrEmpty(PartnerID))
                throw new Exception("PartnerID not set");
            // Forward slashes in Host become backslashes under PartnersRootDirectory, so host
            // "a/b" maps to root\a\b.
            string partnerDirectory = Path.Combine(Constants.PartnersRootDirectory, Host.Replace('/', '\\'));
            // Rejects hosts that escape the root, such as ones containing ".." or a rooted path,
            // which Path.Combine would return unchanged.
            if (!IsWithinPartnersRoot(partnerDirectory))
                throw new Exception("Invalid partner host");
            return partnerDirectory;
        }

        /// <summary>
        /// Compares full, normalized paths case-insensitively after trimming trailing separators. A
        /// path matches if it equals the root or starts with root plus a separator, so a sibling
        /// such as rootX does not count as inside. An empty root means the current directory.
        /// </summary>
        private static bool IsWithinPartnersRoot(string path)
        {
            string rootDirectory = String.IsNullOrEmpty(Constants.PartnersRootDirectory) ? "." : Constants.PartnersRootDirectory;
            string root = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(String.IsNullOrEmpty(path) ? "." : path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return fullPath.Equals(root, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public void InitializePartnerSettings()
        {

            // HARDCODED EXPECTED LOCATION
            string expectedPath = System.IO.Path.Combine(GetPartnerRootDirectory(), "Partner.xml");

            // Returns without setting _initialized, so a later call can load the file once it
            // exists.
            if (!File.Exists(expectedPath))
            {
                // this can happen very early in the boot sequence, when the partner is being installed etc
                LoggingController.Log("Partner::InitializePartnerSettings - Partner details not yet downloaded. Skipping.");
                return;
            }

            try
            {
                if (!_initialized)
                {
                    lock (_initLock)
                    {
                        if (!_initialized)
                        {
                            XDocument partnerSettings;
                            // DTDs are rejected and no external resources are resolved while the
                            // file is read.
                            using (XmlReader reader = XmlReader.Create(expectedPath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                            {
                                partnerSettings = XDocument.Load(reader);
                            }

                            Notifications = Notification.Load(partnerSettings);

                            // SingleOrDefault throws if there are two PartnerInstallSettings
                            // elements. The catch below logs this, and the partner stays
                            // uninitialized.
                            XElement setupSettings = partnerSettings.Descendants("PartnerInstallSettings").SingleOrDefault();
                            InstallSettings = new PartnerInstallationSettings();
                            // Default of 24 hours, which stays in place when the file does not set
                            // it.
                            InstallSettings.MarketingCheckHours = 24;

                            if (setupSettings != null)
                            {
                                // Walks every nested element and matches names case-insensitively.
                                // Unknown names are ignored, and a repeated name overwrites the
                                // earlier value.
                                foreach (var setting in setupSettings.Descendants())
                                {
                                    string settingName = setting.Name.LocalName;
                                    string settingValue = setting.Value;
                                    int checkHours;

                                    switch (settingName.ToLower())
                                    {
                                        case "partnercontacturl":
                                            InstallSettings.PartnerContactUrl = settingValue;
                                            break;
                                        case "marketingcheckhours":
                                            // A value that is not an integer falls back to 24.
                                            if (!int.TryParse(settingValue, out checkHours))
                                            {
                                                checkHours = 24;
                                            }
                                            InstallSettings.MarketingCheckHours = checkHours;
                                            break;
                                        case "partnerhelpurl":
                                            InstallSettings.PartnerHelpUrl = settingValue;
                                            break;
                                        case "playername":
                                            InstallSettings.PlayerName = settingValue;
                                            break;
                                        case "playerdescription":
                                            InstallSettings.PlayerDescription = settingValue;
                                            break;
                                        case "adddesktopshortcut":
                                            // Only "yes", in any case, gives true; any other value
                                            // gives false.
                                            InstallSettings.AddDesktopShortcut = settingValue.ToLower() == "yes";
                                            break;
                                        case "addquicklaunchshortcut":
                                            InstallSettings.AddQuicklaunchShortcut = settingValue.ToLower() == "yes";
                                            break;
                                        case "useaddremoveprograms":
                                            InstallSettings.UseAddRemovePrograms = settingValue.ToLower() == "yes";
                                            break;
                                        case "launchmode":
                                            // An unknown launch mode throws, which aborts the
                                            // whole load and leaves the partner uninitialized.
                                            InstallSettings.LaunchMode = (LaunchMode)Enum.Parse(typeof(LaunchMode), settingValue, true);
                                            break;
                                        case "marketingurl":
                                            InstallSettings.MarketingURL = settingValue;
                                            break;
                                        case "gameinstallpath":
                                            InstallSettings.GameInstallPath = Constants.ApplyReservedWords(settingValue);
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                // With no settings element, the player is named after the host and
                                // only the Add/Remove Programs entry is enabled.
                                InstallSettings.PlayerName = Host;
                                InstallSettings.AddDesktopShortcut = false;
                                InstallSettings.AddQuicklaunchShortcut = false;
                                InstallSettings.UseAddRemovePrograms = true;
                            }

                            // Set before the event fires, so handlers see fully loaded settings.
                            _initialized = true;
                            DoOnPartnerInitialized();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingController.LogError(ex);
            }
        }

        /// <summary>
        /// A process command line containing "://" is treated as a protocol-handler call, and args
        /// is replaced by the helper's parsed arguments. If the arguments give no partner, a
        /// SecurityManager created without a partner supplies one, and a failure there leaves
        /// partner null. The possibly replaced args are returned so the caller works with the same
        /// arguments.
        /// </summary>
        public static string[] GetPartnerDetails(string[] args, bool isInstaller, out Partner partner)
        {
            LoggingController.Log(String.Format("CommandLine = {0}", Environment.CommandLine));
            if (Environment.CommandLine.ToLower().Contains("://"))
            {
                args = Utils.Helper.ProcessProtocolHandlerCommandline();
            }

            partner = Partner.FromCommandLine(args, isInstaller);
            if (partner == null)
            {
                // no commandline args given, try to initialize from computer secret
                try
                {
                    SecurityManager manager = new SecurityManager(isInstaller, null, null);
                    partner = manager.Partner;
                }
                catch (Exception ex)
                {
                    LoggingController.Log("Cannot get partner details from server, entering listening state. Exception=" + ex.Message);
                    partner = null;
                }
            }

            return args;
        }
    }

    /// <summary>
    /// Filled by Partner.InitializePartnerSettings from the PartnerInstallSettings element or its
    /// defaults.
    /// </summary>
    public class PartnerInstallationSettings
    {
        public string PartnerContactUrl { get; set; }
        public string PartnerHelpUrl { get; set; }
        public string PlayerName { get; set; }
        public string PlayerDescription { get; set; }
        public string MarketingURL { get; set; }
        public int MarketingCheckHours { get; set; }
        public bool AddDesktopShortcut { get; set; }
        public bool AddQuicklaunchShortcut { get; set; }
        public bool UseAddRemovePrograms { get; set; }
        public Partner.LaunchMode LaunchMode { get; set; }
        public string GameInstallPath { get; set; }
    }
}
