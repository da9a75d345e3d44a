using System.IO;
using System.Threading;
using Telvovo.Core.Downloads.CacheMap;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// The cache map that lets an interrupted download resume (Downloads/CacheMap/CacheMapManager.cs), on the
    /// kernel32 file-mapping stand-in.
    /// </summary>
    public class CoreCacheMapTests
    {
        [Fact]
        public void CachedBlocksSurviveReopeningUnlessTheSizeChanged()
        {
            string dir = TestSupport.NewTempDirectory();
            string map = Path.Combine(dir, "maps", "Game.bin.map");
            try
            {
                // 10000 bytes in 4096-byte blocks: three blocks, a three-byte map.
                using (var manager = new CacheMapManager(map, 10000))
                {
                    CacheMapAccessor blocks = manager.GetCacheMapAccessor();
                    Assert.False(blocks.IsCached(0, 10000));
                    blocks.SetCached(4000, 200);                 // bytes 4000..4199: blocks 0 and 1
                    Assert.True(blocks.IsCached(0, 8192));
                    Assert.False(blocks.IsCached(8000, 300));    // reaches into block 2
                }
                Assert.Equal(3, new FileInfo(map).Length);

                using (var resumed = new CacheMapManager(map, 10000))
                {
                    Assert.True(resumed.GetCacheMapAccessor().IsCached(0, 8192));
                }

                // Made for another size: its flags are discarded.
                using (var resized = new CacheMapManager(map, 20000))
                {
                    Assert.False(resized.GetCacheMapAccessor().IsCached(0, 1));
                    Assert.Equal(CacheFlag.NotCached, resized[1]);
                }
                Assert.Equal(5, new FileInfo(map).Length);
            }
            finally
            {
                TestSupport.DeleteDirectory(dir);
            }
        }

        /// <summary>
        /// A download thread may still mark its chunk while the file's writer completes and closes the
        /// map; the mark must then fail, not write into the unmapped view and end the process.
        /// </summary>
        [Fact]
        public void MarkingBlocksWhileTheMapIsClosedDoesNotFault()
        {
            string dir = TestSupport.NewTempDirectory();
            try
            {
                for (int i = 0; i < 200; i++)
                {
                    var manager = new CacheMapManager(Path.Combine(dir, "Game.map"), 40960);
                    CacheMapAccessor blocks = manager.GetCacheMapAccessor();
                    bool closed = false;
                    var marker = new Thread(() => { while (!closed) blocks.SetCached(0, 40960); });
                    marker.Start();
                    Thread.Sleep(1);
                    manager.Dispose();
                    closed = true;
                    marker.Join();
                    Assert.False(blocks.IsCached(0, 1));
                }
            }
            finally
            {
                TestSupport.DeleteDirectory(dir);
            }
        }
    }
}
