using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Telvovo.Core;
using Telvovo.Installer;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// InstallerManager.RunInstall, as the silent installer runs it once the files are to be
    /// fetched: its progress figures and the ways an install ends in OnInstallError.
    /// </summary>
    [Collection(InstallerCollection.Name)]
    public class InstallerManagerTests
    {
        sealed class Outcome
        {
            public readonly List<InstallEventArg> Progress = new List<InstallEventArg>();
            public InstallEventArg Completed, Failed;
        }

        static Outcome RunInstall(InstallerManager manager)
        {
            var outcome = new Outcome();
            var done = new ManualResetEvent(false);
            manager.OnInstallProgress += (s, e) => { lock (outcome) outcome.Progress.Add(e); };
            manager.OnInstallComplete += (s, e) => { outcome.Completed = e; done.Set(); };
            manager.OnInstallError += (s, e) => { outcome.Failed = e; done.Set(); };
            manager.RunInstall();
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)), "the install neither completed nor failed");
            Thread.Sleep(200); // progress events still on their way
            return outcome;
        }

        static string FileXml(string source, string destination)
        {
            return "<File Source=\"" + source + "\" Destination=\"%CORE%/" + destination + "\" />";
        }

        /// <summary>
        /// Only what holds whatever order the threads run in: each file's progress arrives on a
        /// thread of its own, and the figures of one event can be overtaken by another's.
        /// </summary>
        [Fact]
        public void Progress_ReportsEachFilesBytesAgainstTheWholeInstallsSize()
        {
            using (var install = new InProcessInstall())
            {
                var partner = InProcessInstall.NewPartner("demo", InstallerMachine.Host);
                string[] names = { "DemoPlugin.dll", "DemoData.bin", "SampleGame.exe" };
                var config = install.Config(partner, install.Temp.Sub("Demo"), string.Concat(names.Select(n => FileXml(install.FileUrl(n), n))));
                long total = names.Sum(n => new FileInfo(install.ServedFile(n)).Length);

                var outcome = RunInstall(new InstallerManager(partner, config));

                Assert.Null(outcome.Failed);
                Assert.NotNull(outcome.Completed);
                Assert.Equal(total, outcome.Completed.TotalInstallSize);
                // one event a written chunk: DemoData.bin has four, the others one each
                Assert.InRange(outcome.Progress.Count, 1, 6);
                Assert.All(outcome.Progress, p => Assert.Equal(total, p.TotalInstallSize));
                Assert.All(outcome.Progress, p => Assert.InRange(p.BytesInstalled, 1, total));
                Assert.All(outcome.Progress, p => Assert.InRange(p.OverallInstallProgress, 0, 100));
                Assert.All(outcome.Progress, p => Assert.Contains(Path.GetFileName(p.CurrentInstallFile), names));
                Assert.Contains(outcome.Progress, p => p.CurrentInstallFileProgress == 100 && p.CurrentInstallFile.EndsWith("DemoData.bin"));
            }
        }

        [Fact]
        public void DownloadedExeThatIsNotAnExecutable_EndsTheInstallWithInvalidExe()
        {
            using (var install = new InProcessInstall())
            {
                var partner = InProcessInstall.NewPartner("demo", InstallerMachine.Host);
                string dir = install.Temp.Sub("Demo");
                var config = install.Config(partner, dir, FileXml(install.FileUrl("DemoPlugin.dll"), "Game.exe"));

                var outcome = RunInstall(new InstallerManager(partner, config));

                Assert.Null(outcome.Completed);
                Assert.NotNull(outcome.Failed);
                Assert.Contains("Installer found invalid exe: " + Path.Combine(dir, "Game.exe"), outcome.Failed.Message);
            }
        }
    }
}
