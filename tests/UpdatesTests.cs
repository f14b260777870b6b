/*
 * Tests TuneAidHandler's update check and error-report upload against a local python3 server. The
 * server serves a version file written into a temporary folder, and the tests read uploaded
 * reports back from that same folder. Each test that needs a server writes the version file before
 * starting it, and Dispose kills the server so the next test does not find it still running. The
 * first test rewrites the version file between calls on one handler, so the order of its three
 * checks matters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using TuneAid;
using Xunit;
using static TestSupport;

/// <summary>
/// Against the stand-in servers, which the tests start on port 80 of this machine.
/// </summary>
public class UpdatesTests : IDisposable
{
    /// <summary>
    /// Passed to the server as its only argument; both latest_version.txt and the reports subfolder
    /// are read from here.
    /// </summary>
    readonly string data = NewFolder("servers");
    Process server;

    void StartServer(string newest)
    {
        // The file has three lines: the version number, the text the dialog is expected to
        // contain, and the link that ends up in the dialog's download label.
        File.WriteAllText(Path.Combine(data, "latest_version.txt"), newest + "\nTuneAid " + newest + "\nhttp://www.vendor.example/download/TuneAid.exe\n");
        // The script path comes from TUNEAID_SERVER, and both paths are quoted so that spaces in
        // them survive; UseShellExecute false starts python3 directly.
        server = Process.Start(new ProcessStartInfo("python3", "\"" + Environment.GetEnvironmentVariable("TUNEAID_SERVER") + "\" \"" + data + "\"") { UseShellExecute = false });
        // Waits until the connectivity check of PrivaZaErrorLog succeeds, so the first
        // checkVersion call cannot run before the server is listening.
        WaitFor(() => new PrivaZa.PrivaZaErrorLog().internetConnexionExists());
    }

    public void Dispose()
    {
        // Tests that never start a server leave this null, and a server that has already exited is
        // not killed again.
        if (server != null && !server.HasExited)
        {
            server.Kill();
            server.WaitForExit();
        }
    }

    [Fact]
    public void ThreeChecksInARowAreAnsweredNewerSameAndUpToDateWhenAsked()
    {
        StartServer("3.4");
        TuneAidHandler handler = NewHandler();
        string link = null;
        // The callback for the first dialog reads the download link from the form before the
        // dialog is answered with Cancel.
        var shown = Answers(new Action<Form>(d => link = ((TuneAidCheckForUpdate)d).lnkDownload.Text), DialogResult.Cancel);
        handler.checkVersion(false);
        Assert.Contains("TuneAid 3.4", shown.Result[0]);
        Assert.Equal("http://www.vendor.example/download/TuneAid.exe", link);

        // With 3.3 now served, a check with false passed must open no modal form and write no
        // error log.
        File.WriteAllText(Path.Combine(data, "latest_version.txt"), "3.3\nTuneAid 3.3\nhttp://www.vendor.example/download/TuneAid.exe\n");
        handler.checkVersion(false);
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Modal);
        Assert.False(File.Exists(handler.taErrorLog.errorsFilePath));

        // The third request to the server; the box says "TuneAid is up to date.".
        var upToDate = Answer(DialogResult.OK);
        // Passing true reports the unchanged version in a box as well, which the silent check
        // above did not do.
        handler.checkVersion(true);
        Assert.Equal("OK\nCheck for updates", upToDate.Result[0]);
        handler.Dispose();
    }

    [Fact]
    public void NothingIsShownWithTheServerDown()
    {
        TuneAidHandler handler = NewHandler();
        // No server was started, so this check fails; even with true passed, it must not write the
        // error log.
        handler.checkVersion(true);
        Assert.False(File.Exists(handler.taErrorLog.errorsFilePath));
        handler.Dispose();
    }

    [Fact]
    public void SentErrorReportHoldsTheDaysLog()
    {
        StartServer("3.3");
        TuneAidHandler handler = NewHandler();
        // The title mixes characters that are special in XML and in URLs; the assertion on the
        // title checks that they arrive unchanged in the report.
        handler.errorOccured("R&B title + 100%", "Report message", "Report context", "Report details", true, true);

        XmlDocument report = new XmlDocument();
        report.Load(Path.Combine(data, "reports", "report-1.xml"));
        Assert.Equal("TuneAid", report.SelectSingleNode("//PrivaZa/product").InnerText);
        Assert.Equal("3.3", report.SelectSingleNode("//PrivaZa/version").InnerText);
        Assert.Equal("R&B title + 100%", report.SelectSingleNode("//PrivaZa/errors/error/title").InnerText);
        // Context and details are joined with " : " into the system_error node.
        Assert.Equal("Report context : Report details", report.SelectSingleNode("//PrivaZa/errors/error/system_error").InnerText);
        handler.Dispose();
    }
}
