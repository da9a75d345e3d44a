/*
 * Entry point of the installer. It makes sure it runs with administrator rights: if not, it starts
 * a copy of itself elevated with the same arguments and ends; if so, it gets an installer from
 * BaseInstaller, runs it, and finalizes only a successful run. The exit code is 0 or 1. Assemblies
 * that are not found beside the program are loaded from its embedded resources by the
 * AssemblyResolve handler, which is registered before any installer code runs. Exceptions caught
 * in Main are shown in a message box, and unhandled ones on other threads are traced.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using Telvovo.Core.Diagnostics;
using Telvovo.Core;

namespace Telvovo.Installer
{
    static class Program
    {
        /// <summary>
        /// The non-elevated process also returns SUCCESS once the elevated copy has started,
        /// without waiting for its result.
        /// </summary>
        private const int SUCCESS = 0;
        private const int FAILURE = 1;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main()
        {
            try
            {
                Trace.WriteLine(Assembly.GetExecutingAssembly().FullName);
                // Registered first, so every later load of an assembly missing from the folder can
                // fall back to the embedded copies.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnResolveAssembly);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                if (IsElevated())
                {
                    //Get the installer
                    BaseInstaller installer = BaseInstaller.GetInstaller();

                    if (installer != null)
                    {

                        if (installer.Run(true))
                        {
                            // FinalizeInstall runs only after Run returns true; a false Run exits
                            // with FAILURE and nothing finalized.
                            installer.FinalizeInstall();
                            return SUCCESS;
                        }
                        else
                        {
                            return FAILURE;
                        }
                    }
                    else
                    {
                        return FAILURE;
                    }
                }
                else
                {
                    Trace.WriteLine("Elevating installer process...");

                    // Rebuilds the arguments, quoting each one that holds a space: the arguments
                    // mode and C:\Program Files\x become mode "C:\Program Files\x". Arguments that
                    // hold quotes are passed on unchanged.
                    string cmdLine = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => a.Contains(" ") ? "\"" + a + "\"" : a).ToArray());

                    // Only a failed start gives FAILURE; otherwise control falls through to
                    // SUCCESS.
                    if (!LaunchElevated(Application.ExecutablePath, cmdLine))
                        return FAILURE;
                }
                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Trace.WriteLine(ex.ToString());
                return FAILURE;
            }

            return SUCCESS;
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Trace.WriteLine("*** UNHANDLED EXCEPTION *** " + e.ExceptionObject.ToString());
        }

        public static bool IsElevated()
        {
            if (Environment.OSVersion != null)
            {
                Version version = Environment.OSVersion.Version;

                // Below Windows 6 the process counts as elevated without any role check.
                if (version.Major < 6)
                    return true;
            }

            // On 6 and later this checks whether the current token is in the Administrators role.
            var identity = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return identity.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// False when the elevated process could not be started, e.g. when the prompt was declined.
        /// </summary>
        public static bool LaunchElevated(string fileName, string args)
        {
            var psi = new ProcessStartInfo();

            // The runas verb is set only on 6 and later; older systems get a plain start.
            if (Environment.OSVersion.Version.Major > 5)
            {
                psi.Verb = "runas";
            }

            psi.FileName = fileName;
            psi.Arguments = args;
            // ShellExecute is needed for the Verb to take effect.
            psi.UseShellExecute = true;

            try
            {
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return false;
            }
            return true;
        }

        private static Assembly OnResolveAssembly(Object sender, ResolveEventArgs args)
        {
            try
            {
                Assembly thisAssembly = Assembly.GetExecutingAssembly();

                //Get the Name of the AssemblyFile
                AssemblyName assemblyName = new AssemblyName(args.Name);
                // The resource name is the simple name plus .dll, e.g. Foo.dll, or de\Foo.dll for
                // Foo with Culture=de.
                string dllName = assemblyName.Name + ".dll";

                //Load from Embedded Resources - This function is not called if the Assembly is in the Application Folder
                if (assemblyName.CultureInfo != null && !assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
                {
                    dllName = string.Format("{0}\\{1}", assemblyName.CultureInfo, dllName);
                }

                using (Stream input = thisAssembly.GetManifestResourceStream(dllName))
                {
                    if (input == null)
                    {
                        // A miss is traced unless the name contains XmlSerializers.dll, since
                        // XmlSerializer looks for such pregenerated assemblies, which may not be
                        // embedded.
                        System.Diagnostics.Trace.WriteLineIf(false == dllName.Contains("XmlSerializers.dll"), "OnResolveAssembly >> Error getting stream.  Ci->null: " + (assemblyName.CultureInfo != null) + " " + dllName);
                        return null;
                    }

                    byte[] data = new byte[input.Length];
                    // The whole resource is read in one call, and the assembly is loaded from
                    // bytes with no file location.
                    input.Read(data, 0, data.Length);
                    return Assembly.Load(data);
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }

            // Returning null lets the runtime go on with its normal load failure.
            return null;
        }
    }
}
