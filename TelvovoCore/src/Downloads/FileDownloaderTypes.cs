/*
 * Plain data types for the file downloader. FileDownloaderEventArgs reports progress, size and
 * messages for one destination file. RemoteFileInfo holds the source, timestamp and size of a
 * remote file. FileDownload describes a part of an HTTP resource to be written to a local file,
 * together with its progress, writer, caller data and retry count.
 */
using System;
using System.Windows;
using Telvovo.Core.Diagnostics;
using Telvovo.Core.Downloads.CacheMap;

namespace Telvovo.Core.Downloads
{
    public class FileDownloaderEventArgs
    {
        public string FileUrl { get; set; }
        public string DestinationFileName { get; set; }
        public Int64 BytesCompleted { get; set; }
        public Int32 PercentComplete { get; set; }
        public Int64 TotalSize { get; set; }
        public Int64 TotalBytesWritten { get; set; }
        public Object UserData { get; set; }
        public string Message { get; set; }
    }

    public class RemoteFileInfo
    {
        public Uri Source { get; set; }
        public Int64 FileUTC { get; set; }
        public Int64 FileSize { get; set; }
    }

    public class FileDownload
    {
        public string OriginalFileUrl { get; set; }
        public Uri SourceUrl { get; set; }                          //http url
        public Int64 SourceOffset { get; set; }                     //zip part offset  in the http content
        public Int64 TotalSize { get; set; }                        //zip part size
        public Int64 SourceUTC { get; set; }

        public string DestinationFileName { get; set; } 
        public Int64 BytesWritten { get; set; }
        public Int32 PercentComplete { get; set; }
        public FileWriter Writer { get; set; }
        public Object UserData { get; set; }
        public Int32 Retries { get; set; }
    }
}
