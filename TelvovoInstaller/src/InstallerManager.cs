/*
 * Runs an install or uninstall for one partner from an InstallerConfig and reports each stage
 * through events. RunInstall starts a worker thread that queues every configured file on a
 * FileDownloader in PrepareInstall. If anything was queued, the downloader runs and its completion
 * handler calls FinalizeInstall; if nothing was queued, FinalizeInstall runs at once.
 * FinalizeInstall registers files, adds firewall exceptions, checks executables, launches files
 * and raises completion. RunUninstall, on its own thread, undoes these steps and marks for later
 * deletion anything it cannot remove. Each Do* raiser invokes its event on a new thread, so
 * handlers never run on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvovo.Core.Downloads;
using Telvovo.Core.Diagnostics;
using Telvovo.Core.Player;
using System.Threading;
using Telvovo.Core;
using System.Security.Cryptography;
using System.IO;
using Telvovo.Utils;
using Microsoft.Win32;
using System.Diagnostics;

namespace Telvovo.Installer
{
    public class InstallerManager
    {
        private string _host;

        /// <summary>
        /// Copied from the downloader only after PrepareInstall has queued every file, so it stays
        /// zero until then; it is the divisor for OverallProgress.
        /// </summary>
        private long TotalDownloadSize { get; set; }
        /// <summary>
        /// Grows by each finished file's BytesCompleted and is reported in completion and error
        /// arguments, not in progress arguments.
        /// </summary>
        private long BytesDownloaded { get; set; }
        private FileDownloader _downloader;
        private bool _installComplete;
        private object _lockObject = new object(); 
        
        public event InstallEvent OnInstallProgress;
        /// <summary>
        /// Percentage computed in _downloader_OnDownloadProgress from total bytes written over
        /// TotalDownloadSize; the code does not clamp it.
        /// </summary>
        public int OverallProgress { get; set; }
        /// <summary>
        /// Each call starts a new thread. The downloader's callback therefore does not wait on
        /// handlers, but successive progress events may reach handlers out of order. A handler's
        /// exception is only logged.
        /// </summary>
        public void DoOnInstallProgress(InstallEventArg args)
        {
            new Thread((ThreadStart)delegate
            {
                try
                {
                    if (OnInstallProgress != null)
                    {
                        OnInstallProgress(this, args);
                    }
                }
                catch (Exception ex)
                {
                    LoggingController.LogError(ex, "");
                }
            }).Start();
        }

        public event InstallEvent OnInstallComplete;
        /// <summary>
        /// Opens PostInstallUrl with Process.Start, which hands it to the shell, before raising the
        /// event. If starting it throws, the catch logs the error and OnInstallComplete is never
        /// raised.
        /// </summary>
        public void DoOnInstallComplete(InstallEventArg args)
        {
            new Thread((ThreadStart)delegate
            {
                try
                {
                    if(!string.IsNullOrEmpty(_config.PostInstallUrl))
                    {
                        Process.Start(_config.PostInstallUrl);
                    }

                    if (OnInstallComplete != null)
                    {
                        OnInstallComplete(this, args);
                    }
                }
                catch (Exception ex)
                {
                    LoggingController.LogError(ex, "");
                }
            }).Start();
        }
        public event InstallEvent OnInstallError;

        /// <summary>
        /// Same pattern as the other raisers. RunInstall, RunUninstall, FinalizeInstall and
        /// download errors all report failure through this one event.
        /// </summary>
        public void DoOnInstallError(InstallEventArg args)
        {
            new Thread((ThreadStart)delegate
            {
                try
                {
                    if (OnInstallError != null)
                    {
                        OnInstallError(this, args);
                    }
                }
                catch (Exception ex)
                {
                    LoggingController.LogError(ex, "");
                }
            }).Start();
        }

        public event InstallEvent OnUninstallProgress;
        public void DoUninstallProgress(InstallEventArg args)
        {
            new Thread((ThreadStart)delegate
            {
                try
                {
                    if (OnUninstallProgress != null)
                    {
                        OnUninstallProgress(this, args);
                    }
                }
                catch (Exception ex)
                {
                    LoggingController.LogError(ex, "");
                }
            }).Start();
        }

        public event InstallEvent OnUninstallComplete;
        /// <summary>
        /// Opens PostUninstallUrl first. RunUninstall calls this with null arguments, so handlers
        /// must not read fields from args.
        /// </summary>
        public void DoUninstallComplete(InstallEventArg args)
        {
            new Thread((ThreadStart)delegate
            {
                try
                {
                    if (!string.IsNullOrEmpty(_config.PostUninstallUrl))
                    {
                        Process.Start(_config.PostUninstallUrl);
                    }

                    if (OnUninstallComplete != null)
                    {
                        OnUninstallComplete(this, args);
                    }
                }
                catch (Exception ex)
                {
                    LoggingController.LogError(ex, "");
                }
            }).Start();
        }

        private Partner _partner;
        private InstallerConfig _config;

        /// <summary>
        /// The downloader made here, with its four handlers attached, is the same one
        /// PrepareInstall queues into and RunInstall starts, so its events drive the install flow.
        /// </summary>
        public InstallerManager(Partner partner, InstallerConfig config)
        {
            _partner = partner;
            _config = config;

            _downloader = new FileDownloader();
            _downloader.OnDownloadProgress += new FileDownloadEvent(_downloader_OnDownloadProgress);
            _downloader.OnFileDownloadComplete += new FileDownloadEvent(_downloader_OnFileDownloadComplete);
            _downloader.OnDownloadError += new FileDownloadEvent(_downloader_OnDownloadError);
            _downloader.OnDownloaderComplete += new FileDownloadEvent(_downloader_OnDownloaderComplete);

            TotalDownloadSize = 0;
            BytesDownloaded = 0;
        }

        private void InstallRegistryEntries()
        {

        }

        /// <summary>
        /// Only the dictionary values are used. An exception from any entry ends the loop, the
        /// remaining entries are skipped and the error is only logged.
        /// </summary>
        private void AddFirewallExceptions()
        {
            try
            {
                if (_config.FirewallExceptions != null)
                {
                    foreach (KeyValuePair<string, FirewallException> pair in _config.FirewallExceptions)
                    {
                        FirewallException fwe = pair.Value;
                        FirewallManager.AddFireWallException(fwe.FileName, fwe.FileName, fwe.Ports);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingController.LogError(ex, "");
            }
        }

        /// <summary>
        /// Mirrors AddFirewallExceptions with the same entries. A failure stops the loop and is
        /// logged without interrupting the uninstall.
        /// </summary>
        private void RemoveFirewallExceptions()
        {
            try
            {
                if(_config.FirewallExceptions != null)
                {
                    foreach(KeyValuePair<string, FirewallException> pair in _config.FirewallExceptions)
                    {
                        FirewallException fwe = pair.Value;
                        FirewallManager.RemoveFirewallException(fwe.FileName, fwe.Ports);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingController.LogError(ex, "");
            }
        }

        /// <summary>
        /// Order matters here. Files are registered before executables are checked, and launching
        /// happens only if every .exe destination passes Helper.IsValidExe. A failed check throws
        /// past the launches and the completion event and raises OnInstallError instead.
        /// </summary>
        private void FinalizeInstall()
        {
            try
            {
                LoggingController.Log("FinalizeInstall");

                if (_downloader != null)
                {
                    // FinalizeInstall is called from the downloader's own completion handler and
                    // also directly when nothing was queued. Stopping here covers both paths.
                    _downloader.Stop();
                }

                InstallRegistryEntries();
                AddFirewallExceptions();

                //Register our dll and ocx files.
                foreach (InstallerConfigFile installFile in _config.InstallFiles)
                {
                    if(installFile.Register)
                    {
                        Helper.RegisterFile(installFile.Destination);
                    }
                }

                //Check for Invalid Exe
                foreach (InstallerConfigFile installFile in _config.InstallFiles)
                {

                    // The extension test ignores case, so "Setup.EXE" is checked too. Files with
                    // other extensions are never validated.
                    if (Path.GetExtension(installFile.Destination).Equals(".exe", StringComparison.InvariantCultureIgnoreCase) && !Helper.IsValidExe(installFile.Destination))
                    {
                        throw new Exception("Installer found invalid exe: " + installFile.Destination);
                    }
                }

                //Run our exe's
                foreach (InstallerConfigFile installFile in _config.InstallFiles)
                {
                    if (installFile.RunAfterInstall)
                    {
                        try
                        {
                            // Disposing the Process object releases only the handle. A launched
                            // program keeps running after the using block.
                            using (Process p = Process.Start(installFile.Destination))
                            {
                                if (installFile.WaitForExit)
                                {
                                    p.WaitForExit();
                                }
                                else
                                {
                                    // When the run does not wait for exit, it pauses one second
                                    // before the next launch. Launch failures are logged, and the
                                    // remaining files still run.
                                    Thread.Sleep(1000);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            LoggingController.LogError(ex, "");
                        }
                    }
                }

                DoOnInstallComplete(new InstallEventArg()
                {
                    BytesInstalled = BytesDownloaded,
                    TotalInstallSize = TotalDownloadSize,
                    OverallInstallProgress = OverallProgress
                });
            }
            catch (Exception ex)
            {
                // Any failure in the steps above lands here. The message is prefixed and carries
                // the full exception text.
                DoOnInstallError(new InstallEventArg()
                {
                    BytesInstalled = BytesDownloaded,
                    TotalInstallSize = TotalDownloadSize,
                    CurrentInstallFile = string.Empty,
                    CurrentInstallFileProgress = 0,
                    OverallInstallProgress = OverallProgress,
                    Message = "DoInstallComplete: " + ex.ToString()
                });
            }

            // Set whether finalization succeeded or failed.
            _installComplete = true;
        }

        private void _downloader_OnDownloaderComplete(object sender, FileDownloaderEventArgs args)
        {
            LoggingController.Log("OnDownloaderComplete : " + args.DestinationFileName);

            // Runs FinalizeInstall on whatever thread the downloader raises this event from.
            FinalizeInstall();
        }

        private void _downloader_OnFileDownloadComplete(object sender, FileDownloaderEventArgs args)
        {
            LoggingController.Log("OnFileDownloadComplete : " + args.DestinationFileName);

            // Per-file totals accumulate here. Overall progress instead uses the downloader's
            // running TotalBytesWritten.
            BytesDownloaded += args.BytesCompleted;
        }

        private void _downloader_OnDownloadError(object sender, FileDownloaderEventArgs args)
        {
            LoggingController.Log("OnDownloadError : " + args.Message);

            // Forwards the failing file and its percent to OnInstallError. Nothing here stops the
            // remaining downloads.
            DoOnInstallError(new InstallEventArg()
                {
                    BytesInstalled = BytesDownloaded, 
                    TotalInstallSize = TotalDownloadSize, 
                    CurrentInstallFile = args.DestinationFileName, 
                    CurrentInstallFileProgress = args.PercentComplete, 
                    OverallInstallProgress = OverallProgress, 
                    Message = args.Message 
                });
        }

        private void _downloader_OnDownloadProgress(object sender, FileDownloaderEventArgs args)
        {
            if (TotalDownloadSize > 0)
            {
                // The multiplication comes before the division so integer math keeps precision.
                // For example, 2,500,000 bytes written of 10,000,000 gives 250,000,000 /
                // 10,000,000 = 25. If the total is zero, 100 is reported.
                OverallProgress = (int)((args.TotalBytesWritten * 100) / TotalDownloadSize);
            }
            else
            {
                OverallProgress = 100;
            }

            LoggingController.Log(String.Format("InstallerManager.OnDownloadProgress FileName : {0}, FileProgress : {1}, OverallProgress : {2}", 
                args.DestinationFileName, args.PercentComplete, OverallProgress));
            
            DoOnInstallProgress(new InstallEventArg()
                { 
                    BytesInstalled = args.TotalBytesWritten, 
                    TotalInstallSize = TotalDownloadSize, 
                    CurrentInstallFile = args.DestinationFileName, 
                    CurrentInstallFileProgress = args.PercentComplete,
                    OverallInstallProgress = OverallProgress
                });
        }

        /// <summary>
        /// Queues every configured file through DownloadIfNewer and returns the downloader's
        /// NumDownloads. RunInstall reads zero as "nothing to fetch" and finalizes directly.
        /// </summary>
        private int PrepareInstall()
        {
            if (_downloader == null)
            {
                _downloader = new FileDownloader();
            }

            foreach (InstallerConfigFile installFile in _config.InstallFiles)
            {
                _downloader.DownloadIfNewer(installFile.SourceUrl.ToString(), installFile.Destination, installFile);
            }

            TotalDownloadSize = _downloader.TotalDownloadSize;

            return _downloader.NumDownloads;
        }

        public void RunUninstall()
        {
            new Thread((ThreadStart)delegate
            {
                try
                {
                    // Runs on a worker thread, so the call returns at once. Results arrive only
                    // through the uninstall events or OnInstallError.
                    Shortcuts.RemovePartnerShortcuts(_partner);

                    string rootDirectory = _partner.GetPartnerRootDirectory();
                    if (Directory.Exists(rootDirectory))
                    {
                        try
                        {
                            Directory.Delete(rootDirectory, true);
                        }
                        catch (Exception ex)
                        {
                            LoggingController.LogError(ex, "");
                            // A root directory that cannot be deleted now, for example because a
                            // file is locked, is handed to Helper.MarkDirectoryForDelete and the
                            // uninstall continues.
                            Helper.MarkDirectoryForDelete(rootDirectory);
                        }
                    }

                    RemoveFirewallExceptions();

                    //Delete our installed files
                    foreach (InstallerConfigFile installFile in _config.InstallFiles)
                    {
                        // Only files that still exist produce a progress event and get
                        // unregistered. Missing files are skipped silently.
                        if (File.Exists(installFile.Destination))
                        {
                            DoUninstallProgress(new InstallEventArg()
                                {
                                    CurrentInstallFile = installFile.Destination
                                });

                            if (installFile.Register)
                            {
                                // Unregistration happens before deletion, while the file is still
                                // present.
                                Helper.UnregisterFile(installFile.Destination);
                            }

                            try
                            {
                                if (File.Exists(installFile.Destination))
                                {
                                    File.Delete(installFile.Destination);
                                }
                            }
                            catch
                            {
                                // The bare catch treats any delete failure as a file in use and
                                // defers it with MarkFileForDelete.
                                LoggingController.Log("File in use, marking for delete");
                                Helper.MarkFileForDelete(installFile.Destination);
                            }
                        }
                    }

                    try
                    {
                        //Delete our installers
                        File.Delete(Path.Combine(_config.InstallDirectory, _partner.Security.InstallerName));
                        // Both deletes share one try block. If the first throws, the second file
                        // is not attempted.
                        File.Delete(Path.Combine(_config.InstallDirectory, _partner.Security.InstallerConfigName));
                    }
                    catch (Exception ex)
                    {
                        LoggingController.Log("Failed to delete Installer " + ex.Message);
                    }

                    try
                    {
                        ProtocolInstaller.UnRegisterProtocolHandler(_partner, _config);
                    }
                    catch (Exception ex)
                    {
                        LoggingController.Log("InstallerManager.ProtocolInstaller.UnRegisterProtocolHandler " + ex.Message);
                    }

                    //Delete the directories emptied above, deepest first, stopping at the first one that is missing or not empty
                    string rootStub = _config.InstallDirectory.Replace(_config.InstallDirectoryRelative, "");
                    // Splitting on both separators handles either style. For example,
                    // InstallDirectory "C:\Apps\Vendor\Player" with relative "Vendor\Player" gives
                    // rootStub "C:\Apps\" and items ["Vendor","Player"]. The loop then tries
                    // "C:\Apps\Vendor\Player" before "C:\Apps\Vendor".
                    string[] pathItems = _config.InstallDirectoryRelative.Split('\\', '/');

                    for (int i = pathItems.Length - 1; i >= 0; --i)
                    {
                        // Empty segments from leading, trailing or doubled separators are skipped
                        // without ending the loop.
                        if (!string.IsNullOrEmpty(pathItems[i]))
                        {
                            string path = rootStub;
                            for (int j = 0; j <= i; ++j)
                            {
                                path = Path.Combine(path, pathItems[j]);
                            }

                            if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0)
                            {
                                try
                                {
                                    LoggingController.Log(string.Format("Deleting {0}", path));
                                    Directory.Delete(path);
                                }
                                catch (Exception ex)
                                {
                                    LoggingController.LogError(ex, "");
                                    Helper.MarkDirectoryForDelete(path);
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    // The partner root directory is checked again after files and directories have
                    // been removed. If it still exists, it is deleted recursively or marked for
                    // deletion.
                    rootDirectory = _partner.GetPartnerRootDirectory();
                    if (Directory.Exists(rootDirectory))
                    {
                        try
                        {
                            Directory.Delete(rootDirectory, true);
                        }
                        catch (Exception)
                        {
                            Helper.MarkDirectoryForDelete(rootDirectory);
                        }
                    }

                    DoUninstallComplete(null);
                }
                catch (Exception ex)
                {
                    // Uninstall failures are raised on OnInstallError, not on an
                    // uninstall-specific event, so only subscribers to that event see them.
                    DoOnInstallError(new InstallEventArg()
                        {
                            Message = ex.ToString()
                        });
                }
            }).Start();
        }

        /// <summary>
        /// Returns at once. On the worker thread, queued downloads finish asynchronously and call
        /// FinalizeInstall through _downloader_OnDownloaderComplete, while an empty queue finalizes
        /// on this thread.
        /// </summary>
        public void RunInstall()
        {
            new Thread((ThreadStart)delegate
            {
                try
                {             
                    int numItems = PrepareInstall();

                    if (numItems > 0)
                    {
                        _downloader.Start(false);
                    }
                    else
                    {
                        FinalizeInstall();
                    }
                }
                catch (Exception ex)
                {
                    DoOnInstallError(new InstallEventArg()
                    {
                        Message = ex.ToString()
                    });
                }
            }).Start();
        }
    }
}
