/*
 * Wraps a COM game-stream queue so the app can queue, download, play, pause, delete and uninstall
 * games and read per-slot details. The constructor starts an STA thread, creates the queue there,
 * subscribes to its events and waits until that is done. Each public method runs its queue call in
 * a lambda through Dispatcher.Invoke on the Dispatcher looked up for that thread. It traces any
 * exception and returns -1, false or an empty string on failure. Queue events carry a product ID
 * or string counters, which are logged or parsed and then raised again as .NET events that log
 * subscriber exceptions. Dispose shuts that Dispatcher down.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Telvovo.Core.Diagnostics;
using System.IO;
using System.Windows.Threading;
using System.Diagnostics;

namespace Telvovo.Core.Player
{
	#region Event Delegates
	/// <summary>
	/// Subscribers receive this interface as sender and args carrying the product ID.
	/// </summary>
	public delegate void PlayerEventDelegate(Object sender, PlayerEventArgs args);
	public delegate void PlayerProgressDelegate(Object sender, DownloadProgressEventArgs args);
	#endregion Event Delegates

	internal class PlayerCOMInterface : IDisposable
	{
		#region Private Player Fields
		/// <summary>
		/// Created on the player thread and read only inside Dispatcher.Invoke lambdas; it is unset
		/// until the constructor's wait returns.
		/// </summary>
		private CylaRix.GameStreamQueueClass _queue;
		/// <summary>
		/// Only appears in the uninstall failure log message.
		/// </summary>
		private Partner _partner;
		private Thread _playerThread;
		#endregion

		#region Public Player Properties	
		
		/// <summary>
		/// Looks up the Dispatcher for the player thread on every access rather than caching it;
		/// every queue call below goes through it.
		/// </summary>
		public Dispatcher Dispatcher
		{
			get { return Dispatcher.FromThread(_playerThread); }
		}

		/// <summary>
		/// Write-only: hands the window handle to the queue as a 32-bit int inside Invoke, and
		/// unlike the methods below it has no catch, so any failure reaches the setter's caller.
		/// </summary>
		public IntPtr NotifyWindow
		{
			set 
			{ 
				this.Dispatcher.Invoke(new Action(() =>
				{
					_queue.NotifyWindow = value.ToInt32();
				}));
			}
		}
		#endregion	
	
		#region Constructor(s)
		public PlayerCOMInterface(Partner partner)
		{		
			_partner = partner;

			// The constructor blocks on this event until the thread has created the queue and
			// attached every handler, so no method can reach a null _queue. A failure to create the
			// queue, e.g. when the player is not registered, is handed back for the constructor to
			// throw; left unhandled on the thread it would end the process.
			ManualResetEvent ready = new ManualResetEvent(false);
			Exception failure = null;

			_playerThread = new Thread(new ThreadStart(() =>
			{
				try
				{
					_queue = new CylaRix.GameStreamQueueClass();
					_queue.OnCacheComplete += new CylaRix.IGameStreamQueueEvents_OnCacheCompleteEventHandler(_queue_OnCacheComplete);
					_queue.OnDownloadProgress += new CylaRix.IGameStreamQueueEvents_OnDownloadProgressEventHandler(_queue_OnDownloadProgress);
					_queue.OnGameEnded += new CylaRix.IGameStreamQueueEvents_OnGameEndedEventHandler(_queue_OnGameEnded);
					_queue.OnGameSessionViolation += new CylaRix.IGameStreamQueueEvents_OnGameSessionViolationEventHandler(_queue_OnGameSessionViolation);
					_queue.OnGameStarted += new CylaRix.IGameStreamQueueEvents_OnGameStartedEventHandler(_queue_OnGameStarted);
					_queue.OnGameUpdate += new CylaRix.IGameStreamQueueEvents_OnGameUpdateEventHandler(_queue_OnGameUpdate);
					_queue.OnInstallComplete += new CylaRix.IGameStreamQueueEvents_OnInstallCompleteEventHandler(_queue_OnInstallComplete);
					_queue.OnPreCacheComplete += new CylaRix.IGameStreamQueueEvents_OnPreCacheCompleteEventHandler(_queue_OnPreCacheComplete);
				}
				catch (Exception ex)
				{
					failure = ex;
					ready.Set();
					return;
				}

				// The thread owns the Dispatcher that every call below goes through and serves it
				// until Dispose shuts it down.
				Dispatcher playerDispatcher = Dispatcher.CurrentDispatcher;
				ready.Set();
				Dispatcher.Run();
			}));
			// Apartment state must be set before Start, because SetApartmentState throws once the
			// thread is running; the queue is created in this STA.
			_playerThread.SetApartmentState(ApartmentState.STA);
			// Serving the Dispatcher does not hold the process open.
			_playerThread.IsBackground = true;
			_playerThread.Start();

			ready.WaitOne();
			ready.Close();
			if (failure != null)
				throw new ApplicationException("Unable to create the player: " + failure.Message, failure);
		}
		#endregion

		#region player events
		/// <summary>
		/// Each handler in this group logs the product ID, wraps it in a new PlayerEventArgs and
		/// raises the public event of the same name, one to one.
		/// </summary>
		void _queue_OnGameUpdate(string productID)
		{
			LoggingController.Log(String.Format("OnGameUpdate: {0}", productID));

			DoOnGameUpdate(new PlayerEventArgs() { ProductID = productID});
		}
		void _queue_OnGameSessionViolation(string productID)
		{
			LoggingController.Log(String.Format("OnGameSessionViolation: {0}", productID));

			DoOnGameSessionViolation(new PlayerEventArgs() { ProductID = productID });
		}
		void _queue_OnGameEnded(string productID)
		{
			LoggingController.Log(String.Format("OnGameEnded: {0}", productID));

			DoOnGameEnded(new PlayerEventArgs() { ProductID = productID });
		}
		void _queue_OnGameStarted(string productID)
		{
			LoggingController.Log(String.Format("OnGameStarted: {0}", productID));

			DoOnGameStarted(new PlayerEventArgs() { ProductID = productID });
		}
		void _queue_OnCacheComplete(string productID)
		{
			LoggingController.Log(String.Format("OnCacheComplete: {0}", productID));

			DoOnCacheComplete(new PlayerEventArgs() { ProductID = productID });
		}
		void _queue_OnPreCacheComplete(string productID)
		{
			LoggingController.Log(String.Format("OnPreCacheComplete: {0}", productID));

			DoOnPreCacheComplete(new PlayerEventArgs() { ProductID = productID });
		}
		void _queue_OnInstallComplete(string productID)
		{
			LoggingController.Log(String.Format("OnInstallComplete: {0}", productID));

			DoOnInstallComplete(new PlayerEventArgs() { ProductID = productID });
		}
		/// <summary>
		/// Every counter arrives as a string; Convert turns null into 0 and throws FormatException
		/// on non-numeric text, which leaves this handler before any event is raised.
		/// </summary>
		void _queue_OnDownloadProgress(string productID, string DownloadedBytesStr, string TotalBytesToPlayStr, string TotalBytesStr, string SpeedKBSec, string TimeRemainingSecs)
		{
			long downloadedBytes = Convert.ToInt64(DownloadedBytesStr);
			long totalBytesToPlay = Convert.ToInt64(TotalBytesToPlayStr);
			long totalBytes = Convert.ToInt64(TotalBytesStr);
			int speedKBSec = Convert.ToInt32(SpeedKBSec);
			int timeRemainingSecs = Convert.ToInt32(TimeRemainingSecs);
			double percentDownloaded = 0;

			// Both counts must be nonzero, otherwise the percent stays 0, which also keeps a zero
			// total from producing Infinity or NaN. Example: 512 of 2048 bytes gives 25, and 1 of
			// 3 gives 33.333..., rounded below to 33.33.
			if (downloadedBytes != 0 && totalBytes != 0)
				percentDownloaded = (((double)downloadedBytes / totalBytes) * 100);

			DoOnDownloadProgress(new DownloadProgressEventArgs()
			{
				ProductID = productID,
				DownloadedBytes = downloadedBytes,
				TotalBytesToPlay = totalBytesToPlay,
				TotalBytes = totalBytes,
				SpeedKBSec = speedKBSec,
				TimeRemainingSecs = timeRemainingSecs,
				PercentDownloaded = Math.Round(percentDownloaded, 2)
			});
		}	
		#endregion	

		#region IPlayer Events
		public event PlayerEventDelegate OnGameUpdate;
		/// <summary>
		/// Every DoOn method raises its event inside try/catch: a subscriber's exception is logged
		/// and swallowed, and subscribers after it in the invocation list are not called for that
		/// raise.
		/// </summary>
		private void DoOnGameUpdate(PlayerEventArgs args)
		{
			try
			{
				if(this.OnGameUpdate != null) { this.OnGameUpdate(this, args); }
			}
			catch (Exception ex)
			{
				LoggingController.LogError(ex);
			}
		}
		public event PlayerProgressDelegate OnDownloadProgress;
		/// <summary>
		/// Unlike DoOnGameUpdate, this and the remaining raisers are public, so outside code can
		/// raise these events too.
		/// </summary>
		public void DoOnDownloadProgress(DownloadProgressEventArgs args)
		{
			try
			{
				if (this.OnDownloadProgress != null) { this.OnDownloadProgress(this, args); }
			}
			catch (Exception ex)
			{
				LoggingController.LogError(ex);
			}
		}
		public event PlayerEventDelegate OnInstallComplete;
		public void DoOnInstallComplete(PlayerEventArgs args)
		{
			try
			{
				if (this.OnInstallComplete != null) { this.OnInstallComplete(this, args); }
			}
			catch (Exception ex)
			{
				LoggingController.LogError(ex);
			}
		}
		public event PlayerEventDelegate OnPreCacheComplete;
		public void DoOnPreCacheComplete(PlayerEventArgs args)
		{
			try
			{
				if (this.OnPreCacheComplete != null) { this.OnPreCacheComplete(this, args); }
			}
			catch (Exception ex)
			{
				LoggingController.LogError(ex);
			}
		}
		public event PlayerEventDelegate OnCacheComplete;
		public void DoOnCacheComplete(PlayerEventArgs args)
		{
			try
			{
				if (this.OnCacheComplete != null) { this.OnCacheComplete(this, args); }
			}
			catch (Exception ex)
			{
				LoggingController.LogError(ex);
			}
		}
		public event PlayerEventDelegate OnGameStarted;
		public void DoOnGameStarted(PlayerEventArgs args)
		{
			try
			{
				if (this.OnGameStarted != null) { this.OnGameStarted(this, args); }
			}
			catch (Exception ex)
			{
				LoggingController.LogError(ex);
			}
		}
		public event PlayerEventDelegate OnGameEnded;
		public void DoOnGameEnded(PlayerEventArgs args)
		{
			try
			{
				if (this.OnGameEnded != null) { this.OnGameEnded(this, args); }
			}
			catch (Exception ex)
			{
				LoggingController.LogError(ex);
			}
		}
		public event PlayerEventDelegate OnGameSessionViolation;
		public void DoOnGameSessionViolation(PlayerEventArgs args)
		{
			try
			{
				if (this.OnGameSessionViolation != null) { this.OnGameSessionViolation(this, args); }
			}
			catch (Exception ex)
			{
				LoggingController.LogError(ex);
			}
		}
		public event PlayerEventDelegate OnGameQueued;
		public void DoOnGameQueued(PlayerEventArgs args)
		{
			try
			{
				if (this.OnGameQueued != null) { this.OnGameQueued(this, args); }
			}
			catch (Exception ex)
			{
				LoggingController.LogError(ex);
			}
		}
		#endregion IPlayer Events

		#region IPlayer Methods
		/// <summary>
		/// Returns the product's slot in the queue; -1 is both what the other methods treat as not
		/// queued and what a failed call returns, so callers cannot tell the two apart.
		/// </summary>
		public int GetGameIndex(string productID)
		{
			int returnvalue = -1;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					returnvalue = _queue.IndexOf(productID);			
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}			
			}));

			return returnvalue;
		}

		/// <summary>
		/// This and the index-based getters below read one slot of a queue collection and return a
		/// default (-1 or an empty string) when the index is bad or the call throws; the error is
		/// only traced.
		/// </summary>
		public int GetGameStatus(int index)
		{
			int returnValue = -1;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					returnValue = (int)_queue.get_GameStatus(index);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));

			return returnValue;
		}

		public long GetGameDownloadedBytes(int index)
		{
			long returnValue = -1;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					returnValue = _queue.get_DownloadedBytes(index);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));

			return returnValue;
		}

		/// <summary>
		/// Archive size is the slot's TotalBytes, the same figure progress events report as
		/// TotalBytes.
		/// </summary>
		public long GetGameArchiveSize(int index)
		{
			long returnValue = -1;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					returnValue = _queue.get_TotalBytes(index);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));

			return returnValue;
		}

		public string GetGameProductName(int index)
		{
			string returnValue = String.Empty;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					returnValue = _queue.get_Titles(index);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));

			return returnValue;
		}

		/// <summary>
		/// Precache size is the slot's TotalBytesToPlay, matching the field of that name in
		/// progress events.
		/// </summary>
		public long GetGamePrecacheSize(int index)
		{
			long returnValue = -1;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					returnValue = _queue.get_TotalBytesToPlay(index);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));

			return returnValue;
		}

		/// <summary>
		/// Returns the queue's installed-applications string unparsed, or empty on failure.
		/// </summary>
		public string GetInstalledGames()
		{
			string returnValue = String.Empty;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					returnValue = _queue.GetInstalledApplications();
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));

			return returnValue;
		}

		/// <summary>
		/// -1 signals a failed read, distinct from 0 for an empty queue.
		/// </summary>
		public int GetQueueSize()
		{
			int returnValue = -1;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					returnValue = _queue.Count;
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));

			return returnValue;
		}

		public string GetGameID(int index)
		{
			string returnvalue = String.Empty;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					returnvalue = _queue.get_ProductIDs(index);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));

			return returnvalue;
		}

		/// <summary>
		/// Looks the slot up first and does nothing if the product is not queued.
		/// </summary>
		public void DeleteGame(string gameID)
		{
			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					int gameIdx = _queue.IndexOf(gameID);

					if (gameIdx != -1)
						_queue.DeleteGame(gameIdx);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));
		}

		/// <summary>
		/// Deletes by slot without a lookup; an invalid index only produces a trace line.
		/// </summary>
		public void DeleteGame(int idx)
		{
			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					_queue.DeleteGame(idx);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));
		}

		/// <summary>
		/// Passes an empty second argument to AppendGame and returns the new slot, or -1 if the
		/// call throws.
		/// </summary>
		public int AppendGame(string productID)
		{
			int index = -1;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					index = _queue.AppendGame(productID, "");
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));

			return index;
		}

		/// <summary>
		/// Queues the product if it is absent, stores the session ID on its slot, then starts the
		/// download; returns StartDownload's result, or false if any step throws.
		/// </summary>
		public bool DownloadGame(string gameID, string sessionID)
		{
			bool result = false;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					// Logs the managed thread id so the log shows which thread ran the queue call.
					LoggingController.Log(String.Format("DownloadGame::CurrentThread = {0}", Thread.CurrentThread.ManagedThreadId));

					int idx = _queue.IndexOf(gameID);
					if (idx == -1)
						idx = _queue.AppendGame(gameID, String.Empty);

					//Add Session ID
					_queue.set_SessionIDs(idx, sessionID);
					result = _queue.StartDownload(idx);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));

			return result;
		}

		/// <summary>
		/// Same steps as DownloadGame, but ends with StartPlay; false on any exception.
		/// </summary>
		public bool PlayGame(string gameID, string sessionID)
		{
			bool result = false;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					int idx = _queue.IndexOf(gameID);
					if (idx == -1)
						idx = _queue.AppendGame(gameID, String.Empty);

					_queue.set_SessionIDs(idx, sessionID);
					result = _queue.StartPlay(idx);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));
		
			return result;
		}

		/// <summary>
		/// Stops the download only when the product is queued; an unqueued product is ignored.
		/// </summary>
		public void PauseDownload(string gameID)
		{
			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					int idx = _queue.IndexOf(gameID);
					if (idx != -1)
						_queue.StopDownload(idx);
				}
				catch(Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));
		}

		/// <summary>
		/// Stops any running download first, then uninstalls by product ID with the caller's
		/// option.
		/// </summary>
		public void UninstallGame(string gameID, int uninstallOption)
		{
			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					int idx = _queue.IndexOf(gameID);
					if (idx > -1)
						_queue.StopDownload(idx);

					// On a false return the failure is logged with the partner, the slot's last
					// error and the queue's last error code, then the product is looked up again
					// and removed from the queue, so a failed uninstall still drops its queue
					// entry.
					if (!_queue.UninstallGame(gameID, uninstallOption))
					{
						LoggingController.Log(String.Format("Error UnInstalling game!  PartnerID = {0}, ProductID = {1}, LastError = {2}, LastErrorCode = {3}",
														  _partner,
														  gameID,
														  _queue.GetGameLastError(idx),
														  _queue.GetQueueLastErrorCode()));

						idx = -1;
						idx = _queue.IndexOf(gameID);
						if (idx > -1)
							_queue.DeleteGame(idx);
					}
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));
		}

		/// <summary>
		/// Empty string both when the product is not queued and when the call fails.
		/// </summary>
		public string GetGameLastError(string gameID)
		{
			string lastError = String.Empty;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					int idx = _queue.IndexOf(gameID);
					if (idx > -1)
						lastError = _queue.GetGameLastError(idx);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));

			return lastError;
		}

		/// <summary>
		/// Reads the path from a short-lived control object rather than the queue; the finally
		/// releases it with FinalReleaseComObject even if reading the property throws.
		/// </summary>
		public string GetGameInstallPath()
		{
			string path = String.Empty;

			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					CylaRix.IControl pc = null;
					try
					{
						pc = new CylaRix.ControlClass();
						path = pc.GameInstallPath;
					}
					finally
					{
						if (pc != null)
							Marshal.FinalReleaseComObject(pc);
					}
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));

			return path;
		}

		/// <summary>
		/// A null or empty path throws inside the try, so it ends as a trace line and the caller
		/// sees no error; the directory is created before the control is told to use it.
		/// </summary>
		public void ChangeGameInstallPath(string path)
		{
			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					if (String.IsNullOrEmpty(path))
						throw new ArgumentNullException("ChangeGameInstallPath");

					if (!Directory.Exists(path))
						Directory.CreateDirectory(path);

					CylaRix.IControl pc = null;
					try
					{
						pc = new CylaRix.ControlClass();
						pc.GameInstallPath = path;
					}
					finally
					{
						if (pc != null)
							Marshal.FinalReleaseComObject(pc);
					}
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
			}));
		}

		/// <summary>
		/// Writes the queue only when it reports unsaved changes; failures go to LoggingController
		/// rather than Trace.
		/// </summary>
		public void SaveIfDirty()
		{
			this.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					if (_queue.IsDirty())
						_queue.Save();
				}
				catch (Exception ex)
				{
					LoggingController.LogError(ex);
				}
			}));
		}
		#endregion IPlayer Methods

		/// <summary>
		/// The disposing flag is not consulted, so both paths shut down the player thread's
		/// Dispatcher; the catch keeps an exception from escaping, which matters on the finalizer
		/// thread.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			try
			{
				this.Dispatcher.InvokeShutdown();
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}
		}

		/// <summary>
		/// SuppressFinalize stops the finalizer from running the shutdown a second time.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		~PlayerCOMInterface()
		{
			this.Dispose(false);
		}
	}
}
