/*
 * Extends the application-control interface with an uninstall option, loading and running script
 * procedures, processing install files, error codes and a launch check. A derived COM import
 * interface gets no slots from the interface it names as its base, so the base methods it needs
 * are re-declared here, in order and with the same DispIds. These re-declarations hide the
 * inherited members, and calls through an IControlEx reference use the slots laid out below.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CylaRix
{
    /// <summary>
    /// The extended interface has its own identifier and is queried separately from IControl.
    /// </summary>
    [ComImport, Guid("27EC8FD1-C88F-4312-A0F5-89C63429B4D2"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface IControlEx : IControl
    {
        [DispId(1)]
        bool RegisterApplication([In, MarshalAs(UnmanagedType.BStr)] string ProductID, [In, MarshalAs(UnmanagedType.BStr)] string LaunchSessionID, [In, MarshalAs(UnmanagedType.BStr)] string PlayerWebServicesURL);

        [DispId(2)]
        int InstallApplication([In, MarshalAs(UnmanagedType.Struct)] object Reserved);

        [DispId(3)]
        bool LaunchApplication();

        [DispId(4)]
        void SetNotificationHandle([In] uint hWnd);

        [DispId(5)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetLastError();

        [DispId(7)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetInstalledApplications();

        [DispId(8)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetRunningGames();

        [DispId(10)]
        bool UninstallApplication([In, MarshalAs(UnmanagedType.BStr)] string AppTitle);

        [DispId(11)]
        bool DialogGameInstallPath();

        [DispId(13)]
        bool UninstallApplicationID([In, MarshalAs(UnmanagedType.BStr)] string ProductID);

        [DispId(15)]
        void SetUninstallOption([In] int opt);

        /// <summary>
        /// LoadScript takes a file name, while RunProcedure and ProcedureExists take a procedure
        /// name, so a caller can check ProcedureExists before calling RunProcedure.
        /// </summary>
        [DispId(0x10)]
        void LoadScript([In, MarshalAs(UnmanagedType.BStr)] string filename);

        [DispId(0x11)]
        void RunProcedure([In, MarshalAs(UnmanagedType.BStr)] string ProcName);

        [DispId(0x12)]
        bool ProcedureExists([In, MarshalAs(UnmanagedType.BStr)] string ProcName);

        /// <summary>
        /// bInstall crosses the COM boundary as a VARIANT_BOOL, the default marshaling for bool on
        /// COM interfaces.
        /// </summary>
        [DispId(0x13)]
        void ProcessYINS([In, MarshalAs(UnmanagedType.BStr)] string filename, [In] bool bInstall);

        [DispId(20)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetLastErrorCode();

        [DispId(0x12d)]
        bool CanLaunchGame();
    }
}
