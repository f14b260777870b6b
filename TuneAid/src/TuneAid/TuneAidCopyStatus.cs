/*
 * Shows the handler's copy counts and the main window's copying status in one label. The label is
 * rebuilt from the handler once at construction and again on each timer tick, and closing the
 * window sets the handler's taInfo to null.
 */
using System;
using System.Windows.Forms;

namespace TuneAid
{
    /// <summary>
    /// The counts of the running copy and its status, read from the handler as they change.
    /// </summary>
    public partial class TuneAidCopyStatus : Form
    {
        private TuneAidHandler handler = null;

        public TuneAidCopyStatus(TuneAidHandler handler)
        {
            this.handler = handler;
            InitializeComponent();
            // The label is filled once right away so it isn't blank before the first tick; this
            // must come after InitializeComponent, which creates lblCounts.
            timerRefresh_Tick(this, EventArgs.Empty);
        }

        private void timerRefresh_Tick(object sender, EventArgs e)
        {
            lblCounts.Text = "Tracks to copy: " + handler.tracksToCopy + "\r\nCopied: " + handler.tracksCopyCount + "\r\nDuplicates: " + handler.tracksDuplicatesCount + "\r\nErrors: " + handler.tracksCopyErrors + "\r\nStatus: " + handler.taWin.lblCopyingStatus.Text;
        }

        private void TuneAidCopyStatus_FormClosed(object sender, FormClosedEventArgs e)
        {
            handler.taInfo = null;
        }
    }
}
