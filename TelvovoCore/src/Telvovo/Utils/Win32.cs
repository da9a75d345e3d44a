/*
 * Win32 declarations for Helper: MoveFileEx with its flags, and the PE image headers with readers
 * that take them from an open file, so an executable can be checked before it is run. The readers
 * seek the stream themselves and throw InvalidOperationException when the file is too short or
 * points outside itself. The library is named "kernel32" rather than "kernel32.dll" for the reason
 * given in Downloads/CacheMap/Kernel32.cs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Telvovo.Utils
{
    public class Win32
    {
        /// <summary>
        /// Bit flags that are OR-ed together, e.g. MOVEFILE_REPLACE_EXISTING |
        /// MOVEFILE_WRITE_THROUGH gives 0x09.
        /// </summary>
        [Flags]
        public enum MoveFileFlags : uint
        {
            MOVEFILE_REPLACE_EXISTING = 0x01,
            MOVEFILE_COPY_ALLOWED = 0x02,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x04,
            MOVEFILE_WRITE_THROUGH = 0x08
        }

        /// <summary>
        /// A null new name with MOVEFILE_DELAY_UNTIL_REBOOT deletes the file at the next restart.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        public const ushort IMAGE_DOS_SIGNATURE = 0x5A4D;      // MZ
        public const uint IMAGE_NT_SIGNATURE = 0x00004550;     // PE\0\0
        /// <summary>
        /// A bit in IMAGE_FILE_HEADER.Characteristics, not a whole value.
        /// </summary>
        public const ushort IMAGE_FILE_DLL = 0x2000;
        /// <summary>
        /// The machine values that IMAGE_FILE_HEADER.Machine can be compared with.
        /// </summary>
        public const ushort IMAGE_FILE_MACHINE_I386 = 0x014c;
        public const ushort IMAGE_FILE_MACHINE_IA64 = 0x0200;
        public const ushort IMAGE_FILE_MACHINE_AMD64 = 0x8664;
        /// <summary>
        /// OptionalHeader.Magic must equal one of these two: IsValidExe32 and IsValidExe64 each
        /// accept only their own.
        /// </summary>
        public const ushort IMAGE_NT_OPTIONAL_HDR32_MAGIC = 0x10b;
        public const ushort IMAGE_NT_OPTIONAL_HDR64_MAGIC = 0x20b;
        /// <summary>
        /// The only two subsystems that IsStartable accepts.
        /// </summary>
        public const ushort IMAGE_SUBSYSTEM_WINDOWS_GUI = 2;
        public const ushort IMAGE_SUBSYSTEM_WINDOWS_CUI = 3;
        /// <summary>
        /// The index of the CLR header entry in DataDirectory.
        /// </summary>
        public const int IMAGE_DIRECTORY_ENTRY_COM_DESCRIPTOR = 14;

        /// <summary>
        /// Sequential with Pack = 1, so the marshalled layout matches the file's bytes with no
        /// padding. The fields add up to 64 bytes, and Read needs all of them, so a file shorter
        /// than 64 bytes throws.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_DOS_HEADER
        {
            public ushort e_magic;
            public ushort e_cblp;
            public ushort e_cp;
            public ushort e_crlc;
            public ushort e_cparhdr;
            public ushort e_minalloc;
            public ushort e_maxalloc;
            public ushort e_ss;
            public ushort e_sp;
            public ushort e_csum;
            public ushort e_ip;
            public ushort e_cs;
            public ushort e_lfarlc;
            public ushort e_ovno;
            /// <summary>
            /// ByValArray makes the array part of the marshalled layout, 4 ushorts inline, instead
            /// of a reference.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public ushort[] e_res;
            public ushort e_oemid;
            public ushort e_oeminfo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public ushort[] e_res2;
            /// <summary>
            /// The file offset of the NT headers. It is signed, so a negative value is caught by
            /// Read's offset check.
            /// </summary>
            public int e_lfanew;
        }

        /// <summary>
        /// 20 bytes: 2 + 2 + 4 + 4 + 4 + 2 + 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_FILE_HEADER
        {
            public ushort Machine;
            public ushort NumberOfSections;
            public uint TimeDateStamp;
            public uint PointerToSymbolTable;
            public uint NumberOfSymbols;
            public ushort SizeOfOptionalHeader;
            public ushort Characteristics;
        }

        /// <summary>
        /// 8 bytes, so the 16 entries of DataDirectory take 128 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_DATA_DIRECTORY
        {
            public uint VirtualAddress;
            public uint Size;
        }

        /// <summary>
        /// 96 bytes of fields plus 128 for DataDirectory, 224 in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_OPTIONAL_HEADER32
        {
            public ushort Magic;
            public byte MajorLinkerVersion;
            public byte MinorLinkerVersion;
            public uint SizeOfCode;
            public uint SizeOfInitializedData;
            public uint SizeOfUninitializedData;
            public uint AddressOfEntryPoint;
            public uint BaseOfCode;
            public uint BaseOfData;
            public uint ImageBase;
            public uint SectionAlignment;
            public uint FileAlignment;
            public ushort MajorOperatingSystemVersion;
            public ushort MinorOperatingSystemVersion;
            public ushort MajorImageVersion;
            public ushort MinorImageVersion;
            public ushort MajorSubsystemVersion;
            public ushort MinorSubsystemVersion;
            public uint Win32VersionValue;
            public uint SizeOfImage;
            public uint SizeOfHeaders;
            public uint CheckSum;
            public ushort Subsystem;
            public ushort DllCharacteristics;
            public uint SizeOfStackReserve;
            public uint SizeOfStackCommit;
            public uint SizeOfHeapReserve;
            public uint SizeOfHeapCommit;
            public uint LoaderFlags;
            /// <summary>
            /// The number of DataDirectory entries that the image itself declares; the marshalled
            /// array always has 16, so IsStartable checks this count before it reads an entry.
            /// </summary>
            public uint NumberOfRvaAndSizes;
            /// <summary>
            /// All 16 entries are marshalled whatever NumberOfRvaAndSizes says, so Read needs their
            /// bytes in the file even when fewer are declared.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public IMAGE_DATA_DIRECTORY[] DataDirectory;
        }

        /// <summary>
        /// Differs from the 32-bit header in having no BaseOfData and in its 64-bit image base and
        /// stack and heap sizes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_OPTIONAL_HEADER64
        {
            public ushort Magic;
            public byte MajorLinkerVersion;
            public byte MinorLinkerVersion;
            public uint SizeOfCode;
            public uint SizeOfInitializedData;
            public uint SizeOfUninitializedData;
            public uint AddressOfEntryPoint;
            public uint BaseOfCode;
            public ulong ImageBase;
            public uint SectionAlignment;
            public uint FileAlignment;
            public ushort MajorOperatingSystemVersion;
            public ushort MinorOperatingSystemVersion;
            public ushort MajorImageVersion;
            public ushort MinorImageVersion;
            public ushort MajorSubsystemVersion;
            public ushort MinorSubsystemVersion;
            public uint Win32VersionValue;
            public uint SizeOfImage;
            public uint SizeOfHeaders;
            public uint CheckSum;
            public ushort Subsystem;
            public ushort DllCharacteristics;
            /// <summary>
            /// These four ulongs and ImageBase make this header 240 bytes, 16 more than the 32-bit
            /// one.
            /// </summary>
            public ulong SizeOfStackReserve;
            public ulong SizeOfStackCommit;
            public ulong SizeOfHeapReserve;
            public ulong SizeOfHeapCommit;
            public uint LoaderFlags;
            public uint NumberOfRvaAndSizes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public IMAGE_DATA_DIRECTORY[] DataDirectory;
        }

        /// <summary>
        /// The part of the NT headers that is the same for 32-bit and 64-bit images, enough to
        /// tell which optional header follows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_NT_HEADERS_COMMON
        {
            /// <summary>
            /// 4 + 20 = 24 bytes, the same start as both full header types, so it can be read
            /// before the width is known.
            /// </summary>
            public uint Signature;
            public IMAGE_FILE_HEADER FileHeader;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_NT_HEADERS32
        {
            public uint Signature;
            public IMAGE_FILE_HEADER FileHeader;
            public IMAGE_OPTIONAL_HEADER32 OptionalHeader;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_NT_HEADERS64
        {
            public uint Signature;
            public IMAGE_FILE_HEADER FileHeader;
            public IMAGE_OPTIONAL_HEADER64 OptionalHeader;
        }

        /// <summary>
        /// Read from offset 0. Its e_lfanew is what the three NT header readers below take.
        /// </summary>
        public static IMAGE_DOS_HEADER GetDosHeader(FileStream fs)
        {
            return Read<IMAGE_DOS_HEADER>(fs, 0);
        }

        /// <summary>
        /// All three NT readers start at e_lfanew and differ only in length: 24, 248 or 264 bytes.
        /// For example, with e_lfanew = 128 in a 300-byte file, this read and GetNtHeader32 (128 +
        /// 248 = 376, which is over 300) disagree: the first succeeds and the second throws.
        /// </summary>
        public static IMAGE_NT_HEADERS_COMMON GetCommonNtHeader(FileStream fs, IMAGE_DOS_HEADER dosHeader)
        {
            return Read<IMAGE_NT_HEADERS_COMMON>(fs, dosHeader.e_lfanew);
        }

        public static IMAGE_NT_HEADERS32 GetNtHeader32(FileStream fs, IMAGE_DOS_HEADER dosHeader)
        {
            return Read<IMAGE_NT_HEADERS32>(fs, dosHeader.e_lfanew);
        }

        /// <summary>
        /// On a 32-bit image this reads 16 bytes past the end of its header, and throws if the file
        /// ends there.
        /// </summary>
        public static IMAGE_NT_HEADERS64 GetNtHeader64(FileStream fs, IMAGE_DOS_HEADER dosHeader)
        {
            return Read<IMAGE_NT_HEADERS64>(fs, dosHeader.e_lfanew);
        }

        /// <summary>
        /// A startable image has the PE32 magic, runs in the Windows GUI or console subsystem, and
        /// has an entry point, or is a .NET image, which the runtime starts through its CLR header.
        /// </summary>
        public static bool IsValidExe32(IMAGE_NT_HEADERS32 header)
        {
            // Magic lies at the same offset in both header types, so a 64-bit image read as 32-bit
            // fails here with its 0x20b instead of passing on misread fields.
            IMAGE_OPTIONAL_HEADER32 opt = header.OptionalHeader;
            return opt.Magic == IMAGE_NT_OPTIONAL_HDR32_MAGIC
                && IsStartable(opt.Subsystem, opt.AddressOfEntryPoint, opt.NumberOfRvaAndSizes, opt.DataDirectory);
        }

        /// <summary>
        /// The same rule as IsValidExe32, for the PE32+ magic.
        /// </summary>
        public static bool IsValidExe64(IMAGE_NT_HEADERS64 header)
        {
            IMAGE_OPTIONAL_HEADER64 opt = header.OptionalHeader;
            return opt.Magic == IMAGE_NT_OPTIONAL_HDR64_MAGIC
                && IsStartable(opt.Subsystem, opt.AddressOfEntryPoint, opt.NumberOfRvaAndSizes, opt.DataDirectory);
        }

        private static bool IsStartable(ushort subsystem, uint entryPoint, uint directories, IMAGE_DATA_DIRECTORY[] dataDirectory)
        {
            // Any other subsystem, such as 0, makes the image not startable, whatever its entry
            // point.
            if (subsystem != IMAGE_SUBSYSTEM_WINDOWS_GUI && subsystem != IMAGE_SUBSYSTEM_WINDOWS_CUI)
            {
                return false;
            }
            // More than 14 directories means entry 14 is declared; the array always holds 16, so
            // the index is in range either way. With 16 declared and entry 14 at a nonzero address
            // the image counts as managed.
            bool managed = directories > IMAGE_DIRECTORY_ENTRY_COM_DESCRIPTOR
                && dataDirectory[IMAGE_DIRECTORY_ENTRY_COM_DESCRIPTOR].VirtualAddress != 0;
            // For example, a GUI image with entry point 0 and only 10 directories returns false.
            return entryPoint != 0 || managed;
        }

        /// <summary>
        /// Reads the structure's bytes at the given offset and lays them over the structure.
        /// </summary>
        private static T Read<T>(FileStream fs, long offset)
        {
            int size = Marshal.SizeOf(typeof(T));
            // Computed as long, so e_lfanew plus the size cannot overflow. For example, 64 bytes
            // at offset 0 need a file of at least 64 bytes.
            if (offset < 0 || offset + size > fs.Length)
            {
                throw new InvalidOperationException(String.Format("{0} at {1} lies outside {2}", typeof(T).Name, offset, fs.Name));
            }

            byte[] data = new byte[size];
            // Each read seeks for itself, so the stream's earlier position does not matter;
            // afterwards the stream is left just past the structure.
            fs.Seek(offset, SeekOrigin.Begin);
            int read = 0;
            // Read may return fewer bytes than asked for, so it loops. A 0 means the file ended
            // before the length checked above, e.g. because it shrank.
            while (read < size)
            {
                int n = fs.Read(data, read, size - read);
                if (n == 0)
                {
                    throw new InvalidOperationException(String.Format("{0} is cut short in {1}", typeof(T).Name, fs.Name));
                }
                read += n;
            }

            // Pinned so the garbage collector cannot move the array while PtrToStructure reads
            // from its address; the finally block frees the pin even when marshalling throws.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                // Fields are filled in declaration order; on little-endian Windows, multi-byte
                // fields come out as the little-endian file stores them.
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
