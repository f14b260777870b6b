/*
 * Puts the handler's device data on screen and sends user actions back to it. Every window message
 * first passes through WndProc to the handler's drive detector, which can lead to loadDevice or
 * unloadDevice. loadDevice parses the library and then displayDeviceInfos binds the grid and list
 * to the handler's DeviceTracks and DevicePlaylists tables; unloadDevice unbinds them, closes both
 * databases and resets the handler's fields. The copy buttons set the handler's copy type and
 * selection, show the bezel and start the copy thread. Status and progress come back through the
 * setters, and a final status hides the bezel again.
 */
using System;
using System.Windows.Forms;

namespace TuneAid
{
    /// <summary>
    /// The main window. The handler drives it; methods it calls from its worker threads have a
    /// delegate type for Invoke.
    /// </summary>
    public partial class TuneAidWin : Form
    {
        public delegate void loadDeviceCallBack();
        public delegate void unloadDeviceCallBack();
        public delegate void displayDeviceInfosCallBack();
        public delegate void setCopyingStatusCallBack(string copyingStatus);
        public delegate void setProgressBarMaxCallBack(int max);
        public delegate void setProgressBarNextStepCallBack();
        public delegate void fileTransferBezelCallBack(bool show);
        public delegate void setfileTransferBezelStepCallBack(int step);
        public delegate DialogResult showDialogMsgCallBack(int type, string[] messages);
        public delegate DialogResult showMsgBoxCallBack(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon);

        /// <summary>
        /// The handler holds the device state, the DataSet and the flags that this form reads and
        /// resets. The constructor sets it, and every handler method here dereferences it.
        /// </summary>
        private TuneAidHandler handler = null;

        public TuneAidWin(TuneAidHandler handler)
        {
            this.handler = handler;
            InitializeComponent();
        }

        public void displayInfos(string infos)
        {
            lblInfos.Text = infos;
        }

        public void setDetectedDevice(string device)
        {
            lblDevice.Text = device;
        }

        public void setTuneAidStatus(string status)
        {
            lblStatus.Text = status;
        }

        /// <summary>
        /// Shows the status with the device the handler has detected; a copy's last status hides
        /// the bezel.
        /// </summary>
        public void setCopyingStatus(string copyingStatus)
        {
            lblCopyingStatus.Text = copyingStatus;
            // Keeps the device label in step with handler.detectedDevice on every status change.
            // While detectedDevice is null, the label keeps its old text.
            if (handler.detectedDevice != null)
            {
                lblDevice.Text = handler.detectedDevice;
            }
            // A status that begins with "Finished" hides the bezel, whatever text follows.
            // "Stopped" and "Aborted" must match exactly. Any other status, including the empty
            // one set by loadDevice and unloadDevice, leaves the bezel as it is.
            if (copyingStatus.StartsWith("Finished") || copyingStatus == "Stopped" || copyingStatus == "Aborted")
            {
                fileTransferBezel(false);
            }
        }

        public void setProgressBarMax(int max)
        {
            // Value goes back to 0 first, so each run starts from an empty bar. With a max of 0,
            // the bar has no room for any step.
            progressBar.Value = 0;
            progressBar.Maximum = max;
        }

        public void setProgressBarNextStep()
        {
            // Once the bar is full, further steps are dropped, for example when more steps arrive
            // than the max that was set.
            if (progressBar.Value < progressBar.Maximum)
            {
                progressBar.PerformStep();
            }
        }

        /// <summary>
        /// Parses the device's library (the phone's own when isiPodDB, else the iTunesDB) and shows
        /// what it holds.
        /// </summary>
        public void loadDevice()
        {
            // btnHardRecovery_Click turns recovery mode on, so any normal load turns it off again.
            handler.recoveryMode = false;
            if (handler.isiPodDB)
            {
                handler.parseiPodDB();
            }
            else
            {
                handler.parseiTunesDB();
            }
            // The empty status clears the copy label and copies detectedDevice into the device
            // label, without touching the bezel.
            setCopyingStatus("");
            displayDeviceInfos();
        }

        public void unloadDevice()
        {
            // The grid and list are unbound before both databases are closed and the counters
            // reset.
            tracksGrid.DataSource = null;
            lstPlaylists.DataSource = null;
            handler.closeiTunesDB();
            handler.closeiPodDB();
            handler.totalTracks = 0;
            handler.iPodModel = null;
            handler.detectedDevice = "No device";
            lblInfos.Text = "";
            // detectedDevice is now "No device", which is not null, so this call puts "No device"
            // into lblDevice; the tests wait for that text.
            setCopyingStatus("");
        }

        public void displayDeviceInfos()
        {
            // Trim drops the trailing space when iPodModel is null or empty. For example, "No
            // device" + " " + null gives "No device ", which becomes "No device".
            lblDevice.Text = (handler.detectedDevice + " " + handler.iPodModel).Trim();
            lblInfos.Text = handler.totalTracks + " tracks";
            tracksGrid.DataSource = handler.taData.Tables["DeviceTracks"];
            // DisplayMember is set before DataSource, so the list shows the playlist's name column
            // as soon as it is bound.
            lstPlaylists.DisplayMember = "name";
            lstPlaylists.DataSource = handler.taData.Tables["DevicePlaylists"];
        }

        public void fileTransferBezel(bool show)
        {
            bezel.Visible = show;
            // The bezel's timer runs only while the bezel is visible.
            bezel.timerBezel.Enabled = show;
        }

