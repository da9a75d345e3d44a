using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telvovo.Core;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// InstallerConfig keeps its constants in Constants.ReservedWords, one dictionary for the process: these
    /// tests run alone and put the dictionary back as they found it.
    /// </summary>
    [CollectionDefinition("core-reserved-words", DisableParallelization = true)]
    public class CoreReservedWordsCollection
    {
    }

    /// <summary>
    /// The installer config (InstallerConfig.cs) that the install and uninstall are driven by, read
    /// from a local file as the installer reads the one it downloaded.
    /// </summary>
    [Collection("core-reserved-words")]
    public class CoreInstallerConfigTests
    {
        static readonly SecurityManager Security = new Partner("demo", "games.demo.example", Partner.InitSource.CommandLine, true).Security;

        static InstallerConfig Parse(string dir, string name, string xml)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, xml);
            // As in a fresh installer process, where no config has set %CORE% yet.
            Constants.ReservedWords.Remove("%CORE%");
            return new InstallerConfig(Security, path);
        }

        [Fact]
        public void ConfigGivesTheInstallDirectoryFilesAndFirewallExceptions()
        {
            var saved = new Dictionary<string, string>(Constants.ReservedWords);
            string dir = TestSupport.NewTempDirectory();
            try
            {
                InstallerConfig config = Parse(dir, "demo-installer-config.xml",
                    "<InstallerConfig StartPage=\"http://site.example/install.html\" UninstallPage=\"http://site.example/uninstall.html\" Width=\"800\" Height=\"600\">" +
                    "<InstallConstants><Core>Telvovo/CoreTests</Core><CoreTestsSite>http://files.core-tests.example</CoreTestsSite></InstallConstants>" +
                    "<ObsoleteFiles><File Name=\"%LAUNCHERNAME%.old\" /></ObsoleteFiles>" +
                    "<Dependencies><File Source=\"%CORETESTSSITE%/Telvovo.Core.dll\" Destination=\"%CORE%/Telvovo.Core.dll\" /></Dependencies>" +
                    "<Files>" +
                    "<File Source=\"%CORETESTSSITE%/Plugin.dll\" Destination=\"%CORE%/Plugin.dll\" Register=\"true\" />" +
                    "<File Source=\"%CORETESTSSITE%/Game.exe\" Destination=\"%CORE%/Game.exe\" RunAfterInstall=\"true\" WaitForExit=\"True\" />" +
                    "</Files>" +
                    "<FirewallExceptions>" +
                    "<Exception Name=\"%CORE%/%INSTALLERNAME%\" Description=\"Installer\" Ports=\"41000\" />" +
                    "<Exception Name=\"%CORE%/Game.exe\" Description=\"Game\" Ports=\"40000, 40001\" />" +
                    "</FirewallExceptions></InstallerConfig>");

                // A relative %CORE% lies under the common files folder.
                string core = Path.Combine(Constants.CommonFilesDirectory, "Telvovo/CoreTests");
                Assert.Equal(core, config.InstallDirectory);
                Assert.Equal("Telvovo/CoreTests", config.InstallDirectoryRelative);
                Assert.Equal(new[] { "http://site.example/install.html", "http://site.example/uninstall.html" }, new[] { config.StartPage, config.UninstallPage });
                Assert.Equal(new[] { 800, 600 }, new[] { config.Width, config.Height });

                Assert.Equal(new[] { Security.LauncherName + ".old" }, config.ObsoleteFiles);
                var dependency = Assert.Single(config.Dependencies);
                Assert.Equal(new[] { "http://files.core-tests.example/Telvovo.Core.dll", core + "/Telvovo.Core.dll" }, new[] { dependency.SourceUrl, dependency.Destination });

                Assert.Equal(new[] { core + "/Plugin.dll", core + "/Game.exe" }, config.InstallFiles.Select(f => f.Destination));
                Assert.Equal(new[] { true, false, false }, new[] { config.InstallFiles[0].Register, config.InstallFiles[0].RunAfterInstall, config.InstallFiles[0].WaitForExit });
                Assert.Equal(new[] { false, true, true }, new[] { config.InstallFiles[1].Register, config.InstallFiles[1].RunAfterInstall, config.InstallFiles[1].WaitForExit });

                // Keyed by file name, as the installer looks its own exception up by InstallerName.
                Assert.Equal(new[] { Security.InstallerName, "Game.exe" }, config.FirewallExceptions.Keys);
                FirewallException installer = config.FirewallExceptions[Security.InstallerName];
                Assert.Equal(core + "/" + Security.InstallerName, installer.FileName);
                Assert.Equal(new[] { 41000 }, installer.Ports);
                Assert.Equal(new[] { 40000, 40001 }, config.FirewallExceptions["Game.exe"].Ports);

                // A second config read in the same process, as after a later fetch, gets its own
                // install directory and constants.
                File.WriteAllText(Path.Combine(dir, "second.xml"),
                    "<InstallerConfig><InstallConstants><Core>Telvovo/CoreTests2</Core><CoreTestsSite>http://files2.core-tests.example</CoreTestsSite></InstallConstants>" +
                    "<Files><File Source=\"%CORETESTSSITE%/Game.exe\" Destination=\"%CORE%/Game.exe\" /></Files></InstallerConfig>");
                InstallerConfig second = new InstallerConfig(Security, Path.Combine(dir, "second.xml"));
                string secondCore = Path.Combine(Constants.CommonFilesDirectory, "Telvovo/CoreTests2");
                Assert.Equal(secondCore, second.InstallDirectory);
                Assert.Equal(new[] { "http://files2.core-tests.example/Game.exe", secondCore + "/Game.exe" }, new[] { second.InstallFiles[0].SourceUrl, second.InstallFiles[0].Destination });

                // A rooted %CORE% is taken as it is; the window size defaults to 640x480.
                InstallerConfig rooted = Parse(dir, "rooted.xml",
                    "<InstallerConfig><InstallConstants><CORE>%LOCALAPPDATA%/Telvovo/CoreTests</CORE></InstallConstants></InstallerConfig>");
                Assert.Equal(Constants.SystemReservedWords["%LOCALAPPDATA%"] + "/Telvovo/CoreTests", rooted.InstallDirectory);
                Assert.Equal("Telvovo/CoreTests", rooted.InstallDirectoryRelative);
                Assert.Equal(new[] { 640, 480 }, new[] { rooted.Width, rooted.Height });
                Assert.Null(rooted.StartPage);
                Assert.Empty(rooted.InstallFiles);
            }
            finally
            {
                Constants.ReservedWords.Clear();
                foreach (var word in saved)
                    Constants.ReservedWords.Add(word.Key, word.Value);
                TestSupport.DeleteDirectory(dir);
            }
        }
    }
}
