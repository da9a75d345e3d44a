/*
 * The outgoing (source) interface of the native download queue, the delegates its events take,
 * the _Event interface that GameStreamQueueClass and its coclass interface expose, the Control
 * coclass interface, and the EventProvider that joins a subscriber to the native connection point
 * through IGameStreamQueueEvents_SinkHelper. The native type library's DispIds and event interface
 * identifier are not known here: the methods are numbered in the sink helper's order, and the Guid
 * is this assembly's own.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace CylaRix
{
    /// <summary>
    /// Because the interface is dispatch-only, the native source fires each event through
    /// IDispatch.Invoke with a DispId, so a method receives a call only when its DispId matches the
    /// number the native side sends. The type's Guid is also what Add passes to
    /// FindConnectionPoint, so changing it changes which connection point is requested.
    /// </summary>
    [ComImport, Guid("52124E26-83BF-4645-AEC8-50C41CB9DAFD"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface IGameStreamQueueEvents
    {
        /// <summary>
        /// The first three events carry no arguments, so a handler learns only that the event
        /// happened, not which game it concerns.
        /// </summary>
        [DispId(1)]
        void OnActivate();
        [DispId(2)]
        void OnCreate();
        [DispId(3)]
        void OnDestroy();
        /// <summary>
        /// dwCookie and strActivationCode are marked [In, Out] and passed by ref, so a handler can
        /// assign new values, for example an activation code typed by the user, and those values
        /// travel back to the native caller when the call returns.
        /// </summary>
        [DispId(4)]
        void OnPromptForActivationCode([In] [MarshalAs(UnmanagedType.BStr)] string strName, [In] bool bRequired, [In] bool bLAN, [In, Out] ref int dwCookie, [In, Out] [MarshalAs(UnmanagedType.BStr)] ref string strActivationCode);
        /// <summary>
        /// bRetry is the only value a handler can hand back here, as a by-ref bool the handler
        /// overwrites before returning.
        /// </summary>
        [DispId(5)]
        void OnBadActivationCode([In] [MarshalAs(UnmanagedType.BStr)] string strName, [In] [MarshalAs(UnmanagedType.BStr)] string strActivationCode, [In, Out] ref bool bRetry);
        [DispId(6)]
        void OnDownloadingBinaries([In] [MarshalAs(UnmanagedType.BStr)] string strBaseURL, [In] [MarshalAs(UnmanagedType.BStr)] string strRobotName, [In] [MarshalAs(UnmanagedType.BStr)] string strInstallDir);
        /// <summary>
        /// All six values arrive as BSTR strings, strProgress included, so a handler that wants a
        /// number has to parse it and decide what to do when parsing fails.
        /// </summary>
        [DispId(7)]
        void OnDownloadProgress([In] [MarshalAs(UnmanagedType.BStr)] string strBaseURL, [In] [MarshalAs(UnmanagedType.BStr)] string strRobotName, [In] [MarshalAs(UnmanagedType.BStr)] string strInstallDir, [In] [MarshalAs(UnmanagedType.BStr)] string strCurrentFile, [In] [MarshalAs(UnmanagedType.BStr)] string strProgress, [In] [MarshalAs(UnmanagedType.BStr)] string strLogMessage);
        /// <summary>
        /// This and every later event take a single strRobotName string, so one handler shape fits
        /// all of them.
        /// </summary>
        [DispId(8)]
        void OnPreCacheComplete([In] [MarshalAs(UnmanagedType.BStr)] string strRobotName);
        [DispId(9)]
        void OnCacheComplete([In] [MarshalAs(UnmanagedType.BStr)] string strRobotName);
        [DispId(10)]
        void OnGameStarted([In] [MarshalAs(UnmanagedType.BStr)] string strRobotName);
        [DispId(11)]
        void OnGameEnded([In] [MarshalAs(UnmanagedType.BStr)] string strRobotName);
        [DispId(12)]
        void OnGameSessionViolation([In] [MarshalAs(UnmanagedType.BStr)] string strRobotName);
        [DispId(13)]
        void OnGameSessionExpired([In] [MarshalAs(UnmanagedType.BStr)] string strRobotName);
        [DispId(14)]
        void OnInstallComplete([In] [MarshalAs(UnmanagedType.BStr)] string strRobotName);
        [DispId(15)]
        void OnCustomSessionExpireNotice([In] [MarshalAs(UnmanagedType.BStr)] string strRobotName);
        [DispId(16)]
        void OnCustomSessionExpired([In] [MarshalAs(UnmanagedType.BStr)] string strRobotName);
        [DispId(17)]
        void OnGameUpdate([In] [MarshalAs(UnmanagedType.BStr)] string strRobotName);
    }

    /// <summary>
    /// Each delegate repeats its interface method's parameters without the marshalling attributes,
    /// and keeps ref on exactly the parameters the interface marks [In, Out], so a handler's
    /// assignments reach whoever invoked it.
    /// </summary>
    public delegate void IGameStreamQueueEvents_OnActivateEventHandler();
    public delegate void IGameStreamQueueEvents_OnCreateEventHandler();
    public delegate void IGameStreamQueueEvents_OnDestroyEventHandler();
    public delegate void IGameStreamQueueEvents_OnPromptForActivationCodeEventHandler(string strName, bool bRequired, bool bLAN, ref int dwCookie, ref string strActivationCode);
    public delegate void IGameStreamQueueEvents_OnBadActivationCodeEventHandler(string strName, string strActivationCode, ref bool bRetry);
    public delegate void IGameStreamQueueEvents_OnDownloadingBinariesEventHandler(string strBaseURL, string strRobotName, string strInstallDir);
    public delegate void IGameStreamQueueEvents_OnDownloadProgressEventHandler(string strBaseURL, string strRobotName, string strInstallDir, string strCurrentFile, string strProgress, string strLogMessage);
    public delegate void IGameStreamQueueEvents_OnPreCacheCompleteEventHandler(string strRobotName);
    public delegate void IGameStreamQueueEvents_OnCacheCompleteEventHandler(string strRobotName);
    public delegate void IGameStreamQueueEvents_OnGameStartedEventHandler(string strRobotName);
    public delegate void IGameStreamQueueEvents_OnGameEndedEventHandler(string strRobotName);
    public delegate void IGameStreamQueueEvents_OnGameSessionViolationEventHandler(string strRobotName);
    public delegate void IGameStreamQueueEvents_OnGameSessionExpiredEventHandler(string strRobotName);
    public delegate void IGameStreamQueueEvents_OnInstallCompleteEventHandler(string strRobotName);
    public delegate void IGameStreamQueueEvents_OnCustomSessionExpireNoticeEventHandler(string strRobotName);
    public delegate void IGameStreamQueueEvents_OnCustomSessionExpiredEventHandler(string strRobotName);
    public delegate void IGameStreamQueueEvents_OnGameUpdateEventHandler(string strRobotName);

    /// <summary>
    /// ComEventInterface names both the source interface and the provider type; when a handler is
    /// added to these events on a COM object, the runtime builds an
    /// IGameStreamQueueEvents_EventProvider around that object and forwards the add or remove to
    /// it.
    /// </summary>
    [ComEventInterface(typeof(IGameStreamQueueEvents), typeof(IGameStreamQueueEvents_EventProvider)), ComVisible(false), Guid("3DB1389B-781F-49BD-AFD3-32926A0ACE36")]
    public interface IGameStreamQueueEvents_Event
    {
        /// <summary>
        /// The event names and delegate types line up one to one with the source interface methods
        /// above, in the same order.
        /// </summary>
        event IGameStreamQueueEvents_OnActivateEventHandler OnActivate;
        event IGameStreamQueueEvents_OnCreateEventHandler OnCreate;
        event IGameStreamQueueEvents_OnDestroyEventHandler OnDestroy;
        event IGameStreamQueueEvents_OnPromptForActivationCodeEventHandler OnPromptForActivationCode;
        event IGameStreamQueueEvents_OnBadActivationCodeEventHandler OnBadActivationCode;
        event IGameStreamQueueEvents_OnDownloadingBinariesEventHandler OnDownloadingBinaries;
        event IGameStreamQueueEvents_OnDownloadProgressEventHandler OnDownloadProgress;
        event IGameStreamQueueEvents_OnPreCacheCompleteEventHandler OnPreCacheComplete;
        event IGameStreamQueueEvents_OnCacheCompleteEventHandler OnCacheComplete;
        event IGameStreamQueueEvents_OnGameStartedEventHandler OnGameStarted;
        event IGameStreamQueueEvents_OnGameEndedEventHandler OnGameEnded;
        event IGameStreamQueueEvents_OnGameSessionViolationEventHandler OnGameSessionViolation;
        event IGameStreamQueueEvents_OnGameSessionExpiredEventHandler OnGameSessionExpired;
        event IGameStreamQueueEvents_OnInstallCompleteEventHandler OnInstallComplete;
        event IGameStreamQueueEvents_OnCustomSessionExpireNoticeEventHandler OnCustomSessionExpireNotice;
        event IGameStreamQueueEvents_OnCustomSessionExpiredEventHandler OnCustomSessionExpired;
        event IGameStreamQueueEvents_OnGameUpdateEventHandler OnGameUpdate;
    }

    /// <summary>
    /// The queue's coclass interface: what `new GameStreamQueue()` creates.
    /// </summary>
    [ComImport, Guid("B683481F-3337-4B88-8CF4-47AF4B8FA26E"), CoClass(typeof(GameStreamQueueClass))]
    public interface GameStreamQueue : IGameStreamQueue, IGameStreamQueueEvents_Event
    {
    }

    /// <summary>
    /// The control's coclass interface: what `new Control()` creates.
    /// </summary>
    [ComImport, Guid("27EC8FD1-C88F-4312-A0F5-89C63429B4D2"), CoClass(typeof(ControlClass))]
    public interface Control : IControlEx
    {
    }

    /// <summary>
    /// Each subscription gets its own sink helper, advised on the native object's connection point
    /// for IGameStreamQueueEvents; removing the handler unadvises that helper.
    /// </summary>
    internal sealed class IGameStreamQueueEvents_EventProvider : IGameStreamQueueEvents_Event, IDisposable
    {
        /// <summary>
        /// Held from construction onward and never cleared, so the connection point can be looked
        /// up again after Dispose.
        /// </summary>
        private IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Stays null until the first Add, and Dispose sets it back to null.
        /// </summary>
        private IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// Holds one sink helper per successful add, in the order added; it is non-null exactly
        /// when m_ConnectionPoint is.
        /// </summary>
        private ArrayList m_aEventSinkHelpers;

        public IGameStreamQueueEvents_EventProvider(object pointContainer)
        {
            // The cast throws InvalidCastException if the wrapped object does not implement
            // IConnectionPointContainer, so a provider cannot be built around such an object.
            m_ConnectionPointContainer = (IConnectionPointContainer)pointContainer;
        }

        /// <summary>
        /// Takes the lock on this, as Remove and Dispose do, so adds, removes and teardown never
        /// interleave on the shared list and connection point.
        /// </summary>
        private void Add(Action<IGameStreamQueueEvents_SinkHelper> setHandler)
        {
            lock (this)
            {
                if (m_ConnectionPoint == null)
                {
                    // The connection point is looked up by the Guid of IGameStreamQueueEvents
                    // declared above; a failing HRESULT from the lookup surfaces as an exception
                    // from this call.
                    Guid eventsGuid = typeof(IGameStreamQueueEvents).GUID;
                    m_ConnectionPointContainer.FindConnectionPoint(ref eventsGuid, out m_ConnectionPoint);
                    // The list is created in the same step as the connection point lookup, which
                    // keeps both fields null or non-null together.
                    m_aEventSinkHelpers = new ArrayList();
                }
                IGameStreamQueueEvents_SinkHelper helper = new IGameStreamQueueEvents_SinkHelper();
                int cookie;
                // If Advise throws, the helper is never added to the list, so nothing later tries
                // to unadvise a connection that was never made.
                m_ConnectionPoint.Advise(helper, out cookie);
                // The cookie is stored on the helper so that Remove and Dispose can unadvise
                // exactly this connection and no other.
                helper.m_dwCookie = cookie;
                // setHandler writes the delegate into the one field that belongs to the event
                // being subscribed. Adding the same handler twice creates two helpers and two
                // cookies, so the native object calls it twice, and one removal drops only the
                // first match.
                setHandler(helper);
                m_aEventSinkHelpers.Add(helper);
            }
        }

        /// <summary>
        /// Removes at most one subscription: the first helper, in add order, whose field for this
        /// event equals the given delegate. If nothing matches, or nothing was ever added, nothing
        /// changes.
        /// </summary>
        private void Remove(Func<IGameStreamQueueEvents_SinkHelper, bool> holdsHandler)
        {
            lock (this)
            {
                if (m_aEventSinkHelpers == null)
                    return;
                foreach (IGameStreamQueueEvents_SinkHelper helper in m_aEventSinkHelpers)
                {
                    if (holdsHandler(helper))
                    {
                        // The helper leaves the list before Unadvise runs, so if Unadvise throws,
                        // the helper is already gone from the list.
                        m_aEventSinkHelpers.Remove(helper);
                        m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                        // Returning straight after changing the list means the foreach never
                        // advances over a modified ArrayList, which would throw
                        // InvalidOperationException.
                        return;
                    }
                }
            }
        }

        public event IGameStreamQueueEvents_OnActivateEventHandler OnActivate
        {
            add { Add(h => h.m_OnActivateDelegate = value); }
            // A null value matches nothing. Delegate Equals compares target and method, so a new
            // delegate made from the same instance method still removes the subscription that was
            // added earlier.
            remove { Remove(h => value != null && value.Equals(h.m_OnActivateDelegate)); }
        }

        public event IGameStreamQueueEvents_OnCreateEventHandler OnCreate
        {
            add { Add(h => h.m_OnCreateDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnCreateDelegate)); }
        }

        public event IGameStreamQueueEvents_OnDestroyEventHandler OnDestroy
        {
            add { Add(h => h.m_OnDestroyDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnDestroyDelegate)); }
        }

        public event IGameStreamQueueEvents_OnPromptForActivationCodeEventHandler OnPromptForActivationCode
        {
            add { Add(h => h.m_OnPromptForActivationCodeDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnPromptForActivationCodeDelegate)); }
        }

        public event IGameStreamQueueEvents_OnBadActivationCodeEventHandler OnBadActivationCode
        {
            add { Add(h => h.m_OnBadActivationCodeDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnBadActivationCodeDelegate)); }
        }

        public event IGameStreamQueueEvents_OnDownloadingBinariesEventHandler OnDownloadingBinaries
        {
            add { Add(h => h.m_OnDownloadingBinariesDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnDownloadingBinariesDelegate)); }
        }

        public event IGameStreamQueueEvents_OnDownloadProgressEventHandler OnDownloadProgress
        {
            add { Add(h => h.m_OnDownloadProgressDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnDownloadProgressDelegate)); }
        }

        public event IGameStreamQueueEvents_OnPreCacheCompleteEventHandler OnPreCacheComplete
        {
            add { Add(h => h.m_OnPreCacheCompleteDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnPreCacheCompleteDelegate)); }
        }

        public event IGameStreamQueueEvents_OnCacheCompleteEventHandler OnCacheComplete
        {
            add { Add(h => h.m_OnCacheCompleteDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnCacheCompleteDelegate)); }
        }

        public event IGameStreamQueueEvents_OnGameStartedEventHandler OnGameStarted
        {
            add { Add(h => h.m_OnGameStartedDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnGameStartedDelegate)); }
        }

        public event IGameStreamQueueEvents_OnGameEndedEventHandler OnGameEnded
        {
            add { Add(h => h.m_OnGameEndedDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnGameEndedDelegate)); }
        }

        public event IGameStreamQueueEvents_OnGameSessionViolationEventHandler OnGameSessionViolation
        {
            add { Add(h => h.m_OnGameSessionViolationDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnGameSessionViolationDelegate)); }
        }

        public event IGameStreamQueueEvents_OnGameSessionExpiredEventHandler OnGameSessionExpired
        {
            add { Add(h => h.m_OnGameSessionExpiredDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnGameSessionExpiredDelegate)); }
        }

        public event IGameStreamQueueEvents_OnInstallCompleteEventHandler OnInstallComplete
        {
            add { Add(h => h.m_OnInstallCompleteDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnInstallCompleteDelegate)); }
        }

        public event IGameStreamQueueEvents_OnCustomSessionExpireNoticeEventHandler OnCustomSessionExpireNotice
        {
            add { Add(h => h.m_OnCustomSessionExpireNoticeDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnCustomSessionExpireNoticeDelegate)); }
        }

        public event IGameStreamQueueEvents_OnCustomSessionExpiredEventHandler OnCustomSessionExpired
        {
            add { Add(h => h.m_OnCustomSessionExpiredDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnCustomSessionExpiredDelegate)); }
        }

        public event IGameStreamQueueEvents_OnGameUpdateEventHandler OnGameUpdate
        {
            add { Add(h => h.m_OnGameUpdateDelegate = value); }
            remove { Remove(h => value != null && value.Equals(h.m_OnGameUpdateDelegate)); }
        }

        /// <summary>
        /// Unadvises every remaining helper in add order, then clears both fields; afterwards
        /// Remove returns at once, and a new Add looks the connection point up again and starts a
        /// fresh list.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                // Checking the list is enough here, since Add sets the list and m_ConnectionPoint
                // in the same step.
                if (m_aEventSinkHelpers != null)
                    foreach (IGameStreamQueueEvents_SinkHelper helper in m_aEventSinkHelpers)
                        m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                m_aEventSinkHelpers = null;
                m_ConnectionPoint = null;
            }
        }
    }
}
