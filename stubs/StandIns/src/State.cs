/*
 * Part of the stand-ins for outside COM servers (see Server.cs): where their state files live and
 * how they are read and written. The directory is named by STANDIN_STATE, or is "telvovo-standins"
 * in the temp folder, and is created when first used. A state file holds one entry per line, so it
 * can be read by eye or by a test from another process.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace StandIn
{
    static class State
    {
        public static string FilePath(string name)
        {
            string dir = Environment.GetEnvironmentVariable("STANDIN_STATE");
            if (String.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Path.GetTempPath(), "telvovo-standins");
            }
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        public static List<string> ReadLines(string name)
        {
            string path = FilePath(name);
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        public static void WriteLines(string name, IEnumerable<string> lines)
        {
            File.WriteAllLines(FilePath(name), lines);
        }
    }
}
