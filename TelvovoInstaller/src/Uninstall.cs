/*
 * A Windows Forms wizard that removes the partner's games and shared components. The form moves
 * across three tabs, Welcome, the game list and Status, and btnUninstall drives both steps by
 * acting on whichever tab is selected. On the first click a background thread asks the partner's
 * player for locally installed games while the UI thread waits on _gameLoadEvent and then fills
 * the checklist. On the second click the checked games are removed one at a time, and an
 * InstallerManager then removes shared components, reporting back through events posted to the
 * form with BeginInvoke. When that completes, DeleteUserData clears the partner's files and Exit
 * becomes Finish, so the dialog returns OK instead of Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Telvovo.Core;
using Telvovo.Core.Player;
using System.Threading;
using Telvovo.Utils;
using Telvovo.Core.ClientGameService;
using Telvovo.Core.Diagnostics;

namespace Telvovo.Installer
{
    /// <summary>
    /// Performs the Uninstallation 
    /// </summary>
    public partial class Uninstall : Form
    {
        #region private members
        /// <summary>
        /// Folder of the running assembly; DeleteUserData unregisters a library in it and marks it
        /// for deletion.
        /// </summary>
        private string _executionDirectory;
        private Partner _partner = null;
        private InstallerConfig _config;
        /// <summary>
        /// Created on the first Uninstall click, reused by UninstallSelectedGames, and disposed
        /// when the form closes.
        /// </summary>
        private Core.ClientManager _mgr;        
        /// <summary>
        /// Written on the loader thread and read on the UI thread only after _gameLoadEvent is set;
        /// a failed lookup stores an empty list.
        /// </summary>
        private List<Game> _installedGames;
        private ManualResetEvent _unInstallCompleteEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set in the loader's finally block, so the wait in LoadGameList ends whether the lookup
        /// succeeded or failed.
        /// </summary>
        private ManualResetEvent _gameLoadEvent = new ManualResetEvent(false);
        #endregion

        #region life span
        public Uninstall(Partner partner, InstallerConfig config)
        {
            _executionDirectory = System.IO.Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            _partner = partner;
            // Partner settings are initialised first, because InstallSettings is read below.
            _partner.InitializePartnerSettings();
            _config = config;
            // The labels exist only after InitializeComponent, so the branded texts must be set
            // after it; a missing InstallSettings leaves the name blank.
            InitializeComponent();

            string playerName = string.Empty;
            if (_partner.InstallSettings != null)
                playerName = _partner.InstallSettings.PlayerName;

            lblWelcome.Text = string.Format("Welcome to the {0} Uninstaller.  Please click uninstall to proceed.", playerName);
            this.Text = string.Format("{0} Uninstaller", playerName);
        }
        #endregion

        #region winform event handlers

        private void Uninstall_Load(object sender, EventArgs e)
        {
            //Trim the scrollers from the tabpages
            tabControl1.Region = new Region(
                new RectangleF(tabGames.Left, tabGames.Top,
                                                tabGames.Width, tabGames.Height));


            //Navigate to the Welcome tab
            tabControl1.SelectTab(tabWelcome);
        }
        #endregion        

        private void LoadGameList()
        {
            // Blocks the UI thread until the loader thread has stored _installedGames.
            _gameLoadEvent.WaitOne();

            lstGames.Items.Clear();
            // The list shows ProductName but holds the Game objects themselves, which
            // UninstallSelectedGames casts back.
            lstGames.DisplayMember = "ProductName";
            foreach (Game game in _installedGames)
            {
                lstGames.Items.Add(game);
            }
            // The panel sits over label3's waiting text and stays hidden until the list is filled.
            panelGames.Visible = true;
        }

        private void UninstallSelectedGames()
        {
            // Uses the ClientManager created on the first click, so this must not run before that
            // step.
            TelvovoPlayer player = _mgr.GetPartnerPlayer(_partner.PartnerID, _partner.Host, _partner.Source);

            // Runs on the UI thread, one game after another; a failure on one game is logged and
            // the loop goes on to the next.
            for (int i = 0; i < lstGames.Items.Count; i++)
            {
                if (lstGames.GetItemChecked(i))
                {
                    try
                    {
                        Game game = (Game)lstGames.Items[i];
                        txtCurrentAction.Text = "Removing " + game.ProductName;
                        // The product ID is passed as its string form, and RemoveAll is requested
                        // for every game.
                        player.UninstallGame(game.ProductID.ToString(), PlayerUninstallOptions.RemoveAll);
                    }
                    catch (Exception ex)
                    {
                        Core.Diagnostics.LoggingController.LogError(ex, "");
                    }
                }
            }
        }

        #region private methods


        private void btnUninstall_Click(object sender, EventArgs e)
        {
            // The first click, on Welcome, loads the list; any later click, on another tab,
            // performs the removal.
            if (tabControl1.SelectedTab == tabWelcome)
            {
                //Start the thread that gets the list of games
                _mgr = new Core.ClientManager();
                // The player is fetched on the UI thread and captured by the loader thread.
                TelvovoPlayer player = _mgr.GetPartnerPlayer(_partner.PartnerID, _partner.Host, _partner.Source);
                new Thread(delegate()
                                {
                                    try
                                    {
                                        _installedGames = player.GetInstalledGamesLocalOnly();
                                    }
                                    catch (Exception ex)
                                    {
                                        // No list to show, but the wizard goes on to the shared components.
                                        _installedGames = new List<Game>();
                                        Core.Diagnostics.LoggingController.LogError(ex, "");
                                    }
                                    finally
                                    {
                                        _gameLoadEvent.Set();
                                    }
                                }).Start();                

                // The games tab is shown before the blocking load so that the list lands on the
                // visible page.
                tabControl1.SelectTab(tabGames);
                LoadGameList();
            }
            else
            {
                InstallerManager installer = null;
                try
                {                    
                    lblCurrentTask.Text = "Uninstalling selected games...";
                    txtCurrentAction.Text = string.Empty;
                    tabControl1.SelectTab(tabStatus);
                    // Games are removed synchronously, before the shared components.
                    UninstallSelectedGames();

                    lblCurrentTask.Text = "Uninstalling shared components...";
                    txtCurrentAction.Text = string.Empty;

                    installer = new InstallerManager(_partner, _config);
                    // Handlers are attached before RunUninstall so that no event is missed; each
                    // posts its UI work through BeginInvoke.
                    installer.OnUninstallProgress += _installer_OnUninstallProgress;
                    installer.OnUninstallComplete += _installer_OnUninstallComplete;
                    installer.OnInstallError += _installer_OnInstallError;


                    installer.RunUninstall();
                }
                catch (Exception ex)
                {
                    // Any exception thrown here, from game removal or from starting the shared
                    // uninstall, is shown on the Status tab.
                    lblCurrentTask.Text = "Error Uninstalling!";
                    txtCurrentAction.Text = ex.Message;
                    Core.Diagnostics.LoggingController.LogError(ex, "");
                }
            }

        }

        void _installer_OnInstallError(object sender, InstallEventArg e)
        {
            // BeginInvoke runs the update on the form's thread whichever thread raised the event;
            // an error only shows its message and leaves the buttons as they are.
            this.BeginInvoke(new Action(delegate { txtCurrentAction.Text = "ERROR: " + e.Message; }));
        }

        void _installer_OnUninstallComplete(object sender, InstallEventArg e)
        {
            this.BeginInvoke(new Action(delegate
            {
                // Runs inside the posted delegate, so the user data is removed on the UI thread
                // before the completion texts are shown.
                DeleteUserData();

                lblCurrentTask.Text = "Uninstallation is complete";
                txtCurrentAction.Text = string.Empty;
                btnUninstall.Visible = false;                
                btnExit.Text = "Finish";
            }));
        }

        private void DeleteUserData()
        {
            lblCurrentTask.Text = "Uninstalling skins...";
            txtCurrentAction.Text = string.Empty;

            //Delete client files
            string partnerdir = _partner.GetPartnerRootDirectory();
            if (System.IO.Directory.Exists(partnerdir))
            {
                // A file in use or denied is removed at the next restart instead.
                try
                {
                    // Recursive delete of the whole partner root; on any failure the directory is
                    // logged and marked for deletion instead.
                    System.IO.Directory.Delete(partnerdir, true);
                }
                catch (Exception ex)
                {
                    LoggingController.LogError(ex, "");
                    Helper.MarkDirectoryForDelete(partnerdir);
                }
            }

            // The library is unregistered before its folder is marked for deletion.
            Helper.UnregisterFile(System.IO.Path.Combine(_executionDirectory, "cylarix.dll"));

            // The installer's own folder is only marked for deletion, never deleted here.
            Helper.MarkDirectoryForDelete(_executionDirectory);
        }
        
        void _installer_OnUninstallProgress(object sender, InstallEventArg e)
        {
            this.BeginInvoke(new Action(delegate
            {
                txtCurrentAction.Text = "Deleting " + e.CurrentInstallFile;
            }));
        }

        #endregion

        private void Uninstall_FormClosing(object sender, FormClosingEventArgs e)
        {
            // _mgr is null if Uninstall was never clicked; disposal errors are swallowed so
            // closing is never blocked.
            try
            {
                if (_mgr != null)
                    _mgr.Dispose();
            }
            catch (Exception) { }
        }

        private void tabWelcome_Click(object sender, EventArgs e)
        {

        }

        private void btnSelectAll_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < lstGames.Items.Count; i++)
			{
                lstGames.SetItemChecked(i, true);
			}
        }

        private void btnUnselectAll_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < lstGames.Items.Count; i++)
            {
                lstGames.SetItemChecked(i, false);
            }
        }

        private void txtCurrentAction_TextChanged(object sender, EventArgs e)
        {
            // Every text change is logged, including the empty resets between steps.
            LoggingController.Log(string.Format("Uninstall Status: {0}", txtCurrentAction.Text));
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            // The label decides the result: "Exit" gives Cancel, and "Finish", set after
            // completion, gives OK.
            if (btnExit.Text == "Exit")
                this.DialogResult = DialogResult.Cancel;
            else
                this.DialogResult = DialogResult.OK;

            
            this.Close();
        }
    }
}
