/*
 * Stand-in for the CylaRix game player's download queue (GameStreamQueueClass). It keeps the queued
 * games in a list, one entry per game with its product, bundle and session IDs, title, tags and
 * status, and answers every queue member from that list; an index outside the list throws, which
 * the caller sees as a failed COM call. Nothing is downloaded and no game is run: starting and
 * stopping only change an entry's status or playing flag, and the byte counts stay 0. Save writes
 * the list to the state file queue.txt (tab-separated, one game a line) and a new queue starts from
 * it. The event accessors keep the subscribers' delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CylaRix;

namespace StandIn
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class GameStreamQueue : IGameStreamQueue, IGameStreamQueueEvents_Event
    {
        class Entry
        {
            public string ProductID = "", BundleID = "", SessionID = "", Title = "", Tags = "";
            public EnumGameStatus Status = EnumGameStatus.GS_QUEUED_PAUSED;
            public bool Playing;
            public long TotalBytes, DownloadedBytes, TotalBytesToPlay;   // stay 0: nothing is downloaded
            public int ProcessID;                                         // stays 0: no game is started
            public string LastError = "", LastErrorCode = "";
        }

        const string FileName = "queue.txt";
        List<Entry> entries = new List<Entry>();
        bool dirty;
        int notifyWindow;
        string lastError = "", lastErrorCode = "";

        public GameStreamQueue()
        {
            foreach (string line in State.ReadLines(FileName))
            {
                string[] fields = line.Split('\t');
                if (fields.Length < 6)
                    continue;
                entries.Add(new Entry { ProductID = fields[0], BundleID = fields[1], SessionID = fields[2], Title = fields[3], Tags = fields[4],
                                        Status = (EnumGameStatus)Enum.Parse(typeof(EnumGameStatus), fields[5]) });
            }
        }

        public void Save()
        {
            State.WriteLines(FileName, entries.Select(e => String.Join("\t", e.ProductID, e.BundleID, e.SessionID, e.Title, e.Tags, e.Status)));
            dirty = false;
        }

        public bool IsDirty() { return dirty; }

        public int Count { get { return entries.Count; } }

        public int NotifyWindow { set { notifyWindow = value; } }

        public int AppendGame(string ProductID, string BundleID)
        {
            entries.Add(new Entry { ProductID = ProductID ?? "", BundleID = BundleID ?? "" });
            dirty = true;
            return entries.Count - 1;
        }

        public void InsertGame(int Pos, string ProductID, string BundleID)
        {
            entries.Insert(Pos, new Entry { ProductID = ProductID ?? "", BundleID = BundleID ?? "" });
            dirty = true;
        }

        public int IndexOf(string ProductID)
        {
            return entries.FindIndex(e => e.ProductID == ProductID);
        }

        public void DeleteGame(int Index) { entries.RemoveAt(Index); dirty = true; }

        public void DeleteAllGames() { entries.Clear(); dirty = true; }

        public void SwapGame(int Index1, int Index2)
        {
            Entry first = entries[Index1];
            entries[Index1] = entries[Index2];
            entries[Index2] = first;
            dirty = true;
        }

        public string get_ProductIDs(int Index) { return entries[Index].ProductID; }
        public string get_SessionIDs(int Index) { return entries[Index].SessionID; }
        public void set_SessionIDs(int Index, string Value) { entries[Index].SessionID = Value ?? ""; dirty = true; }
        public string get_BundleIDs(int Index) { return entries[Index].BundleID; }
        public void set_BundleIDs(int Index, string Value) { entries[Index].BundleID = Value ?? ""; dirty = true; }
        public string get_Titles(int Index) { return entries[Index].Title; }
        public void set_Titles(int Index, string Value) { entries[Index].Title = Value ?? ""; dirty = true; }
        public string get_Tags(int Index) { return entries[Index].Tags; }
        public void set_Tags(int Index, string Value) { entries[Index].Tags = Value ?? ""; dirty = true; }
        public EnumGameStatus get_GameStatus(int Index) { return entries[Index].Status; }

        public long get_TotalBytes(int Index) { return entries[Index].TotalBytes; }
        public long get_DownloadedBytes(int Index) { return entries[Index].DownloadedBytes; }
        public long get_TotalBytesToPlay(int Index) { return entries[Index].TotalBytesToPlay; }

        public void getDownloadInfo(int Index, out long TotalBytes, out long DownloadedBytes, out long TotalBytesToPlay)
        {
            Entry e = entries[Index];
            TotalBytes = e.TotalBytes;
            DownloadedBytes = e.DownloadedBytes;
            TotalBytesToPlay = e.TotalBytesToPlay;
        }

        public bool StartDownload(int Index) { entries[Index].Status = EnumGameStatus.GS_QUEUED_DOWNLOADING; dirty = true; return true; }
        public void StopDownload(int Index) { entries[Index].Status = EnumGameStatus.GS_QUEUED_PAUSED; dirty = true; }
        public bool IsPreCached(int Index) { return entries[Index].Status == EnumGameStatus.GS_FULLDOWNLOADED; }

        public bool StartPlay(int Index) { entries[Index].Playing = true; return true; }
        public bool StopPlay(int Index) { entries[Index].Playing = false; return true; }
        public bool get_IsPlaying(int Index) { return entries[Index].Playing; }

        public int get_GameProcessIDs(int Index) { return entries[Index].ProcessID; }

        /// <summary>
        /// Uninstalling a queued product removes its entry; a product that is not queued fails
        /// with the queue's last error set.
        /// </summary>
        public bool UninstallGame(string ProductID, int UninstallOption)
        {
            int index = IndexOf(ProductID);
            if (index < 0)
            {
                lastError = "Product " + ProductID + " is not in the queue";
                lastErrorCode = "1";
                return false;
            }
            DeleteGame(index);
            return true;
        }

        /// <summary>
        /// The product IDs of the fully downloaded entries, comma-separated.
        /// </summary>
        public string GetInstalledApplications()
        {
            return String.Join(",", entries.Where(e => e.Status == EnumGameStatus.GS_FULLDOWNLOADED).Select(e => e.ProductID));
        }

        public string GetQueueLastError() { return lastError; }
        public string GetQueueLastErrorCode() { return lastErrorCode; }
        public string GetGameLastError(int Index) { return entries[Index].LastError; }
        public string GetGameLastErrorCode(int Index) { return entries[Index].LastErrorCode; }

        public event IGameStreamQueueEvents_OnActivateEventHandler OnActivate;
        public event IGameStreamQueueEvents_OnCreateEventHandler OnCreate;
        public event IGameStreamQueueEvents_OnDestroyEventHandler OnDestroy;
        public event IGameStreamQueueEvents_OnPromptForActivationCodeEventHandler OnPromptForActivationCode;
        public event IGameStreamQueueEvents_OnBadActivationCodeEventHandler OnBadActivationCode;
        public event IGameStreamQueueEvents_OnDownloadingBinariesEventHandler OnDownloadingBinaries;
        public event IGameStreamQueueEvents_OnDownloadProgressEventHandler OnDownloadProgress;
        public event IGameStreamQueueEvents_OnPreCacheCompleteEventHandler OnPreCacheComplete;
        public event IGameStreamQueueEvents_OnCacheCompleteEventHandler OnCacheComplete;
        public event IGameStreamQueueEvents_OnGameStartedEventHandler OnGameStarted;
        public event IGameStreamQueueEvents_OnGameEndedEventHandler OnGameEnded;
        public event IGameStreamQueueEvents_OnGameSessionViolationEventHandler OnGameSessionViolation;
        public event IGameStreamQueueEvents_OnGameSessionExpiredEventHandler OnGameSessionExpired;
        public event IGameStreamQueueEvents_OnInstallCompleteEventHandler OnInstallComplete;
        public event IGameStreamQueueEvents_OnCustomSessionExpireNoticeEventHandler OnCustomSessionExpireNotice;
        public event IGameStreamQueueEvents_OnCustomSessionExpiredEventHandler OnCustomSessionExpired;
        public event IGameStreamQueueEvents_OnGameUpdateEventHandler OnGameUpdate;
    }
}
