/*
 * Keeps a one-byte-per-block record of which parts of a download are present, in a file mapped
 * into memory, so flags written during a download persist across runs. CacheMapManager sizes and
 * opens the file, maps it through the local MemoryMappedFile wrapper over Win32 file mapping, and
 * reads or writes flags through a single view. CacheMapAccessor narrows that map to the blocks of
 * one source range and turns byte offsets into block indices. MemoryMappedFile owns the mapping
 * handle and every view it creates, and MemoryMappedViewAccessor copies bytes to and from the
 * mapped address one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using Telvovo.Core.Diagnostics;

namespace Telvovo.Core.Downloads.CacheMap
{
    public class CacheMapManager:IDisposable
    {
        public const int DEFAULT_CACHEMAP_BLOCKSIZE = 4096;

        MemoryMappedFile _memoryMap;
        MemoryMappedViewAccessor _view;
        string _fileName;
        int _totalBlocks;
        int _blockSize;
        FileStream _mapStream;

        public string FileName
        {
            get { return _fileName; }
            private set { _fileName = value; }
        }
        public int BlockSize
        {
            get { return _blockSize; }
            private set { _blockSize = value; }
        }

        /// <summary>
        /// Each block has one flag byte, so the block number is also the byte offset into the view,
        /// and it must be below the block count.
        /// </summary>
        public CacheFlag this[int block]
        {
            get
            {
                byte[] data = null;
                _view.Read(block, 1, out data);
                return (CacheFlag)(data[0]);
            }
            set
            {
                byte[] data = new byte[1] { (byte)(value) };
                _view.Write(block, data);
            }
        }

        public CacheMapManager(string fileName, long totalSize, Int32 blockSize)
        {
            _mapStream = null;
            try
            {
                _blockSize = blockSize;
                // Ceiling division gives a partial last block its own flag, so 10000 bytes with
                // 4096-byte blocks gives (10000 + 4095) / 4096 = 3 blocks and a 3-byte map file.
                _totalBlocks = (Int32)((totalSize + (blockSize - 1)) / blockSize);

                FileInfo fi = new FileInfo(fileName);
                if (fi.Exists)
                {
                    // A map whose length doesn't match this block count was made for a different
                    // size or block size, so it is deleted and its flags are discarded.
                    if (fi.Length != _totalBlocks)
                    {
                        File.Delete(fileName);
                    }
                }
                else
                {
                    //check directory
                    string dir = Path.GetDirectoryName(fileName);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }

                _mapStream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                if (_mapStream != null)
                {
                    FileName = fileName;
                    // The length is set before the mapping is created because the mapping takes
                    // its extent from the file, and bytes added by extending the file read as
                    // zero. The mapping has no name: a name is global, so maps of the same name in
                    // other folders would share one mapping.
                    _mapStream.SetLength(_totalBlocks);
                    _memoryMap = MemoryMappedFile.CreateFromFile(_mapStream, null,
                                                                    _totalBlocks, MemoryMappedFileAccess.ReadWrite);
                    _view = _memoryMap.CreateViewAccessor();
                }
            }
            catch(Exception ex)
            {
                // Any failure is logged and swallowed. The object is still constructed but has no
                // map or view, so flag reads and writes through it will throw.
                LoggingController.LogError(ex, "");
                if (_mapStream != null)
                {
                    _mapStream.Close();
                    _mapStream = null;
                }
                _memoryMap = null;
            }
        }

        public CacheMapManager(string fileName, long totalSize):this(fileName, totalSize, DEFAULT_CACHEMAP_BLOCKSIZE)
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            if(_memoryMap != null)
            {
                _memoryMap.Dispose();
            }
            if(_mapStream != null)
            {
                _mapStream.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~CacheMapManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// Writes numBlocks copies of the flag in one call, so startBlock 10 and numBlocks 3 set
        /// blocks 10, 11 and 12. These indices are absolute, not relative to any accessor.
        /// </summary>
        public void SetRange(int startBlock, int numBlocks, CacheFlag flag)
        {
            byte[] data = new byte[numBlocks];

            for (int i = 0; i < numBlocks; i++)
            {
                data[i] = (byte)flag;
            }
            _view.Write(startBlock, data);
        }

        public CacheMapAccessor GetCacheMapAccessor()
        {
            return (new CacheMapAccessor(this, 0, _totalBlocks));
        }

        /// <summary>
        /// Converts a byte range of the source into the blocks that cover it, so offset 8192 and
        /// size 5000 give start block 2 and (5000 + 4095) / 4096 = 2 blocks. The start is rounded
        /// down, and the count is rounded up from the size alone, not from where the range starts.
        /// </summary>
        public CacheMapAccessor GetCacheMapAccessor(long sourceOffset, long sourceSize)
        {
            Int32 startBlock = (Int32)(sourceOffset / _blockSize);
            Int32 numBlocks = (Int32)((sourceSize + (_blockSize - 1)) / _blockSize);
            return (new CacheMapAccessor(this, startBlock, numBlocks));
        }
    }

    /// <summary>
    /// A window onto a parent manager's flags. Indices and offsets given to it are relative to its
    /// start block, and every read or write goes straight through to the shared mapped file.
    /// </summary>
    public class CacheMapAccessor
    {
        int _startBlock;
        int _numBlocks;

        CacheMapManager _parentCacheMap;
        public string CacheMapFileName { get { return (_parentCacheMap.FileName); } }

        public CacheMapAccessor(CacheMapManager parent, int startBlock, int numBlocks)
        {
            _startBlock = startBlock;
            _numBlocks = numBlocks;
            _parentCacheMap = parent;
        }

        public CacheFlag this[int block]
        {
            get
            {
                return (_parentCacheMap[_startBlock + block]);
            }
            set
            {
                _parentCacheMap[_startBlock + block] = value;
            }
        }

        private Int32 GetBlockIndex(long offset)
        {
            return (Int32)(offset / _parentCacheMap.BlockSize);
        }

        /// <summary>
        /// Converts the byte range to first and last block indices relative to this accessor. With
        /// 4096-byte blocks, offset 4000 and length 200 cover bytes 4000 to 4199, which are blocks
        /// 0 and 1. The range counts as cached only if none of those blocks is NotCached, so any
        /// other flag value counts as present.
        /// </summary>
        public bool IsCached(long startOffset, long length)
        {
            Int32 startIndex = GetBlockIndex(startOffset);
            Int32 endIndex = GetBlockIndex(startOffset + length - 1);
            for(Int32 i=startIndex;i<= endIndex;i++)
            {
                if(this[i] == CacheFlag.NotCached)
                {
                    return (false);
                }
            }
            return (true);
        }

        /// <summary>
        /// Marks every block the byte range touches, including a partly covered first or last
        /// block, so a later IsCached over the same range returns true.
        /// </summary>
        public void SetCached(long startOffset, long length)
        {
            Int32 startIndex = GetBlockIndex(startOffset);
            Int32 endIndex = GetBlockIndex(startOffset + length - 1);
            for (Int32 i = startIndex; i <= endIndex; i++)
            {
                this[i] = CacheFlag.Cached;
            }
        }

        /// <summary>
        /// Disposes the whole parent manager, not just this window, so every other accessor on the
        /// same map stops working too.
        /// </summary>
        public void Close()
        {
            _parentCacheMap.Dispose();
        }
    }




    class MemoryMappedFile : IDisposable
    {
        IntPtr _mapHandle = IntPtr.Zero;
        IntPtr _fileHandle = IntPtr.Zero;
        string _name = String.Empty;
        long _mapSize = 0;
        MemoryMappedFileAccess _viewAccess = MemoryMappedFileAccess.Read;
        List<MemoryMappedViewAccessor> _views = new List<MemoryMappedViewAccessor>();

        internal IntPtr MapHandle { get { return (_mapHandle); } }
        public MemoryMappedFileAccess ViewAccess 
        { 
            get
            {
                return (_viewAccess);
            }
            set
            {
                _viewAccess = value;
            }
        }

        public static MemoryMappedFile CreateFromFile(FileStream fs, string name, long size, MemoryMappedFileAccess access)
        {
            return(new MemoryMappedFile(fs, name, size, access, MemoryMappedFileProtection.PageReadWrite));
        }

        public static MemoryMappedFile CreateFromFile(FileStream fs, string name, long size, MemoryMappedFileAccess access, MemoryMappedFileProtection protection)
        {
            return (new MemoryMappedFile(fs, name, size, access, protection));
        }

        protected MemoryMappedFile()
        {
            throw new InvalidOperationException("MemoryMappedFile.Constructor: Do not use default constructor");
        }

        protected MemoryMappedFile(FileStream fs, string name, long size, MemoryMappedFileAccess access, MemoryMappedFileProtection protection)
        {
            _fileHandle = fs.Handle;
            _name = name;
            _mapSize = size;
            _viewAccess = access;
            // Sizes of zero make the mapping as large as the file is at this moment, so the file
            // must already have its final length. The mapping is created under the given name, or
            // unnamed when it is null.
            _mapHandle = Kernel32.CreateFileMapping(fs.Handle, IntPtr.Zero, protection, 0, 0, name);
        }

        protected virtual void Dispose(bool disposing)
        {
            foreach(MemoryMappedViewAccessor view in _views)
            {
                view.Dispose();
            }

            // Only the mapping handle is closed here: the file handle belongs to the FileStream,
            // which closes it.
            if(_mapHandle != IntPtr.Zero)
            {
                Kernel32.CloseHandle(_mapHandle);
                _mapHandle = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~MemoryMappedFile()
        {
            Dispose(false);
        }

        public MemoryMappedViewAccessor CreateViewAccessor()
        {
            return (CreateViewAccessor(0, 0));
        }

        /// <summary>
        /// Offsets are converted to unsigned, so a negative value throws. A length of zero, as the
        /// parameterless overload passes, maps through to the end of the mapping.
        /// </summary>
        public MemoryMappedViewAccessor CreateViewAccessor(int startOffset, int length)
        {
            MemoryMappedViewAccessor view = new MemoryMappedViewAccessor(this, Convert.ToUInt32(startOffset), Convert.ToUInt32(length));
            _views.Add(view);
            return (view);
        }
    }

    class MemoryMappedViewAccessor:IDisposable
    {
        MemoryMappedFile _owner;

        uint _start;
        uint _length;
        IntPtr _baseAddress = IntPtr.Zero;
        string _lastError = String.Empty;

        internal MemoryMappedViewAccessor(MemoryMappedFile owner, uint start, uint length)
        {
            _owner = owner;
            _start = start;
            _length = length;
            _baseAddress = Kernel32.MapViewOfFile(_owner.MapHandle, _owner.ViewAccess, 0, start, length);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (this)
            {
                if (_baseAddress != IntPtr.Zero)
                {
                    Kernel32.UnmapViewOfFile(_baseAddress);
                    _baseAddress = IntPtr.Zero;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~MemoryMappedViewAccessor()
        {
            Dispose(false);
        }

        /// <summary>
        /// Copies bytes one at a time to the view's base address plus startOffset. An exception
        /// stops the copy, is kept as text and gives false, and the bytes written before it stay
        /// written. A view that failed to map or is already unmapped has no address, which also
        /// gives false; the lock keeps Dispose from unmapping the view during a copy.
        /// </summary>
        public bool Write(int startOffset, byte[] data)
        {
            bool ret = true;
            lock (this)
            try
            {
                if (_baseAddress == IntPtr.Zero)
                    throw new InvalidOperationException("View not mapped");
                Int64 address = _baseAddress.ToInt64() + startOffset;
                for (int i = 0; i < data.Length; i++)
                {
                    System.Runtime.InteropServices.Marshal.WriteByte(new IntPtr(address + i), data[i]);
                }
            }
            catch (Exception ex)
            {
                _lastError = ex.ToString();
                ret = false;
            }

            return (ret);
        }

        /// <summary>
        /// The buffer is allocated before any read, so on failure, as with an unmapped view, the
        /// caller still gets a full-length array whose bytes from the failing one onward stay zero.
        /// </summary>
        public bool Read(int startOffset, int length, out byte[] data)
        {
            bool ret = true;
            data = new byte[length];
            lock (this)
            try
            {
                if (_baseAddress == IntPtr.Zero)
                    throw new InvalidOperationException("View not mapped");
                Int64 address = _baseAddress.ToInt64() + startOffset;
                for (int i = 0; i < length; i++)
                {
                    data[i] = System.Runtime.InteropServices.Marshal.ReadByte(new IntPtr(address + i));
                }
            }
            catch (Exception ex)
            {
                _lastError = ex.ToString();
                ret = false;
            }

            return (ret);
        }
    }
}
