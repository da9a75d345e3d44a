/*
 * Describes one unit of work for a download thread: the byte range of the source to fetch with a
 * ranged request, where in the destination to write it, the FileWriter whose cache map records it,
 * and how often it has been retried.
 */
using System;
using System.Linq;
using Telvovo.Core.Downloads.CacheMap;

namespace Telvovo.Core.Downloads
{
    class DownloadChunk
    {
        public Uri Source { get; set; }                 
        public long SourceOffset { get; set; }          //start offset where downloadjob should begin reading
        public long SourceLength { get; set; }          //total length of data to be read from source
        public long ChunkLength { get; set; }           //download job chunk length
        public long LocalOffset { get; set; }           //start offset where the write should begin within the destination file
        public FileWriter Writer { get; set; }
        public Int32 Retries { get; set; }
    }
}
