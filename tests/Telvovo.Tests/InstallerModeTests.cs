/*
 * Compiles one probe program into a fresh temp folder and runs it three times under mono, each
 * time with a different command line, comparing the installer type name it prints; the folder is
 * deleted whatever the outcome.
 */
using System.IO;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// BaseInstaller.GetInstaller takes the installer's mode from the process's command line, so each
    /// mode is asked for by a small program started with that command line.
    /// </summary>
    public class InstallerModeTests
    {
        [Fact]
        public void GetInstaller_ChoosesSilentUninstallOrProtocolFromTheCommandLine()
        {
            string dir = TestSupport.NewTempDirectory();
            try
            {
                // CompileProgram already adds Telvovo.Core and CylaRix, so only the installer
                // assembly and WinForms are named here.
                string exe = TestSupport.CompileProgram(dir, "ModeProbe",
                    "class ModeProbe { static void Main() { System.Console.WriteLine(Telvovo.Installer.BaseInstaller.GetInstaller().GetType().Name); } }",
                    typeof(Telvovo.Installer.BaseInstaller).Assembly.Location, "System.Windows.Forms.dll");

                Assert.Equal("SilentInstaller", Mode(exe, "-silent -partner demo -host games.demo.example"));
                Assert.Equal("Uninstaller", Mode(exe, "-uninstall -partner demo -host games.demo.example"));
                // With neither -silent nor -uninstall, the protocol installer is the one expected.
                Assert.Equal("ProtocolInstaller", Mode(exe, "-partner demo -host games.demo.example"));
            }
            finally
            {
                TestSupport.DeleteDirectory(dir);
            }
        }

        static string Mode(string exe, string arguments)
        {
            using (var program = new TestSupport.MonoProgram(exe, arguments))
            {
                // Null if no line comes within 30 s, which fails the Assert.Equal above.
                string line = program.NextLine(30000);
                // The exit code is not checked; Dispose kills the probe if it is still running.
                program.WaitForExit(10000);
                return line;
            }
        }
    }
}
