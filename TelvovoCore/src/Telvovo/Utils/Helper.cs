/*
 * Static helpers for client setup. They register and unregister components through regsvr32, check
 * and request administrator rights, and schedule files and folders for deletion at reboot. They
 * also turn a link-handler command line into key and value pairs, create web requests with a fixed
 * user agent, and check that a file is an executable image. The methods share no state, and most
 * of them log failures through LoggingController instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Security.Principal;
using System.Net;
using Telvovo.Core.Diagnostics;
using System.Collections.Generic;

namespace Telvovo.Utils
{
    public class Helper
    {
        public static void RegisterFile(string fileName)
        {
            RegServer(fileName, "/s");
        }

        public static void UnregisterFile(string fileName)
        {
            RegServer(fileName, "/s /u");
        }

        /// <summary>
        /// Runs regsvr32 hidden, with the quoted path first and then the flags, and blocks until it
        /// exits. The exit code is not read, and a failure to start is only logged.
        /// </summary>
        private static void RegServer(string fileName, string args)
        {
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = "regsvr32.exe";
                process.StartInfo.Arguments = String.Format("\"{0}\" {1}", fileName, args);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;

                process.Start();
                process.WaitForExit();
                process.Close();
            }
            catch(Exception e)
            {
                LoggingController.LogError(e);
            }
        }

        /// <summary>
        /// Systems below major version 6 count as elevated. From version 6 on, the current token
        /// must be in the Administrators role, which under UAC holds only for an elevated process.
        /// </summary>
        public static bool IsElevated()
        {
            if(Environment.OSVersion != null)
            {
                Version ver = Environment.OSVersion.Version;
                if(ver.Major < 6)
                {
                    // Pre-Vista there were no UAC/elevation rules
                    return true;
                }
            }
            
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The runas verb needs UseShellExecute set to true and is added only from major version 6
        /// on. The call does not wait for the process, and a failed start, such as a declined
        /// prompt, is logged with the file and arguments rather than thrown.
        /// </summary>
        public static void LaunchElevated(string fileName, string args)
        {
            ProcessStartInfo start = new ProcessStartInfo();

            if(Environment.OSVersion.Version.Major > 5)
            {
                start.Verb = "runas";
            }

            start.FileName = fileName;
            start.Arguments = args;
            start.UseShellExecute = true;

            try
            {
                Process.Start(start);
            }
            catch(Exception e)
            {
                LoggingController.LogError(
                    new Exception(
                        String.Format("Helper::LaunchElevated - {0} fileName={1} args={2}", e.Message, fileName, args),
                        e
                    )
                );
            }
        }

        /// <summary>
        /// MoveFileEx with a null target and the delay-until-reboot flag queues the deletion for
        /// the next restart. A Win32Exception built with no arguments carries the last Win32 error
        /// for the log.
        /// </summary>
        public static void MarkFileForDelete(string fileName)
        {
            if(!Win32.MoveFileEx(fileName, null, Win32.MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT))
            {
                LoggingController.Log(
                    String.Format("MoveFileEx failed moving {0} with result: {1}", 
                        fileName, 
                        new System.ComponentModel.Win32Exception())
                    );
            }
        }

        /// <summary>
        /// Works depth first: each subfolder's contents are queued, then this folder's files, then
        /// the folder itself, so children are always queued before their parent. Attributes are set
        /// to Normal first to clear read-only. A missing folder does nothing; per-file errors are
        /// logged and skipped, but errors from listing a folder propagate.
        /// </summary>
        public static void MarkDirectoryForDelete(string dirName)
        {
            if (Directory.Exists(dirName))
            {
                // Get info on the directory
                DirectoryInfo rootInfo = new DirectoryInfo(dirName);

                // Go through all the subfolders and recurse
                DirectoryInfo[] dirInfoList = rootInfo.GetDirectories();
                foreach (DirectoryInfo info in dirInfoList)
                {
                    MarkDirectoryForDelete(info.FullName);
                }

                // Go through the list of files and remove them
                FileInfo[] files = rootInfo.GetFiles();
                foreach(FileInfo file in files)
                {
                    try
                    {
                        file.Attributes = FileAttributes.Normal;
                        MarkFileForDelete(file.FullName);
                    }
                    catch(Exception)
                    {
                        LoggingController.Log(String.Format("Error deleting file: {0}", file.FullName));
                    }
                }

                //Delete the directory
                rootInfo.Attributes = FileAttributes.Normal;
                MarkFileForDelete(dirName);
            }
        }

        public static string[] ProcessProtocolHandlerCommandline()
        {
            string[] args = Environment.GetCommandLineArgs();
            if(args.Length > 1)
            {
                /*
                 * First we check if there is something like "scheme://" so that we can just strip it out
                 */
                for(int i = 0; i < args.Length; ++i)
                {
                    string[] testAndStrip = args[i].Split(new string[] {"://"}, StringSplitOptions.None);
                    if(testAndStrip.Length > 1)
                    {
                        args[i] = testAndStrip.Last();
                    }
                }
                /*
                 * Here we can parse the second cmd line argument
                 */
                args[1] = args[1].Replace("/", "");		//arg[1] should have the form key=value&key=value
                List<string> parsedArgs = new List<string>();
                parsedArgs.Add(args[0]);				//Add in the exe file name
                string[] parts = args[1].Split('&');
                foreach(string part in parts)
                {
                    string[] keyValue = part.Split('=');
                    if(keyValue.Length > 1)
                    {
                        parsedArgs.Add(keyValue[0].ToLower());
                        parsedArgs.Add(keyValue[1].ToLower());
                    }
                }

                args = parsedArgs.ToArray();
            }

            return args;
        }

        /// <summary>
        /// Only the user agent is set; the method, timeouts and all other settings keep their
        /// defaults.
        /// </summary>
        public static HttpWebRequest GetHttpWebRequest(Uri uri)
        {
            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(uri);

            //Set user agent
            webRequest.UserAgent = "ValvoRia Player";

            return webRequest;
        }

        /// <summary>
        /// Rejects missing files, files without the DOS or NT signature, and DLLs, then hands the
        /// per-machine checks to the 32-bit or 64-bit header. Other machine types pass once the
        /// earlier checks pass. Only InvalidOperationException becomes false; other read errors
        /// propagate.
        /// </summary>
        public static bool IsValidExe(string fileName)
        {
            if(!File.Exists(fileName))
            {
                return false;
            }

            try
            {
                using(FileStream fs = File.OpenRead(fileName))
                {
                    Win32.IMAGE_DOS_HEADER dosHeader = Win32.GetDosHeader(fs);
                    if(dosHeader.e_magic != Win32.IMAGE_DOS_SIGNATURE)
                    {
                        return false;
                    }

                    Win32.IMAGE_NT_HEADERS_COMMON hdr = Win32.GetCommonNtHeader(fs, dosHeader);
                    if(hdr.Signature != Win32.IMAGE_NT_SIGNATURE)
                    {
                        return false;
                    }

                    // Ensure that the file isn't a DLL
                    if((hdr.FileHeader.Characteristics & Win32.IMAGE_FILE_DLL) != 0)
                    {
                        return false;
                    }
                    
                    switch(hdr.FileHeader.Machine)
                    {
                        case Win32.IMAGE_FILE_MACHINE_I386:
                            return Win32.IsValidExe32(Win32.GetNtHeader32(fs, dosHeader));
                        
                        // IA64 and AMD64 images both use the 64-bit header layout.
                        case Win32.IMAGE_FILE_MACHINE_IA64:
                        case Win32.IMAGE_FILE_MACHINE_AMD64:
                            return Win32.IsValidExe64(Win32.GetNtHeader64(fs, dosHeader));
                    }
                }
            }
            catch(InvalidOperationException)
            {
                return false;
            }
            return true;
        }
    }
}
