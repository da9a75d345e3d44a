/*
 * Exposes the native download queue as a COM object; every member forwards to native code, and
 * games are addressed by an int position. Games enter through AppendGame or InsertGame with a
 * product ID and a bundle ID. They are looked up with IndexOf, reordered with SwapGame and removed
 * with DeleteGame or DeleteAllGames. Per-position getters and setters read and change each entry's
 * strings, status, byte counts and play state. Errors are read at two levels, for the whole queue
 * and for one position, and saving is a separate Save call that nothing here makes on its own.
 */
namespace CylaRix {
    
    
    /// <summary>
    /// The source-interface string lists COM event interfaces separated by null characters and
    /// ended by a double null, the format this attribute expects. It links
    /// IGameStreamQueueEvents_Event to the native object's outgoing events. As with ControlClass,
    /// construction asks COM for the registered class by GUID.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("0E509192-72FF-4D25-B8A1-1889B22BFC89")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    [System.Runtime.InteropServices.ComSourceInterfacesAttribute("CylaRix.IGameStreamQueueEvents\0\0")]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class GameStreamQueueClass : IGameStreamQueue, GameStreamQueue, IGameStreamQueueEvents_Event {
        
        /// <summary>
        /// Returns an int, while InsertGame returns nothing and takes the position explicitly; both
        /// take the same ProductID and BundleID pair of BSTR strings.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        public virtual extern int AppendGame([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string ProductID, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string BundleID);
        
        /// <summary>
        /// Positions are plain ints, not handles to a game. A caller holding one across calls that
        /// add, remove or reorder entries can look the game up again by ProductID through IndexOf.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        public virtual extern void InsertGame([System.Runtime.InteropServices.In()] int Pos, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string ProductID, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string BundleID);
        
        /// <summary>
        /// C# cannot declare a named property with an index argument on a class, so the COM indexed
        /// property SessionIDs appears as get_ and set_ methods that share DispId 5. SpecialName
        /// marks them as accessors in metadata, and callers invoke them as ordinary methods.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.InteropServices.DispId(5)]
        public virtual extern string get_SessionIDs([System.Runtime.InteropServices.In()] int Index);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [System.Runtime.InteropServices.DispId(5)]
        public virtual extern void set_SessionIDs([System.Runtime.InteropServices.In()] int Index, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Value);
        
        /// <summary>
        /// Save takes no arguments and returns nothing, so success is known only from the absence
        /// of an exception.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(7)]
        public virtual extern void Save();
        
        /// <summary>
        /// The result is an EnumGameStatus, which the marshaller passes as its underlying int. A C#
        /// enum can hold any int, so a value other than 1, 2 or 3, including 0, arrives unnamed,
        /// and a switch over the status needs a default branch.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [System.Runtime.InteropServices.DispIdAttribute(9)]
        public virtual extern CylaRix.EnumGameStatus get_GameStatus([System.Runtime.InteropServices.In()] int Index);
        
        /// <summary>
        /// Byte counts are 64-bit longs, so sizes past the int limit fit: a 5 GiB game is
        /// 5,368,709,120 bytes, above Int32.MaxValue of 2,147,483,647. A percentage such as
        /// 1,073,741,824 * 100 / 4,294,967,296 = 25 needs a TotalBytes of zero checked first.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [System.Runtime.InteropServices.DispIdAttribute(10)]
        public virtual extern long get_TotalBytes([System.Runtime.InteropServices.In()] int Index);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [System.Runtime.InteropServices.DispIdAttribute(11)]
        public virtual extern long get_DownloadedBytes([System.Runtime.InteropServices.In()] int Index);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [System.Runtime.InteropServices.DispIdAttribute(12)]
        public virtual extern long get_TotalBytesToPlay([System.Runtime.InteropServices.In()] int Index);
        
        /// <summary>
        /// Finds a position from a ProductID, and get_ProductIDs goes the other way. Product IDs
        /// have only a getter here, so a game's product ID is supplied only when AppendGame or
        /// InsertGame adds it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(13)]
        public virtual extern int IndexOf([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string ProductID);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.InteropServices.DispId(14)]
        public virtual extern string get_ProductIDs([System.Runtime.InteropServices.In()] int Index);
        
