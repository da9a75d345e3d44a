/*
 * The partner server settings that SecurityManager derives its names and URLs from. {0} in
 * InstallerLocation is the partner's host and {1} its ID. An application's config file
 * (applicationSettings, section Telvovo.Core.Properties.Settings) overrides each default.
 */
namespace Telvovo.Core.Properties {

    internal sealed partial class Settings {

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://dev.service.example/installers/{0}/")]
        public string InstallerLocation {
            get {
                return ((string)(this["InstallerLocation"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("TelvovoInstaller.exe")]
        public string InstallerName {
            get {
                return ((string)(this["InstallerName"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("TelvovoLauncher.exe")]
        public string LauncherName {
            get {
                return ((string)(this["LauncherName"]));
            }
        }
    }
}
