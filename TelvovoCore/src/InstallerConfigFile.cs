/*
 * Plain settings holder with no behavior: a source URL string, a destination string, and three
 * flags: RunAfterInstall, WaitForExit and Register.
 */
namespace Telvovo.Core
{
    public class InstallerConfigFile
    {
        public string SourceUrl
        {
            get;
            set;
        }

        public string Destination
        {
            get;
            set;
        }

        public bool RunAfterInstall
        {
            get;
            set;
        }

        public bool WaitForExit
        {
            get;
            set;
        }

        public bool Register
        {
            get;
            set;
        }
    }
}
