/*
 * Tests Helper.IsValidExe against one good exe and several bad files, and tests that SystemChecker
 * clears only the flag of each requirement the machine misses. The bad files are built in a
 * temporary directory that the finally block deletes.
 */
using System;
using System.IO;
using Telvovo.Core;
using Telvovo.Core.ClientGameService;
using Telvovo.Core.Diagnostics;
using Telvovo.Utils;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// The checks that the install rests on: the PE check before an installer or a RunAfterInstall file is started
    /// (Telvovo/Utils/Helper.cs, Win32.cs) and the system check for a game (Diagnostics/SystemChecker.cs).
    /// </summary>
    public class CoreChecksTests
    {
        [Fact]
        public void OnlyAStartableExeIsAValidExe()
        {
            // The installer assembly is a real startable exe, so it serves as the one valid case
            // and as the base for the patched copy.
            string exe = typeof(Telvovo.Installer.BaseInstaller).Assembly.Location;
            string dir = TestSupport.NewTempDirectory();
            try
            {
                string text = Path.Combine(dir, "readme.exe");
                // Plain text with no MZ signature.
                File.WriteAllText(text, new string('x', 200));
                string truncated = Path.Combine(dir, "truncated.exe");
                // Has the MZ signature but ends before any header can be read.
                File.WriteAllText(truncated, "MZ");

                // The same exe with a subsystem Windows does not start (10: EFI application).
                byte[] bytes = File.ReadAllBytes(exe);
                // e_lfanew at 0x3C points to the PE signature; skipping its 4 bytes and the
                // 20-byte COFF header reaches the optional header, where Subsystem sits at offset
                // 68.
                int subsystemOffset = BitConverter.ToInt32(bytes, 0x3C) + 4 + 20 + 68;
                // Subsystem is a two-byte field, so both bytes are written.
                bytes[subsystemOffset] = 10;
                bytes[subsystemOffset + 1] = 0;
                string efi = Path.Combine(dir, "efi.exe");
                File.WriteAllBytes(efi, bytes);

                Assert.True(Helper.IsValidExe(exe));
                Assert.False(Helper.IsValidExe(typeof(Partner).Assembly.Location));   // a DLL
                Assert.False(Helper.IsValidExe(text));
                Assert.False(Helper.IsValidExe(truncated));
                Assert.False(Helper.IsValidExe(efi));
                Assert.False(Helper.IsValidExe(Path.Combine(dir, "missing.exe")));
            }
            finally
            {
                TestSupport.DeleteDirectory(dir);
            }
        }

        [Fact]
        public void SystemCheckClearsTheFlagsOfWhatTheMachineLacks()
        {
            // The temp folder lies on a real drive, so disk space can be measured there.
            string installPath = Path.GetTempPath();

            SystemCheckResults fits = SystemChecker.CheckSystemForInstall(new Game { MinRAM = 1, MinDiskFree = 1 }, installPath);
            Assert.Equal(new[] { true, true, true }, new[] { fits.SystemCheckPassed, fits.RamPassed, fits.DiskSpacePassed });

            // No machine reaches int.MaxValue, so only RamPassed fails, and SystemCheckPassed
            // follows it to false.
            SystemCheckResults noRam = SystemChecker.CheckSystemForPlay(new Game { MinRAM = int.MaxValue, MinDiskFree = 1 }, installPath);
            Assert.Equal(new[] { false, false, true }, new[] { noRam.SystemCheckPassed, noRam.RamPassed, noRam.DiskSpacePassed });

            SystemCheckResults noDisk = SystemChecker.CheckSystemForInstall(new Game { MinRAM = 1, MinDiskFree = int.MaxValue }, installPath);
            Assert.Equal(new[] { false, true, false }, new[] { noDisk.SystemCheckPassed, noDisk.RamPassed, noDisk.DiskSpacePassed });

            // A path on no drive cannot be checked.
            Assert.Throws<InvalidOperationException>(() => SystemChecker.CheckSystemForInstall(new Game { MinRAM = 1, MinDiskFree = 1 }, "Games"));
        }
    }
}
