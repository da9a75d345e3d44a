using System;
using System.Linq;
using System.Windows.Forms;
using Telvovo.Core;
using System.Diagnostics;
using Telvovo.Utils;
using System.IO;
using System.Reflection;
using Telvovo.Core.Downloads;
using Telvovo.Core.Diagnostics;
using System.Security.Authentication;
using System.Threading;
using System.Security;

namespace Telvovo.Installer
{   
    /// <summary>
    /// Base installer object.  Defines methods and properties common to all inheriting installer objects.
    /// </summary>
    public class BaseInstaller
    {
        #region Private Members
        private string _currentExe;
        private Partner _partner;
        private InstallerConfig _config;
        private InstallerManager _installer;
        private ManualResetEvent _installCompleteEvent = new ManualResetEvent(false);

        #endregion

        #region Public Members

        /// <summary>
        /// Gets or sets the partner.
        /// </summary>
        /// <value>The partner.</value>
        public Partner Partner
        {
            get { return _partner; }
            set { _partner = value; }
        }

        /// <summary>
        /// Gets or sets the config.
        /// </summary>
        /// <value>The config.</value>
        public InstallerConfig Config
        {
            get { return _config; }
            set { _config = value; }
        }

        /// <summary>
        /// Gets or sets the installer.
        /// </summary>
        /// <value>The installer.</value>
        public InstallerManager Installer
        {
            get { return _installer; }
            set { _installer = value; }
        }

        /// <summary>
        /// Gets or sets the install complete event.
        /// </summary>
        /// <value>The install complete event.</value>
        public ManualResetEvent InstallCompleteEvent
        {
            get { return _installCompleteEvent; }
            set { _installCompleteEvent = value; }
        }

