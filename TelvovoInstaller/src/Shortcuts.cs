/*
 * Removes the shortcuts to the partner's player that its install settings name: on the desktop and
 * in the quick launch bar, each named after the player.
 */
using System;
using System.IO;
using Telvovo.Core;
using Telvovo.Core.Diagnostics;

namespace Telvovo.Installer
{
    public static class Shortcuts
    {
        public static void RemovePartnerShortcuts(Partner partner)
        {
            if (partner.InstallSettings == null)
                partner.InitializePartnerSettings();
            PartnerInstallationSettings settings = partner.InstallSettings;
            if (settings == null || string.IsNullOrEmpty(settings.PlayerName))
                return;

            string shortcutName = settings.PlayerName + ".lnk";
            if (settings.AddDesktopShortcut)
                DeleteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), shortcutName));
            if (settings.AddQuicklaunchShortcut)
                DeleteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch", shortcutName));
        }

        private static void DeleteShortcut(string path)
        {
            if (File.Exists(path))
            {
                LoggingController.Log("Removing shortcut: " + path);
                File.Delete(path);
            }
        }
    }
}
