/*
 * These tests run the installer as a separate mono process against a partner server process, then
 * check the install dir, the installer's log and the firewall.txt and regsvr32.txt state lines
 * that the machine records. A run started outside the install dir ends with exit code 1 and leaves
 * a copy in the install dir that is not this process's child, so the tests wait on the log and on
 * the process list instead of an exit code. The progress test holds the installer at fixed points
 * with a paused second server, a TCP client and a FIFO. The self-update tests serve a newer
 * TelvovoInstaller.exe through RunWithANewerServedInstaller, which hands its server to the caller
 * to dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// Silent install and self-update run the way a user runs them:
    /// mono TelvovoInstaller.exe -silent -partner demo -host games.demo.example.
    /// </summary>
    [Collection(InstallerCollection.Name)]
    public class EndToEndSilentInstallTests
    {
        /// <summary>
        /// Every run gets the same arguments, and the self-update test expects exactly these to be
        /// passed on to the newer installer.
        /// </summary>
        const string Args = "-silent -partner demo -host " + InstallerMachine.Host;
        /// <summary>
        /// These are the partner's files; each one is checked byte for byte and by timestamp
        /// against the served copy.
        /// </summary>
        static readonly string[] InstallFiles = { "DemoPlugin.dll", "DemoData.bin", "SampleGame.exe" };

        /// <summary>The copy relaunched from the install dir is not this process's child.</summary>
        static void WaitForTheRelaunchedInstaller(InstallerMachine machine)
        {
            // The relaunched installer's exit code cannot be read, so its final log line stands in
            // for it; the log becomes the failure message, which shows how far the run got.
            Assert.True(Wait.Until(() => machine.ReadLog().Contains("SilentInstaller >> Terminate"), TimeSpan.FromSeconds(60)), machine.ReadLog());
            // After the final log line the process can still be alive, so this also waits until no
            // process mentions the install dir before the files are checked.
            Assert.True(Processes.WaitUntilNoneMentions(machine.InstallDir, TimeSpan.FromSeconds(30)));
        }

        /// <summary>
        /// Takes the server's Last-Modified header as UTC, which is compared with the installed
        /// file's write time, so the installer must stamp each download with the served time.
        /// </summary>
        static DateTime ServedTime(PartnerServerProcess server, string file)
        {
            var request = (HttpWebRequest)WebRequest.Create(server.Url + "/files/" + file);
            request.Method = "HEAD";
            using (var response = (HttpWebResponse)request.GetResponse())
                return response.LastModified.ToUniversalTime();
        }

        [Fact]
        public void SilentInstall_CopiesItselfToTheInstallDirRelaunchesAndInstallsThePartnersFiles()
        {
            // The server is disposed before the machine because the usings nest in this order.
            using (var machine = new InstallerMachine())
            using (var server = new PartnerServerProcess(machine.SiteDir))
            {
                // A download folder outside the install dir makes this copy hand over to a copy in
                // the install dir instead of installing.
                string installer = machine.PrepareInstaller(machine.Temp.Sub("download"), server);
                string output;

                int exit = machine.RunInstaller(installer, Args, out output);

                // The downloaded copy hands over to the one it put in the install dir and stops.
                Assert.True(1 == exit, output + machine.ReadLog());
                WaitForTheRelaunchedInstaller(machine);
                string log = machine.ReadLog();
                Assert.DoesNotContain("OnInstallError", log);
                // This log entry shows that the relaunch started the install dir's copy, not the
                // downloaded one.
                Assert.Contains("RunInstaller " + Path.Combine(machine.InstallDir, "TelvovoInstaller.exe"), log);

                Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(Path.Combine(machine.InstallDir, "TelvovoInstaller.exe")));
                foreach (string dependency in new[] { "TelvovoInstaller.exe.config", "demo-installer-config.xml", "Telvovo.Core.dll", "CylaRix.dll", "NetFwTypeLib.dll", "Newtonsoft.Json.dll" })
                    Assert.True(File.Exists(Path.Combine(machine.InstallDir, dependency)), dependency);
                foreach (string file in InstallFiles)
                {
                    string installed = Path.Combine(machine.InstallDir, file);
                    // The file on disk must match the file on the server exactly.
                    Assert.Equal(File.ReadAllBytes(machine.ServedFile(file)), File.ReadAllBytes(installed));
                    Assert.Equal(ServedTime(server, file), File.GetLastWriteTimeUtc(installed));
                }
                // The .map files are the downloader's per-file cache maps; none may be left after
                // the downloads complete.
                Assert.Empty(Directory.GetFiles(machine.InstallDir, "*.map"));

                var firewall = machine.StateLines("firewall.txt");
                foreach (string exe in new[] { "TelvovoInstaller.exe", "SampleGame.exe" })
                    Assert.Contains(firewall, l => l.StartsWith("application\t" + Path.Combine(machine.InstallDir, exe) + "\t") && l.EndsWith("\tenabled"));
                foreach (string port in new[] { "41000", "40000", "40001" })
                    Assert.Contains(firewall, l => l.StartsWith("port\t" + port + "\tTCP\t"));
                // The plugin is the only registration expected, and it appears once.
                Assert.Equal(new[] { Path.Combine(machine.InstallDir, "DemoPlugin.dll") }, machine.StateLines("regsvr32.txt"));
                Assert.True(File.Exists(Path.Combine(machine.InstallDir, "ran.txt")), "RunAfterInstall did not run SampleGame.exe");
            }
        }

        /// <summary>
        /// The relaunched installer, run from the install dir, keeps a client on TCP 41000 informed.
        /// Its channel accepts a client only every 500 ms and the downloads take milliseconds, so the
        /// files come from a second server held (SIGSTOP) until the client's own message has reached
        /// the installer, which proves it was accepted. The completion is held as well: ran.txt, which
        /// the RunAfterInstall program writes while the installer waits for it, is a pipe this test
        /// reads only once the progress has come in.
        /// </summary>
        [Fact]
        public void SilentInstall_FromTheInstallDir_BroadcastsProgressAndCompletionOnPort41000AndExitsZero()
        {
            using (var machine = new InstallerMachine())
            {
                // A second server on its own port serves the files, so it can be paused while the
                // config still comes from the first server.
                int filesPort = PartnerServerProcess.FreePort();
                string config = Path.Combine(machine.SiteInstallers, "demo-installer-config.xml");
                File.WriteAllText(config, File.ReadAllText(config).Replace("{SERVER}/files/", "http://127.0.0.1:" + filesPort + "/files/"));
                using (var server = new PartnerServerProcess(machine.SiteDir))
                using (var filesServer = new PartnerServerProcess(machine.SiteDir, filesPort))
                {
                    // If something else already held the port, the connection below would reach
                    // that listener and prove nothing.
                    Assert.False(CanConnect(41000), "something already listens on 127.0.0.1:41000");
                    // Prepared in the install dir, the installer installs itself rather than
                    // relaunching, so its own exit code is the one checked, and it must be 0.
                    string installer = machine.PrepareInstaller(machine.InstallDir, server);
                    string pipe = Path.Combine(machine.InstallDir, "ran.txt");
                    // SampleGame's write to ran.txt blocks until the test reads this FIFO, so the
                    // install cannot complete before the progress has been collected.
                    Processes.Run("mkfifo", "\"" + pipe + "\"");
                    // The files server is paused before the run starts; otherwise the downloads
                    // could finish before a client has been accepted.
                    filesServer.Pause();
                    string output = null, ran = null;
                    // RunInstaller blocks, so it runs on a task, and output is filled through the
                    // closure.
                    var run = Task.Run(() => machine.RunInstaller(installer, Args, out output));
                    var progress = new StringBuilder();
                    var completion = new StringBuilder();
                    bool openUntilCompletion;
                    try
                    {
                        TcpClient connected = null;
                        // The lambda keeps trying to connect, assigning connected, and stops early
                        // if the installer exits first; that case then fails on the next line with
                        // its output.
                        Assert.True(Wait.Until(() => run.IsCompleted || (connected = Connect(41000)) != null, TimeSpan.FromSeconds(30)), "no listener on 41000");
                        Assert.False(run.IsCompleted, output);
                        using (var client = connected)
                        {
                            // "__END__" ends each message on this channel, and Messages splits on
                            // the same marker.
                            byte[] ping = Encoding.ASCII.GetBytes("ping__END__");
                            client.GetStream().Write(ping, 0, ping.Length);
                            // The installer logs the ping only after it has read the ping, which
                            // proves the client was accepted.
                            Assert.True(Wait.Until(() => machine.ReadLog().Contains("Message received: ping"), TimeSpan.FromSeconds(10)), machine.ReadLog());
                            filesServer.Resume();
                            // FinalizeInstall in the log means the downloads are over and the
                            // install is waiting on SampleGame.
                            Assert.True(Wait.Until(() => machine.ReadLog().Contains("FinalizeInstall"), TimeSpan.FromSeconds(30)), machine.ReadLog());

                            // The result is false only if the installer closed the connection
                            // during this 2 s quiet wait, which is before completion because the
                            // pipe is still unread.
                            openUntilCompletion = Receive(client.Client, progress, TimeSpan.FromSeconds(2));
                            // Reading the pipe lets SampleGame finish, which lets the installer
                            // complete.
                            ran = ReadPipe(pipe, TimeSpan.FromSeconds(30));
                            Receive(client.Client, completion, TimeSpan.FromSeconds(30));
                        }
                    }
                    finally
                    {
                        // Resuming here as well keeps the server from being left stopped when a
                        // failed assert skips the resume above.
                        filesServer.Resume();
                        // If the pipe was never read, it is read now so SampleGame's blocked write
                        // is released.
                        if (ran == null)
                            ReadPipe(pipe, TimeSpan.FromSeconds(5));
                    }

                    Assert.True(run.Wait(TimeSpan.FromSeconds(60)));
                    Assert.True(0 == run.Result, output + machine.ReadLog());
                    Assert.Contains("SampleGame ran", ran);
                    var before = Messages(progress);
                    // Every message received before completion must be a progress message.
                    Assert.True(before.Count > 0 && before.All(m => m.Contains("<Value>OnInstallerProgress</Value>")), string.Join("\n", before));
                    // If this fails, the message carries the log's ObjectDisposedException lines.
                    Assert.True(openUntilCompletion, "the installer closed the connection after " + before.Count + " message(s), before the install completed; it logged:\n"
                        + string.Join("\n", machine.ReadLog().Split('\n').Where(l => l.Contains("ObjectDisposedException"))));
                    Assert.Contains(Messages(completion), m => m.Contains("<Value>OnInstallerComplete</Value>"));
                }
            }
        }

        static List<string> Messages(StringBuilder received)
        {
            // For example, "a__END__b__END__ " gives ["a", "b"], because the whitespace-only piece
            // is dropped.
            return received.ToString().Split(new[] { "__END__" }, StringSplitOptions.RemoveEmptyEntries).Where(m => m.Trim().Length > 0).ToList();
        }

        /// <summary>Receives until the peer closes (false) or nothing comes for the quiet time (true).</summary>
        static bool Receive(Socket socket, StringBuilder into, TimeSpan quiet)
        {
            var buffer = new byte[4096];
            var watch = Stopwatch.StartNew();
            // The quiet time counts from the last data received, because the watch restarts on
            // each receive.
            while (watch.Elapsed < quiet)
            {
                // The wait is 100000 µs, which is 100 ms; a closed peer also polls readable and
                // then receives 0.
                if (!socket.Poll(100000, SelectMode.SelectRead))
                    continue;
                int n;
                // A reset connection is treated the same as a close.
                try { n = socket.Receive(buffer); }
                catch (SocketException) { return false; }
                if (n == 0)
                    return false;
                into.Append(Encoding.Default.GetString(buffer, 0, n));
                watch.Restart();
            }
            return true;
        }

        /// <summary>Reads what a writer puts in the pipe; when none comes, opens it for writing
        /// itself so that no reader is left blocked.</summary>
        static string ReadPipe(string pipe, TimeSpan timeout)
        {
            // Opening a FIFO for reading blocks until a writer opens it, so the open runs on a
            // task that can be abandoned.
            var reader = Task.Run(() =>
            {
                using (var stream = new FileStream(pipe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var text = new StreamReader(stream))
                    return text.ReadToEnd();
            });
            if (reader.Wait(timeout))
                return reader.Result;
            // Opening the FIFO for writing and closing it at once unblocks the reader with end of
            // file, so its task ends and the result is dropped as null.
            using (new FileStream(pipe, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { }
            reader.Wait(TimeSpan.FromSeconds(5));
            return null;
        }

        /// <summary>
        /// Returns a connected client, which the caller owns, or null when the connection is
        /// refused.
        /// </summary>
        static TcpClient Connect(int port)
        {
            var client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, port);
                return client;
            }
            catch (SocketException)
            {
                client.Close();
                return null;
            }
        }

        static bool CanConnect(int port)
        {
            var client = Connect(port);
            if (client == null)
                return false;
            client.Close();
            return true;
        }

        /// <summary>
        /// Serves sourceFile as a newer TelvovoInstaller.exe and runs an older installer, which stops
        /// with exit code 1 either way; the server is returned to be disposed after the checks.
        /// </summary>
        static PartnerServerProcess RunWithANewerServedInstaller(InstallerMachine machine, string sourceFile, out string served)
        {
            // The served file takes the installer's name in the site installers folder, where the
            // older installer looks for updates.
            served = Path.Combine(machine.SiteInstallers, "TelvovoInstaller.exe");
            File.Copy(machine.ServedFile(sourceFile), served);
            // The served file is stamped now and the installer a day earlier, so the served one is
            // the newer.
            File.SetLastWriteTimeUtc(served, DateTime.UtcNow);
            var server = new PartnerServerProcess(machine.SiteDir);
            try
            {
                string installer = machine.PrepareInstaller(machine.Temp.Sub("download"), server);
                File.SetLastWriteTimeUtc(installer, DateTime.UtcNow.AddDays(-1));
                string output;

                int exit = machine.RunInstaller(installer, Args, out output);

                Assert.True(1 == exit, output + machine.ReadLog());
                return server;
            }
            catch
            {
                // Disposal is done here only on failure; otherwise the caller owns the server.
                server.Dispose();
                throw;
            }
        }

        /// <summary>The silent installer run without waiting, then waited for.</summary>
        const string SilentProbe = @"
using System;
using Telvovo.Installer;

class SilentProbe
{
    static void Main()
    {
        var installer = (SilentInstaller)BaseInstaller.GetInstaller();
        Console.WriteLine(installer.Run(false));
        installer.InstallCompleteEvent.WaitOne();
        Console.WriteLine(installer.InstallSuccess);
    }
}";

        /// <summary>
        /// Run(false) from the install dir returns at once, while the install goes on, as not (yet)
        /// successful; the install then completes.
        /// </summary>
        [Fact]
        public void SilentInstall_RunWithoutWaiting_ReturnsWhileTheInstallGoesOn()
        {
            using (var machine = new InstallerMachine())
            using (var server = new PartnerServerProcess(machine.SiteDir))
            {
                string installer = machine.PrepareInstaller(machine.InstallDir, server);
                // A .NET exe reads its app config from <exe>.config, so the probe gets a copy of
                // the installer's config under its own name.
                File.Copy(installer + ".config", Path.Combine(machine.InstallDir, "SilentProbe.exe.config"));
                // The probe is compiled into the install dir against the installer, so it runs as
                // an installer that is already in place.
                string probe = TestSupport.CompileProgram(machine.InstallDir, "SilentProbe", SilentProbe, installer);
                string output;

                Assert.True(0 == Processes.RunMono(probe, Args, machine.InstallDir, machine.Environment, TimeSpan.FromSeconds(60), out output), output + machine.ReadLog());
                string[] lines = output.Trim().Split('\n');   // SampleGame, run after the install, writes to the same output
                // The first line is Run(false)'s result and the last is InstallSuccess;
                // SampleGame's lines fall between them.
                Assert.Equal(new[] { "False", "True" }, new[] { lines.First(), lines.Last() });
                Assert.True(File.Exists(Path.Combine(machine.InstallDir, "ran.txt")), "RunAfterInstall did not run SampleGame.exe");
            }
        }

        [Fact]
        public void SelfUpdate_NewerInstallerOnTheServerIsDownloadedCheckedAndStartedAndTheRunStops()
        {
            using (var machine = new InstallerMachine())
            {
                // Any managed exe will do as the newer installer; SampleGame leaves ran.txt beside itself.
                string served;
                using (RunWithANewerServedInstaller(machine, "SampleGame.exe", out served))
                {
                    string updateDir = Path.Combine(machine.TmpDir, "Telvovo", "demo");
                    string marker = Path.Combine(updateDir, "ran.txt");
                    // The marker may exist before it has been fully written, so the wait also
                    // requires the Arguments line to be present.
                    Assert.True(Wait.Until(() => File.Exists(marker) && File.ReadAllText(marker).Contains("Arguments"), TimeSpan.FromSeconds(30)), machine.ReadLog());
                    Assert.Contains("Arguments: -silent -partner demo -host " + InstallerMachine.Host, File.ReadAllText(marker));
                    Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(Path.Combine(updateDir, "TelvovoInstaller.exe")));
                    // The install dir is never created because the old installer stopped once the
                    // newer one started.
                    Assert.False(Directory.Exists(machine.InstallDir), "the outdated installer went on installing");
                }
            }
        }

        [Fact]
        public void SelfUpdate_NewerInstallerThatIsNotAnExe_IsNotStartedAndTheInstallGoesOn()
        {
            using (var machine = new InstallerMachine())
            {
                string served;
                // A DLL is not a valid exe, so the installer rejects the update and carries on
                // with the relaunch and install.
                using (RunWithANewerServedInstaller(machine, "DemoPlugin.dll", out served))
                {
                    WaitForTheRelaunchedInstaller(machine);
                    Assert.Contains("New installer not a valid exe", machine.ReadLog());
                    Assert.True(File.Exists(Path.Combine(machine.InstallDir, "ran.txt")), "the install did not go on");
                }
            }
        }
    }
}
