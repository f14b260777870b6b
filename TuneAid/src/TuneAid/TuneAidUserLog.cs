using System;
using System.Windows.Forms;

namespace TuneAid
{
    /// <summary>
    /// The copy's log of tracks that were not copied, as the handler keeps it.
    /// </summary>
    public partial class TuneAidUserLog : Form
    {
        private TuneAidHandler handler = null;

        public TuneAidUserLog(TuneAidHandler handler)
        {
            this.handler = handler;
            InitializeComponent();
            timerRefresh_Tick(this, EventArgs.Empty);
        }

        private void timerRefresh_Tick(object sender, EventArgs e)
        {
            if (txtLog.Text != (handler.userLog ?? ""))
            {
                txtLog.Text = handler.userLog;
            }
        }

        private void TuneAidUserLog_FormClosed(object sender, FormClosedEventArgs e)
        {
            handler.taLog = null;
        }
    }
}
