/*
 * The Win32 file-mapping calls that the cache map's MemoryMappedFile wrapper makes, and the page
 * protections a mapping can be created with. The library is named "kernel32" rather than
 * "kernel32.dll": Windows loads kernel32.dll for it, and Mono's global dllmap, which takes over the
 * name "kernel32.dll", leaves it alone, so a libkernel32.so can stand in for it on Linux. The view's
 * desired access is passed as the MemoryMappedFileAccess the wrapper holds.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Telvovo.Core.Downloads.CacheMap
{
    /// <summary>
    /// The PAGE_* values that CreateFileMapping takes as flProtect.
    /// </summary>
    public enum MemoryMappedFileProtection : uint
    {
        PageReadOnly = 0x02,
        PageReadWrite = 0x04,
        PageWriteCopy = 0x08,
        PageExecuteRead = 0x20,
        PageExecuteReadWrite = 0x40
    }

    static class Kernel32
    {
        /// <summary>
        /// Maximum sizes of zero make the mapping as large as the file. Returns IntPtr.Zero on
        /// failure.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, MemoryMappedFileProtection flProtect,
                                                      uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        /// <summary>
        /// A length of zero maps from the offset to the end of the mapping. Returns the view's base
        /// address, or IntPtr.Zero on failure.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, MemoryMappedFileAccess dwDesiredAccess,
                                                  uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
