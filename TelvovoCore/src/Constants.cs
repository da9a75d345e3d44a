/*
 * The %NAME% tokens that installer configs and partner settings use for the machine's folders, and
 * the folders the core installs into. Where the system names no folder for a token, a folder under
 * the user's local application data stands for it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Telvovo.Core
{
    public static class Constants
    {
        public static readonly Dictionary<string, string> SystemReservedWords = new Dictionary<string, string>
        {
            { "%PROGRAMFILES%", Folder(Environment.SpecialFolder.ProgramFiles, "Program Files") },
            { "%COMMONFILES%", Folder(Environment.SpecialFolder.CommonProgramFiles, "Common Files") },
            { "%APPDATA%", Folder(Environment.SpecialFolder.ApplicationData, "AppData") },
            { "%LOCALAPPDATA%", Folder(Environment.SpecialFolder.LocalApplicationData, "LocalAppData") },
            { "%COMMONAPPDATA%", Folder(Environment.SpecialFolder.CommonApplicationData, "CommonAppData") },
            { "%DESKTOP%", Folder(Environment.SpecialFolder.Desktop, "Desktop") },
            { "%TEMP%", Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar) },
        };

        /// <summary>
        /// The system's folder tokens plus whatever installer configs add (%CORE%, %LAUNCHERNAME%,
        /// their own constants); one dictionary for the whole process.
        /// </summary>
        public static readonly Dictionary<string, string> ReservedWords = new Dictionary<string, string>(SystemReservedWords);

        public static string CommonFilesDirectory
        {
            get { return SystemReservedWords["%COMMONFILES%"]; }
        }

        public static string PartnersRootDirectory
        {
            get { return Path.Combine(SystemReservedWords["%LOCALAPPDATA%"], "Telvovo", "Partners"); }
        }

        public static string ApplyReservedWords(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            foreach (var word in ReservedWords)
            {
                value = value.Replace(word.Key, word.Value);
            }
            return value;
        }

        private static string Folder(Environment.SpecialFolder folder, string fallbackName)
        {
            string path = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), fallbackName);
            return path;
        }
    }
}
