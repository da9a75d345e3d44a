/*
 * Stand-in for the COM class registrations that the client's outside servers come with: the
 * CylaRix game player (ControlClass, GameStreamQueueClass) and Windows Firewall (HNetCfg.FwMgr,
 * HNetCfg.FwAuthorizedApplication, HNetCfg.FwOpenPort). The native ole32 stand-in calls Create with
 * the CLSID that CoCreateInstance was given and hands the returned IUnknown to the runtime; a CLSID
 * that is not served here gives IntPtr.Zero, which the shim reports as REGDB_E_CLASSNOTREG.
 */
using System;
using System.Runtime.InteropServices;

namespace StandIn
{
    public static class Server
    {
        static readonly Guid FwMgr = new Guid("304CE942-6E39-40D8-943A-B913C40C9CD4");
        static readonly Guid FwAuthorizedApplication = new Guid("EC9846B3-2762-4A6B-A214-6ACB603462D2");
        static readonly Guid FwOpenPort = new Guid("0CA545C6-37AD-4A6C-BF92-9F7610067EF5");

        public static IntPtr Create(string clsid)
        {
            object server = New(new Guid(clsid));
            return server == null ? IntPtr.Zero : Marshal.GetIUnknownForObject(server);
        }

        static object New(Guid clsid)
        {
            if (clsid == typeof(CylaRix.ControlClass).GUID)
                return new Control();
            if (clsid == typeof(CylaRix.GameStreamQueueClass).GUID)
                return new GameStreamQueue();
            if (clsid == FwMgr)
                return new Firewall.Manager();
            if (clsid == FwAuthorizedApplication)
                return new Firewall.AuthorizedApplication();
            if (clsid == FwOpenPort)
                return new Firewall.OpenPort();
            return null;
        }
    }
}