        /// <summary>
        /// Gets a value indicating whether this installer is in uninstall mode.
        /// </summary>
        /// <value><c>true</c> if this instance is uninstalling; otherwise, <c>false</c>.</value>
        public bool IsUninstalling
        {
            get { return Environment.CommandLine.ToLower().Contains("-uninstall"); }
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseInstaller"/> class.
        /// </summary>
        public BaseInstaller()
        {
            _currentExe = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            Partner partner = null;
            Partner.GetPartnerDetails(Environment.GetCommandLineArgs(), true, out partner);
            this.Partner = partner;
        }

        /// <summary>
        /// Runs the installer
        /// </summary>
        /// <param name="waitUntilFinished">if set to <c>true</c> waits until the run has finished.</param>
        /// <returns></returns>
        public virtual bool Run(bool waitUntilFinished)
        {
            return true;
        }

        /// <summary>
        /// Downloads the new installer.
        /// </summary>
        /// <returns></returns>
        private string DownloadNewInstaller()
        {
            // Get the path to download the file to
            string destinationPath = Path.Combine(_partner.Security.ApplicationTempPath, _partner.Security.InstallerName);

            try
            {
                UriBuilder ubuilder = new UriBuilder(this.Partner.Security.InstallerLocation);
                ubuilder.Path = Path.Combine(ubuilder.Path, this.Partner.Security.InstallerName);

                LoggingController.Log(string.Format("Checking for new installer. SourceURL={0} DestPath={1}", ubuilder.ToString(), destinationPath));
                FileDownloader fd = new FileDownloader();

                if (fd.IsSourceNewer(ubuilder.ToString(), _currentExe))
                {
                    LoggingController.Log("New installer found.  Downloading...");

                    fd.DownloadFile(ubuilder.ToString(), destinationPath, null);
                    fd.Start(true);

                    if (!Helper.IsValidExe(destinationPath))
                        throw new Exception("New installer not a valid exe: " + destinationPath);
                }
                else
                {
                    // Clear out destination so this file won't be run
                    destinationPath = null;
                }
            }
            catch (Exception ex)
            {
                destinationPath = null;
                LoggingController.LogError(ex);
            }
            return destinationPath;
        }

        /// <summary>
        /// Closes the other installers.
        /// </summary>
        private void CloseOtherInstallers()
        {
            Process currentProcess = Process.GetCurrentProcess();

            foreach (Process p in Process.GetProcesses())
            {
                if (p.ProcessName == currentProcess.ProcessName && p.Id != currentProcess.Id)
                {
                    p.Kill();
                }
            }
        }

        /// <summary>
        /// Moves the cylarix to a different installation directory.
        /// </summary>
        /// <param name="sourceDir">The source dir.</param>
        /// <param name="destDir">The dest dir.</param>
        private void RelocatePlayer(string sourceDir, string destDir)
        {
            try
            {
                // copy cylarix.dll from source and register it in dest directory
                LoggingController.Log(string.Format("Relocating Player from {0} to {1}", sourceDir, destDir));

                SafeCopy(Path.Combine(sourceDir, "cylarix.dll"), Path.Combine(destDir, "cylarix.dll"), true);
                Helper.RegisterFile(Path.Combine(destDir, "cylarix.dll"));    
            }
            catch (Exception ex)
            {
                LoggingController.LogError(ex);
            }
        }

        /// <summary>
        /// Safes the copy using absolute path.
        /// </summary>
        /// <param name="src">The SRC.</param>
        /// <param name="dst">The DST.</param>
        /// <param name="overwrite">if set to <c>true</c> [overwrite].</param>
        private void SafeCopy(string src, string dst, bool overwrite)
        {
            if (File.Exists(src))
            {
                File.Copy(src, dst, overwrite);
            }
        }

        /// <summary>
        /// Cancels the uninstall.
        /// </summary>
        public void CancelUninstall()
        {
            string currentInstallDir = Path.GetDirectoryName(_currentExe);
            // If this installer is the temp installer that was created during uninstall, we need to put cylarix 
            // back in place since we had to remove it to be able to uninstall it
            if (currentInstallDir == _partner.Security.ApplicationTempPath)
            {
                RelocatePlayer(_partner.Security.ApplicationTempPath, _config.InstallDirectory);
            }
        }

        /// <summary>
        /// Preps the uninstaller for install.  This includes removing the current cylarix from its location
        /// and registering it in a temp directory along with all the other files required to uninstall player
        /// </summary>
        /// <returns>Indicates if running the uninstaller in temp dir is needed.</returns>
        public bool PrepareForUninstall()
        {
            ClientManager.CloseAllClients();

            
            string currentInstallDir = Path.GetDirectoryName(_currentExe);
            string installerFileName = _partner.Security.InstallerName;
            string installerConfigFileName = _partner.Security.InstallerConfigName;
            string installerConfigPath = Path.Combine(currentInstallDir, _partner.Security.InstallerConfigName);
            
            if (!File.Exists(installerConfigPath))
            {
                throw new Exception("Cannot find installer config file: " + installerConfigPath);
            }
            _config = new InstallerConfig(_partner.Security, installerConfigPath);

            // Get the temp folder path
            string tempFolderPath = _partner.Security.ApplicationTempPath;

            // If we are already in the temp folder, installer was relocated and the cylarix is already unregistered, dont need to do this again.
            if (currentInstallDir != tempFolderPath)
            {
                // Copy current installer, package and player to temp
                Directory.CreateDirectory(tempFolderPath);
                SafeCopy(Path.Combine(currentInstallDir, installerFileName), Path.Combine(tempFolderPath, installerFileName), true);
                SafeCopy(installerConfigPath, Path.Combine(tempFolderPath, installerConfigFileName), true);
                
                RelocatePlayer(currentInstallDir, tempFolderPath);
                foreach (InstallerConfigFile dependency in _config.Dependencies)
                {
                    var depFileName = Path.GetFileName(dependency.Destination);
                    var sourcePath = Path.Combine(currentInstallDir, depFileName);
                    var destPath = Path.Combine(tempFolderPath, depFileName);
                    if (File.Exists(sourcePath))
                    {
                        SafeCopy(sourcePath, destPath, true);
                        if (dependency.Register)
                        {
                            Helper.RegisterFile(destPath);
                        }
                    }
                }

                var runningInRightContext = false;

                if (!runningInRightContext)
                {
                    Partner.Security.RunInstaller(Path.Combine(tempFolderPath, installerFileName), true);
                    return false; // Cant run the uninstaller from inside cylarix path because it might be locked, cancel this process (running in cylarix path)
                }

            }
            return true;
        }

        /// <summary>
        /// Preps for installing by Closing other installers and clients (if necessary) the partner, config, client zip packages.
        /// </summary>
        protected bool PrepareForInstall()
        {
            if (this.Partner == null)
                return false;

            CloseOtherInstallers();
            ClientManager.CloseAllClients();
            
            LoggingController.Log("PrepareForInstall >> ");

            string newInstaller = DownloadNewInstaller();
            
            if (!string.IsNullOrEmpty(newInstaller))
            {
                string commandLine = String.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => a.Contains(" ") ? "\"" + a + "\"" : a).ToArray());
                commandLine = commandLine + " " + Partner.ToCommandLine(_partner);
                Helper.LaunchElevated(newInstaller, commandLine);              
                return false;
            }
            else // not updating so run normally
            {
                string currentInstallDir = Path.GetDirectoryName(_currentExe);
                string installerFileName = _partner.Security.InstallerName;
                string installerConfigFileName = _partner.Security.InstallerConfigName;
                string installerConfigPath = Path.Combine(currentInstallDir, _partner.Security.InstallerConfigName);

                //check for latest config file
               
                _config = InstallerConfig.GetInstallerConfigFromServer(_partner.Security, installerConfigPath, false);
                if (_config == null)
                    throw new Exception("Unable to retrieve installer config");

                string installDir = _config.InstallDirectory;

                // Cleanup any obsolete files which may have been left behind
                foreach (string obsoleteFile in _config.ObsoleteFiles)
                {
                    try
                    {
                        var deletePath = Path.Combine(currentInstallDir, obsoleteFile);
                        if (File.Exists(deletePath))
                        {
                            LoggingController.Log(string.Format("Deleting obsolete file: {0}", deletePath));
                            File.Delete(deletePath);
                        }

                        deletePath = Path.Combine(installDir, obsoleteFile);
                        if (File.Exists(deletePath))
                        {
                            LoggingController.Log(string.Format("Deleting obsolete file: {0}", deletePath));
                            File.Delete(deletePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingController.LogError(ex);
                    }
                }

                if (currentInstallDir != installDir)
                {
                    // Copy this installer, config and all installer dependencies to destination
                    Directory.CreateDirectory(installDir);
                    File.Copy(Path.Combine(currentInstallDir, Path.GetFileName(_currentExe)), 
                        Path.Combine(installDir, installerFileName), true);
                    File.Copy(installerConfigPath, Path.Combine(installDir, installerConfigFileName), true);
                   
                    foreach (InstallerConfigFile dependency in _config.Dependencies)
                    {
                        var depFileName = Path.GetFileName(dependency.Destination);
                        var sourcePath = Path.Combine(currentInstallDir, depFileName);
                        var destPath = Path.Combine(installDir, depFileName);
                        if (File.Exists(sourcePath))
                        {
                            File.Copy(sourcePath, destPath, true);
                            if (dependency.Register)
                            {
                                Helper.RegisterFile(destPath);
                            }
                        }
                    }
                  
                    // Synthesize command line
                    string commandLine = String.Join(" ", Environment.GetCommandLineArgs().Skip(1).ToArray());
                    commandLine = commandLine + " " + Partner.ToCommandLine(_partner);

                    var runningInRightContext = false;

                    if (!runningInRightContext)
                    {
                        Partner.Security.RunInstaller(Path.Combine(installDir, installerFileName), true);
                        return false; // Cant run the installer from temp directory because it might be locked, cancel this process
                    }
                }
                else // If we are already in the install directory, open any ports for clients
                {
                    // enable installer to open necessary firewall exceptions 
                    if (_config.FirewallExceptions.ContainsKey(_partner.Security.InstallerName))
                    {
                        FirewallException firewallException = _config.FirewallExceptions[_partner.Security.InstallerName];
                        FirewallManager.AddFireWallException(firewallException.FileName, firewallException.Description ?? firewallException.FileName, firewallException.Ports);
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Finalizes the install by cleaning up installation folder after uninstall
        /// </summary>
        public void FinalizeInstall()
        {
            // Nothing to clean up unless uninstalling, return.
            if (!IsUninstalling && Partner != null)
            {
                return;
            }

            // If we are uninstalling, we are in temp directory, we will not install
            if (IsUninstalling)
            {
                try
                {
                    var yumDirectory = Path.GetDirectoryName(_currentExe);

                    // Unregister player before deleting
                    Helper.UnregisterFile(Path.Combine(yumDirectory, "cylarix.dll"));

                    // Mark the current directory for deletion.
                    Helper.MarkDirectoryForDelete(yumDirectory);

                    // Mark the temp folder for deletion.  
                    Helper.MarkDirectoryForDelete(_partner.Security.ApplicationTempPath);     
                }
                catch (Exception ex)
                {
                    LoggingController.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Gets the installer.
        /// </summary>
        /// <returns></returns>
        public static BaseInstaller GetInstaller()
        {
           
            BaseInstaller installer = null;
            try
            {
                if (Environment.CommandLine.ToLower().Contains("-silent"))
                {
                    installer = new SilentInstaller();
                }
                else if (Environment.CommandLine.ToLower().Contains("-uninstall"))
                {
                    installer = new Uninstaller();
                }
                else // protocol by default
                {
                    installer = new ProtocolInstaller();
                }
            }
            catch (Exception ex)
            {
                installer = null;
                if (LoggingController.LastError == null)
                    LoggingController.LogError(ex);
                MessageBox.Show(LoggingController.LastError.Message);
            }

            return installer;
        }
    }
}
