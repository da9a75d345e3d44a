using System;
using System.IO;
using System.Linq;
using System.Threading;
using Telvovo.Core.Downloads;
using Telvovo.Core.Downloads.CacheMap;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// The writer that a download's chunks go through (Downloads/FileWriter.cs): the download threads
    /// hand it chunks as soon as it exists, and the downloader completes or terminates it.
    /// </summary>
    public class CoreFileWriterTests
    {
        const int ChunkSize = 4096, Chunks = 16;

        static FileWriter NewWriter(string dir, int i)
        {
            var map = new CacheMapManager(Path.Combine(dir, i + ".map"), ChunkSize * Chunks);
            return new FileWriter(Path.Combine(dir, i + ".bin"), ChunkSize * Chunks, map.GetCacheMapAccessor(), true);
        }

        /// <summary>
        /// Chunks handed over right after the writer is made, then CompleteFile at once: every chunk is
        /// on disk when CompleteFile returns.
        /// </summary>
        [Fact]
        public void ChunksHandedOverAtOnceAreAllOnDiskWhenCompleteFileReturns()
        {
            string dir = TestSupport.NewTempDirectory();
            try
            {
                byte[] expected = Enumerable.Range(0, ChunkSize * Chunks).Select(b => (byte)(b % 251 + 1)).ToArray();
                for (int i = 0; i < 20; i++)
                {
                    FileWriter writer = NewWriter(dir, i);
                    for (int c = 0; c < Chunks; c++)
                        writer.Write(c * ChunkSize, expected.Skip(c * ChunkSize).Take(ChunkSize).ToArray(), ChunkSize);
                    writer.CompleteFile(DateTime.UtcNow.ToFileTimeUtc());

                    Assert.True(expected.SequenceEqual(File.ReadAllBytes(Path.Combine(dir, i + ".bin"))), "chunks missing in file " + i);
                    Assert.False(File.Exists(Path.Combine(dir, i + ".map")));
                }
            }
            finally
            {
                TestSupport.DeleteDirectory(dir);
            }
        }

        /// <summary>A writer terminated right after it is made (a download stopped at once) ends.</summary>
        [Fact]
        public void WriterTerminatedRightAfterItIsMadeEnds()
        {
            string dir = TestSupport.NewTempDirectory();
            try
            {
                var stopping = new Thread(() =>
                {
                    for (int i = 0; i < 20; i++)
                        NewWriter(dir, i).Terminate();
                }) { IsBackground = true };
                stopping.Start();
                Assert.True(stopping.Join(TimeSpan.FromSeconds(20)), "Terminate did not return");
            }
            finally
            {
                TestSupport.DeleteDirectory(dir);
            }
        }
    }
}