        public void setfileTransferBezelStep(int step)
        {
            bezel.setStep(step);
        }

        /// <summary>
        /// Type 0: no device detected, with "Don't show again". Type 4: the file messages[0]
        /// exists; Ignore skips it, Retry renames it, Cancel stops the copy.
        /// </summary>
        public DialogResult showDialogMsg(int type, string[] messages)
        {
            Form dialog = new Form();
            Label message = new Label();
            CheckBox dontShowAgain = new CheckBox();
            FlowLayoutPanel buttons = new FlowLayoutPanel();

            dialog.Text = "TuneAid";
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.ClientSize = new System.Drawing.Size(420, 130);
            message.SetBounds(12, 12, 396, 50);
            buttons.SetBounds(12, 92, 396, 32);
            dontShowAgain.SetBounds(12, 64, 396, 24);
            // The checkbox is added only for type 0. The message and buttons are added for every
            // type.
            dialog.Controls.AddRange(new Control[] { message, buttons });

            if (type == 0)
            {
                message.Text = "No device detected. Please connect your iPod, iPhone or iPod touch.";
                dontShowAgain.Text = "Don't show again";
                dialog.Controls.Add(dontShowAgain);
                buttons.Controls.Add(new Button { Text = "OK", DialogResult = DialogResult.OK });
            }
            else
            {
                message.Text = "This file already exists:\r\n" + messages[0];
                buttons.Controls.Add(new Button { Text = "Skip", DialogResult = DialogResult.Ignore });
                buttons.Controls.Add(new Button { Text = "Rename", DialogResult = DialogResult.Retry });
                buttons.Controls.Add(new Button { Text = "Stop", DialogResult = DialogResult.Cancel });
            }

            handler.taDialog = dialog;
            // ShowDialog blocks until a button with a DialogResult closes the dialog. Closing it
            // from the title bar gives Cancel, which in type 4 is the same as Stop.
            DialogResult result = dialog.ShowDialog(this);
            if (type == 0)
            {
                // The checkbox is read after the dialog has closed, and only for type 0, where it
                // was shown.
                handler.dontShowAgainNoDeviceDetected = dontShowAgain.Checked;
            }
            return result;
        }

        public DialogResult showMsgBox(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(this, message, title, buttons, icon);
        }

        /// <summary>
        /// Every message goes to the drive detector first; a volume it reports loads a player found
        /// there, and the removal of the loaded player unloads it.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Only messages the detector reports as handled go further. Status 1 is treated as a
            // new volume. While a phone is attached, a new drive does not load anything. Any other
            // status unloads only when it concerns the drive that is loaded. base.WndProc still
            // runs for every message.
            if (handler.driveDetector != null && handler.driveDetector.WndProc(ref m))
            {
                if (handler.driveDetector.status == 1)
                {
                    if (!handler.isiPhoneOrTouch && handler.isiPodDrive(handler.driveDetector.currentDrive))
                    {
                        loadDevice();
                    }
                }
                else if (handler.driveDetector.currentDrive == handler.driveLetter)
                {
                    unloadDevice();
                }
            }
            base.WndProc(ref m);
        }

        private void TuneAidWin_Shown(object sender, EventArgs e)
        {
            // The handler's startup work runs after the window has first appeared, not in the
            // constructor.
            handler.runAfterSarting();
        }

        private void TuneAidWin_FormClosed(object sender, FormClosedEventArgs e)
        {
            handler.Dispose();
        }

        private void startCopy(int copyTracksType)
        {
            // Type 0 copies into iTunes and 1 copies into a folder. The selection flag is 1 when
            // the checkbox is checked, else 0.
            handler.copyTracksType = copyTracksType;
            handler.tracksSelection = chkSelection.Checked ? 1 : 0;
            // The bezel is shown before the thread starts. Only a final status passed to
            // setCopyingStatus hides it.
            fileTransferBezel(true);
            handler.startThreadCopyTracks();
        }

        private void btnCopyToiTunes_Click(object sender, EventArgs e)
        {
            startCopy(0);
        }

        private void btnCopyToFolder_Click(object sender, EventArgs e)
        {
            if (folderBrowser.ShowDialog(this) == DialogResult.OK)
            {
                // The folder is set before startCopy. If the browser is cancelled, nothing starts.
                handler.destinationFolder = folderBrowser.SelectedPath;
                startCopy(1);
            }
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            // Only the abort flag is raised. Nothing here waits for the copy thread or hides the
            // bezel; that happens when a final status such as "Stopped" arrives.
            handler.trdCopyAbort = true;
        }

        private void btnHardRecovery_Click(object sender, EventArgs e)
        {
            // The grid is unbound and recovery mode is set before the recovery thread starts;
            // loadDevice clears the mode later.
            tracksGrid.DataSource = null;
            handler.recoveryMode = true;
            handler.startThreadHardRecovery();
        }

        private void btnCopyStatus_Click(object sender, EventArgs e)
        {
            handler.openInfoWin();
        }

        private void btnLog_Click(object sender, EventArgs e)
        {
            handler.openLogWin();
        }

        private void btnCheckForUpdates_Click(object sender, EventArgs e)
        {
            handler.checkVersion(true);
        }

        private void btnActivate_Click(object sender, EventArgs e)
        {
            // The email and key go to the handler as typed, without trimming or checks.
            handler.checkActivation(txtEmail.Text, txtKey.Text);
        }
    }
}
