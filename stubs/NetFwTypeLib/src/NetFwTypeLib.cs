/*
 * Stand-in for the Windows Firewall type library interop (NetFwTypeLib, from hnetcfg.dll), which no
 * package provides. It declares only the interfaces and members that FirewallManager uses, under
 * the Windows SDK interface identifiers and dispatch identifiers. The interfaces are declared as
 * dispatch interfaces: a call is made by its DispId through IDispatch, so leaving out the members
 * that nothing calls moves no other member, and the declarations stay right for the real objects on
 * Windows.
 */
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17,
        NET_FW_IP_PROTOCOL_ANY = 256
    }

    [ComImport, Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwMgr
    {
        [DispId(1)]
        INetFwPolicy LocalPolicy { get; }
    }

    [ComImport, Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwPolicy
    {
        [DispId(1)]
        INetFwProfile CurrentProfile { get; }
    }

    [ComImport, Guid("174A0DDA-E9F9-449D-993B-21AB667CA456"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwProfile
    {
        [DispId(8)]
        INetFwOpenPorts GloballyOpenPorts { get; }

        [DispId(10)]
        INetFwAuthorizedApplications AuthorizedApplications { get; }
    }

    [ComImport, Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwAuthorizedApplication
    {
        [DispId(1)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(2)]
        string ProcessImageFileName { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(6)]
        bool Enabled { get; set; }
    }

    [ComImport, Guid("644EFD52-CCF9-486C-97A2-39F352570B30"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwAuthorizedApplications
    {
        [DispId(2)]
        void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwAuthorizedApplication app);

        [DispId(3)]
        void Remove([In, MarshalAs(UnmanagedType.BStr)] string imageFileName);
    }

    [ComImport, Guid("E0483BA0-47FF-4D9C-A6D6-7741D0B195F7"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwOpenPort
    {
        [DispId(1)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(3)]
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }

        [DispId(4)]
        int Port { get; set; }
    }

    [ComImport, Guid("C0E9D7FA-E07E-430A-B19A-090CE82D92E2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwOpenPorts
    {
        [DispId(2)]
        void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwOpenPort port);

        [DispId(3)]
        void Remove([In] int portNumber, [In] NET_FW_IP_PROTOCOL_ ipProtocol);
    }
}
