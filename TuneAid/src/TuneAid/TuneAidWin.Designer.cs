namespace TuneAid
{
    partial class TuneAidWin
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public System.Windows.Forms.Label lblDevice;
        public System.Windows.Forms.Label lblInfos;
        public System.Windows.Forms.Label lblStatus;
        public System.Windows.Forms.Label lblCopyingStatus;
        private System.Windows.Forms.ProgressBar progressBar;
        public System.Windows.Forms.DataGridView tracksGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn trackID;
        private System.Windows.Forms.DataGridViewTextBoxColumn trackName;
        private System.Windows.Forms.DataGridViewTextBoxColumn trackArtist;
        private System.Windows.Forms.DataGridViewTextBoxColumn trackAlbum;
        private System.Windows.Forms.DataGridViewTextBoxColumn trackGenre;
        private System.Windows.Forms.DataGridViewTextBoxColumn trackLength;
        private System.Windows.Forms.DataGridViewTextBoxColumn trackPlaycount;
        public System.Windows.Forms.ListBox lstPlaylists;
        public MiroMex.bezelControl bezel;
        private System.Windows.Forms.CheckBox chkSelection;
        private System.Windows.Forms.Button btnCopyToiTunes;
        private System.Windows.Forms.Button btnCopyToFolder;
        private System.Windows.Forms.Button btnStop;
        private System.Windows.Forms.Button btnHardRecovery;
        private System.Windows.Forms.Button btnCopyStatus;
        private System.Windows.Forms.Button btnLog;
        private System.Windows.Forms.Button btnCheckForUpdates;
        private System.Windows.Forms.TextBox txtEmail;
        private System.Windows.Forms.TextBox txtKey;
        private System.Windows.Forms.Button btnActivate;
        private System.Windows.Forms.FolderBrowserDialog folderBrowser;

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

        private System.Windows.Forms.Button newButton(string text, int x, int y, System.EventHandler click)
        {
            System.Windows.Forms.Button button = new System.Windows.Forms.Button();
            button.Text = text;
            button.Location = new System.Drawing.Point(x, y);
            button.Size = new System.Drawing.Size(120, 26);
            button.Click += click;
            this.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblDevice = new System.Windows.Forms.Label();
            this.lblInfos = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblCopyingStatus = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.tracksGrid = new System.Windows.Forms.DataGridView();
            this.trackID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.trackName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.trackArtist = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.trackAlbum = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.trackGenre = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.trackLength = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.trackPlaycount = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.lstPlaylists = new System.Windows.Forms.ListBox();
            this.bezel = new MiroMex.bezelControl();
            this.chkSelection = new System.Windows.Forms.CheckBox();
            this.txtEmail = new System.Windows.Forms.TextBox();
            this.txtKey = new System.Windows.Forms.TextBox();
            this.folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            ((System.ComponentModel.ISupportInitialize)(this.tracksGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // labels
            // 
            this.lblDevice.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Bold);
            this.lblDevice.Location = new System.Drawing.Point(12, 9);
            this.lblDevice.Size = new System.Drawing.Size(500, 26);
            this.lblInfos.Location = new System.Drawing.Point(12, 38);
            this.lblInfos.Size = new System.Drawing.Size(500, 20);
            this.lblStatus.ForeColor = System.Drawing.Color.DarkRed;
            this.lblStatus.Location = new System.Drawing.Point(560, 9);
            this.lblStatus.Size = new System.Drawing.Size(220, 20);
            this.lblCopyingStatus.Location = new System.Drawing.Point(12, 530);
            this.lblCopyingStatus.Size = new System.Drawing.Size(400, 20);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(420, 530);
            this.progressBar.Size = new System.Drawing.Size(360, 20);
            this.progressBar.Step = 1;
            // 
            // tracksGrid
            // 
            this.tracksGrid.AllowUserToAddRows = false;
            this.tracksGrid.AllowUserToDeleteRows = false;
            this.tracksGrid.AutoGenerateColumns = false;
            this.tracksGrid.ReadOnly = true;
            this.tracksGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.tracksGrid.Location = new System.Drawing.Point(180, 64);
            this.tracksGrid.Size = new System.Drawing.Size(600, 420);
            this.trackID.Name = "trackID";
            this.trackID.DataPropertyName = "id";
            this.trackID.Visible = false;
            this.trackName.HeaderText = "Name";
            this.trackName.DataPropertyName = "name";
            this.trackArtist.HeaderText = "Artist";
            this.trackArtist.DataPropertyName = "artist";
            this.trackAlbum.HeaderText = "Album";
            this.trackAlbum.DataPropertyName = "album";
            this.trackGenre.HeaderText = "Genre";
            this.trackGenre.DataPropertyName = "genre";
            this.trackLength.HeaderText = "Length (ms)";
            this.trackLength.DataPropertyName = "length";
            this.trackPlaycount.HeaderText = "Plays";
            this.trackPlaycount.DataPropertyName = "playcount";
            this.tracksGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { this.trackID, this.trackName, this.trackArtist, this.trackAlbum, this.trackGenre, this.trackLength, this.trackPlaycount });
            // 
            // lstPlaylists
            // 
            this.lstPlaylists.DisplayMember = "name";
            this.lstPlaylists.Location = new System.Drawing.Point(12, 64);
            this.lstPlaylists.Size = new System.Drawing.Size(160, 420);
            // 
            // bezel
            // 
            this.bezel.Location = new System.Drawing.Point(520, 12);
            this.bezel.Visible = false;
            // 
            // commands
            // 
            this.chkSelection.Text = "Selected tracks only";
            this.chkSelection.Location = new System.Drawing.Point(12, 494);
            this.chkSelection.Size = new System.Drawing.Size(160, 26);
            this.btnCopyToiTunes = newButton("Copy to iTunes", 180, 494, this.btnCopyToiTunes_Click);
            this.btnCopyToFolder = newButton("Copy to Folder", 304, 494, this.btnCopyToFolder_Click);
            this.btnStop = newButton("Stop", 428, 494, this.btnStop_Click);
            this.btnHardRecovery = newButton("Hard Recovery", 552, 494, this.btnHardRecovery_Click);
            this.btnCopyStatus = newButton("Copy Status", 12, 560, this.btnCopyStatus_Click);
            this.btnLog = newButton("Log", 136, 560, this.btnLog_Click);
            this.btnCheckForUpdates = newButton("Check for Updates", 260, 560, this.btnCheckForUpdates_Click);
            this.txtEmail.Location = new System.Drawing.Point(390, 563);
            this.txtEmail.Size = new System.Drawing.Size(140, 20);
            this.txtKey.Location = new System.Drawing.Point(536, 563);
            this.txtKey.Size = new System.Drawing.Size(120, 20);
            this.btnActivate = newButton("Activate", 662, 560, this.btnActivate_Click);
            // 
            // TuneAidWin
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(792, 596);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.lblDevice, this.lblInfos, this.lblStatus, this.lblCopyingStatus, this.progressBar, this.tracksGrid, this.lstPlaylists, this.bezel, this.chkSelection, this.txtEmail, this.txtKey });
            this.Name = "TuneAidWin";
            this.Text = "TuneAid";
            this.Shown += new System.EventHandler(this.TuneAidWin_Shown);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.TuneAidWin_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.tracksGrid)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
