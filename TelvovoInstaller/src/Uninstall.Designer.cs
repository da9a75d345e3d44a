namespace Telvovo.Installer
{
    partial class Uninstall
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            btnExit = new System.Windows.Forms.Button();
            btnUninstall = new System.Windows.Forms.Button();
            tabGames = new System.Windows.Forms.TabPage();
            panelGames = new System.Windows.Forms.Panel();
            btnUnselectAll = new System.Windows.Forms.Button();
            btnSelectAll = new System.Windows.Forms.Button();
            lstGames = new System.Windows.Forms.CheckedListBox();
            label3 = new System.Windows.Forms.Label();
            tabControl1 = new System.Windows.Forms.TabControl();
            tabWelcome = new System.Windows.Forms.TabPage();
            lblStoppingPlayer = new System.Windows.Forms.Label();
            lblWelcome = new System.Windows.Forms.Label();
            tabStatus = new System.Windows.Forms.TabPage();
            txtCurrentAction = new System.Windows.Forms.TextBox();
            lblCurrentTask = new System.Windows.Forms.Label();
            tabGames.SuspendLayout();
            panelGames.SuspendLayout();
            tabControl1.SuspendLayout();
            tabWelcome.SuspendLayout();
            tabStatus.SuspendLayout();
            SuspendLayout();
            // 
            // btnExit
            // 
            btnExit.Location = new System.Drawing.Point(507, 186);
            btnExit.Name = "btnExit";
            btnExit.Size = new System.Drawing.Size(75, 23);
            btnExit.TabIndex = 4;
            btnExit.Text = "Exit";
            btnExit.UseVisualStyleBackColor = true;
            btnExit.Click += new System.EventHandler(btnExit_Click);
            // 
            // btnUninstall
            // 
            btnUninstall.Location = new System.Drawing.Point(426, 186);
            btnUninstall.Name = "btnUninstall";
            btnUninstall.Size = new System.Drawing.Size(75, 23);
            btnUninstall.TabIndex = 5;
            btnUninstall.Text = "Uninstall";
            btnUninstall.UseVisualStyleBackColor = true;
            btnUninstall.Click += new System.EventHandler(btnUninstall_Click);
            // 
            // tabGames
            // 
            tabGames.Controls.Add(panelGames);
            tabGames.Controls.Add(label3);
            tabGames.Location = new System.Drawing.Point(4, 22);
            tabGames.Name = "tabGames";
            tabGames.Padding = new System.Windows.Forms.Padding(3);
            tabGames.Size = new System.Drawing.Size(562, 146);
            tabGames.TabIndex = 0;
            tabGames.Text = "UninstallGames";
            // 
            // panelGames
            // 
            panelGames.Controls.Add(btnUnselectAll);
            panelGames.Controls.Add(btnSelectAll);
            panelGames.Controls.Add(lstGames);
            panelGames.Location = new System.Drawing.Point(3, 0);
            panelGames.Name = "panelGames";
            panelGames.Size = new System.Drawing.Size(561, 129);
            panelGames.TabIndex = 9;
            panelGames.Visible = false;
            // 
            // btnUnselectAll
            // 
            btnUnselectAll.Location = new System.Drawing.Point(92, 100);
            btnUnselectAll.Name = "btnUnselectAll";
            btnUnselectAll.Size = new System.Drawing.Size(75, 23);
            btnUnselectAll.TabIndex = 8;
            btnUnselectAll.Text = "Unselect All";
            btnUnselectAll.UseVisualStyleBackColor = true;
            btnUnselectAll.Click += new System.EventHandler(btnUnselectAll_Click);
            // 
            // btnSelectAll
            // 
            btnSelectAll.Location = new System.Drawing.Point(11, 100);
            btnSelectAll.Name = "btnSelectAll";
            btnSelectAll.Size = new System.Drawing.Size(75, 23);
            btnSelectAll.TabIndex = 7;
            btnSelectAll.Text = "Select All";
            btnSelectAll.UseVisualStyleBackColor = true;
            btnSelectAll.Click += new System.EventHandler(btnSelectAll_Click);
            // 
            // lstGames
            // 
            lstGames.FormattingEnabled = true;
            lstGames.Location = new System.Drawing.Point(3, 4);
            lstGames.Name = "lstGames";
            lstGames.Size = new System.Drawing.Size(553, 94);
            lstGames.TabIndex = 5;
            // 
            // label3
            // 
            label3.Location = new System.Drawing.Point(6, 47);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(550, 23);
            label3.TabIndex = 7;
            label3.Text = "Retrieving installed games.  This make take several minutes.  Please wait...";
            label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tabControl1
            // 
            tabControl1.Controls.Add(tabWelcome);
            tabControl1.Controls.Add(tabGames);
            tabControl1.Controls.Add(tabStatus);
            tabControl1.Location = new System.Drawing.Point(12, 12);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new System.Drawing.Size(570, 172);
            tabControl1.TabIndex = 6;
            // 
            // tabWelcome
            // 
            tabWelcome.BackColor = System.Drawing.SystemColors.Control;
            tabWelcome.Controls.Add(lblStoppingPlayer);
            tabWelcome.Controls.Add(lblWelcome);
            tabWelcome.Location = new System.Drawing.Point(4, 22);
            tabWelcome.Name = "tabWelcome";
            tabWelcome.Padding = new System.Windows.Forms.Padding(3);
            tabWelcome.Size = new System.Drawing.Size(562, 146);
            tabWelcome.TabIndex = 2;
            tabWelcome.Text = "Welcome";
            tabWelcome.Click += new System.EventHandler(tabWelcome_Click);
            // 
            // lblStoppingPlayer
            // 
            lblStoppingPlayer.AutoSize = true;
            lblStoppingPlayer.Location = new System.Drawing.Point(32, 49);
            lblStoppingPlayer.Name = "lblStoppingPlayer";
            lblStoppingPlayer.Size = new System.Drawing.Size(0, 13);
            lblStoppingPlayer.TabIndex = 3;
            // 
            // lblWelcome
            // 
            lblWelcome.AutoSize = true;
            lblWelcome.Location = new System.Drawing.Point(32, 21);
            lblWelcome.Name = "lblWelcome";
            lblWelcome.Size = new System.Drawing.Size(358, 13);
            lblWelcome.TabIndex = 0;
            lblWelcome.Text = "Welcome to the Telvovo Games Installer.  Please click uninstall to proceed.";
            // 
            // tabStatus
            // 
            tabStatus.BackColor = System.Drawing.SystemColors.Control;
            tabStatus.Controls.Add(txtCurrentAction);
            tabStatus.Controls.Add(lblCurrentTask);
            tabStatus.Location = new System.Drawing.Point(4, 22);
            tabStatus.Name = "tabStatus";
            tabStatus.Padding = new System.Windows.Forms.Padding(3);
            tabStatus.Size = new System.Drawing.Size(562, 146);
            tabStatus.TabIndex = 1;
            tabStatus.Text = "Status";
            // 
            // txtCurrentAction
            // 
            txtCurrentAction.BorderStyle = System.Windows.Forms.BorderStyle.None;
            txtCurrentAction.CausesValidation = false;
            txtCurrentAction.Location = new System.Drawing.Point(38, 39);
            txtCurrentAction.Multiline = true;
            txtCurrentAction.Name = "txtCurrentAction";
            txtCurrentAction.ReadOnly = true;
            txtCurrentAction.Size = new System.Drawing.Size(518, 84);
            txtCurrentAction.TabIndex = 1;
            txtCurrentAction.TextChanged += new System.EventHandler(txtCurrentAction_TextChanged);
            // 
            // lblCurrentTask
            // 
            lblCurrentTask.AutoSize = true;
            lblCurrentTask.Location = new System.Drawing.Point(19, 23);
            lblCurrentTask.Name = "lblCurrentTask";
            lblCurrentTask.Size = new System.Drawing.Size(33, 13);
            lblCurrentTask.TabIndex = 0;
            lblCurrentTask.Text = "Label";
            // 
            // Uninstall
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(591, 229);
            Controls.Add(tabControl1);
            Controls.Add(btnUninstall);
            Controls.Add(btnExit);
            Name = "Uninstall";
            Text = "Uninstall";
            FormClosing += new System.Windows.Forms.FormClosingEventHandler(Uninstall_FormClosing);
            Load += new System.EventHandler(Uninstall_Load);
            tabGames.ResumeLayout(false);
            panelGames.ResumeLayout(false);
            tabControl1.ResumeLayout(false);
            tabWelcome.ResumeLayout(false);
            tabWelcome.PerformLayout();
            tabStatus.ResumeLayout(false);
            tabStatus.PerformLayout();
            ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.Button btnUninstall;
        private System.Windows.Forms.TabPage tabGames;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabStatus;
        private System.Windows.Forms.Label lblCurrentTask;
        private System.Windows.Forms.TabPage tabWelcome;
        private System.Windows.Forms.Label lblWelcome;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtCurrentAction;
        private System.Windows.Forms.Panel panelGames;
        private System.Windows.Forms.Button btnUnselectAll;
        private System.Windows.Forms.Button btnSelectAll;
        private System.Windows.Forms.CheckedListBox lstGames;
        private System.Windows.Forms.Label lblStoppingPlayer;


    }
}
