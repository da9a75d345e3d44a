/*
 * Compares a game's minimum memory and free disk space, both in megabytes, with this computer's,
 * for install or play checks. Physical memory is read once and kept for the life of the process.
 * Free space is cached per fixed drive in a dictionary keyed by drive root, which is filled the
 * first time an unknown root is looked up. The play check reuses that cache, while the install
 * check empties it first so free space is read fresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Telvovo.Core.ClientGameService;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.Devices;

namespace Telvovo.Core.Diagnostics
{
    /// <summary>
    /// This class has utilities to check the state of the user's computer to determine whether they meet the
    /// hardware requirements to download and play a game.
    /// </summary>
    public static class SystemChecker
    {
        private const Int32 MEG = 1048576;

        private static Int32? _RAM = null;
        private static Int32 RAM
        {
            get
            {
                if(_RAM != null)
                {
                    return ((int)_RAM);
                }

                // Whole megabytes, truncated, so 8589934592 bytes of memory gives 8192.
                _RAM = (Int32)(_ComputerInfo.TotalPhysicalMemory/MEG);

                return ((int)_RAM);
            }
        }

        private static ComputerInfo _ComputerInfo = new ComputerInfo();

        /// <summary>
        /// Drive roots compare without case, as Windows names them; every use is under its lock.
        /// </summary>
        private static Dictionary<string, Int32> _diskSpace = new Dictionary<string, Int32>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rebuilds the cache from scratch, and only ready fixed drives get an entry, so a path on
        /// a removable, network or optical drive never finds one.
        /// </summary>
        private static void CacheDriveInfo()
        {
            _diskSpace.Clear();

            DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                if (drive.IsReady && drive.DriveType == DriveType.Fixed)
                {
                    _diskSpace.Add(drive.Name, (Int32) (drive.TotalFreeSpace / MEG));
                }
            }
        }
        private static Int32 FreeDiskSpaceInMB(string path)
        {
            string rootDir = Path.GetPathRoot(path);

            // The lookup, a rebuild and the read all happen under the lock, so no caller reads the
            // cache while another clears or fills it.
            lock (_diskSpace)
            {
                if (!_diskSpace.ContainsKey(rootDir))
                {
                    CacheDriveInfo();
                }
                // GetPathRoot of C:\Games\X gives C:\, the same form as DriveInfo.Name. A root that
                // still has no entry after a rebuild, such as the empty root of a relative path, ends
                // in an exception rather than a zero.
                if (!_diskSpace.ContainsKey(rootDir))
                {
                    throw new InvalidOperationException("Error getting free drive space for " + path);
                }            

                return _diskSpace[rootDir];
            }
        }

        private static SystemCheckResults CheckSystem(Game game, string installPath)
        {
            // Flags are only ever cleared here, so a passing check returns the results exactly as
            // SystemCheckResults constructs them, and both checks always run.
            SystemCheckResults results = new SystemCheckResults();
            //figure out RAM
            if (game.MinRAM > RAM)
            {
                results.SystemCheckPassed = false;
                results.RamPassed = false;
            }
            //figure out free disk space
            if (game.MinDiskFree > FreeDiskSpaceInMB(installPath))
            {
                results.SystemCheckPassed = false;
                results.DiskSpacePassed = false;
            }

            return results;
        }

        public static SystemCheckResults CheckSystemForPlay(Game game, string installPath)
        {
            return CheckSystem(game, installPath);
        }
        public static SystemCheckResults CheckSystemForInstall(Game game, string installPath)
        {
            //clear cached drive info
            lock (_diskSpace)
            {
                _diskSpace.Clear();
            }

            return CheckSystem(game, installPath);
        }
    }
}
