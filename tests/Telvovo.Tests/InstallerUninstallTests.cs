using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Telvovo.Core;
using Telvovo.Installer;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// InstallerManager.RunUninstall, the shared-components step of the uninstall. The
    /// wizard that calls it needs a display, so it is called here directly.
    /// </summary>
    [Collection(InstallerCollection.Name)]
    public class InstallerUninstallTests
    {
        static void RunUninstall(InstallerManager manager)
        {
            string error = null;
            var done = new ManualResetEvent(false);
            manager.OnUninstallComplete += (s, e) => done.Set();
            manager.OnInstallError += (s, e) => { error = e.Message; done.Set(); };
            manager.RunUninstall();
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)), "the uninstall did not finish");
            Assert.Null(error);
        }

        static string NewId()
        {
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        // The firewall stand-in's CoCreateInstance (stubs/native/ole32.c) attaches the calling thread
        // to the root AppDomain and leaves it there, so in this test AppDomain RunUninstall's thread
        // goes on after RemoveFirewallExceptions with the root domain's Registry. The protocol key is
        // therefore written through to disk before, and looked for on disk after (GetSubKeyNames
        // lists the folders; OpenSubKey would answer from this domain's cache).
        static void FlushProtocolKey(string name)
        {
            using (var key = Registry.ClassesRoot.OpenSubKey(name + @"\shell\open\command"))
                key.Flush();
            using (var key = Registry.ClassesRoot.OpenSubKey(name))
                key.Flush();
        }

        static bool ProtocolKeyOnDisk(string name)
        {
            return Registry.ClassesRoot.GetSubKeyNames().Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Goes through the uninstall wizard as a user: Uninstall on the welcome page, then, once the
        /// games list is shown, Exit.
        /// </summary>
        const string UninstallProbe = @"
using System;
using System.Reflection;
using System.Windows.Forms;
using Telvovo.Installer;

class UninstallProbe
{
    static int _step;

    [STAThread]
    static void Main()
    {
        Application.Idle += Drive;
        Console.WriteLine(BaseInstaller.GetInstaller().Run(true));
    }

    static void Drive(object sender, EventArgs e)
    {
        foreach (Form form in Application.OpenForms)
        {
            if (form is Uninstall && form.Visible && _step < 2)
            {
                string button = _step++ == 0 ? ""btnUninstall"" : ""btnExit"";
                ((Button)typeof(Uninstall).GetField(button, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).PerformClick();
                return;
            }
        }
    }
}";

        /// <summary>
        /// The wizard of an uninstaller run from its temp folder, as PrepareForUninstall relaunches it.
        /// The games list goes through the player's WPF Dispatcher, which Mono lacks, so fetching it
        /// fails: the wizard still shows the (empty) list, and Exit cancels the uninstall, which Run
        /// then reports as not done.
        /// </summary>
        [Fact]
        public void UninstallWizard_ShowsTheGamesListWhenFetchingItFails_AndExitCancels()
        {
            string id = NewId();
            using (var machine = new InstallerMachine())
            using (var display = new VirtualDisplay())
            {
                string folder = Path.Combine(machine.TmpDir, "Telvovo", id);
                Directory.CreateDirectory(folder);
                foreach (string file in Directory.GetFiles(Repo.InstallerBin).Where(f => f.EndsWith(".dll") || f.EndsWith("TelvovoInstaller.exe")))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                File.WriteAllText(Path.Combine(folder, id + "-installer-config.xml"),
                    "<InstallerConfig><InstallConstants><CORE>" + machine.Temp.Sub("core") + "</CORE></InstallConstants></InstallerConfig>");
                string exe = TestSupport.CompileProgram(folder, "UninstallProbe", UninstallProbe, Path.Combine(folder, "TelvovoInstaller.exe"), "System.Windows.Forms.dll");
                var environment = machine.Environment;
                environment["DISPLAY"] = display.Name;
                string output;

                Assert.True(0 == Processes.RunMono(exe, "-uninstall -partner " + id + " -host " + id + ".example", folder, environment, TimeSpan.FromSeconds(60), out output), output);
                Assert.Equal("False", output.Trim().Split('\n').Last());
            }
        }

        /// <summary>
        /// A silent install (mono subprocess, from the install dir) of a partner of its own, whose
        /// config names an absolute install dir so that this process resolves the same folder; the
        /// link protocol written by the protocol installer's own method; a partner folder.
        /// </summary>
        [Fact]
        public void RunUninstall_AfterAnInstall_RemovesFilesFirewallExceptionsRegistrationsProtocolAndPartnerFolder()
        {
            string id = NewId(), host = id + ".example";
            string oldState = Environment.GetEnvironmentVariable("STANDIN_STATE");
            Partner partner = null;
            using (var machine = new InstallerMachine())
            {
                string installDir = Path.Combine(machine.Temp.Path, "Telvovo", "Demo");
                string siteFolder = Path.Combine(machine.SiteDir, "installers", host);
                InstallerMachine.CopyTree(machine.SiteInstallers, siteFolder);
                File.WriteAllText(Path.Combine(siteFolder, id + "-installer-config.xml"),
                    File.ReadAllText(Path.Combine(siteFolder, "demo-installer-config.xml")).Replace("<CORE>Telvovo/Demo</CORE>", "<CORE>" + installDir + "</CORE>"));
                try
                {
                    using (var server = new PartnerServerProcess(machine.SiteDir))
                    {
                        string output;
                        string installer = machine.PrepareInstaller(installDir, server, host);
                        Assert.True(0 == machine.RunInstaller(installer, "-silent -partner " + id + " -host " + host, out output), output + machine.ReadLog());
                    }
                    Environment.SetEnvironmentVariable("STANDIN_STATE", machine.State);
                    InProcessInstall.ResetReservedWords();
                    partner = InProcessInstall.NewPartner(id, host);
                    var config = new InstallerConfig(partner.Security, Path.Combine(installDir, partner.Security.InstallerConfigName));
                    Assert.Equal(installDir, config.InstallDirectory);
                    typeof(ProtocolInstaller).GetMethod("RegisterProtocolHandler", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(new ProtocolInstaller { Partner = partner, Config = config }, null);
                    FlushProtocolKey(partner.Security.ProtocolName);
                    Assert.True(ProtocolKeyOnDisk(partner.Security.ProtocolName));
                    Directory.CreateDirectory(partner.GetPartnerRootDirectory());
                    File.WriteAllText(Path.Combine(partner.GetPartnerRootDirectory(), "games.xml"), "<Games />");
                    Assert.Contains(Path.Combine(installDir, "DemoPlugin.dll"), machine.StateLines("regsvr32.txt"));
                    Assert.Contains(machine.StateLines("firewall.txt"), l => l.Contains(installDir));

                    RunUninstall(new InstallerManager(partner, config));

                    foreach (var file in config.InstallFiles)
                        Assert.False(File.Exists(file.Destination), file.Destination);
                    Assert.False(File.Exists(Path.Combine(installDir, "TelvovoInstaller.exe")));
                    Assert.False(File.Exists(Path.Combine(installDir, partner.Security.InstallerConfigName)));
                    var firewall = machine.StateLines("firewall.txt");
                    Assert.DoesNotContain(firewall, l => l.Contains(installDir));
                    Assert.DoesNotContain(firewall, l => l.StartsWith("port\t41000\t") || l.StartsWith("port\t40000\t") || l.StartsWith("port\t40001\t"));
                    Assert.Empty(machine.StateLines("regsvr32.txt"));
                    Assert.False(ProtocolKeyOnDisk(partner.Security.ProtocolName), "the link protocol is still registered");
                    Assert.False(Directory.Exists(partner.GetPartnerRootDirectory()));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("STANDIN_STATE", oldState);
                    InProcessInstall.ResetReservedWords();
                    if (partner != null)
                    {
                        if (ProtocolKeyOnDisk(partner.Security.ProtocolName))
                            Registry.ClassesRoot.DeleteSubKeyTree(partner.Security.ProtocolName, false);
                        if (Directory.Exists(partner.GetPartnerRootDirectory()))
                            Directory.Delete(partner.GetPartnerRootDirectory(), true);
                    }
                }
            }
        }

        /// <summary>
        /// The folders of the install dir's path below its system folder are removed deepest first
        /// while emptied, and the walk stops at the first one that is missing or not empty, without
        /// marking anything for deletion. Configs name the path with "/" as served here, or with "\"
        /// as on Windows.
        /// </summary>
        [Theory]
        [InlineData("/")]
        [InlineData("\\")]
        public void RunUninstall_RemovesEmptiedInstallFoldersDeepestFirstAndStopsAtTheFirstNonEmptyOne(string separator)
        {
            using (var install = new InProcessInstall(startServer: false))
            {
                var partner = InProcessInstall.NewPartner(NewId(), NewId() + ".example");
                string tmpName = Path.GetFileName(install.Temp.Path);

                // tree1/Telvovo/Demo is emptied; tree1 holds a file.
                string demo1 = install.Temp.Sub("tree1", "Telvovo", "Demo");
                File.WriteAllText(Path.Combine(install.Temp.Path, "tree1", "keep.txt"), "");
                // tree2/Telvovo/Demo is emptied; tree2/Telvovo also holds another partner's folder.
                string demo2 = install.Temp.Sub("tree2", "Telvovo", "Demo");
                string other = install.Temp.Sub("tree2", "Telvovo", "Other");
                File.WriteAllText(Path.Combine(other, "keep.txt"), "");

                foreach (string tree in new[] { "tree1", "tree2" })
                {
                    string core = string.Join(separator, new[] { "%TEMP%", tmpName, tree, "Telvovo", "Demo" });
                    var config = install.Config(partner, core, "");
                    File.WriteAllText(Path.Combine(install.Temp.Path, tree, "Telvovo", "Demo", "TelvovoInstaller.exe"), "");
                    File.WriteAllText(Path.Combine(install.Temp.Path, tree, "Telvovo", "Demo", partner.Security.InstallerConfigName), "");
                    RunUninstall(new InstallerManager(partner, config));
                }

                Assert.False(Directory.Exists(demo1));
                Assert.False(Directory.Exists(Path.GetDirectoryName(demo1)), "emptied tree1/Telvovo was left");
                Assert.True(File.Exists(Path.Combine(install.Temp.Path, "tree1", "keep.txt")));
                Assert.False(Directory.Exists(demo2));
                Assert.True(File.Exists(Path.Combine(other, "keep.txt")));
                Assert.Empty(install.StateLines("movefileex.txt"));
            }
        }
    }
}