        /// <summary>
        /// A false result and a thrown COMException are separate outcomes. The bool is the native
        /// method's own return value, while the exception comes from a failing HRESULT.
        /// GetGameLastError and GetGameLastErrorCode read the error text and code for one position.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(15)]
        public virtual extern bool StartDownload([System.Runtime.InteropServices.In()] int Index);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(16)]
        public virtual extern void StopDownload([System.Runtime.InteropServices.In()] int Index);
        
        /// <summary>
        /// DeleteGame removes one position and DeleteAllGames takes no argument. Neither returns a
        /// value, so any failure shows only as an exception or through the queue error getters.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(17)]
        public virtual extern void DeleteGame([System.Runtime.InteropServices.In()] int Index);
        
        /// <summary>
        /// Exchanges two positions in one call. Passing the same index twice reaches native code
        /// unchanged, since nothing here compares the two arguments.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(18)]
        public virtual extern void SwapGame([System.Runtime.InteropServices.In()] int Index1, [System.Runtime.InteropServices.In()] int Index2);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(20)]
        public virtual extern void DeleteAllGames();
        
        /// <summary>
        /// One call fills all three counts through out parameters, which the marshaller passes as
        /// pointers to 64-bit slots. Reading them through the three separate getters takes three
        /// native calls, and the download can move on between them, so those three values may
        /// disagree.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(21)]
        public virtual extern void getDownloadInfo([System.Runtime.InteropServices.In()] int Index, out long TotalBytes, out long DownloadedBytes, out long TotalBytesToPlay);
        
        /// <summary>
        /// BundleIDs, Titles and Tags follow the same get_/set_ pattern as SessionIDs: each pair
        /// shares one DispId, and the strings are carried as BSTRs per position.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.InteropServices.DispId(22)]
        public virtual extern string get_BundleIDs([System.Runtime.InteropServices.In()] int Index);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [System.Runtime.InteropServices.DispId(22)]
        public virtual extern void set_BundleIDs([System.Runtime.InteropServices.In()] int Index, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Value);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.InteropServices.DispId(23)]
        public virtual extern string get_Titles([System.Runtime.InteropServices.In()] int Index);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [System.Runtime.InteropServices.DispId(23)]
        public virtual extern void set_Titles([System.Runtime.InteropServices.In()] int Index, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Value);
        
        /// <summary>
        /// StopPlay, get_IsPlaying and StartPlay act on the same position; get_GameProcessIDs
        /// returns a plain int for that position.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(24)]
        public virtual extern bool StopPlay([System.Runtime.InteropServices.In()] int Index);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [System.Runtime.InteropServices.DispIdAttribute(25)]
        public virtual extern bool get_IsPlaying([System.Runtime.InteropServices.In()] int Index);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(27)]
        public virtual extern bool StartPlay([System.Runtime.InteropServices.In()] int Index);
        
        /// <summary>
        /// GetQueueLastError and GetQueueLastErrorCode take no index and cover the queue object,
        /// while GetGameLastError and GetGameLastErrorCode take a position, so reading the text and
        /// code for one game takes two indexed calls.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.InteropServices.DispId(19)]
        public virtual extern string GetQueueLastError();

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(26)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetQueueLastErrorCode();

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(28)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetGameLastError([System.Runtime.InteropServices.In()] int Index);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(29)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetGameLastErrorCode([System.Runtime.InteropServices.In()] int Index);

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.InteropServices.DispIdAttribute(201)]
        public virtual extern string get_Tags([System.Runtime.InteropServices.In()] int Index);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [System.Runtime.InteropServices.DispId(201)]
        public virtual extern void set_Tags([System.Runtime.InteropServices.In()] int Index, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Value);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.CompilerServices.SpecialName]
        [System.Runtime.InteropServices.DispIdAttribute(202)]
        public virtual extern int get_GameProcessIDs([System.Runtime.InteropServices.In()] int Index);
        
        /// <summary>
        /// A plain method rather than an indexed property accessor, though it takes the same Index
        /// argument as the get_ members.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(204)]
        public virtual extern bool IsPreCached([System.Runtime.InteropServices.In()] int Index);
        
        /// <summary>
        /// Takes a ProductID rather than a position, and takes the uninstall option as an int
        /// argument on each call. ControlClass instead sets its option through a separate
        /// SetUninstallOption call.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(205)]
        public virtual extern bool UninstallGame([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string ProductID, [System.Runtime.InteropServices.In()] int UninstallOption);
        
        /// <summary>
        /// Same name and BSTR result as ControlClass.GetInstalledApplications, but on the queue
        /// object with its own dispatch identifier.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.InteropServices.DispIdAttribute(206)]
        public virtual extern string GetInstalledApplications();
        
        /// <summary>
        /// Returns a bool and takes no arguments; pairing it with Save is left to callers, as no
        /// member here calls either.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(203)]
        public virtual extern bool IsDirty();

        /// <summary>
        /// Count and NotifyWindow come after every member above, as on IGameStreamQueue.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0xcf)]
        public virtual extern int Count { [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] [System.Runtime.InteropServices.DispIdAttribute(0xcf)] get; }

        [System.Runtime.InteropServices.DispIdAttribute(0xd0)]
        public virtual extern int NotifyWindow { [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] [System.Runtime.InteropServices.DispIdAttribute(0xd0)] set; }

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnActivateEventHandler OnActivate;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnCreateEventHandler OnCreate;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnDestroyEventHandler OnDestroy;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnPromptForActivationCodeEventHandler OnPromptForActivationCode;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnBadActivationCodeEventHandler OnBadActivationCode;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnDownloadingBinariesEventHandler OnDownloadingBinaries;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnDownloadProgressEventHandler OnDownloadProgress;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnPreCacheCompleteEventHandler OnPreCacheComplete;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnCacheCompleteEventHandler OnCacheComplete;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnGameStartedEventHandler OnGameStarted;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnGameEndedEventHandler OnGameEnded;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnGameSessionViolationEventHandler OnGameSessionViolation;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnGameSessionExpiredEventHandler OnGameSessionExpired;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnInstallCompleteEventHandler OnInstallComplete;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnCustomSessionExpireNoticeEventHandler OnCustomSessionExpireNotice;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnCustomSessionExpiredEventHandler OnCustomSessionExpired;

        [method: System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern event IGameStreamQueueEvents_OnGameUpdateEventHandler OnGameUpdate;
    }
}
