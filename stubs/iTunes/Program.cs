// Stand-in for the iTunes program: a process named iTunes that shows the library it shares with
// the iTunesLib stand-in, and the preference to copy added files into its media folder.
// "iTunesStandIn.exe --install" does what its installer does: it records the install folder in the
// registry and writes the preferences on first install.
using System;
using System.Data;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--install")
        {
            iTunesLib.iTunesLibrary.Install(AppDomain.CurrentDomain.BaseDirectory);
            return 0;
        }

        Form window = new Form { Text = "iTunes", Width = 640, Height = 400 };
        CheckBox copyFiles = new CheckBox { Text = "Copy files to iTunes Media folder when adding to library", Dock = DockStyle.Top, Checked = iTunesLib.iTunesLibrary.CopyFilesToMediaFolder() };
        copyFiles.CheckedChanged += (s, e) => iTunesLib.iTunesLibrary.WritePreferences(copyFiles.Checked);
        DataGridView tracks = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true };
        Timer refresh = new Timer { Interval = 2000, Enabled = true };
        refresh.Tick += (s, e) =>
        {
            try { tracks.DataSource = iTunesLib.iTunesLibrary.Load().Tables["Track"]; }
            catch (Exception) { }
        };
        window.Controls.Add(tracks);
        window.Controls.Add(copyFiles);
        Application.Run(window);
        return 0;
    }
}
