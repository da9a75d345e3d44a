/*
 * Loads an installer's XML configuration, downloaded from the location the SecurityManager gives,
 * and turns it into start and end pages, window size, file lists and firewall exceptions.
 * GetInstallerConfigFromServer tries up to three file names until a download leaves a file at
 * dest, then builds an InstallerConfig from that file. The constructor first records the launcher
 * and installer names in the shared constants dictionary. ParseInstallerConfig then reads the root
 * attributes, merges the InstallConstants into that dictionary, and passes file paths through
 * Constants.ApplyReservedWords. Because the dictionary field is static, constants written by one
 * instance stay in it for every later instance in the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using Telvovo.Core;
using Telvovo.Core.Diagnostics;
using Telvovo.Core.Downloads;

namespace Telvovo.Core
{
    public class InstallerConfig
    {
        /// <summary>
        /// Static, so every InstallerConfig reads and writes the same dictionary, the one obtained
        /// from Constants.ReservedWords when the class is first used.
        /// </summary>
        private static Dictionary<string, string> _installerConstants = Core.Constants.ReservedWords;

        public string StartPage { get; set; }
        public string PostInstallUrl { get; set; }
        public string PostUninstallUrl { get; set; }

        private List<string> _obsoleteFiles;
        public List<string> ObsoleteFiles
        {
            get { return _obsoleteFiles; }
            set { _obsoleteFiles = value; }
        }

        private List<InstallerConfigFile> _dependencies;
        public List<InstallerConfigFile> Dependencies
        {
            get { return _dependencies; }
            private set { _dependencies = value; }
        }

        private List<InstallerConfigFile> _installFiles;
        public List<InstallerConfigFile> InstallFiles
        {
            get { return _installFiles; }
            private set { _installFiles = value; }
        }

        private Dictionary<string, FirewallException> _firewallExceptions;
        public Dictionary<string, FirewallException> FirewallExceptions
        {
            get { return _firewallExceptions; }
            private set { _firewallExceptions = value; }
        }

        public string InstallDirectory { get; set; }
        public string InstallDirectoryRelative { get; set; }

        /// <summary>
        /// Splits a comma-separated port list and trims spaces, so "80, 443" gives [80, 443]. An
        /// empty or non-numeric entry, as in "80,", makes Convert.ToInt32 throw.
        /// </summary>
        private List<int> GetPortsList(string ports)
        {
            return ports.Split(',').Select(port => Convert.ToInt32(port.Trim())).ToList();
        }

        /// <summary>
        /// A missing attribute counts as false. A present one must read "true" or "false", in any
        /// letter case, or Convert.ToBoolean throws.
        /// </summary>
        private bool GetValue(XAttribute attrib)
        {
            var result = false;
            if (attrib != null)
            {
                result = Convert.ToBoolean(attrib.Value);
            }
            return result;
        }
        /// <summary>
        /// Fills the properties from the XML file at configLocation, and XDocument.Load throws if
        /// that file is missing or malformed. GetInstallerConfigFromServer catches anything thrown
        /// here and returns null.
        /// </summary>
        private void ParseInstallerConfig(string configLocation)
        {
            var doc = XDocument.Load(configLocation);

            // These root attributes are optional; an absent one leaves its property null.
            StartPage = (from attrib in doc.Root.Attributes()
                            where attrib.Name == "StartPage"
                            select attrib.Value).SingleOrDefault();

            UninstallPage = (from attrib in doc.Root.Attributes()
                         where attrib.Name == "UninstallPage"
                         select attrib.Value).SingleOrDefault();

            PostInstallUrl = (from attrib in doc.Root.Attributes()
                                  where attrib.Name == "PostInstallUrl"
                                  select attrib.Value).SingleOrDefault();

            PostUninstallUrl = (from attrib in doc.Root.Attributes()
                              where attrib.Name == "PostUninstallUrl"
                              select attrib.Value).SingleOrDefault();

            // Width and Height default to 640 by 480 when the attribute is absent or empty. Any
            // other value must parse as an int, or int.Parse throws.
            var tmp = (from attrib in doc.Root.Attributes()
                              where attrib.Name == "Width"
                              select attrib.Value).SingleOrDefault();

            if (string.IsNullOrEmpty(tmp))
            {
                Width = 640;
            }
            else
            {
                Width = int.Parse(tmp);
            }

            tmp = (from attrib in doc.Root.Attributes()
                      where attrib.Name == "Height"
                      select attrib.Value).SingleOrDefault();

            if (string.IsNullOrEmpty(tmp))
            {
                Height = 480;
            }
            else
            {
                Height = int.Parse(tmp);
            }

            // Every element below an InstallConstants element, at any depth, becomes a token made
            // of its upper-cased name inside percent signs, so <core> and <Core> both give
            // "%CORE%". The element's Value joins all the text nested inside it.
            var constants = (from constant in (from constantGroup in
                                                   doc.Descendants("InstallConstants")
                                               from constant in constantGroup.Descendants()
                                               select new
                                               {
                                                   Name = "%" + constant.Name.ToString().ToUpper() + "%",
                                                   Value = constant.Value
                                               })
                             select constant);


            // ToDictionary throws on a repeated token, and that includes two element names that
            // differ only in letter case.
            var dictionaryConsts = constants.ToDictionary(v => v.Name, v => v.Value);
            foreach(var pair in dictionaryConsts)
            {
                // The reserved words keep their values; a config's own constants replace those an
                // earlier config in this process set.
                if (!Constants.SystemReservedWords.ContainsKey(pair.Key) && pair.Key != "%LAUNCHERNAME%" && pair.Key != "%INSTALLERNAME%")
                {
                    // %CORE% names the install directory. After expansion, a relative path goes
                    // under Constants.CommonFilesDirectory, so "Telvovo\App" becomes
                    // CommonFilesDirectory\Telvovo\App, while a rooted path is used as it stands.
                    // The token then holds the full path, and InstallDirectoryRelative keeps the
                    // unexpanded value with the system reserved words removed.
                    if (pair.Key == "%CORE%")
                    {
                        var expanded = Constants.ApplyReservedWords(pair.Value);
                        if (!System.IO.Path.IsPathRooted(expanded))
                        {
                            InstallDirectory = System.IO.Path.Combine( Constants.CommonFilesDirectory, expanded);
                        }
                        else
                        {
                            InstallDirectory = expanded;
                        }
                        _installerConstants[pair.Key] = InstallDirectory;
                        InstallDirectoryRelative = RemoveSystemReservedWords(pair.Value);
                    }
                    else
                    {
                        _installerConstants[pair.Key] = pair.Value;
                    }
                }
            }
        
            // Each File element here needs a Name attribute; without one, reading .Value on the
            // null attribute throws.
            _obsoleteFiles =  (from section in doc.Descendants("ObsoleteFiles")
                               from file in section.Descendants("File")
                               select Constants.ApplyReservedWords(
                                   file.Attribute("Name").Value
                               )).ToList();
        
            // Dependencies and Files use the same shape. Source and Destination are required and
            // expanded, and the three flags default to false through GetValue.
            _dependencies = (from section in
                                 doc.Descendants("Dependencies")
                             from file in section.Descendants("File")
                             select new InstallerConfigFile()
                             {
                                 SourceUrl = Constants.ApplyReservedWords(file.Attribute("Source").Value),
                                 Destination = Constants.ApplyReservedWords(file.Attribute("Destination").Value),
                                 RunAfterInstall = GetValue(file.Attributes("RunAfterInstall").SingleOrDefault()),
                                 WaitForExit = GetValue(file.Attributes("WaitForExit").SingleOrDefault()),
                                 Register = GetValue(file.Attributes("Register").SingleOrDefault())
                             }).ToList();
        
            _installFiles = (from section in doc.Descendants("Files")
                             from file in section.Descendants("File")
                             select new InstallerConfigFile()
                             {
                                 SourceUrl = Constants.ApplyReservedWords(file.Attribute("Source").Value),
                                 Destination = Constants.ApplyReservedWords(file.Attribute("Destination").Value),
                                 RunAfterInstall = GetValue(file.Attributes("RunAfterInstall").SingleOrDefault()),
                                 WaitForExit = GetValue(file.Attributes("WaitForExit").SingleOrDefault()),
                                 Register = GetValue(file.Attributes("Register").SingleOrDefault())
                             }).ToList();


            // Keyed by the file-name part of the expanded Name, so C:\A\app.exe and C:\B\app.exe
            // share a key and ToDictionary throws. Description and Ports are required, and
            // Description is kept without expansion.
            _firewallExceptions = (from section in doc.Descendants("FirewallExceptions")
                                   from file in section.Descendants("Exception")
                                   select new FirewallException()
                                   {
                                       FileName = Constants.ApplyReservedWords(file.Attribute("Name").Value),
                                       Description = file.Attribute("Description").Value,
                                       Ports = GetPortsList(file.Attribute("Ports").Value)
                                   }).ToDictionary(v=>System.IO.Path.GetFileName(v.FileName), v=>v); 
        }

        /// <summary>
        /// For each system reserved word K, strips "K\" and "K/" before any bare K, so "K\App"
        /// becomes "App" rather than "\App".
        /// </summary>
        private string RemoveSystemReservedWords(string value)
        {
            var result = value;
            foreach (var key in Constants.SystemReservedWords.Keys)
            {
                result = result.Replace(key + "\\", "");
                result = result.Replace(key + "/", "");
                result = result.Replace(key, "");
            }
            return result;
        }
        /// <summary>
        /// The launcher and installer names are stored before parsing, and the parse loop skips
        /// both tokens, so a config cannot replace them. The security argument must be non-null,
        /// since its names are read at once.
        /// </summary>
        public InstallerConfig(SecurityManager security, string configLocation)
        {
            Security = security;
            if (!_installerConstants.ContainsKey("%LAUNCHERNAME%"))
            {
                _installerConstants.Add("%LAUNCHERNAME%", security.LauncherName);
            }
            else
            {
                _installerConstants["%LAUNCHERNAME%"] = security.LauncherName;
            }

            if (!_installerConstants.ContainsKey("%INSTALLERNAME%"))
            {
                _installerConstants.Add("%INSTALLERNAME%", security.InstallerName);
            }
            else
            {
                _installerConstants["%INSTALLERNAME%"] = security.InstallerName;
            }
            ParseInstallerConfig(configLocation);
        }

        /// <summary>
        /// forceOverwrite picks DownloadFile over DownloadIfNewer. Success is judged only by a file
        /// being at dest afterwards, so a copy already there from an earlier run also counts.
        /// </summary>
        private static bool DownloadInstallerConfig(SecurityManager security, string sourceUri, string dest, bool forceOverwrite)
        {
            var downloader = new FileDownloader();
            if (forceOverwrite)
            {
                downloader.DownloadFile(sourceUri, dest, null);
            }
            else
            {
                downloader.DownloadIfNewer(sourceUri, dest, null);
            }
            downloader.Start(true);
            return System.IO.File.Exists(dest);
        }

        /// <summary>
        /// Tries security.InstallerConfigName under InstallerLocation, then the two fixed names in
        /// order, and stops at the first that leaves a file at dest. It returns null when no
        /// attempt succeeds, with nothing logged, or when parsing throws, which is logged with the
        /// last URL tried.
        /// </summary>
        public static InstallerConfig GetInstallerConfigFromServer(SecurityManager security, string dest, bool forceOverwrite)
        {
            InstallerConfig result = null;

            // A fresh UriBuilder for each attempt adds each name to the base location, not to the
            // path of the previous attempt.
            var sourceUriBuilder = new UriBuilder(security.InstallerLocation);
            sourceUriBuilder.Path = System.IO.Path.Combine(sourceUriBuilder.Path, security.InstallerConfigName);
            var status = DownloadInstallerConfig(security, sourceUriBuilder.ToString(), dest, forceOverwrite);

            if (!status)
            {
                sourceUriBuilder = new UriBuilder(security.InstallerLocation);
                sourceUriBuilder.Path = System.IO.Path.Combine(sourceUriBuilder.Path, "telvovo-installer-config.xml");
                status = DownloadInstallerConfig(security, sourceUriBuilder.ToString(), dest, forceOverwrite);
                if (!status)
                {
                    sourceUriBuilder = new UriBuilder(security.InstallerLocation);
                    sourceUriBuilder.Path = System.IO.Path.Combine(sourceUriBuilder.Path, "telvovo.installer.config.xml");
                    status = DownloadInstallerConfig(security, sourceUriBuilder.ToString(), dest, forceOverwrite);
                }
            }


            if (status)
            {
                try
                {
                    result = new InstallerConfig(security, dest);
                }
                catch (Exception ex)
                {
                    LoggingController.LogError(ex, string.Format("sourceUri={0} dest={1}", sourceUriBuilder.ToString(), dest));
                    result = null;
                }
            }
            return result;
        }

        public SecurityManager Security { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string UninstallPage { get; set; }
    }
}
