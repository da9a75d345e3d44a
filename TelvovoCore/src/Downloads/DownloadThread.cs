/*
 * Runs one background worker that pulls chunks from its FileDownloader, fetches each with an HTTP
 * range request, writes the bytes through the chunk's FileWriter and marks them in its cache map.
 * The worker shares the owner's new-chunk event, so every thread on the same downloader wakes from
 * one signal. A failed chunk goes back to the owner for a retry, and the error event is raised
 * only when the owner refuses. Completion and error handlers each run on their own new thread, and
 * Terminate blocks until the worker has left its loop.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvovo.Core.Diagnostics;
using Telvovo.Core.Downloads.CacheMap;

namespace Telvovo.Core.Downloads
{
    public class DownloadThreadEventArgs
    {
        public string Source { get; set; }
        public long SourceOffset { get; set; }
        public long SourceLength { get; set; }
        public long ChunkLength { get; set; }
        public string Message { get; set; }
    }

    public delegate void DownloadThreadEvent(object sender, DownloadThreadEventArgs args);

    public class DownloadThread
    {
        private FileDownloader _owner;
        private bool _running = false;

        private System.Threading.ManualResetEvent _newJobEvent = new ManualResetEvent(false);
        private System.Threading.ManualResetEvent _terminateEvent = new ManualResetEvent(false);
        private System.Threading.ManualResetEvent _exitEvent = new ManualResetEvent(false);

        /// <summary>
        /// Starts true and is set false by Run before the worker thread starts. Terminate sets it
        /// back to stop the loop.
        /// </summary>
        bool _terminated = true;

        List<DownloadChunk> _jobs = new List<DownloadChunk>();

        public event DownloadThreadEvent OnDownloadJobComplete;
        private void DoDownloadJobComplete(DownloadThreadEventArgs args)
        {
            if (OnDownloadJobComplete != null)
            {
                // Each event is raised on a fresh thread so a slow handler doesn't hold up
                // downloading. Handlers may therefore run concurrently and in any order, and their
                // exceptions are only logged.
                new Thread(() =>
                {
                    try
                    {
                        OnDownloadJobComplete(this, args);
                    }
                    catch (Exception ex)
                    {
                        LoggingController.LogError(ex, "");
                    }
                }).Start();
            }
        }

        public event DownloadThreadEvent OnDownloadJobError;
        private void DoDownloadJobError(DownloadThreadEventArgs args)
        {
            if (OnDownloadJobError != null)
            {
                new Thread(() =>
                {
                    try
                    {
                        OnDownloadJobError(this, args);
                    }
                    catch (Exception ex)
                    {
                        LoggingController.LogError(ex, "");
                    }
                }).Start();
            }
        }

        public DownloadThread(FileDownloader owner)
        {
            _owner = owner;
            
            // Replaces the event created above with the owner's shared one, and it must be
            // assigned before Run starts waiting on it.
            _newJobEvent = owner.NewChunkEvent;

            //Start thread
            Run();
        }

        DownloadChunk GetNextJob()
        {
            return(_owner.GetNextChunk());
        }

        void DownloadJob(DownloadChunk job)
        {
            HttpWebRequest req = null;
            HttpWebResponse resp = null;
            Stream webStream = null;
            byte[] data = new byte[job.ChunkLength];

            try
            {                
                //create the HTTP webrequest
                req = Telvovo.Utils.Helper.GetHttpWebRequest(job.Source);
                req.KeepAlive = true;

                //add the range header
                String headerName = "Range";
                // HTTP byte ranges are inclusive, so the end is offset plus length minus one, and
                // offset 1048576 with length 65536 requests bytes=1048576-1114111.
                String headerValue = String.Format("bytes={0}-{1}", job.SourceOffset, (job.SourceOffset + job.ChunkLength - 1));
                // Range is a restricted header that WebHeaderCollection's public Add rejects on a
                // request, so the non-public AddWithoutValidate is called by reflection instead.
                MethodInfo addWithoutValidate = typeof(System.Net.WebHeaderCollection).GetMethod("AddWithoutValidate", BindingFlags.NonPublic | BindingFlags.Instance);
                addWithoutValidate.Invoke(req.Headers, new string[] { headerName, headerValue });

                // get a web response
                resp = (HttpWebResponse)req.GetResponse();
                if (resp == null)
                {
                    throw new Exception("Invalid response");
                }

                // and a web stream
                webStream = resp.GetResponseStream();
                if (webStream == null)
                {
                    throw new Exception("Invalid stream");
                }


                // read the stream
                Int32 bytesRead = 0;
                Int32 dataCount = 0;
                // A single Read may return fewer bytes than asked for, so reading repeats until
                // the buffer is full or the stream ends with a zero-byte read.
                do
                {
                    bytesRead = webStream.Read(data, dataCount, data.Length - dataCount);
                    dataCount += bytesRead;
                } while (bytesRead > 0 && dataCount < job.ChunkLength);

                // A stream that ends early leaves the chunk incomplete, so it is neither written
                // nor marked cached, and goes back for a retry.
                if (dataCount < job.ChunkLength)
                {
                    throw new Exception("Incomplete chunk");
                }

                //write to local file
                job.Writer.Write(job.LocalOffset, data, dataCount);

                //set cached flag
                job.Writer.CacheMap.SetCached(job.LocalOffset, job.ChunkLength);
            }

            finally
            {
                // The stream and response are closed on success and failure alike. Any exception
                // still propagates to Run, which hands the chunk to RetryChunk.
                if (webStream != null)
                {
                    webStream.Close();
                }
                if (resp != null)
                {
                    resp.Close();
                }
            }
            //no exceptions means that the full job was successfully read
        }

        /// <summary>
        /// The state is set before the worker starts, so a Terminate that comes first is not
        /// undone by it.
        /// </summary>
        public void Run()
        {
            _exitEvent.Reset();
            _terminateEvent.Reset();
            _terminated = false;
            _running = true;

            new Thread(() =>
            {
                try
                {
                    WaitHandle[] waitHandles =
                        { _newJobEvent,
                          _terminateEvent
                                                   };

                    //wait for start
                    WaitHandle.WaitAny(waitHandles);

                    while (!_terminated)
                    {
                        DownloadChunk job = GetNextJob();
                        if (job != null)
                        {
                            try
                            {
                                DownloadJob(job);                                
                                DoDownloadJobComplete(new DownloadThreadEventArgs() { Source = job.Source.ToString(), SourceOffset = job.SourceOffset, SourceLength = job.SourceLength, ChunkLength = job.ChunkLength });
                            }
                            catch (Exception ex)
                            {
                                //allow for three retries from the owner's chunk retry
                                if (!_owner.RetryChunk(job))
                                {
                                    // Raised only when RetryChunk returns false, and it carries
                                    // the exception text. A true result raises nothing here.
                                    DoDownloadJobError(new DownloadThreadEventArgs() { Source = job.Source.ToString(), SourceOffset = job.SourceOffset, SourceLength = job.SourceLength, ChunkLength = job.ChunkLength, Message = ex.ToString() });
                                }
                            }
                        }
                    }

                    //inform our caller that we're about to exit
                    _exitEvent.Set();

                    _running = false;
                }
                catch (Exception ex)
                {
                    LoggingController.LogError(ex, "");
                }
            }).Start();
        }

        /// <summary>
        /// The flag is set before signalling so a worker still waiting for its first signal sees
        /// termination when it wakes. The wait lasts until any download in progress has finished
        /// and the loop has exited.
        /// </summary>
        public void Terminate()
        {
            _terminated = true;

            //send terminate event
            _terminateEvent.Set();

            //wait for exit event
            _exitEvent.WaitOne();
        }

        void _client_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            DownloadChunk job = (DownloadChunk)e.UserState;
        }

        void _client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadChunk job = (DownloadChunk)e.UserState;
        }
    }
}
