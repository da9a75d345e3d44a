using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Telvovo.Core;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// The installer tests run one at a time and after every parallel test: the installer is a
    /// single program per machine (it kills other installers, asks the listener on port 40000 to
    /// quit, listens on 41000) and the core keeps process-wide state (reserved words, settings).
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class InstallerCollection
    {
        public const string Name = "Installer";
    }

    static class Repo
    {
        static string _root;

        public static string Root
        {
            get
            {
                if (_root == null)
                {
                    string dir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                    while (dir != null && !File.Exists(Path.Combine(dir, "Telvovo.slnx")))
                        dir = Path.GetDirectoryName(dir);
                    _root = dir ?? throw new InvalidOperationException("repository root not found");
                }
                return _root;
            }
        }

        public static string StubsBin { get { return Path.Combine(Root, "stubs", "bin"); } }
        public static string InstallerBin { get { return Path.Combine(Root, "TelvovoInstaller", "bin", "Debug", "net48"); } }
        public static string Site { get { return Path.Combine(Root, "stubs", "site"); } }
        public static string ServerExe { get { return Path.Combine(Root, "stubs", "PartnerServer", "bin", "Debug", "net48", "PartnerServer.exe"); } }
    }

    /// <summary>A temp folder removed at the end, with any process still running from it.</summary>
    sealed class TempDir : IDisposable
    {
        public readonly string Path;

        public TempDir()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telvovo-it-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(Path);
        }

        public string Sub(params string[] parts)
        {
            string p = System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());
            Directory.CreateDirectory(p);
            return p;
        }

        public void Dispose()
        {
            Processes.KillAllMentioning(Path);
            try { Directory.Delete(Path, true); } catch (Exception) { }
        }
    }

    static class Processes
    {
        /// <summary>Ids of the processes whose command line mentions the text.</summary>
        public static List<int> Mentioning(string text)
        {
            var ids = new List<int>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(System.IO.Path.GetFileName(dir), out pid) || pid == Process.GetCurrentProcess().Id)
                    continue;
                try
                {
                    if (File.ReadAllText(System.IO.Path.Combine(dir, "cmdline")).Replace('\0', ' ').Contains(text))
                        ids.Add(pid);
                }
                catch (Exception) { }
            }
            return ids;
        }

        public static void KillAllMentioning(string text)
        {
            foreach (int pid in Mentioning(text))
                Signal(pid, "KILL");
        }

        /// <summary>False when the process was gone already.</summary>
        public static bool Signal(int pid, string signal)
        {
            return Run("kill", "-" + signal + " " + pid, false);
        }

        public static bool Run(string program, string args, bool mustSucceed = true)
        {
            using (var p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardError = true }))
            {
                bool ok = p.WaitForExit(10000) && p.ExitCode == 0;
                if (!ok && mustSucceed)
                    throw new InvalidOperationException(program + " " + args + " failed: " + p.StandardError.ReadToEnd());
                return ok;
            }
        }

        /// <summary>Waits until no process mentions the text; false when the time ran out.</summary>
        public static bool WaitUntilNoneMentions(string text, TimeSpan timeout)
        {
            return Wait.Until(() => Mentioning(text).Count == 0, timeout);
        }

        /// <summary>Runs mono on an exe with the given environment; kills it when it overruns.</summary>
        public static int RunMono(string exe, string args, string workDir, IDictionary<string, string> env, TimeSpan timeout, out string output)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var pair in env)
                psi.EnvironmentVariables[pair.Key] = pair.Value;
            var text = new System.Text.StringBuilder();
            using (var p = Process.Start(psi))
            {
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit((int)timeout.TotalMilliseconds))
                {
                    try { p.Kill(); } catch (Exception) { }
                    p.WaitForExit(5000);
                    lock (text) output = text.ToString();
                    throw new TimeoutException("mono " + exe + " " + args + " did not finish:\n" + output);
                }
                p.WaitForExit();
                lock (text) output = text.ToString();
                return p.ExitCode;
            }
        }
    }

    /// <summary>An X display of its own (Xvfb, which picks a free number) for a program's windows.</summary>
    sealed class VirtualDisplay : IDisposable
    {
        readonly Process _xvfb;
        public readonly string Name;

        public VirtualDisplay()
        {
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            _xvfb.ErrorDataReceived += (s, e) => { };
            _xvfb.BeginErrorReadLine();
            Name = ":" + _xvfb.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            try { _xvfb.Kill(); _xvfb.WaitForExit(5000); } catch (Exception) { }
            _xvfb.Dispose();
        }
    }

    static class Wait
    {
        public static bool Until(Func<bool> condition, TimeSpan timeout)
        {
            return TestSupport.WaitUntil(condition, (int)timeout.TotalMilliseconds);
        }
    }

    /// <summary>
    /// The partner server stand-in on a free loopback port, serving a temp copy of stubs/site that a
    /// test may change; it logs every request, which the test can read.
    /// </summary>
    sealed class PartnerServerProcess : IDisposable
    {
        readonly Process _process;
        readonly List<string> _log = new List<string>();
        public readonly int Port;
        public string Url { get { return "http://127.0.0.1:" + Port; } }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public PartnerServerProcess(string siteFolder, int port = 0)
        {
            Port = port == 0 ? FreePort() : port;
            var psi = new ProcessStartInfo("mono", "\"" + Repo.ServerExe + "\" " + Port + " \"" + siteFolder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            _process = Process.Start(psi);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            if (!Wait.Until(() => Log.Any(l => l.Contains("listening on")) || _process.HasExited, TimeSpan.FromSeconds(20)) || _process.HasExited)
            {
                Dispose();
                throw new InvalidOperationException("PartnerServer did not start:\n" + string.Join("\n", Log));
            }
        }

        public List<string> Log
        {
            get { lock (_log) return _log.ToList(); }
        }

        /// <summary>The logged requests ("GET /path [bytes=a-b] -> 206") since the mark.</summary>
        public List<string> RequestsSince(int mark)
        {
            return Log.Skip(mark).Where(l => l.Contains(" -> ")).Select(l => l.Substring(l.IndexOf(' ', l.IndexOf("] ") + 2) + 1)).ToList();
        }

        /// <summary>Holds every request unanswered (the kernel still accepts connections) until Resume.</summary>
        public void Pause() { Assert.True(Processes.Signal(_process.Id, "STOP")); }
        public void Resume() { Processes.Signal(_process.Id, "CONT"); }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                    _process.WaitForExit(5000);
                }
            }
            catch (Exception) { }
            _process.Dispose();
        }
    }

    /// <summary>
    /// One isolated machine for installer runs: a temp site copy served by the partner server, and
    /// the installer's data, temp and stand-in state folders, handed to each mono subprocess through
    /// XDG_DATA_HOME, TMPDIR and STANDIN_STATE (with the stand-ins of stubs/bin plugged in).
    /// </summary>
    sealed class InstallerMachine : IDisposable
    {
        public const string Host = "games.demo.example";
        public readonly TempDir Temp = new TempDir();
        public readonly string SiteDir, Home, TmpDir, State;

        public InstallerMachine()
        {
            SiteDir = Temp.Sub("site");
            CopyTree(Repo.Site, SiteDir);
            Home = Temp.Sub("home");
            TmpDir = Temp.Sub("tmp");
            State = Temp.Sub("state");
        }

        public string SiteInstallers { get { return Path.Combine(SiteDir, "installers", Host); } }
        public string ServedFile(string name) { return Path.Combine(SiteDir, "files", name); }
        public string InstallDir { get { return Path.Combine(Home, "Common Files", "Telvovo", "Demo"); } }
        public string LogFile { get { return Path.Combine(Home, "Telvovo", "Telvovo.log"); } }

        public Dictionary<string, string> Environment
        {
            get
            {
                return new Dictionary<string, string>
                {
                    { "XDG_DATA_HOME", Home },
                    { "TMPDIR", TmpDir },
                    { "STANDIN_STATE", State },
                    { "STANDIN_DLL", Path.Combine(Repo.StubsBin, "StandIns.dll") },
                    { "LD_LIBRARY_PATH", Repo.StubsBin + ":" + System.Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") },
                    { "PATH", Repo.StubsBin + ":" + System.Environment.GetEnvironmentVariable("PATH") },
                    { "MONO_IOMAP", "all" },
                    { "DISPLAY", "" },
                    // The ole32 stand-in (stubs/native/ole32.c) calls the embedding API from inside the
                    // P/Invoke; under Mono's default hybrid suspend that aborts the process when a runtime
                    // lock is contended (about one install in eight here). Preemptive suspend avoids it.
                    { "MONO_THREADS_SUSPEND", "preemptive" },
                };
            }
        }

        public List<string> StateLines(string name)
        {
            string path = Path.Combine(State, name);
            return File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        public string ReadLog()
        {
            if (!File.Exists(LogFile))
                return "";
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// A folder holding the built installer, its dependencies and the partner's
        /// TelvovoInstaller.exe.config as the server hands it out: what a user downloads and runs.
        /// </summary>
        public string PrepareInstaller(string folder, PartnerServerProcess server, string host = Host)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Repo.InstallerBin).Where(f => f.EndsWith(".dll") || f.EndsWith("TelvovoInstaller.exe")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            using (var client = new WebClient())
                client.DownloadFile(server.Url + "/installers/" + host + "/TelvovoInstaller.exe.config", Path.Combine(folder, "TelvovoInstaller.exe.config"));
            return Path.Combine(folder, "TelvovoInstaller.exe");
        }

        public int RunInstaller(string exe, string args, out string output)
        {
            return Processes.RunMono(exe, args, Path.GetDirectoryName(exe), Environment, TimeSpan.FromSeconds(60), out output);
        }

        public static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public void Dispose()
        {
            Temp.Dispose();
        }
    }

    /// <summary>
    /// For tests that call the installer's classes in this process: a temp folder, a partner server
    /// on a temp site copy, the stand-ins' state kept in the temp folder (STANDIN_STATE, restored at
    /// the end), and the process-wide reserved words reset to the system's, as a fresh installer
    /// process has them.
    /// </summary>
    sealed class InProcessInstall : IDisposable
    {
        public readonly TempDir Temp = new TempDir();
        public readonly string SiteDir, State;
        public readonly PartnerServerProcess Server;
        readonly string _oldState;

        public InProcessInstall(bool startServer = true)
        {
            SiteDir = Temp.Sub("site");
            InstallerMachine.CopyTree(Repo.Site, SiteDir);
            State = Temp.Sub("state");
            _oldState = System.Environment.GetEnvironmentVariable("STANDIN_STATE");
            System.Environment.SetEnvironmentVariable("STANDIN_STATE", State);
            ResetReservedWords();
            if (startServer)
                Server = new PartnerServerProcess(SiteDir);
        }

        public static void ResetReservedWords()
        {
            foreach (string key in Constants.ReservedWords.Keys.ToList())
                if (!Constants.SystemReservedWords.ContainsKey(key))
                    Constants.ReservedWords.Remove(key);
        }

        public string ServedFile(string name) { return Path.Combine(SiteDir, "files", name); }
        public string FileUrl(string name) { return Server.Url + "/files/" + name; }

        public static Partner NewPartner(string id, string host)
        {
            return new Partner(id, host, Partner.InitSource.CommandLine, true);
        }

        /// <summary>An installer config with the given CORE and the inner XML of its Files, parsed
        /// the way the installer parses the one it downloads.</summary>
        public InstallerConfig Config(Partner partner, string core, string files)
        {
            string path = Path.Combine(Temp.Path, Guid.NewGuid().ToString("N") + "-installer-config.xml");
            File.WriteAllText(path, "<InstallerConfig><InstallConstants><CORE>" + core + "</CORE></InstallConstants>"
                + "<Files>" + files + "</Files></InstallerConfig>");
            ResetReservedWords();
            return new InstallerConfig(partner.Security, path);
        }

        public List<string> StateLines(string name)
        {
            string path = Path.Combine(State, name);
            return File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        public void Dispose()
        {
            if (Server != null)
                Server.Dispose();
            System.Environment.SetEnvironmentVariable("STANDIN_STATE", _oldState);
            ResetReservedWords();
            Temp.Dispose();
        }
    }
}
