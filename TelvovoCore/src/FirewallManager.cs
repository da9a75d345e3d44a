/*
 * Adds and removes Windows Firewall exceptions in the current profile through the NetFwTypeLib COM
 * interfaces. An executable is added to the authorized applications, and each listed port is
 * opened globally for TCP. GetInstance supplies the COM objects by mapping each supported
 * interface to a fixed CLSID, and it returns null when creation fails, so callers check for null
 * and skip the work. Both public methods log and swallow every exception, so callers get no sign
 * of failure.
 */
using System;
using NetFwTypeLib;
using Telvovo.Core.Diagnostics;
using System.Collections.Generic;

namespace Telvovo.Core
{
    public class FirewallManager
    {
        /// <summary>
        /// A null or empty title falls back to the executable path, which then also names each port
        /// rule: no title, game.exe and port 27015 give a port named "game.exe 27015". ports must
        /// not be null, because foreach on null throws and the exception is only logged.
        /// </summary>
        public static void AddFireWallException(string appExe, string title, List<int> ports)
        {
            try
            {
                INetFwAuthorizedApplication application = GetInstance<INetFwAuthorizedApplication>();
                if(application != null)
                {
                    string appTitle = String.IsNullOrEmpty(title) ? appExe: title;
                    LoggingController.Log(String.Format("AddFirewallException AppEXE: {0}, AppTitle: {1}", appExe, appTitle));

                    //Set the process image file name.
                    application.ProcessImageFileName = appExe;
                    //Set the application name.
                    application.Name = appTitle;
                    //Set whether or not this rule is enabled.
                    application.Enabled = true;
                    //Get the Firewall MGR object which manages the firewall policy.
                    INetFwMgr manager = GetInstance<INetFwMgr>();
                    // If the manager cannot be created, the application object is built but never
                    // added.
                    if(manager != null)
                    {
                        //Get the collection of authorized applications.
                        INetFwProfile profile = manager.LocalPolicy.CurrentProfile;
                        INetFwAuthorizedApplications apps = profile.AuthorizedApplications;
                        //Add the application to the collection.
                        apps.Add(application);

                        INetFwOpenPorts openPorts = profile.GloballyOpenPorts;
                        INetFwOpenPort port = null;
                        foreach(int portNumber in ports)
                        {
                            // A new port object is made for each number, because each rule added
                            // to the collection is its own object.
                            port = GetInstance<INetFwOpenPort>();
                            if(port != null)
                            {
                                port.Port = portNumber;
                                //Set the IP Protocol.
                                port.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                                port.Name = String.Format("{0} {1}", appTitle, portNumber);
                                openPorts.Add(port);
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                LoggingController.LogError(e);
            }
        }

        /// <summary>
        /// Removes the application by its image path and each port by number with TCP, matching how
        /// AddFireWallException registered them; no title is needed.
        /// </summary>
        public static void RemoveFirewallException(string appExe, List<int> ports)
        {
            try
            {
                INetFwMgr manager = GetInstance<NetFwTypeLib.INetFwMgr>();
                if(manager != null)
                {
                    INetFwProfile profile = manager.LocalPolicy.CurrentProfile;
                    INetFwAuthorizedApplications apps = profile.AuthorizedApplications;
                    apps.Remove(appExe);

                    INetFwOpenPorts openPorts = profile.GloballyOpenPorts;
                    foreach(int portNumber in ports)
                    {
                        openPorts.Remove(portNumber, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
                    }
                }
            }
            catch(Exception e)
            {
                LoggingController.LogError(e);
            }
        }
    
        /// <summary>
        /// Only the three interfaces checked below are supported. Any other T throws
        /// ArgumentException, which the catch rethrows, while a COM creation failure returns
        /// default(T), which is null.
        /// </summary>
        protected static T GetInstance<T>()
        {
            try
            {
                Type t;
                T instance;

                if(typeof(T) == typeof(INetFwAuthorizedApplication))
                {
                    t = Type.GetTypeFromCLSID(new Guid("{EC9846B3-2762-4A6B-A214-6ACB603462D2}"));
                    instance = (T)Activator.CreateInstance(t);
                }
                else if(typeof(T) == typeof(INetFwOpenPort))
                {
                    t = Type.GetTypeFromCLSID(new Guid("{0CA545C6-37AD-4A6C-BF92-9F7610067EF5}"));
                    instance = (T)Activator.CreateInstance(t);
                }
                else if(typeof(T) == typeof(INetFwMgr))
                {
                    t = Type.GetTypeFromCLSID(new Guid("{304CE942-6E39-40D8-943A-B913C40C9CD4}"));
                    instance = (T)Activator.CreateInstance(t);
                }
                else
                {
                    throw new ArgumentException("FirewallManager::GetInstance - Invalid type<T> requested");
                }

                return instance;
            }
            catch(Exception e)
            {
                if(typeof(ArgumentException) == e.GetType())
                {
                    throw e;
                }

                return default(T);
            }
        }
    }
}
