using System;
using System.IO;
using System.Linq;
using System.Threading;
using Telvovo.Core.Downloads;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// The downloader under the install: a file is fetched in 512 KiB ranges, an interrupted
    /// download resumes from its cache map, and a failed download is reported. It is called the way
    /// InstallerManager calls it: DownloadIfNewer (or DownloadPartialFile, which it queues), then Start.
    /// </summary>
    [Collection(InstallerCollection.Name)]
    public class InstallerDownloadTests
    {
        const int Chunk = FileDownloader.MAX_CHUNK_SIZE;

        /// <summary>Starts the downloader and waits for its completion or error event.</summary>
        static string RunToEnd(FileDownloader downloader, int seconds)
        {
            string outcome = null;
            var done = new ManualResetEvent(false);
            downloader.OnDownloaderComplete += (s, e) => { outcome = outcome ?? "complete"; done.Set(); };
            downloader.OnDownloadError += (s, e) => { outcome = outcome ?? "error: " + e.Message; done.Set(); };
            downloader.Start(false);
            done.WaitOne(TimeSpan.FromSeconds(seconds));
            downloader.Stop();
            return outcome ?? "no event within " + seconds + " s";
        }

        /// <summary>
        /// A download stopped after chunks 0 and 2 leaves the file at full length with those chunks'
        /// bytes in place and its cache map (one flag byte a chunk, beside the file) marking them.
        /// </summary>
        [Fact]
        public void InterruptedDownload_ResumesFromItsCacheMap_FetchingOnlyTheMissingChunks()
        {
            using (var install = new InProcessInstall())
            {
                byte[] served = File.ReadAllBytes(install.ServedFile("DemoData.bin"));
                Assert.Equal(4, (served.Length + Chunk - 1) / Chunk);
                string dest = Path.Combine(install.Temp.Sub("Demo"), "DemoData.bin");
                var partial = new byte[served.Length];
                Array.Copy(served, 0, partial, 0, Chunk);
                Array.Copy(served, 2 * Chunk, partial, 2 * Chunk, Chunk);
                File.WriteAllBytes(dest, partial);
                File.WriteAllBytes(Path.ChangeExtension(dest, ".map"), new byte[] { 1, 0, 1, 0 });
                int mark = install.Server.Log.Count;

                var downloader = new FileDownloader();
                downloader.DownloadPartialFile(install.FileUrl("DemoData.bin"), dest, 0, served.Length,
                    File.GetLastWriteTimeUtc(install.ServedFile("DemoData.bin")).ToFileTimeUtc(), null, null);
                string outcome = RunToEnd(downloader, 30);

                // The server's log lines arrive through its output a moment after its answers.
                Wait.Until(() => install.Server.RequestsSince(mark).Count(r => r.StartsWith("GET")) >= 2, TimeSpan.FromSeconds(10));
                var gets = install.Server.RequestsSince(mark).Where(r => r.StartsWith("GET")).ToList();
                Assert.Equal("complete", outcome);
                Assert.Equal(new[] { "bytes=524288-1048575", "bytes=1572864-1799999" },
                    gets.Select(r => r.Substring(r.IndexOf('[') + 1, r.IndexOf(']') - r.IndexOf('[') - 1)).OrderBy(r => r.Length).ThenBy(r => r));
                Assert.True(served.SequenceEqual(File.ReadAllBytes(dest)), "the resumed file differs from the served one");
                Assert.False(File.Exists(Path.ChangeExtension(dest, ".map")));
            }
        }

        /// <summary>
        /// The file is there when the downloader asks for its size and gone when the chunks are
        /// fetched, so every ranged request fails.
        /// </summary>
        [Fact]
        public void FailedDownload_RaisesTheDownloadErrorEvent()
        {
            using (var install = new InProcessInstall())
            {
                string dest = Path.Combine(install.Temp.Sub("Demo"), "DemoData.bin");
                var downloader = new FileDownloader();
                Assert.True(downloader.DownloadIfNewer(install.FileUrl("DemoData.bin"), dest, null));
                File.Delete(install.ServedFile("DemoData.bin"));
                int mark = install.Server.Log.Count;

                // Each chunk is tried three times; that takes well under a second here.
                string outcome = RunToEnd(downloader, 10);

                Wait.Until(() => install.Server.RequestsSince(mark).Any(r => r.Contains("-> 404")), TimeSpan.FromSeconds(10));
                Assert.Contains(install.Server.RequestsSince(mark), r => r.StartsWith("GET /files/DemoData.bin") && r.Contains("-> 404"));
                Assert.StartsWith("error", outcome);
            }
        }

        /// <summary>
        /// The file shrinks into its last chunk after its size was taken, so that chunk's range comes
        /// back short: the chunk is not marked as cached, the error is raised after its retries, and
        /// Start(true), as the installer config download calls it, returns.
        /// </summary>
        [Fact]
        public void ChunkThatComesBackShort_IsNotCachedAndTheErrorEndsTheWaitOfStart()
        {
            using (var install = new InProcessInstall())
            {
                string dest = Path.Combine(install.Temp.Sub("Demo"), "DemoData.bin");
                var downloader = new FileDownloader();
                Assert.True(downloader.DownloadIfNewer(install.FileUrl("DemoData.bin"), dest, null));
                byte[] served = File.ReadAllBytes(install.ServedFile("DemoData.bin"));
                File.WriteAllBytes(install.ServedFile("DemoData.bin"), served.Take(3 * Chunk + 1000).ToArray());
                string error = null;
                downloader.OnDownloadError += (s, e) => error = e.Message;

                var start = new Thread(() => downloader.Start(true)) { IsBackground = true };
                start.Start();

                Assert.True(start.Join(TimeSpan.FromSeconds(30)), "Start(true) did not return");
                Assert.True(Wait.Until(() => error != null, TimeSpan.FromSeconds(10)), "no download error");
                Assert.Equal(0, File.ReadAllBytes(Path.ChangeExtension(dest, ".map"))[3]);
            }
        }

        [Fact]
        public void PausedDownloader_FetchesNothingUntilResumed()
        {
            using (var install = new InProcessInstall())
            {
                string dest = Path.Combine(install.Temp.Sub("Demo"), "DemoData.bin");
                var downloader = new FileDownloader();
                downloader.Pause();
                Assert.True(downloader.DownloadIfNewer(install.FileUrl("DemoData.bin"), dest, null));
                int mark = install.Server.Log.Count;
                var done = new ManualResetEvent(false);
                downloader.OnDownloaderComplete += (s, e) => done.Set();

                downloader.Start(false);
                Assert.False(done.WaitOne(TimeSpan.FromSeconds(2)), "downloaded while paused");
                Assert.DoesNotContain(install.Server.RequestsSince(mark), r => r.StartsWith("GET"));

                downloader.Resume();
                Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)), "no completion after Resume");
                downloader.Stop();
                Assert.True(File.ReadAllBytes(install.ServedFile("DemoData.bin")).SequenceEqual(File.ReadAllBytes(dest)));
            }
        }
    }
}
