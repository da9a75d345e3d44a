/*
 * Holds one product's download progress: byte counts, speed, seconds remaining and a rounded
 * percent.
 */
namespace Telvovo.Core.Player
{
	public class DownloadProgressEventArgs : PlayerEventArgs
	{
		public long DownloadedBytes;
		public long TotalBytesToPlay;
		public long TotalBytes;
		public int SpeedKBSec;
		public int TimeRemainingSecs;
		public double PercentDownloaded;
	}
}
