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
    public static string Data => Path.Combine(Path.GetDirectoryName(typeof(TestSupport).Assembly.Location), "data");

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
    /// Answers the modal dialogs the window opens, one after the other, as a user does, and gives
    /// the text each showed; an action may act on a dialog first.
    /// </summary>
    public static Task<string[]> Answers(params object[] answers)
    {
        return Task.Run(() =>
        {
            string[] texts = new string[answers.Count(a => a is DialogResult)];
            Action<Form> before = null;
            int answered = 0;
            foreach (object answer in answers)
            {
                if (answer is Action<Form> action)
                {
                    before = action;
                    continue;
                }
                Form dialog = null;
                for (int i = 0; i < 1200 && dialog == null; i++)
                {
                    Thread.Sleep(50);
                    dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
                }
                if (dialog == null)
                    break;
                Action<Form> act = before;
                dialog.Invoke(new Action(() =>
                {
                    texts[answered] = string.Join("\n", dialog.Controls.Cast<Control>().Select(c => c.Text)) + "\n" + dialog.Text;
                    act?.Invoke(dialog);
                    dialog.DialogResult = (DialogResult)answer;
                }));
                for (int i = 0; i < 200 && dialog.Visible && !dialog.IsDisposed; i++)
                    Thread.Sleep(50);
                answered++;
                before = null;
            }
            return texts;
        });
    }

    public static Task<string[]> Answer(DialogResult result, Action<Form> before = null) => before == null ? Answers(result) : Answers(before, result);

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
