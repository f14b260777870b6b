namespace TuneAid
{
    partial class TuneAidCopyStatus
    {
        private System.ComponentModel.IContainer components = null;
        public System.Windows.Forms.Label lblCounts;
        private System.Windows.Forms.Timer timerRefresh;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblCounts = new System.Windows.Forms.Label();
            this.timerRefresh = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lblCounts
            // 
            this.lblCounts.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblCounts.Padding = new System.Windows.Forms.Padding(12);
            // 
            // timerRefresh
            // 
            this.timerRefresh.Enabled = true;
            this.timerRefresh.Interval = 500;
            this.timerRefresh.Tick += new System.EventHandler(this.timerRefresh_Tick);
            // 
            // TuneAidCopyStatus
            // 
            this.ClientSize = new System.Drawing.Size(300, 140);
            this.Controls.Add(this.lblCounts);
            this.Name = "TuneAidCopyStatus";
            this.Text = "Copy Status";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.TuneAidCopyStatus_FormClosed);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
