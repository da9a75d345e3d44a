/*
 * CompileProgram writes a source file and builds it with mcs, and MonoProgram then runs such an
 * exe, pointing MONO_PATH at the test assemblies' folder so the references resolve. A reader
 * thread feeds the program's output into a queue that NextLine drains. A folder from
 * NewTempDirectory is meant to be removed again with DeleteDirectory.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Telvovo.Core.Player;

namespace Telvovo.Tests
{
    /// <summary>
    /// Bounded waits, temp folders, compiled probe programs and reading the JSON body of a listener reply, shared by the tests.
    /// </summary>
    static class TestSupport
    {
        /// <summary>
        /// The condition is checked before each timeout test, so even a timeout of 0 evaluates it
        /// once; with 200 ms it is tried about five times, 50 ms apart.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMs)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static string NewTempDirectory()
        {
            // A GUID in "N" form gives 32 hex digits, one distinct folder per call under a shared
            // parent.
            string dir = Path.Combine(Path.GetTempPath(), "telvovo-core-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void DeleteDirectory(string dir)
        {
            try
            {
                // An IOException, such as from a file still in use, is ignored and the folder
                // left; other exceptions propagate.
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Compiles a one-file program against the built Telvovo.Core.dll (and its neighbours) into dir.
        /// </summary>
        public static string CompileProgram(string dir, string name, string source, params string[] moreReferences)
        {
            File.WriteAllText(Path.Combine(dir, name + ".cs"), source);
            string exe = Path.Combine(dir, name + ".exe");
            string core = typeof(Telvovo.Core.Partner).Assembly.Location;
            // CylaRix.dll is expected beside the loaded Core assembly.
            string references = "-r:" + core + " -r:" + Path.Combine(Path.GetDirectoryName(core), "CylaRix.dll");
            foreach (string reference in moreReferences)
                references += " -r:\"" + reference + "\"";
            // The source is named without a folder, so it resolves through WorkingDirectory.
            using (var mcs = Process.Start(new ProcessStartInfo("mcs", "-nologo -out:\"" + exe + "\" " + references + " \"" + name + ".cs\"") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall mcs before
                // it exits.
                string output = mcs.StandardOutput.ReadToEnd();
                if (!mcs.WaitForExit(60000))
                {
                    mcs.Kill();
                    throw new TimeoutException("mcs " + name);
                }
                // A nonzero exit carries mcs's output in the exception message.
                if (mcs.ExitCode != 0)
                    throw new InvalidOperationException("mcs failed: " + output);
            }
            return exe;
        }

        /// <summary>
        /// A program started under mono with the test's own assemblies on MONO_PATH; its stdout is read line
        /// by line on a thread of its own, and Dispose ends it if it is still running.
        /// </summary>
        public sealed class MonoProgram : IDisposable
        {
            readonly Process _process;
            readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

            public MonoProgram(string exe, string arguments)
            {
                // Stdin is redirected as well, so that WriteLine can feed the program.
                var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
                // Lets an exe outside the test output folder load Telvovo.Core and its neighbours.
                start.EnvironmentVariables["MONO_PATH"] = Path.GetDirectoryName(typeof(Telvovo.Core.Partner).Assembly.Location);
                _process = Process.Start(start);
                var reader = new Thread(() =>
                {
                    string line;
                    while ((line = _process.StandardOutput.ReadLine()) != null)
                        _lines.Add(line);
                    // Once output ends, TryTake returns false at once instead of waiting out the
                    // timeout.
                    _lines.CompleteAdding();
                }) { IsBackground = true };
                reader.Start();
            }

            public string NextLine(int timeoutMs = 10000)
            {
                string line;
                // Null on timeout or once all output has been taken.
                return _lines.TryTake(out line, timeoutMs) ? line : null;
            }

            public void WriteLine(string line)
            {
                _process.StandardInput.WriteLine(line);
                _process.StandardInput.Flush();
            }

            public int? WaitForExit(int timeoutMs)
            {
                // Null if the program is still running after the wait.
                return _process.WaitForExit(timeoutMs) ? _process.ExitCode : (int?)null;
            }

            public void Dispose()
            {
                try
                {
                    // The catch covers a program that exits between this check and Kill.
                    if (!_process.HasExited)
                    {
                        _process.Kill();
                        _process.WaitForExit(10000);
                    }
                }
                catch (InvalidOperationException)
                {
                }
                _process.Dispose();
            }
        }

        /// <summary>
        /// The JSON that a reply carries in its Body/Data section (PlayerMessage keeps it only in the raw text).
        /// </summary>
        public static JObject ReplyBody(PlayerMessage reply)
        {
            // Missing Body or Data elements throw a NullReferenceException here.
            XElement data = XDocument.Parse(reply.RawRequest).Root.Element("Body").Element("Data");
            return JObject.Parse(data.Value);
        }
    }
}
