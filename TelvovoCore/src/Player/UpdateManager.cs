/*
 * Checks in the background whether the partner server holds a newer installer than the one beside
 * the running program, once at Start and then every CheckInterval until Stop, and raises
 * OnUpdateAvailable when it does.
 */
using System;
using System.IO;
using System.Threading;
using Telvovo.Core.Diagnostics;
using Telvovo.Core.Downloads;

namespace Telvovo.Core.Player
{
    /// <summary>
    /// Handlers of OnUpdateAvailable run on this class's own check thread, not on the thread that
    /// called Start.
    /// </summary>
    public class UpdateManager
    {
        private readonly Partner _partner;
        /// <summary>
        /// Set only by Stop; while it is unset, each wait in the check loop runs the full interval.
        /// </summary>
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private Thread _checkThread;
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

        public event EventHandler OnUpdateAvailable;

        public UpdateManager(Partner partner)
        {
            _partner = partner;
        }

        public void Start()
        {
            // Clears a Stop from an earlier run; left set, the first wait would return at once and
            // the loop would end after a single check.
            _stop.Reset();
            // A background thread, so it does not keep the process alive when the program exits.
            _checkThread = new Thread(CheckLoop) { IsBackground = true, Name = "UpdateManager" };
            _checkThread.Start();
        }

        public void Stop()
        {
            // Only signals: a check already under way still finishes, then its wait returns at
            // once and the thread ends. Stop does not wait for that to happen.
            _stop.Set();
        }

        private void CheckLoop()
        {
            // A do/while, so the first check runs as soon as Start is called, and each later one
            // runs an interval after the previous one finished.
            do
            {
                try
                {
                    // The partner's Security settings are read afresh on every pass.
                    var source = new UriBuilder(_partner.Security.InstallerLocation);
                    source.Path = Path.Combine(source.Path, _partner.Security.InstallerName);
                    string installed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _partner.Security.InstallerName);
                    if (new FileDownloader().IsSourceNewer(source.ToString(), installed))
                    {
                        LoggingController.Log("UpdateManager: newer installer at " + source);
                        if (OnUpdateAvailable != null)
                            OnUpdateAvailable(this, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as an unreachable server, is logged, and the loop goes on
                    // to wait for the next interval instead of ending the thread.
                    LoggingController.LogError(ex, "UpdateManager");
                }
            }
            while (!_stop.WaitOne(CheckInterval));
        }
    }
}
