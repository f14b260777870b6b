/*
 * Shows a newer version's message with its download address as a link. Clicking the link opens the
 * address and closes the dialog, while Close, the form's cancel button, dismisses it without
 * opening anything.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace TuneAid
{
    /// <summary>
    /// Tells of a newer version with the server's message, and opens its download link.
    /// </summary>
    public partial class TuneAidCheckForUpdate : Form
    {
        private TuneAidHandler handler = null;
        public int messageID;
        public string downloadURL;

        public TuneAidCheckForUpdate(TuneAidHandler handler, int messageID, string message, string downloadURL)
        {
            this.handler = handler;
            this.messageID = messageID;
            this.downloadURL = downloadURL;
            InitializeComponent();
            lblMessage.Text = message;
            lnkDownload.Text = downloadURL;
        }

        private void lnkDownload_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Hands the address to the shell, which opens it with the system's default handler,
            // and only then closes the dialog.
            Process.Start(downloadURL);
            Close();
        }
    }
}
