using System;
using System.Linq;
using Telvovo.Core;
using Telvovo.Core.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Telvovo.Installer
{
    public class ProtocolInstaller : BaseInstaller
    {
        public ProtocolInstaller()
            : base()
        {
        }

        private void RegisterProtocolHandler()
        {
            LoggingController.Log("Registering protocol: " + Partner.Security.ProtocolName);

            /*Here we are builiding a registry key that will tell the operating system that whenever we
             * hit a link with our protocol it should be opened by our launcher
             */
            //The launcher that we installed
            string launcherPath = Path.Combine(Config.InstallDirectory, Partner.Security.LauncherName);
            //Let's open our protocol key
            RegistryKey protocolKey = Registry.ClassesRoot.CreateSubKey(Partner.Security.ProtocolName);

            if (protocolKey != null)
            {
                protocolKey.SetValue("", string.Format("URL:{0} Protocol", Partner.Security.ProtocolName));
                protocolKey.SetValue("URL Protocol", "");

                //Set the icon for the protocol, we're going to use our client icon: the default
                //value of the DefaultIcon subkey, with the launcher's full path
                using (RegistryKey iconKey = protocolKey.CreateSubKey("DefaultIcon"))
                {
                    iconKey.SetValue("", string.Format("{0},1", launcherPath));
                }

                //Tell the registry where to find our installation
                string commandStub = @"shell\open\command";
                RegistryKey protocolShellOpenCommand = protocolKey.CreateSubKey(commandStub);

                if (protocolShellOpenCommand != null)
                {
                    protocolShellOpenCommand.SetValue("", string.Format("\"{0}\" \"%1\"", launcherPath));
                    protocolShellOpenCommand.Close();
                }
                protocolKey.Close();
            }
        }

        public static void UnRegisterProtocolHandler(Partner partner, InstallerConfig config)
        {
            string launcherPath = Path.Combine(config.InstallDirectory, partner.Security.LauncherName);
            RegistryKey protocolKey = Registry.ClassesRoot.OpenSubKey(partner.Security.ProtocolName);
            
            if(protocolKey != null)
            {
                string commandStub = @"shell\open\command";
                RegistryKey protocolShellOpenCommand = protocolKey.OpenSubKey(commandStub);

                if (protocolShellOpenCommand != null)
                {
                    string defaultCommand = protocolShellOpenCommand.GetValue("") as string;
                    protocolShellOpenCommand.Close();
                    if(!string.IsNullOrEmpty(defaultCommand) && defaultCommand.Contains(launcherPath))
                    {
                        protocolKey.Close();
                        Registry.ClassesRoot.DeleteSubKeyTree(partner.Security.ProtocolName);
                    }
                }
                protocolKey.Close();
            }
        }

        public override bool Run(bool waitUntilFinished)
        {
            if (PrepareForInstall())
            {
                RegisterProtocolHandler();

                DesktopInstall install = new DesktopInstall(Partner, Config, false);
                install.Width = Config.Width;
                install.Height = Config.Height;
                install.ShowDialog();

                return install.InstallSuccessfull;
            }
            return false;
        }
    }
}
