/*
 * Each interface method checks its matching public delegate field and, when one is set, calls it
 * with the same arguments; when the field is null the event is dropped without error. The fields
 * are the only state, and the constructor starts them all unset, so handlers must be assigned
 * before events arrive or those events are lost. m_dwCookie holds the connection-point value for
 * this helper and starts at 0. ClassInterfaceType.None exposes the class to COM only through
 * IGameStreamQueueEvents, and FHidden keeps it out of type library browsers.
 */
namespace CylaRix
{
	using System.Runtime.InteropServices;
	using System.Runtime.InteropServices.ComTypes;

	/// <summary>
	/// Wrapper class for handling callbacks from IGameStreamQueueEvents.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FHidden)]
	public sealed class IGameStreamQueueEvents_SinkHelper
		: IGameStreamQueueEvents
	{
		/// <summary>
		/// IGameStreamQueueEvents_OnActivateEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnActivateEventHandler m_OnActivateDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnCreateEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnCreateEventHandler m_OnCreateDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnDestroyEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnDestroyEventHandler m_OnDestroyDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnPromptForActivationCodeEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnPromptForActivationCodeEventHandler m_OnPromptForActivationCodeDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnBadActivationCodeEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnBadActivationCodeEventHandler m_OnBadActivationCodeDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnDownloadingBinariesEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnDownloadingBinariesEventHandler m_OnDownloadingBinariesDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnDownloadProgressEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnDownloadProgressEventHandler m_OnDownloadProgressDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnPreCacheCompleteEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnPreCacheCompleteEventHandler m_OnPreCacheCompleteDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnCacheCompleteEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnCacheCompleteEventHandler m_OnCacheCompleteDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnGameStartedEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnGameStartedEventHandler m_OnGameStartedDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnGameEndedEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnGameEndedEventHandler m_OnGameEndedDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnGameSessionViolationEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnGameSessionViolationEventHandler m_OnGameSessionViolationDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnGameSessionExpiredEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnGameSessionExpiredEventHandler m_OnGameSessionExpiredDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnInstallCompleteEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnInstallCompleteEventHandler m_OnInstallCompleteDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnCustomSessionExpireNoticeEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnCustomSessionExpireNoticeEventHandler m_OnCustomSessionExpireNoticeDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnCustomSessionExpiredEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnCustomSessionExpiredEventHandler m_OnCustomSessionExpiredDelegate;
		/// <summary>
		/// IGameStreamQueueEvents_OnGameUpdateEventHandler delegate.
		/// </summary>
		public IGameStreamQueueEvents_OnGameUpdateEventHandler m_OnGameUpdateDelegate;
		/// <summary>
		/// Connection point cookie.
		/// </summary>
		public int m_dwCookie;

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnActivate events.
		/// </summary>
		public void OnActivate()
		{
			// The field is read when the event arrives, so a handler assigned or replaced later
			// takes effect from the next OnActivate on; while the field is null the call does
			// nothing.
			if (m_OnActivateDelegate != null)
			{
				// If the field holds a combined delegate, every handler in its invocation list
				// runs in order; an exception from any of them stops the rest and propagates out
				// of this method to whoever raised the event.
				m_OnActivateDelegate();
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnCreate events.
		/// </summary>
		public void OnCreate()
		{
			if (m_OnCreateDelegate != null)
			{
				// No arguments are passed, so the handler learns only that the event happened;
				// OnCreate and OnDestroy carry no data.
				m_OnCreateDelegate();
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnDestroy events.
		/// </summary>
		public void OnDestroy()
		{
			if (m_OnDestroyDelegate != null)
			{
				m_OnDestroyDelegate();
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnPromptForActivationCode events.
		/// </summary>
		public void OnPromptForActivationCode(string strName, bool bRequired, bool bLAN, ref int dwCookie, ref string strActivationCode)
		{
			// With no handler attached, dwCookie and strActivationCode return exactly as the
			// caller passed them.
			if (m_OnPromptForActivationCodeDelegate != null)
			{
				// dwCookie and strActivationCode are passed by reference, so values the handler
				// writes reach the caller of OnPromptForActivationCode. With several handlers
				// attached, each sees the previous one's writes and the last write wins: if the
				// first sets dwCookie to 7 and the second to 9, the caller gets 9.
				m_OnPromptForActivationCodeDelegate(strName, bRequired, bLAN, ref dwCookie, ref strActivationCode);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnBadActivationCode events.
		/// </summary>
		public void OnBadActivationCode(string strName, string strActivationCode, ref bool bRetry)
		{
			if (m_OnBadActivationCodeDelegate != null)
			{
				// bRetry is by reference, so the caller reads back whatever the handler leaves in
				// it; with no handler set it keeps the caller's value.
				m_OnBadActivationCodeDelegate(strName, strActivationCode, ref bRetry);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnDownloadingBinaries events.
		/// </summary>
		public void OnDownloadingBinaries(string strBaseURL, string strRobotName, string strInstallDir)
		{
			if (m_OnDownloadingBinariesDelegate != null)
			{
				// The three strings pass through in the order they arrived, with no null or format
				// checks here.
				m_OnDownloadingBinariesDelegate(strBaseURL, strRobotName, strInstallDir);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnDownloadProgress events.
		/// </summary>
		public void OnDownloadProgress(string strBaseURL, string strRobotName, string strInstallDir, string strCurrentFile, string strProgress, string strLogMessage)
		{
			if (m_OnDownloadProgressDelegate != null)
			{
				// All six strings are forwarded unchanged; strProgress stays text and is not
				// parsed here, so any numeric reading of it is up to the handler.
				m_OnDownloadProgressDelegate(strBaseURL, strRobotName, strInstallDir, strCurrentFile, strProgress, strLogMessage);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnPreCacheComplete events.
		/// </summary>
		public void OnPreCacheComplete(string strRobotName)
		{
			if (m_OnPreCacheCompleteDelegate != null)
			{
				// The cache, game, install and session events from here on all take a single
				// strRobotName and pass it straight through, with no state kept between events.
				m_OnPreCacheCompleteDelegate(strRobotName);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnCacheComplete events.
		/// </summary>
		public void OnCacheComplete(string strRobotName)
		{
			if (m_OnCacheCompleteDelegate != null)
			{
				m_OnCacheCompleteDelegate(strRobotName);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnGameStarted events.
		/// </summary>
		public void OnGameStarted(string strRobotName)
		{
			if (m_OnGameStartedDelegate != null)
			{
				m_OnGameStartedDelegate(strRobotName);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnGameEnded events.
		/// </summary>
		public void OnGameEnded(string strRobotName)
		{
			if (m_OnGameEndedDelegate != null)
			{
				m_OnGameEndedDelegate(strRobotName);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnGameSessionViolation events.
		/// </summary>
		public void OnGameSessionViolation(string strRobotName)
		{
			if (m_OnGameSessionViolationDelegate != null)
			{
				m_OnGameSessionViolationDelegate(strRobotName);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnGameSessionExpired events.
		/// </summary>
		public void OnGameSessionExpired(string strRobotName)
		{
			if (m_OnGameSessionExpiredDelegate != null)
			{
				// OnGameSessionExpired and OnCustomSessionExpired use separate fields, so a
				// handler attached to one never receives the other.
				m_OnGameSessionExpiredDelegate(strRobotName);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnInstallComplete events.
		/// </summary>
		public void OnInstallComplete(string strRobotName)
		{
			if (m_OnInstallCompleteDelegate != null)
			{
				m_OnInstallCompleteDelegate(strRobotName);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnCustomSessionExpireNotice events.
		/// </summary>
		public void OnCustomSessionExpireNotice(string strRobotName)
		{
			if (m_OnCustomSessionExpireNoticeDelegate != null)
			{
				// OnCustomSessionExpireNotice is a distinct event from OnCustomSessionExpired, and
				// each needs its own handler.
				m_OnCustomSessionExpireNoticeDelegate(strRobotName);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnCustomSessionExpired events.
		/// </summary>
		public void OnCustomSessionExpired(string strRobotName)
		{
			if (m_OnCustomSessionExpiredDelegate != null)
			{
				m_OnCustomSessionExpiredDelegate(strRobotName);
				return;
			}
		}

		/// <summary>
		/// Handle IGameStreamQueueEvents.OnGameUpdate events.
		/// </summary>
		public void OnGameUpdate(string strRobotName)
		{
			if (m_OnGameUpdateDelegate != null)
			{
				// OnGameUpdate follows the same check-then-invoke pattern, so with a null field it
				// does nothing.
				m_OnGameUpdateDelegate(strRobotName);
				return;
			}
		}

		/// <summary>
		/// Creates a new IGameStreamQueueEvents_SinkHelper.
		/// </summary>
		internal IGameStreamQueueEvents_SinkHelper()
		{
			// The constructor is internal, so only code in this assembly can create a helper; the
			// cookie stays 0 until it is assigned.
			m_dwCookie = 0;
			// Every handler starts unset, so any event that arrives before its field is assigned
			// is discarded.
			m_OnActivateDelegate = null;
			m_OnCreateDelegate = null;
			m_OnDestroyDelegate = null;
			m_OnPromptForActivationCodeDelegate = null;
			m_OnBadActivationCodeDelegate = null;
			m_OnDownloadingBinariesDelegate = null;
			m_OnDownloadProgressDelegate = null;
			m_OnPreCacheCompleteDelegate = null;
			m_OnCacheCompleteDelegate = null;
			m_OnGameStartedDelegate = null;
			m_OnGameEndedDelegate = null;
			m_OnGameSessionViolationDelegate = null;
			m_OnGameSessionExpiredDelegate = null;
			m_OnInstallCompleteDelegate = null;
			m_OnCustomSessionExpireNoticeDelegate = null;
			m_OnCustomSessionExpiredDelegate = null;
			m_OnGameUpdateDelegate = null;
		}
	}
}
