/*
 * Stand-in for the CylaRix game player's control object (ControlClass). Its settings, the game
 * install path, the YMY file name and the host exe name, are kept in the state file control.txt
 * (one name=value a line), so every new control object sees what an earlier one set, as the
 * player's own settings would. It installs, launches, uninstalls and scripts nothing: those calls
 * fail and say so through GetLastError and GetLastErrorCode, and no application is listed as
 * installed or running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CylaRix;

namespace StandIn
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class Control : IControlEx
    {
        const string FileName = "control.txt";
        string productID = "", lastError = "", lastErrorCode = "";
        uint notificationHandle;
        int uninstallOption;

        public bool RegisterApplication(string ProductID, string LaunchSessionID, string PlayerWebServicesURL)
        {
            productID = ProductID ?? "";
            return true;
        }

        /// <summary>
        /// The registered product stands for the title.
        /// </summary>
        public string Title { get { return productID; } }

        public void SetNotificationHandle(uint hWnd) { notificationHandle = hWnd; }
        public void SetUninstallOption(int opt) { uninstallOption = opt; }

        public string GameInstallPath { get { return Setting("GameInstallPath"); } set { SetSetting("GameInstallPath", value); } }
        public string YMYFileName { get { return Setting("YMYFileName"); } set { SetSetting("YMYFileName", value); } }
        public string HostExeName { get { return Setting("HostExeName"); } set { SetSetting("HostExeName", value); } }

        public string GetInstalledApplications() { return ""; }
        public string GetRunningGames() { return ""; }

        public int InstallApplication(object Reserved) { Fail("InstallApplication"); return 0; }
        public bool LaunchApplication() { return Fail("LaunchApplication"); }
        public bool CanLaunchGame() { return Fail("CanLaunchGame"); }
        public bool UninstallApplication(string AppTitle) { return Fail("UninstallApplication " + AppTitle); }
        public bool UninstallApplicationID(string ProductID) { return Fail("UninstallApplicationID " + ProductID); }
        public bool DialogGameInstallPath() { return Fail("DialogGameInstallPath"); }
        public void LoadScript(string filename) { Fail("LoadScript " + filename); }
        public void RunProcedure(string ProcName) { Fail("RunProcedure " + ProcName); }
        public bool ProcedureExists(string ProcName) { return false; }
        public void ProcessYINS(string filename, bool bInstall) { Fail("ProcessYINS " + filename); }

        public string GetLastError() { return lastError; }
        public string GetLastErrorCode() { return lastErrorCode; }

        bool Fail(string what)
        {
            lastError = what + " is not available in the stand-in player";
            lastErrorCode = "1";
            return false;
        }

        static string Setting(string name)
        {
            string line = State.ReadLines(FileName).FirstOrDefault(l => l.StartsWith(name + "=", StringComparison.Ordinal));
            return line == null ? "" : line.Substring(name.Length + 1);
        }

        static void SetSetting(string name, string value)
        {
            List<string> lines = State.ReadLines(FileName);
            lines.RemoveAll(l => l.StartsWith(name + "=", StringComparison.Ordinal));
            lines.Add(name + "=" + value);
            State.WriteLines(FileName, lines);
        }
    }
}
