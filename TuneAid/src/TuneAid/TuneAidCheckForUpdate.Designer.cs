namespace TuneAid
{
    partial class TuneAidCheckForUpdate
    {
        private System.ComponentModel.IContainer components = null;
        public System.Windows.Forms.Label lblMessage;
        public System.Windows.Forms.LinkLabel lnkDownload;
        private System.Windows.Forms.Button btnClose;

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
            this.lblMessage = new System.Windows.Forms.Label();
            this.lnkDownload = new System.Windows.Forms.LinkLabel();
            this.btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new System.Drawing.Point(12, 12);
            this.lblMessage.Size = new System.Drawing.Size(376, 60);
            // 
            // lnkDownload
            // 
            this.lnkDownload.Location = new System.Drawing.Point(12, 76);
            this.lnkDownload.Size = new System.Drawing.Size(376, 20);
            this.lnkDownload.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkDownload_LinkClicked);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(308, 104);
            this.btnClose.Size = new System.Drawing.Size(80, 26);
            this.btnClose.Text = "Close";
            // 
            // TuneAidCheckForUpdate
            // 
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(400, 140);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.lblMessage, this.lnkDownload, this.btnClose });
            this.Name = "TuneAidCheckForUpdate";
            this.Text = "A new version of TuneAid is available";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
