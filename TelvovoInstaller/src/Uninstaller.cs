/*
 * Runs the uninstall as a modal dialog and reports whether it went through. A failed
 * PrepareForUninstall gives false. Otherwise a configured UninstallPage shows DesktopInstall,
 * whose InstallSuccessfull is returned, and without one the Uninstall wizard is shown, where
 * Cancel calls CancelUninstall and gives false.
 */
using System.Windows.Forms;

namespace Telvovo.Installer
{
    class Uninstaller:BaseInstaller
    {
        public override bool Run(bool waitUntilFinished)
        {
            // Starts true, so the wizard closing with any result other than Cancel counts as
            // uninstalled.
            bool uninstalled = true;
            base.Run(waitUntilFinished);
            if (PrepareForUninstall())
            {
                if (!string.IsNullOrEmpty(Config.UninstallPage))
                {
                    DesktopInstall installer = new DesktopInstall(Partner, Config, true);
                    installer.ShowDialog();
                    uninstalled = installer.InstallSuccessfull;
                }
                else
                {
                    Uninstall uninstaller = new Uninstall(Partner, Config);
                    if (uninstaller.ShowDialog() == DialogResult.Cancel)
                    {
                        CancelUninstall();
                        uninstalled = false;
                    }
                }
            }
            else
            {
                uninstalled = false;
            }

            return uninstalled;
        }
    }
}
