using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Telvovo.Core;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// The newest installer config is fetched from the partner's installer folder under its own
    /// name, then under two fallback names.
    /// </summary>
    [Collection(InstallerCollection.Name)]
    public class InstallerConfigTests
    {
        [Fact]
        public void ConfigMissingOnTheServer_IsAskedForUnderItsNameAndBothFallbacksThenNull()
        {
            using (var install = new InProcessInstall())
            {
                // The core's settings, which the installer takes from TelvovoInstaller.exe.config,
                // point at this server for the length of the test.
                var settings = (ApplicationSettingsBase)typeof(Partner).Assembly.GetType("Telvovo.Core.Properties.Settings")
                    .GetProperty("Default", BindingFlags.Public | BindingFlags.Static).GetValue(null);
                object oldLocation = settings["InstallerLocation"];
                try
                {
                    settings["InstallerLocation"] = install.Server.Url + "/installers/{0}/";
                    var partner = InProcessInstall.NewPartner("nosuch", InstallerMachine.Host);
                    string dest = Path.Combine(install.Temp.Path, partner.Security.InstallerConfigName);
                    int mark = install.Server.Log.Count;

                    var config = InstallerConfig.GetInstallerConfigFromServer(partner.Security, dest, false);

                    Assert.Null(config);
                    Assert.False(File.Exists(dest));
                    string folder = "/installers/" + InstallerMachine.Host + "/";
                    // The server's log lines arrive through its output a moment after its answers.
                    Wait.Until(() => install.Server.RequestsSince(mark).Select(r => r.Split(' ')[1]).Distinct().Count() >= 3, TimeSpan.FromSeconds(10));
                    Assert.Equal(new[] { folder + "nosuch-installer-config.xml", folder + "telvovo-installer-config.xml", folder + "telvovo.installer.config.xml" },
                        install.Server.RequestsSince(mark).Select(r => r.Split(' ')[1]).Distinct());
                }
                finally
                {
                    settings["InstallerLocation"] = oldLocation;
                }
            }
        }
    }
}
