using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TuneAid;

/// <summary>
/// What the tests share: a handler started as the program starts it, waiting while the window
/// works, answering its dialogs as a user does, and the devices the tests make.
/// </summary>
static class TestSupport
{
    public static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TuneAid");
    public static string Data => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

    /// <summary>
    /// A handler with no settings or logs from an earlier test, its window ready for the calls
    /// of the worker threads.
    /// </summary>
    public static TuneAidHandler NewHandler()
    {
        if (Directory.Exists(AppData))
            Directory.Delete(AppData, true);
        TuneAidHandler handler = new TuneAidHandler();
        IntPtr handle = handler.taWin.Handle;
        return handler;
    }

    public static void WaitFor(Func<bool> done, int seconds = 20)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.Elapsed.TotalSeconds > seconds)
                throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static void WaitForThread(Thread thread) => WaitFor(() => !thread.IsAlive, 60);

    /// <summary>
    /// Answers the next modal dialog with result and gives the text it showed; before lets the
    /// user act on it first.
    /// </summary>
    public static Task<string> Answer(DialogResult result, Action<Form> before = null)
    {
        return Task.Run(() =>
        {
            for (int i = 0; i < 600; i++)
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
                if (dialog != null)
                {
                    string text = null;
                    dialog.Invoke(new Action(() =>
                    {
                        text = string.Join("\n", dialog.Controls.Cast<Control>().Select(c => c.Text)) + "\n" + dialog.Text;
                        before?.Invoke(dialog);
                        dialog.DialogResult = result;
                    }));
                    Thread.Sleep(100);
                    return text;
                }
                Thread.Sleep(50);
            }
            return null;
        });
    }

    public static void Sqlite(string database, string sql)
    {
        Process sqlite = Process.Start(new ProcessStartInfo("sqlite3", "\"" + database + "\"") { RedirectStandardInput = true, UseShellExecute = false });
        sqlite.StandardInput.Write(sql);
        sqlite.StandardInput.Close();
        sqlite.WaitForExit();
    }

    public static string NewFolder(string name)
    {
        string folder = Path.Combine(Path.GetTempPath(), "tuneaid-tests", name);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        return folder;
    }
}
