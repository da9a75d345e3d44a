/*
 * Writes chunks of one file at any offset on a single background thread, so callers hand data over
 * through Write without blocking on disk I/O. The constructor opens or preallocates the file and
 * starts the worker through Run. Write adds a chunk to a locked queue and signals _newJobEvent;
 * the worker takes chunks in order, seeks, writes and raises progress events. A chunk that fails
 * is requeued up to MAX_RETRIES times, after which an error event fires and the worker stops.
 * Terminate and CompleteFile signal the worker and block until it has written the chunks already
 * queued and closed the stream, and the cache map when owned; CompleteFile then sets the file times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using Telvovo.Core.Diagnostics;
using Telvovo.Core.Downloads.CacheMap;

namespace Telvovo.Core.Downloads
{
    public class FileWriter
    {
        /// <summary>
        /// Manual-reset, so it stays signaled while queued work may remain. Only GetNextJob resets
        /// it, and only under the queue lock when the queue is empty, so a Write that sets it under
        /// the same lock cannot be lost.
        /// </summary>
        private ManualResetEvent _newJobEvent = new ManualResetEvent(false);
        /// <summary>
        /// Wakes the worker out of WaitAny when termination is requested, either by Terminate or by
        /// a chunk that has used up its retries.
        /// </summary>
        private ManualResetEvent _terminateEvent = new ManualResetEvent(false);
        /// <summary>
        /// Signaled only after the worker has closed the stream and, if owned, the cache map, or
        /// has failed to; Terminate blocks on it.
        /// </summary>
        private ManualResetEvent _exitEvent = new ManualResetEvent(false);
        
        private bool _terminated;
        private bool _running;
        /// <summary>
        /// When true, this writer closes the cache map as the worker exits and deletes its file in
        /// CompleteFile.
        /// </summary>
        private bool _ownCacheMap;

        private string _fileName;
        private FileStream _stream;
        private CacheMapAccessor _cacheMap;
        private long _fileSize;
        private long _totalBytesWritten;

        /// <summary>
        /// Counts retries, not attempts: a chunk is tried once and then requeued at most three more
        /// times, so its fourth failure stops the writer.
        /// </summary>
        public const int MAX_RETRIES = 3;

        private List<FileWriterChunk> _jobs = new List<FileWriterChunk>();

        public string FileName
        {
            get { return _fileName; }
            private set { _fileName = value; }
        }

        public CacheMapAccessor CacheMap
        {
            get { return _cacheMap; }
            private set { _cacheMap = value; }
        }

        /// <summary>
        /// The public setter lets a caller start the running total from a nonzero value. Each
        /// written chunk adds its Length, so a total starting at 1000 reports 1500 after a 500-byte
        /// chunk.
        /// </summary>
        public long TotalBytesWritten
        {
            get { return _totalBytesWritten; }
            set { _totalBytesWritten = value; }
        }

        public event FileWriterEvent OnFileWriterProgress;
        /// <summary>
        /// Each raise runs on its own new thread, so handlers run alongside the writer and each
        /// other, can arrive out of order, and have their exceptions only logged.
        /// </summary>
        private void DoFileWriterProgress(FileWriterEventArgs args)
        {
            if (OnFileWriterProgress != null)
            {
                ThreadStart doit = delegate()
                {
                    try
                    {
                        OnFileWriterProgress(this, args);
                    }
                    catch (Exception e)
                    {
                        LoggingController.LogError(e);
                    }
                };

                Thread th = new Thread(doit);
                th.Start();
            }
        }

        public event FileWriterEvent OnFileWriterError;
        /// <summary>
        /// Dispatched the same way as progress, on a new thread per raise; the worker stops right
        /// after raising it.
        /// </summary>
        private void DoFileWriterError(FileWriterEventArgs args)
        {
            if (OnFileWriterError != null)
            {
                ThreadStart doit = delegate()
                {
                    try
                    {
                        OnFileWriterError(this, args);
                    }
                    catch (Exception e)
                    {
                        LoggingController.LogError(e);
                    }
                };

                Thread th = new Thread(doit);
                th.Start();
            }
        }

        /// <summary>
        /// A missing file is created exclusively and extended to fileSize when that is positive, so
        /// chunks can land at any offset. An existing file is reopened at its current length.
        /// FileShare.None blocks other opens until the worker closes the stream. The worker thread
        /// is started before the constructor returns.
        /// </summary>
        public FileWriter(string fileName, long fileSize, CacheMapAccessor cacheMap, bool ownCacheMap)
        {
            _fileName = fileName;
            _fileSize = fileSize;
            _ownCacheMap = ownCacheMap;

            string path = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            if (!File.Exists(fileName))
            {
                _stream = new FileStream(fileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                if (fileSize > 0)
                {
                    try
                    {
                        _stream.SetLength(fileSize);
                    }
                    catch
                    {
                        // No writer is made, so nothing else would close the file.
                        _stream.Close();
                        throw;
                    }
                }
            }
            else
            {
                _stream = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }

            _cacheMap = cacheMap;
            Run();
        }

        /// <summary>
        /// Removes the oldest chunk, or on an empty queue resets _newJobEvent and returns null. The
        /// reset happens under the lock, which keeps it consistent with Write, since Write adds and
        /// sets under the same lock.
        /// </summary>
        private FileWriterChunk GetNextJob()
        {
            FileWriterChunk next = null;
            lock (_jobs)
            {
                if (_jobs.Count > 0)
                {
                    next = _jobs.First();
                    _jobs.Remove(next);
                }
                else
                {
                    _newJobEvent.Reset();
                }
            }

            return next;
        }

        /// <summary>
        /// Each pass takes at most one chunk and then waits on either event. _newJobEvent stays set
        /// until a pass finds the queue empty, so a backlog of 3 chunks drains in 3 passes plus one
        /// more that resets the event and blocks. A termination request ends the loop once the
        /// queue is empty, so chunks handed over before it are still written. The state is set
        /// before the worker starts, so a Write or Terminate that comes first is not undone by it.
        /// </summary>
        public void Run()
        {
            _exitEvent.Reset();
            _terminateEvent.Reset();

            _terminated = false;
            _running = true;
            Thread th = new Thread(
                delegate()
                {
                    try
                    {
                        WaitHandle[] events = new WaitHandle[] { _newJobEvent, _terminateEvent };

                        while (!_terminated || _jobs.Count > 0)
                        {
                            try
                            {
                                FileWriterChunk chunk = GetNextJob();
                                if (chunk != null)
                                {
                                    try
                                    {
                                        // Position is set for every chunk because chunks can
                                        // arrive in any offset order.
                                        _stream.Position = chunk.Offset;
                                        _stream.Write(chunk.Data, 0, chunk.Length);

                                        _totalBytesWritten += chunk.Length;

                                        DoFileWriterProgress(
                                            new FileWriterEventArgs
                                            {
                                                FileName = _fileName,
                                                BytesWritten = chunk.Length,
                                                TotalBytesWritten = _totalBytesWritten
                                            }
                                        );
                                    }
                                    catch (Exception e)
                                    {
                                        // A failed chunk goes to the back of the queue with
                                        // Retries raised, so other pending chunks are written
                                        // before it is tried again. Its failures at Retries 0, 1
                                        // and 2 each requeue it; the next failure sees 3 and
                                        // raises the error.
                                        if (chunk.Retries < FileWriter.MAX_RETRIES)
                                        {
                                            chunk.Retries++;
                                            lock (_jobs)
                                            {
                                                _jobs.Add(chunk);
                                            }
                                        }
                                        else
                                        {
                                            DoFileWriterError(
                                                new FileWriterEventArgs
                                                {
                                                    FileName = _fileName,
                                                    TotalBytesWritten = _totalBytesWritten,
                                                    Message = e.ToString()
                                                }
                                            );

                                            // Stopping here leaves any chunks still in the queue
                                            // unwritten.
                                            lock (_jobs)
                                            {
                                                _jobs.Clear();
                                            }
                                            _terminated = true;
                                            _terminateEvent.Set();
                                        }
                                    }
                                }

                                // Returns at once while either event is set, so it blocks only
                                // after a pass has found the queue empty and no termination is
                                // pending.
                                WaitHandle.WaitAny(events);
                            }
                            catch (Exception e)
                            {
                                // Errors outside the write itself are logged and the loop
                                // continues.
                                LoggingController.LogError(e);
                            }
                        }

                        // Reached once the loop sees _terminated and an empty queue.
                        _stream.Close();

                        // Cleared before _exitEvent is set, so once Terminate returns, any further
                        // Write throws InvalidOperationException.
                        _running = false;

                        if (_ownCacheMap)
                        {
                            _cacheMap.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        LoggingController.LogError(e);
                    }
                    finally
                    {
                        // Set even when closing failed, so Terminate does not wait forever.
                        _exitEvent.Set();
                    }
                }
            );

            th.Start();
        }

        /// <summary>
        /// The buffer is queued by reference, not copied, so the caller must not change or reuse
        /// data until the chunk has been written.
        /// </summary>
        public void Write(long offset, byte[] data, int length)
        {
            if (_running)
            {
                lock (_jobs)
                {
                    _jobs.Add(new FileWriterChunk { Offset = offset, Data = data, Length = length });
                    _newJobEvent.Set();
                }
            }
            else
            {
                throw new InvalidOperationException("File writer terminated");
            }
        }

        /// <summary>
        /// Order matters: Terminate waits until the stream is closed, so no further writes change
        /// the timestamps set afterwards. fileUTC is a Windows file time counted in 100-nanosecond
        /// ticks. A failure at any step is logged and skips the remaining steps.
        /// </summary>
        public void CompleteFile(long fileUTC)
        {
            try
            {
                Terminate();

                if (_ownCacheMap)
                {
                    // When the writer owns the cache map, the worker has already closed it, so its
                    // file can be deleted here.
                    File.Delete(_cacheMap.CacheMapFileName);
                }

                DateTime fileTime = DateTime.FromFileTimeUtc(fileUTC);

                File.SetCreationTimeUtc(_fileName, fileTime);
                File.SetLastAccessTimeUtc(_fileName, fileTime);
                File.SetLastWriteTimeUtc(_fileName, fileTime);
            }
            catch (Exception e)
            {
                LoggingController.LogError(e);
            }
        }

        /// <summary>
        /// Blocks until the worker signals _exitEvent. The flag ends a pass that is running, and
        /// the event wakes a worker that is blocked waiting.
        /// </summary>
        public void Terminate()
        {
            _terminated = true;
            _terminateEvent.Set();
            _exitEvent.WaitOne();
        }
    }
}
