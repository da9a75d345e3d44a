using System;

namespace Telvovo.Installer
{
    public class InstallEventArg
    {
        /// <summary>
        /// Gets or sets the total install size.
        /// </summary>
        /// <value>The total install size.</value>
        public long TotalInstallSize { get; set; }

        /// <summary>
        /// Gets or sets the total bytes installed.
        /// </summary>
        /// <value>The total bytes installed.</value>
        public long BytesInstalled { get; set; }

        /// <summary>
        /// Gets or sets the overall install progress.
        /// </summary>
        /// <value>The overall install progress.</value>
        public int OverallInstallProgress { get; set; }

        /// <summary>
        /// Gets or sets the name of the current install file.
        /// </summary>
        /// <value>The name of the current install file.</value>
        public String CurrentInstallFile { get; set; }

        /// <summary>
        /// Gets or sets the current install file progress.
        /// </summary>
        /// <value>The current install file progress.</value>
        public int CurrentInstallFileProgress { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public String Message { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallEventArg"/> class.
        /// </summary>
        public InstallEventArg()
        {
            TotalInstallSize = 0;
            BytesInstalled = 0;
            OverallInstallProgress = 0;
            CurrentInstallFile = String.Empty;
            CurrentInstallFileProgress = 0;
            Message = String.Empty;
        }
    }
}
