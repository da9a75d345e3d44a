/*
 * Stand-in for a partner program that an installer config names with RunAfterInstall (for example
 * a game's first-run setup). It leaves a marker so a run can be seen from outside: it writes
 * "ran.txt" into its own folder with the time and its arguments, then exits with code 0.
 */
using System;
using System.IO;
using System.Reflection;

namespace SampleGame
{
    static class Program
    {
        static int Main(string[] args)
        {
            // The folder is taken from the program's own path rather than the application base,
            // which keeps it right when the program was started by a path written with backslashes.
            string folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string marker = Path.Combine(folder, "ran.txt");
            File.WriteAllText(marker, string.Format("SampleGame ran at {0:o}{1}Arguments: {2}{1}",
                DateTime.UtcNow, Environment.NewLine, string.Join(" ", args)));
            Console.WriteLine("SampleGame wrote " + marker);
            return 0;
        }
    }
}
