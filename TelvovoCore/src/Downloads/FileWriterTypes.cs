/*
 * Event data a file writer reports for progress and errors, and a buffered chunk holding its
 * bytes, destination offset, length and own retry count.
 */
using Telvovo.Core.Diagnostics;
using Telvovo.Core.Downloads.CacheMap;

namespace Telvovo.Core.Downloads 
{
    public class FileWriterEventArgs
    {
        public string FileName { get; set; }
        public long BytesWritten { get; set; }
        public long TotalBytesWritten { get; set; }

        public string Message { get; set; }

    }

    class FileWriterChunk
    {
        
        public long Offset { get; set; }
        public byte[] Data { get; set; }
        public int Length { get; set; }
        public int Retries { get; set; }
    }
}
