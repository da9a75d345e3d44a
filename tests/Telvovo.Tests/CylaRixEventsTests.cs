/*
 * Checks that the event provider named by the ComEventInterface attribute on
 * IGameStreamQueueEvents_Event connects .NET delegates to a COM connection point. ConnectionPoint
 * acts as both container and point, recording the interface id asked for and each sink advised.
 * CreateProvider builds the provider by reflection with that object as its source. The test then
 * fires events through the sinks and checks handler calls and unsubscription.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using CylaRix;
using Xunit;

namespace Telvovo.Tests
{
    /// <summary>
    /// The queue's events as the runtime joins them on Windows: through the EventProvider that
    /// IGameStreamQueueEvents_Event names, on the native object's connection point.
    /// </summary>
    public class CylaRixEventsTests
    {
        /// <summary>
        /// Advise stores a sink under the cookie Count+1, and Unadvise removes it.
        /// </summary>
        class ConnectionPoint : IConnectionPointContainer, IConnectionPoint
        {
            public readonly Dictionary<int, IGameStreamQueueEvents> Sinks = new Dictionary<int, IGameStreamQueueEvents>();
            public Guid Requested;
            public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP) { Requested = riid; ppCP = this; }
            public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { ppEnum = null; }
            public void GetConnectionInterface(out Guid pIID) { pIID = typeof(IGameStreamQueueEvents).GUID; }
            public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { ppCPC = this; }
            public void Advise(object pUnkSink, out int pdwCookie) { pdwCookie = Sinks.Count + 1; Sinks.Add(pdwCookie, (IGameStreamQueueEvents)pUnkSink); }
            public void Unadvise(int dwCookie) { Sinks.Remove(dwCookie); }
            public void EnumConnections(out IEnumConnections ppEnum) { ppEnum = null; }
        }

        static IGameStreamQueueEvents_Event CreateProvider(ConnectionPoint source)
        {
            var attribute = typeof(IGameStreamQueueEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>();
            // The binding flags include NonPublic so that a non-public constructor is found too;
            // its single argument is the connection point container.
            return (IGameStreamQueueEvents_Event)Activator.CreateInstance(attribute.EventProvider, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { source }, null);
        }

        [Fact]
        public void SubscribedHandlerReceivesTheNativeEventUntilRemoved()
        {
            var source = new ConnectionPoint();
            var events = CreateProvider(source);
            var received = new List<string>();
            IGameStreamQueueEvents_OnCacheCompleteEventHandler handler = id => received.Add(id);
            IGameStreamQueueEvents_OnDownloadProgressEventHandler progress = (baseUrl, robotName, installDir, currentFile, percent, logMessage) => received.Add(robotName + ":" + percent);

            events.OnCacheComplete += handler;
            events.OnDownloadProgress += progress;
            foreach (var sink in source.Sinks.Values)
            {
                sink.OnCacheComplete("1001");
                sink.OnDownloadProgress("url", "1002", "dir", "file", "50", "log");
            }
            // Each subscription advised its own sink. Both events were fired on every sink, yet
            // each handler ran once, so a sink only forwards to its own delegate. Removing one
            // handler leaves the single progress sink.
            events.OnCacheComplete -= handler;

            Assert.Equal(typeof(IGameStreamQueueEvents).GUID, source.Requested);
            Assert.Equal(new[] { "1001", "1002:50" }, received);
            Assert.Single(source.Sinks);
        }
    }
}
