/*
 * Writes timestamped lines to the log file Telvovo.log in the Telvovo folder under the user's local
 * application data, and keeps the last error that was logged.
 */
using System;
using System.IO;

namespace Telvovo.Core.Diagnostics
{
    /// <summary>
    /// The LogError overloads set LastError and then pass a line to Log, which appends one line per
    /// call under a shared lock; an I/O failure drops that line without telling the caller.
    /// </summary>
    public static class LoggingController
    {
        private static readonly object _logLock = new object();

        public static bool DEBUG = false;

        public static Exception LastError { get; private set; }

        private static string LogFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telvovo", "Telvovo.log"); }
        }

        public static void Log(string message)
        {
            lock (_logLock)
            {
                // Only IOException is swallowed; other failures, such as access being denied,
                // reach the caller.
                try
                {
                    // Creates the Telvovo folder on first use and does nothing when it already
                    // exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, message, Environment.NewLine));
                }
                catch (IOException)
                {
                }
            }
        }

        public static void LogError(Exception ex)
        {
            LogError(ex, null);
        }

        public static void LogError(Exception ex, string message)
        {
            LastError = ex;
            // A null or empty message adds nothing; otherwise it goes before the exception text,
            // followed by one space.
            Log(string.Format("ERROR {0}{1}", string.IsNullOrEmpty(message) ? "" : message + " ", ex));
        }
    }
}
