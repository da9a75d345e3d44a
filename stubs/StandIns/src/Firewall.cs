/*
 * Stand-in for the Windows Firewall COM objects that FirewallManager creates: the manager, whose
 * local policy's current profile lists the authorized applications and the globally open ports, and
 * the application and port objects that are filled in and added to those lists. Both lists live in
 * the state file firewall.txt, one rule a line, tab-separated:
 *   application <image path> <name> enabled|disabled
 *   port <number> TCP|UDP|ANY <name>
 * Adding a rule whose path, or number and protocol, is already listed replaces it; removing one that
 * is not listed changes nothing.
 */
using System;
using System.Runtime.InteropServices;
using NetFwTypeLib;

namespace StandIn.Firewall
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class Manager : INetFwMgr
    {
        public INetFwPolicy LocalPolicy { get { return new Policy(); } }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class Policy : INetFwPolicy
    {
        public INetFwProfile CurrentProfile { get { return new Profile(); } }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class Profile : INetFwProfile
    {
        public INetFwOpenPorts GloballyOpenPorts { get { return new OpenPorts(); } }
        public INetFwAuthorizedApplications AuthorizedApplications { get { return new AuthorizedApplications(); } }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class AuthorizedApplication : INetFwAuthorizedApplication
    {
        public string Name { get; set; } = "";
        public string ProcessImageFileName { get; set; } = "";
        public bool Enabled { get; set; } = true;
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class OpenPort : INetFwOpenPort
    {
        public string Name { get; set; } = "";
        public NET_FW_IP_PROTOCOL_ Protocol { get; set; } = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
        public int Port { get; set; }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class AuthorizedApplications : INetFwAuthorizedApplications
    {
        public void Add(INetFwAuthorizedApplication app)
        {
            Rules.Put("application\t" + app.ProcessImageFileName, app.Name + "\t" + (app.Enabled ? "enabled" : "disabled"));
        }

        public void Remove(string imageFileName)
        {
            Rules.Delete("application\t" + imageFileName);
        }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class OpenPorts : INetFwOpenPorts
    {
        public void Add(INetFwOpenPort port)
        {
            Rules.Put(Key(port.Port, port.Protocol), port.Name);
        }

        public void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol)
        {
            Rules.Delete(Key(portNumber, ipProtocol));
        }

        static string Key(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol)
        {
            return "port\t" + portNumber + "\t" + ipProtocol.ToString().Replace("NET_FW_IP_PROTOCOL_", "");
        }
    }

    static class Rules
    {
        const string FileName = "firewall.txt";

        public static void Put(string key, string rest)
        {
            var lines = State.ReadLines(FileName);
            lines.RemoveAll(line => line.StartsWith(key + "\t", StringComparison.Ordinal));
            lines.Add(key + "\t" + rest);
            State.WriteLines(FileName, lines);
        }

        public static void Delete(string key)
        {
            var lines = State.ReadLines(FileName);
            if (lines.RemoveAll(line => line.StartsWith(key + "\t", StringComparison.Ordinal)) > 0)
                State.WriteLines(FileName, lines);
        }
    }
}
