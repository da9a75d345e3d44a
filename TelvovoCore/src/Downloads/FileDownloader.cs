/*
 * Queues file downloads, splits each file into fixed-size byte ranges, and hands those ranges to a
 * pool of worker threads that pull them through GetNextChunk. DownloadFile, DownloadIfNewer and
 * DownloadPartialFile read the remote size and last-modified time with a HEAD request, then build
 * a job with its own writer and cache map and put it in the job queue. Start runs a dispatcher
 * thread that turns each job into chunks and skips ranges the cache map already holds. Writer
 * callbacks update per-file progress and raise completion once no queued file remains. The job and
 * chunk lists are shared across threads, are touched under locks, and manual-reset events wake the
 * dispatcher and the workers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.IO;
using Telvovo.Core.Diagnostics;
using Telvovo.Utils;
using Telvovo.Core.Downloads.CacheMap;



namespace Telvovo.Core.Downloads
{
    #region Delegates and Event Args
    #endregion

    /// <summary>
    /// Owns the job queue, the chunk queue and the worker threads; workers call back into
    /// GetNextChunk and RetryChunk, and writers report back through the callbacks at the end.
    /// </summary>
    public class FileDownloader
    {
        #region Constants
        /// <summary>
        /// Default worker count; Start also uses the live worker count as the process-wide HTTP
        /// connection limit.
        /// </summary>
        public const int MAX_THREADS = 4;
        /// <summary>
        /// 512 * 1024 = 524,288 bytes per chunk by default.
        /// </summary>
        public const int MAX_CHUNK_SIZE = 512 * 1024;
        /// <summary>
        /// A chunk is requeued only while its count after incrementing stays below this value,
        /// whereas a job is requeued while its count before incrementing is below it.
        /// </summary>
        public const int MAX_RETRIES = 3;
        #endregion

        #region Fields
        /// <summary>
        /// Set whenever a job is queued and reset by GetNextJob once the queue is empty; the
        /// dispatcher waits on it together with _terminateEvent.
        /// </summary>
        ManualResetEvent _newJobEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set by Stop, or by the dispatcher when a job runs out of retries, to wake the dispatcher
        /// loop so it sees _terminated.
        /// </summary>
        ManualResetEvent _terminateEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set by the dispatcher only after every worker has been terminated; Stop blocks on it.
        /// </summary>
        ManualResetEvent _exitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Starts signalled; Pause clears it and Resume sets it again. Workers wait on it, with
        /// _terminateEvent, before taking a chunk.
        /// </summary>
        ManualResetEvent _pauseEvent = new ManualResetEvent(true);
        /// <summary>
        /// Starts signalled, is reset whenever a job is queued, and is set again when the last file
        /// completes; Start(true) blocks on it.
        /// </summary>
        ManualResetEvent _queueEmptyEvent = new ManualResetEvent(true);
        /// <summary>
        /// Running sum of the per-callback byte deltas for all files, updated under the _files
        /// lock.
        /// </summary>
        long _totalBytesWritten = 0;
        /// <summary>
        /// Starts true, so GetNextChunk hands out nothing until Start clears it.
        /// </summary>
        bool _terminated = true;
        List<DownloadThread> _downloadThreads = new List<DownloadThread>();
        /// <summary>
        /// FIFO of pending chunks guarded by lock(_chunks); workers take from the front, and
        /// retried chunks go to the back.
        /// </summary>
        List<DownloadChunk> _chunks = new List<DownloadChunk>(); // keeps track of individual chunks of a file
        List<DownloadChunk> _downloadingChunks = new List<DownloadChunk>();
        /// <summary>
        /// GetNextChunk resets this when it finds the queue empty, so waiters stay blocked until
        /// AddChunk or RetryChunk sets it again.
        /// </summary>
        ManualResetEvent _newChunkEvent = new ManualResetEvent(false);  // fires when a new chunk is added for download
        /// <summary>
        /// Each file's cache map is built with the value current when DownloadPartialFile runs,
        /// while Start splits jobs with the value current at that time, so both should agree.
        /// </summary>
        int _chunkSize = MAX_CHUNK_SIZE;    // Max number of bytes we get for each web request
        /// <summary>
        /// Read only when Start creates workers and sets the connection limit, so changes take
        /// effect on the next Start.
        /// </summary>
        int _numDownloadThreads = MAX_THREADS; // number of concurrent connections to server


        #endregion

        #region Properties
        public ManualResetEvent NewChunkEvent
        {
            get { return _newChunkEvent; }
            private set { _newChunkEvent = value; }
        }
        public int ChunkSize
        {
            get { return _chunkSize; }
            set { _chunkSize = value; }
        }
        public int NumDownloadThreads
        {
            get { return _numDownloadThreads; }
            set { _numDownloadThreads = value; }
        }
        /// <summary>
        /// Only ever added to in this class: each DownloadPartialFile call adds its file length.
        /// </summary>
        public long TotalDownloadSize { get; set; }
        #endregion
        #region Events
        /// <summary>
        /// Keyed by the destination path, case ignored; Dictionary.Add throws on a duplicate key, so
        /// the same destination can't be queued twice until its earlier download completes and is
        /// removed.
        /// </summary>
        Dictionary<string, FileDownload> _files = new Dictionary<string, FileDownload>(StringComparer.OrdinalIgnoreCase); // key = destination file name
        /// <summary>
        /// FIFO consumed by GetNextJob and guarded by lock(_jobs).
        /// </summary>
        List<FileDownload> _jobs = new List<FileDownload>(); // queue of jobs
        #endregion

        #region Constructor
        public FileDownloader()
        {
           
        }
        #endregion

        #region Private functions
        /// <summary>
        /// Returns null on any failure, with the exception left in LastError. FileSize comes from
        /// ContentLength, which HttpWebResponse reports as -1 when the server sends no length;
        /// DownloadPartialFile then falls back to DownloadImmediately.
        /// </summary>
        RemoteFileInfo RetrieveRemoteFileInfo(Uri fileUri)
        {
            WebRequest request = null;
            HttpWebResponse response = null;
            RemoteFileInfo fileInfo = null;

            // Cleared first, so a null result's LastError belongs to this call, which the callers
            // read for their log message.
            LastError = null;

            try
            {

                request = Telvovo.Utils.Helper.GetHttpWebRequest(fileUri);

                request.Method = "HEAD";

                response = (HttpWebResponse)request.GetResponse();
                fileInfo = new RemoteFileInfo();
                fileInfo.Source = fileUri;
                fileInfo.FileUTC = response.LastModified.ToFileTimeUtc();
                fileInfo.FileSize = response.ContentLength;
            }
            catch (Exception exc)
            {


                // Only web failures get their status logged here; other exceptions are just stored
                // in LastError.
                WebException webException = exc as  WebException;
                if (webException != null)
                {
                    LoggingController.Log("RetrieveRemoteLastModifiedUTC:" + fileUri + " Response:" + webException.Status);
                }
                LastError = exc;
            }
            finally
            {
                // Closing the response releases the pooled connection, which matters because Start
                // caps connections at the worker count.
                if (response != null)
                {
                    response.Close();
                }
            }
            return fileInfo;
        }

        /// <summary>
        /// Returns the local last-write time as a UTC file time, or -1 when the file is missing or
        /// can't be read; -1 compares lower than any remote timestamp, so a missing file always
        /// counts as older.
        /// </summary>
        long GetLocalFileLastModifiedUTC(string filePath)
        {
            long fileDateTime = -1;
            FileInfo fileInfo = null;


            try
            {
                if (File.Exists(filePath))
                {

                    fileInfo = new FileInfo(filePath);
                    fileDateTime = fileInfo.LastWriteTime.ToFileTimeUtc();
                }
                else
                {
                    fileDateTime = -1;
                }
              


            }
            catch (Exception exc)
            {
                LoggingController.LogError(exc, "");
                fileDateTime = -1;
            }
            return fileDateTime;
        }

        /// <summary>
        /// Takes the front job under the lock; when the queue is empty, _newJobEvent is reset
        /// inside that same lock, and DownloadPartialFile sets it inside the lock too, so a job
        /// queued concurrently can't lose its signal.
        /// </summary>
        FileDownload GetNextJob()
        {
            FileDownload job = null;

            lock (_jobs)
            {
                if (_jobs.Count > 0)
                {
                    job = _jobs.First();
                    _jobs.Remove(job);



                }
                else
                {
                    _newJobEvent.Reset();
                }
            }
            return job;
        }

        /// <summary>
        /// Queues a chunk unless the cache map says the local range from localOffset for length
        /// bytes is already on disk. Skipped ranges are counted into the writer's total, so a fully
        /// cached file completes without any request: for a 1,200,000-byte file whose three chunks
        /// are cached, the total reaches 1,200,000 on the third call and the progress callback
        /// finishes the file.
        /// </summary>
        void AddChunk(Uri source, long startOffset, long sourceLength, long length, long localOffset, FileWriter writer)
        {
            if (writer == null)
                LoggingController.Log("**WRITER NULL**");
            if (writer.CacheMap == null)
                LoggingController.Log("**CACHEMAP NULL**");

            CacheMapAccessor cacheMapAccessor = writer.CacheMap;
            
            // Checked by local offset, not source offset, because the cache map describes the
            // destination file from byte 0.
            if (!cacheMapAccessor.IsCached(localOffset, length))
            {
                lock (_chunks)
                {
                    _chunks.Add(new DownloadChunk()
                    {
                        Source = source,
                        SourceOffset = startOffset,
                        SourceLength = sourceLength,
                        ChunkLength = length,
                        LocalOffset = localOffset,
                        Writer = writer,
                    });
                }
                // Set after the lock is released; the reset in GetNextChunk happens only under the
                // lock with the queue empty, so this wakeup is never lost.
                _newChunkEvent.Set();
            }

            else
            {

                writer.TotalBytesWritten += length;

                if (writer.TotalBytesWritten == sourceLength)
                {
                    // BytesWritten is left at zero, so skipped bytes don't go into
                    // _totalBytesWritten; only the file's cumulative total is passed on.
                    writer_OnFileWriterProgress(this, new FileWriterEventArgs() { FileName = writer.FileName, TotalBytesWritten = writer.TotalBytesWritten });
                }
            }


            
        }
        /// <summary>
        /// Returns true when the chunk went back on the queue; false means it has used up its
        /// attempts and was dropped.
        /// </summary>
        internal bool RetryChunk(DownloadChunk chunk)
        {
            bool retry = false;
            
                 chunk.Retries++;

            if (chunk.Retries < MAX_RETRIES)    //retry
               {
                lock (_chunks)
                {
                    _chunks.Add(chunk);
                }
                _newChunkEvent.Set();
                retry = true;
            }
            return retry;
        }
        


        /// <summary>
        /// Waits while paused, unless stopped. Returns null when stopped or when the queue is
        /// empty; in the empty case the event is reset under the lock, so a chunk added afterwards
        /// sets it again.
        /// </summary>
        internal DownloadChunk GetNextChunk()
        {
            DownloadChunk nextChunk = null;

            WaitHandle.WaitAny(new WaitHandle[] { _pauseEvent, _terminateEvent });

            if (!_terminated)
            {
                lock (_chunks)
                {
                    if (_chunks.Count > 0)
                    {
                        nextChunk = _chunks.First();
                        _chunks.Remove(nextChunk);
                    }
                    else
                    {
                        _newChunkEvent.Reset();
                    }
                }
            }
            return nextChunk;
        }
        #endregion

        #region Events
        public event FileDownloadEvent OnDownloadProgress;
        /// <summary>
        /// Each event is raised on a fresh thread, so handlers never run inside the writer
        /// callback's _files lock, handler exceptions are only logged, and events raised in order
        /// may reach handlers out of order.
        /// </summary>
        void DoDownloadProgress(FileDownloaderEventArgs args)
        {

            if (OnDownloadProgress != null)
            {
                new Thread(new ThreadStart(delegate()
                {

                    try
                    {
                        OnDownloadProgress(this, args);
                    }
                    catch (Exception exc)
                    {
                        LoggingController.LogError(exc, "");
                    }



                })).Start();

            }
        }

        public event FileDownloadEvent OnDownloaderComplete;
        /// <summary>
        /// _queueEmptyEvent is set before the handler is considered, so Start(true) returns even
        /// with no subscriber.
        /// </summary>
        void DoAllDownloadsComplete(FileDownloaderEventArgs args)
        {
            LoggingController.Log("DoAllDownloadsComplete");

            _queueEmptyEvent.Set();

            if (OnDownloaderComplete != null)
            {
                new Thread(new ThreadStart(delegate()
                {

                    try
                    {
                        OnDownloaderComplete(this, args);
                    }
                    catch (Exception exc)
                    {
                        LoggingController.LogError(exc, "");
                    }



                })).Start();

            }
        }

        public event FileDownloadEvent OnFileDownloadComplete;
        void DoFileDownloadComplete(FileDownloaderEventArgs args)
        {

            if (OnFileDownloadComplete != null)
            {
                new Thread(new ThreadStart(delegate()
                {

                    try
                    {
                        OnFileDownloadComplete(this, args);
                    }
                    catch (Exception exc)
                    {
                        LoggingController.LogError(exc, "");
                    }



                })).Start();

            }
        }
        
        public event FileDownloadEvent OnDownloadError;
        /// <summary>
        /// Records and logs a combined error in LastError; Stop runs on the handler thread only
        /// after the subscriber returns, and only when a subscriber is attached. A failed file
        /// never completes, so _queueEmptyEvent is set here to end the wait of Start(true).
        /// </summary>
        void DoDownloadError(FileDownloaderEventArgs args)
        {
            LastError = new Exception(string.Format("FileDownloader::DownloadError - Exception={0} FileUrl={1}, Destination={2}, BytesCompleted={3}, TotalSize={4}, TotalBytesWritten{5}",
                args.Message, args.FileUrl, args.DestinationFileName,args.BytesCompleted, args.TotalSize, args.TotalBytesWritten));
            LoggingController.LogError(LastError, "");

            _queueEmptyEvent.Set();

            if (OnDownloadError != null)
            {
                new Thread(new ThreadStart(delegate()
                {

                    try
                    {
                        OnDownloadError(this, args);
                        Stop();
                    }
                    catch (Exception exc)
                    {
                        LoggingController.LogError(exc, "");
                    }



                })).Start();

            }
        }
        /// <summary>
        /// Counts files still in progress, since completed files are removed from _files.
        /// </summary>
        public int NumDownloads { get { return _files.Count; } }

        public Exception LastError { get; set; }
        #endregion


        #region Public Methods

        


        /// <summary>
        /// A failure in any worker is raised as a download error and stops the whole downloader;
        /// any exception from Stop is only logged.
        /// </summary>
        void worker_OnDownloadJobError(object sender, DownloadThreadEventArgs args)
        {
            // Stop all threads
            try
            {
                DoDownloadError(new FileDownloaderEventArgs() { FileUrl = args.Source, TotalSize = args.SourceLength, Message = args.Message });
                Stop();
            }
            catch (Exception exc)
            {
                LoggingController.LogError(exc, "");
            }
        }

        /// <summary>
        /// Does nothing when no job is queued. Otherwise it sets the connection limit, launches the
        /// dispatcher thread, and with waitTillComplete blocks until the last file completes and
        /// then calls Stop.
        /// </summary>
        public void Start(bool waitTillComplete)
        {


            if (_jobs.Count > 0)

            {
                ServicePointManager.DefaultConnectionLimit = _numDownloadThreads;
                LastError = null;

                // reset stop, before the dispatcher starts, so a Stop right after Start is not undone
                _exitEvent.Reset();


                // The event is reset before _terminated is cleared, so a stale signal from an
                // earlier Stop doesn't end the new loop at once.
                _terminateEvent.Reset();
                _terminated = false;

                new Thread(new ThreadStart(delegate()
                {
                    // WaitAny wakes the loop either for another job or for termination.
                    WaitHandle[] handles = new WaitHandle[] { _newJobEvent, _terminateEvent };

                    // create the worker threads
                    for (int i = 0; i < _numDownloadThreads; i++)
                    {
                        // A fresh set of workers is created on every Start and discarded when the
                        // loop exits.
                        DownloadThread worker = new DownloadThread(this);
                        worker.OnDownloadJobError += worker_OnDownloadJobError;
                        _downloadThreads.Add(worker);
                    }

                    FileDownload job;

                    // _newJobEvent stays set while jobs remain, so WaitAny returns at once until
                    // GetNextJob drains the queue and resets it.
                    while (!_terminated)
                    {
                        job = GetNextJob();
                        if (job != null)
                        {

                            try
                            {
                                // add a chunk for each chunk-sized block of the file
                                int numChunks = (int)(job.TotalSize / _chunkSize);

                                // Worked example with 524,288-byte chunks: a 1,200,000-byte job
                                // gives numChunks 2 and remaining 151,424, so it becomes three
                                // chunks, the last one 151,424 bytes; a 1,048,576-byte job has
                                // remaining 0 and stays at two full chunks.
                                int remaining = (int)(job.TotalSize - ((long)numChunks * _chunkSize));

                                if (remaining > 0)
                                {
                                    numChunks++;
                                }
                                for (int i = 0; i < numChunks; i++)
                                {
                                    // The source position includes the job's SourceOffset, so a
                                    // partial job reads a slice of a larger remote file, while the
                                    // local offset always starts at 0 in the destination file.
                                    long sourceStart = job.SourceOffset + ((long)i * _chunkSize);
                                    long localOffset = (long)i * _chunkSize;
                                    if (i == numChunks - 1 && remaining > 0)
                                    {

                                        // The job's TotalSize is passed as sourceLength so
                                        // AddChunk can tell when cached ranges alone cover the
                                        // whole file.
                                        AddChunk(job.SourceUrl, sourceStart, job.TotalSize, remaining, localOffset, job.Writer);
                                    }
                                    else
                                    {
                                        AddChunk(job.SourceUrl, sourceStart, job.TotalSize, _chunkSize, localOffset, job.Writer);
                                    }
                                }
                            }

                            catch (Exception exc)
                            {
                                // The failed job goes to the back of the queue with the event set,
                                // so the loop picks it up again after the other waiting jobs.
                                if (job.Retries < MAX_RETRIES)
                                {
                                    job.Retries++;
                                    lock (_jobs)
                                    {
                                        _jobs.Add(job);
                                        _newJobEvent.Set();
                                    }
                                }
                                else
                                {
                                    // _terminated is set before the error is raised, so the Stop
                                    // run by the error handler doesn't wait on _exitEvent and only
                                    // terminates the writers.
                                    _terminated = true;
                                    _terminateEvent.Set();
                                    LoggingController.LogError(exc, "");
                                    DoDownloadError(new FileDownloaderEventArgs()
                                    {
                                        DestinationFileName = job.DestinationFileName,
                                        FileUrl = job.OriginalFileUrl,
                                        BytesCompleted = 0,
                                        PercentComplete = 0,
                                        TotalSize = job.TotalSize,
                                        UserData = job.UserData
                                    });
                                }
                                
                            }
                            
                        }

                        WaitHandle.WaitAny(handles);

                    }

                    // Workers are terminated before _exitEvent is set, so when Stop returns no
                    // worker is still running.
                    for (int i = 0; i < _downloadThreads.Count; i++)
                    {
                        _downloadThreads[i].Terminate();
                    }
                    _downloadThreads.Clear();


                    // let the Stop command know that it can return
                    _exitEvent.Set();

                })).Start();

                if (waitTillComplete)
                {
                    _queueEmptyEvent.WaitOne();
                    Stop();
                }
            }


        }

        /// <summary>
        /// Only clears _pauseEvent, which holds the workers before their next chunk; chunks
        /// already being fetched are finished.
        /// </summary>
        public void Pause()
        {
            _pauseEvent.Reset();
        }

        public void Resume()
        {
            _pauseEvent.Set();
        }

        /// <summary>
        /// When running, signals termination and blocks until the dispatcher has shut down the
        /// workers, then terminates the writer of every file still listed; all exceptions are
        /// swallowed.
        /// </summary>
        public void Stop()
        {
            try
            {
                // send signal to kill threads
                if (!_terminated)
                {
                    _terminated = true;
                    _terminateEvent.Set();

                    _exitEvent.WaitOne();
                }

                // A copy, taken under the lock, since a writer callback may remove a file meanwhile.
                List<FileDownload> files;
                lock (_files)
                {
                    files = _files.Values.ToList();
                }
                foreach (FileDownload jobFile in files)
                {
                    jobFile.Writer.Terminate();

                }
            }
            catch
            {

            }

        }
        /// <summary>
        /// Returns null after logging if the writer can't be built; ownCacheMap tells the writer
        /// whether the cache map it gets is its own to terminate.
        /// </summary>
        FileWriter CreateNewWriter(string fileName, long fileSize, CacheMapAccessor cacheMapAccessor, bool ownCacheMap)
        {
            FileWriter writer = null;
            try
            {
                writer = new FileWriter(fileName, fileSize, cacheMapAccessor, ownCacheMap);
                writer.OnFileWriterProgress += writer_OnFileWriterProgress;
                writer.OnFileWriterError += writer_OnFileWriterError;


            }
            catch (Exception exc)
            {
                LoggingController.Log(string.Format("CreateNewFileWriter: fileName = {0}, exception = {1}", fileName, exc.ToString()));
            }
            return writer;
        }

        /// <summary>
        /// Hands the remote last-modified file time to the writer as the file is finished.
        /// </summary>
        void CompleteDownload(FileDownload file)
        {


            file.Writer.CompleteFile(file.SourceUTC);


        }
        /// <summary>
        /// Downloads the whole file synchronously on the calling thread in one request, bypassing
        /// the chunk queue, the cache map and all events; the destination directory is created
        /// first.
        /// </summary>
        public void DownloadImmediately(string source, string dest)
        {
            string path = Path.GetDirectoryName(dest);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("user-agent", "ValvoRia Player");


                client.DownloadFile(source, dest);
            }
        }


        /// <summary>
        /// Deletes any existing destination before the HEAD request, so when that request fails the
        /// old file is gone and nothing is queued. The file is only queued; Start must be called to
        /// fetch it.
        /// </summary>
        public void DownloadFile(string source, string dest, object userData)
        {
            Uri sourceUri = new Uri(source);


            if (File.Exists(dest))
            {
                File.Delete(dest);
            }

            RemoteFileInfo fileInfo = this.RetrieveRemoteFileInfo(sourceUri);
            if (fileInfo == null)
            {
                LoggingController.Log(string.Format("Failed to retrieve {0} - {1}", source, LastError.Message));
                return;
            }

            DownloadPartialFile(source, dest, 0, fileInfo.FileSize, fileInfo.FileUTC, null, userData);
            
        }






        /// <summary>
        /// Returns true only when the remote file is strictly newer and was queued; equal
        /// timestamps skip the download, and any exception is logged and yields false.
        /// </summary>
        public bool DownloadIfNewer(string source, string dest, object userData)
        {
            bool newSource = false;
            try
            {
                Uri sourceUri = new Uri(source);
                RemoteFileInfo fileInfo = this.RetrieveRemoteFileInfo(sourceUri);

                if (fileInfo == null)
                {
                    LoggingController.Log(string.Format("Failed to retrieve {0} - {1}", source, LastError.Message));
                    return false;
                }

                long localFileInfoUTC = GetLocalFileLastModifiedUTC(dest);

                newSource = fileInfo.FileUTC > localFileInfoUTC;

                if (newSource)
                {
                    if (File.Exists(dest))
                    {
                        File.Delete(dest);
                    }

                    DownloadPartialFile(source, dest, 0, fileInfo.FileSize, fileInfo.FileUTC, null, userData);

                }
                else
                    LoggingController.Log(string.Format("Skip download {0} to {1} , local is newer", source, dest));
            }
            catch (Exception exc)
            {
                LoggingController.LogError(exc, "");
                newSource = false;
            }
            return newSource;


        }

        /// <summary>
        /// Same timestamp comparison as DownloadIfNewer without queuing anything; returns false
        /// when the HEAD request fails.
        /// </summary>
        public bool IsSourceNewer(string sourceUrl, string destFile)
        {
            bool isNewSource = false;
            Uri sourceUri = new Uri(sourceUrl);
            RemoteFileInfo fileInfo = this.RetrieveRemoteFileInfo(sourceUri);

            if (fileInfo == null)
            {
                LoggingController.Log(string.Format("Failed to retrieve {0} - {1}", sourceUrl, LastError.Message));
            }
            else
            {
                long localFileInfoUTC = GetLocalFileLastModifiedUTC(destFile);

                isNewSource = fileInfo.FileUTC > localFileInfoUTC;

            }

            return isNewSource;
        }



        /// <summary>
        /// A non-positive length falls back to an immediate full download that ignores
        /// sourceOffset. The destination is used as both the file name and the _files key, whose
        /// case is ignored; with no cache map given, one is derived beside it, so
        /// "C:\Data\Level1.pak" uses "C:\Data\Level1.map".
        /// </summary>
        public void DownloadPartialFile(string source, string dest, long sourceOffset, long length, long sourceUTC, CacheMapAccessor cacheMap, object userData)
        {
            if (length <= 0)
            {
                LoggingController.Log("FileDownloader::DownloadPartialFile - File length not set, downloading immediately");
                DownloadImmediately(source, dest);
                return;
            }
            Uri sourceUri = new Uri(source);
        
            
            bool ownCacheMap = false;
            
            //derive mapFile path from dest
            LoggingController.Log(string.Format("Downloading {0} to {1}. SourceOffset={2} Length={3} SourceUTC={4}",source,dest,sourceOffset,length,sourceUTC));

            if (cacheMap == null)
            {
                
                CacheMapManager cacheMapManager;
                string mapFilePath = Path.Combine(Path.GetDirectoryName(dest), Path.GetFileNameWithoutExtension(dest) + ".map");
                
                cacheMapManager = new CacheMapManager(mapFilePath, length, _chunkSize);
                cacheMap = cacheMapManager.GetCacheMapAccessor();
                ownCacheMap = true; // if caching new map owner needs to terminate it
            }
            
            
            FileDownload jobFile = new FileDownload()
            {
                OriginalFileUrl = source,
                SourceUrl = sourceUri,
                SourceOffset = sourceOffset,
                TotalSize = length,
                SourceUTC = sourceUTC,
                DestinationFileName = dest,
                BytesWritten = 0,
                PercentComplete = 0,
                UserData = userData,
                Writer = CreateNewWriter(dest, length, cacheMap, ownCacheMap)
            };

            // The file is registered before its job is queued, so progress callbacks for its
            // chunks can always find it; under the lock the callbacks hold. A destination still
            // listed is refused, and the writer just made for it is closed again.
            try
            {
                lock (_files)
                {
                    _files.Add(dest, jobFile);
                }
            }
            catch
            {
                if (jobFile.Writer != null)
                    jobFile.Writer.Terminate();
                throw;
            }
            TotalDownloadSize += length;
            // Adding the job, waking the dispatcher and clearing the queue-empty flag happen under
            // one lock, in step with the reset in GetNextJob.
            lock (_jobs)
            {
                _jobs.Add(jobFile);
                _newJobEvent.Set();
                _queueEmptyEvent.Reset();
            }


        }

        #endregion

        #region Callbacks
        /// <summary>
        /// Runs under lock(_files), so file completion and removal happen one at a time. Percent
        /// uses long arithmetic with truncation: 786,432 of 1,200,000 bytes gives 78,643,200 /
        /// 1,200,000 = 65. Once a file reaches its size it is completed, reported and removed, and
        /// when none remain the all-complete event fires.
        /// </summary>
        void writer_OnFileWriterProgress(object sender, FileWriterEventArgs args)
        {
            try
            {
                lock (_files)
                {
                    if (_files.ContainsKey(args.FileName))
                    {
                        // The running total adds the per-call delta, while the file's own count is
                        // replaced by the writer's cumulative total.
                        _totalBytesWritten += args.BytesWritten;
                        FileDownload fileDL = _files[args.FileName];
                        fileDL.BytesWritten = args.TotalBytesWritten;
                        fileDL.PercentComplete = (int)((fileDL.BytesWritten * 100) / fileDL.TotalSize);
                        DoDownloadProgress(new FileDownloaderEventArgs()
                        {
                            FileUrl = fileDL.OriginalFileUrl,
                            DestinationFileName = fileDL.DestinationFileName,
                            TotalSize = fileDL.TotalSize,
                            TotalBytesWritten = _totalBytesWritten,
                            BytesCompleted = fileDL.BytesWritten,
                            PercentComplete = fileDL.PercentComplete,
                            UserData = fileDL.UserData
                        });

                        if (fileDL.BytesWritten >= fileDL.TotalSize)
                        {
                            CompleteDownload(fileDL);
                            DoFileDownloadComplete(new FileDownloaderEventArgs()
                            {
                                FileUrl = fileDL.OriginalFileUrl,
                                DestinationFileName = fileDL.DestinationFileName,
                                TotalSize = fileDL.TotalSize,
                                BytesCompleted = fileDL.BytesWritten,
                                PercentComplete = fileDL.PercentComplete,
                                UserData = fileDL.UserData
                            });

                            _files.Remove(args.FileName);
                            if (_files.Count() == 0)
                            {
                                DoAllDownloadsComplete(new FileDownloaderEventArgs()
                                {
                                    PercentComplete = 100

                                });
                            }
                        }
                        

                    }
                } 
                
            }
            catch (Exception exc)
            {
                LoggingController.LogError(exc, "");
            }
        }

        /// <summary>
        /// Raises the download error for a known file, which stops the downloader when a subscriber
        /// is attached; the file stays in _files.
        /// </summary>
        void writer_OnFileWriterError(object sender, FileWriterEventArgs args)
        {
            try
            {

                lock (_files)
                if (_files.ContainsKey(args.FileName))
                {
                    FileDownload fileDL = _files[args.FileName];
                    DoDownloadError(new FileDownloaderEventArgs()
                    {
                        FileUrl = fileDL.OriginalFileUrl,
                        DestinationFileName = fileDL.DestinationFileName,
                        TotalSize = fileDL.TotalSize,
                        BytesCompleted = fileDL.BytesWritten,
                        PercentComplete = fileDL.PercentComplete,
                        Message = args.Message,
                        UserData = fileDL.UserData
                    });
                    
                    
                }
            }
            catch (Exception exc)
            {
                LoggingController.LogError(exc, "");
            }

        }
        #endregion
    }
}
