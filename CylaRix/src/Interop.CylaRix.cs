/*
 * Declares two COM interfaces that managed code uses to call a native player: one registers,
 * installs, launches and uninstalls applications, and the other manages a download queue whose
 * entries are addressed by integer position. The runtime builds callable wrappers from these
 * declarations, so each member's declaration order fixes its vtable slot and each DispId fixes its
 * late-bound identifier. Strings cross as BSTRs that the marshaler allocates and frees. Indexed
 * properties, which C# cannot declare, appear as get_/set_ method pairs that share one DispId.
 * Inserting, removing or reordering members shifts every later slot, and calls then reach the
 * wrong native function.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CylaRix
{
    /// <summary>
    /// The Guid is the interface identifier requested from the native object; the dual and
    /// dispatchable flags let the same members be reached through the vtable or through IDispatch
    /// by DispId.
    /// </summary>
    [ComImport, Guid("44BCD2CE-8159-4144-8DD1-C75DCCDEF7BD"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface IControl
    {
        [DispId(1)]
        bool RegisterApplication([In, MarshalAs(UnmanagedType.BStr)] string ProductID, [In, MarshalAs(UnmanagedType.BStr)] string LaunchSessionID, [In, MarshalAs(UnmanagedType.BStr)] string PlayerWebServicesURL);

        /// <summary>
        /// Reserved is marshaled as a VARIANT, so passing null sends an empty VARIANT.
        /// </summary>
        [DispId(2)]
        int InstallApplication([In, MarshalAs(UnmanagedType.Struct)] object Reserved);

        [DispId(3)]
        bool LaunchApplication();

        [DispId(4)]
        void SetNotificationHandle([In] uint hWnd);

        [DispId(5)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetLastError();

        /// <summary>
        /// Only a getter is declared, so this property takes a single slot before the next method.
        /// </summary>
        [DispId(6)]
        string Title { [MethodImpl(MethodImplOptions.InternalCall), DispId(6)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(7)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetInstalledApplications();

        [DispId(8)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetRunningGames();

        /// <summary>
        /// The getter and setter take adjacent slots under one DispId, getter first; the same holds
        /// for GameInstallPath and HostExeName.
        /// </summary>
        [DispId(9)]
        string YMYFileName { [MethodImpl(MethodImplOptions.InternalCall), DispId(9)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(9)] set; }

        [DispId(10)]
        bool UninstallApplication([In, MarshalAs(UnmanagedType.BStr)] string AppTitle);

        [DispId(11)]
        bool DialogGameInstallPath();

        [DispId(12)]
        string GameInstallPath { [MethodImpl(MethodImplOptions.InternalCall), DispId(12)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(12)] set; }

        [DispId(13)]
        bool UninstallApplicationID([In, MarshalAs(UnmanagedType.BStr)] string ProductID);

        [DispId(0xe)]
        string HostExeName { [MethodImpl(MethodImplOptions.InternalCall), DispId(0xe)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0xe)] set; }
    }

    /// <summary>
    /// The queue interface has its own identifier and is reached the same dual way as the control
    /// interface.
    /// </summary>
    [ComImport, Guid("B683481F-3337-4B88-8CF4-47AF4B8FA26E"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface IGameStreamQueue
    {
        [DispId(1)]
        int AppendGame([In, MarshalAs(UnmanagedType.BStr)] string ProductID, [In, MarshalAs(UnmanagedType.BStr)] string BundleID);

        [DispId(2)]
        void InsertGame([In] int Pos, [In, MarshalAs(UnmanagedType.BStr)] string ProductID, [In, MarshalAs(UnmanagedType.BStr)] string BundleID);

        /// <summary>
        /// SessionIDs is an indexed property split into two methods that share DispId 5 and take
        /// the queue position as their first argument.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string get_SessionIDs([In] int Index);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
        void set_SessionIDs([In] int Index, [In, MarshalAs(UnmanagedType.BStr)] string Value);
        [DispId(7)]
        void Save();

        [MethodImpl(MethodImplOptions.InternalCall), DispId(9)]
        EnumGameStatus get_GameStatus([In] int Index);
        /// <summary>
        /// The byte counts are read one position at a time as 64-bit integers; getDownloadInfo
        /// returns all three together.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(10)]
        long get_TotalBytes([In] int Index);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(11)]
        long get_DownloadedBytes([In] int Index);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(12)]
        long get_TotalBytesToPlay([In] int Index);
        /// <summary>
        /// Maps a product identifier to the position that the indexed members of this interface
        /// take.
        /// </summary>
        [DispId(13)]
        int IndexOf([In, MarshalAs(UnmanagedType.BStr)] string ProductID);

        [MethodImpl(MethodImplOptions.InternalCall), DispId(14)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string get_ProductIDs([In] int Index);
        [DispId(15)]
        bool StartDownload([In] int Index);
        [DispId(0x10)]
        void StopDownload([In] int Index);
        [DispId(0x11)]
        void DeleteGame([In] int Index);
        [DispId(0x12)]
        void SwapGame([In] int Index1, [In] int Index2);
        [DispId(20)]
        void DeleteAllGames();
        /// <summary>
        /// Fills all three byte counts for one entry in a single cross-boundary call through out
        /// parameters, instead of three separate property reads.
        /// </summary>
        [DispId(0x15)]
        void getDownloadInfo([In] int Index, out long TotalBytes, out long DownloadedBytes, out long TotalBytesToPlay);

        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x16)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string get_BundleIDs([In] int Index);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x16)]
        void set_BundleIDs([In] int Index, [In, MarshalAs(UnmanagedType.BStr)] string Value);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x17)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string get_Titles([In] int Index);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x17)]
        void set_Titles([In] int Index, [In, MarshalAs(UnmanagedType.BStr)] string Value);
        [DispId(0x18)]
        bool StopPlay([In] int Index);

        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x19)]
        bool get_IsPlaying([In] int Index);
        [DispId(0x1b)]
        bool StartPlay([In] int Index);

        /// <summary>
        /// DispIds here do not follow declaration order. Late-bound callers use the numbers, but
        /// slots follow the declarations, so moving this member to match its DispId would shift
        /// every slot after it.
        /// </summary>
        [DispId(0x13)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetQueueLastError();
        [DispId(0x1a)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetQueueLastErrorCode();
        [DispId(0x1c)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetGameLastError([In] int Index);
        [DispId(0x1d)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetGameLastErrorCode([In] int Index);

        /// <summary>
        /// Tags and GameProcessIDs use a separate DispId range that starts at 0xc9.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0xc9)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string get_Tags([In] int Index);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0xc9)]
        void set_Tags([In] int Index, [In, MarshalAs(UnmanagedType.BStr)] string Value);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0xca)]
        int get_GameProcessIDs([In] int Index);
        [DispId(0xcc)]
        bool IsPreCached([In] int Index);
        [DispId(0xcd)]
        bool UninstallGame([In, MarshalAs(UnmanagedType.BStr)] string ProductID, [In] int UninstallOption);
        [DispId(0xce)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetInstalledApplications();
        /// <summary>
        /// Its DispId 0xcb falls between get_GameProcessIDs and IsPreCached, but it is declared
        /// last, so its slot comes after all the others.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0xcb)]
        bool IsDirty();

        /// <summary>
        /// The number of queued games and the window that receives the queue's notifications.
        /// Their DispIds are not known here; they are appended after IsDirty so that no slot moves.
        /// </summary>
        [DispId(0xcf)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall), DispId(0xcf)] get; }

        [DispId(0xd0)]
        int NotifyWindow { [MethodImpl(MethodImplOptions.InternalCall), DispId(0xd0)] set; }
    }
}
