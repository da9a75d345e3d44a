using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// The game player (Player/TelvovoPlayer.cs over Player/PlayerCOMInterface.cs), built in a
    /// launcher process of its own, as CoreListenerTests explains, on the COM stand-in.
    /// </summary>
    public class CorePlayerTests
    {
        const string PlayerHost = @"
using System;
using Telvovo.Core;
using Telvovo.Core.Player;

class PlayerHost
{
    static void Main(string[] args)
    {
        var player = new TelvovoPlayer(new Partner(args[0], args[1], Partner.InitSource.CommandLine, false));
        Console.WriteLine(player.Initialized);
    }
}";

        /// <summary>
        /// A launcher that never disposes its player still ends when its Main returns; one whose native
        /// player cannot be created (not registered: the stand-in is left out) goes on, with a player
        /// that reports itself not initialized.
        /// </summary>
        [Fact]
        public void PlayerReportsWhetherItsNativePlayerWasMadeAndDoesNotHoldItsProcessOpen()
        {
            string dir = TestSupport.NewTempDirectory();
            try
            {
                string exe = TestSupport.CompileProgram(dir, "PlayerHost", PlayerHost);
                var environment = new Dictionary<string, string> { { "MONO_PATH", Path.GetDirectoryName(typeof(Telvovo.Core.Partner).Assembly.Location) } };
                string output;

                Assert.True(0 == Processes.RunMono(exe, "coretests core-tests.example", dir, environment, TimeSpan.FromSeconds(60), out output), output);
                Assert.Equal("True", output.Trim());

                environment["STANDIN_DLL"] = "";
                Assert.True(0 == Processes.RunMono(exe, "coretests core-tests.example", dir, environment, TimeSpan.FromSeconds(60), out output), output);
                Assert.Equal("False", output.Trim());
            }
            finally
            {
                TestSupport.DeleteDirectory(dir);
            }
        }
    }
}
