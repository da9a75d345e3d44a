/*
 * Checks how a Partner is built from an argument list or a link URL, turned back into arguments
 * for a relaunch, and given its settings from Partner.xml in its root folder. The command-line
 * tests call the static GetPartnerDetails directly. The link test compiles a probe program,
 * because the URL is read from that process's own command line. The settings test writes
 * Partner.xml under two randomly named roots, calls InitializePartnerSettings before and after
 * writing, and deletes both roots in finally.
 */
using System;
using System.IO;
using System.Linq;
using Telvovo.Core;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// The partner a program starts for (Partner.cs): from its command line or a link URL, handed on to a
    /// relaunched installer, and its settings from Partner.xml under the partner's root folder.
    /// </summary>
    public class CorePartnerTests
    {
        [Fact]
        public void PartnerFromTheCommandLineIsHandedOnUnchanged()
        {
            // The switches are lowercase here, while ToCommandLine writes them in uppercase; the
            // relaunch parse below accepts both.
            string[] args = { "TelvovoInstaller.exe", "-silent", "-partner", "coretests", "-host", "core-tests.example", "-url", "http://start.example/page" };

            Partner partner;
            Partner.GetPartnerDetails(args, true, out partner);

            Assert.NotNull(partner);
            Assert.Equal("coretests", partner.PartnerID);
            Assert.Equal("core-tests.example", partner.Host);
            Assert.Equal("http://start.example/page", partner.ForcedStartUrl);
            Assert.Equal(Partner.InitSource.CommandLine, partner.Source);

            // A relaunched installer gets the partner back from ToCommandLine.
            string commandLine = Partner.ToCommandLine(partner);
            // The order is partner, URL, host, not the input order. The leading space lets the
            // text follow other arguments directly.
            Assert.Equal(" -PARTNER coretests -URL http://start.example/page -HOST core-tests.example", commandLine);
            Partner relaunched;
            // Splitting on spaces and dropping empty entries yields six tokens after the exe name.
            // This only round-trips because no value contains a space.
            Partner.GetPartnerDetails(new[] { "TelvovoInstaller.exe" }.Concat(commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray(), true, out relaunched);
            Assert.Equal(new[] { partner.PartnerID, partner.Host, partner.ForcedStartUrl }, new[] { relaunched.PartnerID, relaunched.Host, relaunched.ForcedStartUrl });
        }

        [Fact]
        public void NoUsablePartnerOnTheCommandLineGivesNone()
        {
            Partner partner;
            Partner.GetPartnerDetails(new[] { "TelvovoInstaller.exe" }, true, out partner);
            Assert.Null(partner);

            // A partner id without a host still gives null, so both are needed.
            Partner.GetPartnerDetails(new[] { "TelvovoInstaller.exe", "-partner", "coretests" }, true, out partner);
            Assert.Null(partner);

            // A host that makes no installer URL is not a valid partner.
            Partner.GetPartnerDetails(new[] { "TelvovoInstaller.exe", "-partner", "coretests", "-host", "core tests" }, true, out partner);
            // The host contains a space, so no installer URL can be formed from it, and no partner
            // results.
            Assert.Null(partner);
        }

        /// <summary>
        /// The link URL is read from the process's own command line, so it takes a process of its own.
        /// </summary>
        [Fact]
        public void PartnerFromALinkUrl()
        {
            string dir = TestSupport.NewTempDirectory();
            try
            {
                // The probe prints the partner's id, host and source, or "no partner", so the test
                // can check the parse from outside.
                string exe = TestSupport.CompileProgram(dir, "LinkProbe",
                    "class LinkProbe { static void Main(string[] args) {\n" +
                    "  Telvovo.Core.Partner p;\n" +
                    "  Telvovo.Core.Partner.GetPartnerDetails(args, true, out p);\n" +
                    "  System.Console.WriteLine(p == null ? \"no partner\" : p.PartnerID + \" \" + p.Host + \" \" + p.Source);\n" +
                    "} }\n");

                // The quotes keep the whole link as one argument.
                using (var probe = new TestSupport.MonoProgram(exe, "\"telvovo-coretests://partner=CoreTests&host=core-tests.example/\""))
                {
                    // Keys and values of the link are lowercased.
                    Assert.Equal("coretests core-tests.example CommandLine", probe.NextLine(30000));
                    Assert.Equal(0, probe.WaitForExit(30000));
                }
            }
            finally
            {
                TestSupport.DeleteDirectory(dir);
            }
        }

        [Fact]
        public void PartnerXmlGivesTheInstallSettingsAndNotifications()
        {
            // A random host gives each run a root folder that doesn't exist yet. The first
            // InitializePartnerSettings call therefore finds no Partner.xml.
            var partner = new Partner("coretests", "core-" + Guid.NewGuid().ToString("N") + ".example", Partner.InitSource.Core, false);
            // A second partner keeps the defaults check apart from the instance that has already
            // loaded its settings.
            var plain = new Partner("coretests", "core-" + Guid.NewGuid().ToString("N") + ".example", Partner.InitSource.Core, false);
            string root = partner.GetPartnerRootDirectory(), plainRoot = plain.GetPartnerRootDirectory();
            try
            {
                Assert.StartsWith(Constants.PartnersRootDirectory, root);

                // Not downloaded yet: nothing is loaded, so the player tries again later.
                partner.InitializePartnerSettings();
                Assert.Null(partner.InstallSettings);

                Directory.CreateDirectory(root);
                // The mixed-case YES, no and yes show that flags are read case-insensitively, as
                // is launchbrowser. "soon" is not a number, so MarketingCheckHours falls back to
                // 24.
                File.WriteAllText(Path.Combine(root, "Partner.xml"),
                    "<Partner><PartnerInstallSettings>" +
                    "<PlayerName>Core Games</PlayerName><AddDesktopShortcut>YES</AddDesktopShortcut><AddQuicklaunchShortcut>no</AddQuicklaunchShortcut>" +
                    "<UseAddRemovePrograms>yes</UseAddRemovePrograms><LaunchMode>launchbrowser</LaunchMode><MarketingCheckHours>soon</MarketingCheckHours>" +
                    "<GameInstallPath>%LOCALAPPDATA%/CoreGames</GameInstallPath>" +
                    "</PartnerInstallSettings><Notifications>" +
                    "<Notification Language=\"en\" NotificationType=\"oncachecomplete\"><Title>Ready</Title><Message>Play now</Message></Notification>" +
                    "</Notifications></Partner>");
                // Interlocked keeps the count right if the event is raised on another thread. The
                // test waits for the count rather than reading it at once.
                int initialized = 0;
                partner.OnPartnerInitialized += (s, e) => System.Threading.Interlocked.Increment(ref initialized);
                partner.InitializePartnerSettings();

                PartnerInstallationSettings settings = partner.InstallSettings;
                Assert.NotNull(settings);
                Assert.Equal("Core Games", settings.PlayerName);
                Assert.True(settings.AddDesktopShortcut);
                Assert.False(settings.AddQuicklaunchShortcut);
                Assert.True(settings.UseAddRemovePrograms);
                Assert.Equal(Partner.LaunchMode.LaunchBrowser, settings.LaunchMode);
                Assert.Equal(24, settings.MarketingCheckHours);
                // %LOCALAPPDATA% is replaced by the system reserved word's value, and the rest of
                // the path, forward slash included, is kept.
                Assert.Equal(Constants.SystemReservedWords["%LOCALAPPDATA%"] + "/CoreGames", settings.GameInstallPath);
                Notification notification = Assert.Single(partner.Notifications);
                Assert.Equal(new[] { "Ready", "Play now", "en" }, new[] { notification.Title, notification.Message, notification.Language });
                Assert.Equal(Notification.NotificationType.OnCacheComplete, notification.Type);

                // Loaded once: a later call keeps the settings and raises no second initialized event.
                partner.InitializePartnerSettings();
                Assert.Same(settings, partner.InstallSettings);
                Assert.True(TestSupport.WaitUntil(() => initialized > 0, 10000));
                // The half-second pause gives a late second event time to arrive, so that the
                // count of exactly one means something.
                System.Threading.Thread.Sleep(500);
                Assert.Equal(1, initialized);

                // A Partner.xml without install settings gives the defaults.
                Directory.CreateDirectory(plainRoot);
                File.WriteAllText(Path.Combine(plainRoot, "Partner.xml"), "<Partner />");
                plain.InitializePartnerSettings();
                // With no install settings, the player name defaults to the host.
                Assert.Equal(plain.Host, plain.InstallSettings.PlayerName);
                Assert.Equal(24, plain.InstallSettings.MarketingCheckHours);
                Assert.True(plain.InstallSettings.UseAddRemovePrograms);
                Assert.False(plain.InstallSettings.AddDesktopShortcut);
            }
            finally
            {
                TestSupport.DeleteDirectory(root);
                TestSupport.DeleteDirectory(plainRoot);
            }
        }

        [Fact]
        public void HostThatLeavesThePartnersRootIsRefused()
        {
            // Constructor with a leading null and the host "..", which would put the root folder
            // one level above the partners root.
            var partner = new Partner(null, "coretests", "..", Partner.InitSource.Core, false);
            var ex = Assert.Throws<Exception>(() => partner.GetPartnerRootDirectory());
            Assert.Equal("Invalid partner host", ex.Message);
            // InitializePartnerSettings throws as well, so settings are never read for such a
            // host.
            Assert.Throws<Exception>(() => partner.InitializePartnerSettings());
        }
    }
}
