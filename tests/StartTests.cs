/*
 * Tests start-up: the first no-device dialog, the default settings, refused activation, and a
 * second program start that exits. It also tests supporting parts: typed settings kept in a file,
 * the XML error log, the drive detector's reading of device-change messages, the data set's Clear,
 * and the transfer bezel's animation. NewHandler deletes the app data folder first, so each
 * handler-based test starts from a first run.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using TuneAid;
using Xunit;
using static TestSupport;

public class StartTests
{
    [Fact]
    public void StartSearchesThenShowsNoDeviceTrialAndDefaultSettings()
    {
        TuneAidHandler handler = NewHandler();
        Assert.Equal("Searching...", handler.taWin.lblDevice.Text);
        Assert.Equal("Running on trial mode", handler.taWin.lblStatus.Text);

        // The action ticks the dialog's only checkbox before OK, which is what makes
        // dontShowAgainNoDeviceDetected true.
        var dialog = Answer(DialogResult.OK, d => d.Controls.OfType<CheckBox>().Single().Checked = true);
        handler.runAfterSarting();

        Assert.Contains("No device detected", dialog.Result[0]);
        Assert.Equal("No device", handler.taWin.lblDevice.Text);
        Assert.True(handler.dontShowAgainNoDeviceDetected);
        // Once suppressed, opening dialog 0 returns Ignore without showing anything.
        Assert.Equal(DialogResult.Ignore, handler.openDialogWin(0, null));
        Assert.True(File.Exists(Path.Combine(AppData, "settings.conf")));
        Assert.Equal(true, handler.taSettings.getSetting("automaticalyCheckForUpdates"));
        Assert.Equal((short)3, handler.taSettings.getSetting("folderDuplicateHandling"));
        handler.Dispose();
    }

    [Fact]
    public void ActivationIsRefusedAndTheTrialStays()
    {
        TuneAidHandler handler = NewHandler();
        Assert.False(handler.checkActivation("user@example.com", "ABCD-EFGH-IJKL"));
        Assert.False(handler.taActivated);
        Assert.Equal("Running on trial mode", handler.taWin.lblStatus.Text);
        Assert.Equal("", handler.taSettings.getSetting("activationKey"));
        handler.Dispose();
    }

    [Fact]
    public void SecondStartExitsWithoutWindow()
    {
        // The start command runs TuneAid.exe with the runtime named TuneAid.
        string exe = Path.Combine(Environment.GetEnvironmentVariable("TUNEAID_BIN"), "TuneAid.exe");
        string runtime = Path.Combine(Environment.GetEnvironmentVariable("TUNEAID_BIN"), "TuneAid");
        // The app data folder is removed so that settings.conf can only appear once the first
        // process has got that far.
        if (Directory.Exists(AppData))
            Directory.Delete(AppData, true);
        Process first = Process.Start(new ProcessStartInfo(runtime, "\"" + exe + "\"") { UseShellExecute = false });
        try
        {
            // The first start has passed its check once it writes its settings.
            WaitFor(() => File.Exists(Path.Combine(AppData, "settings.conf")), 60);
            Process second = Process.Start(new ProcessStartInfo(runtime, "\"" + exe + "\"") { UseShellExecute = false });
            // The second process must exit by itself with code 0 within 30 seconds while the first
            // keeps running.
            Assert.True(second.WaitForExit(30000));
            Assert.Equal(0, second.ExitCode);
            Assert.False(first.HasExited);
        }
        finally
        {
            first.Kill();
            first.WaitForExit();
        }
    }

    [Fact]
    public void SettingsKeepTheirTypesAndAnUnsavedKeyThrows()
    {
        string file = Path.Combine(NewFolder("settings"), "settings.conf");
        PrivaZa.PrivaZaAppSettings settings = new PrivaZa.PrivaZaAppSettings { settingsFilePath = file };
        // A settings object starts with no columns. Each key must be added with its type before
        // setSetting or getSetting, and the reread object needs the same columns to read the file
        // back with those types.
        settings.settings.Columns.Add("flag", typeof(bool));
        settings.settings.Columns.Add("mode", typeof(short));
        settings.settings.Columns.Add("when", typeof(DateTime));
        settings.setSetting("flag", true);
        settings.setSetting("mode", (short)2);
        settings.setSetting("when", new DateTime(2024, 7, 3));

        PrivaZa.PrivaZaAppSettings reread = new PrivaZa.PrivaZaAppSettings { settingsFilePath = file };
        reread.settings.Columns.Add("flag", typeof(bool));
        reread.settings.Columns.Add("mode", typeof(short));
        reread.settings.Columns.Add("when", typeof(DateTime));
        Assert.Equal(true, reread.getSetting("flag"));
        Assert.Equal((short)2, reread.getSetting("mode"));
        Assert.Equal(new DateTime(2024, 7, 3), reread.getSetting("when"));
        // A key with no column throws an ArgumentException or a subclass, and ThrowsAny accepts
        // either.
        Assert.ThrowsAny<ArgumentException>(() => reread.getSetting("never"));
    }

    [Fact]
    public void ErrorsAreLoggedOneRowEach()
    {
        TuneAidHandler handler = NewHandler();
        handler.errorOccured("First", "Message one", "Context one", "Details one", true, false);
        handler.errorOccured("Second", "Message two", "Context two", "Details two", true, false);

        XmlDocument log = new XmlDocument();
        log.Load(handler.taErrorLog.errorsFilePath);
        XmlNodeList rows = log.SelectNodes("//PrivaZa/error");
        // Each errorOccured call appends one error element under the PrivaZa root.
        Assert.Equal(2, rows.Count);
        Assert.Equal("Second", rows[1]["title"].InnerText);
        Assert.Equal("Message two", rows[1]["user_error_message"].InnerText);
        // The system error joins the context and the details with a spaced colon.
        Assert.Equal("Context two : Details two", rows[1]["system_error"].InnerText);
        Assert.Contains("CopyType:0", rows[1]["system_specs"].InnerText);
        handler.Dispose();
    }

    /// <summary>
    /// Builds a WM_DEVICECHANGE message (0x219) whose lParam points at a 16-byte volume record. The
    /// record holds the size, the device type, a reserved zero and the drive unit mask as 4-byte
    /// integers at offsets 0, 4, 8 and 12.
    /// </summary>
    static Message DeviceChange(int wParam, int deviceType, int unitMask)
    {
        IntPtr volume = Marshal.AllocHGlobal(16);
        Marshal.WriteInt32(volume, 0, 16);
        Marshal.WriteInt32(volume, 4, deviceType);
        Marshal.WriteInt32(volume, 8, 0);
        Marshal.WriteInt32(volume, 12, unitMask);
        return Message.Create(IntPtr.Zero, 0x219, new IntPtr(wParam), volume);
    }

    [Fact]
    public void DriveDetectorReportsVolumeArrivalAndRemoval()
    {
        PrivaZa.PrivaZaDriveDetector detector = new PrivaZa.PrivaZaDriveDetector();
        // 0x8000 is a device arrival and type 2 a volume; mask 8 has only bit 3 set, which,
        // counting drive A as bit 0, is drive D.
        Message arrival = DeviceChange(0x8000, 2, 8);
        Assert.True(detector.WndProc(ref arrival));
        Assert.Equal("D", detector.currentDrive);
        Assert.Equal(1, detector.status);

        // 0x8004 is the completed removal of the same volume, which sets status back to 0.
        Message removal = DeviceChange(0x8004, 2, 8);
        Assert.True(detector.WndProc(ref removal));
        Assert.Equal(0, detector.status);

        // A non-volume device type and a message other than arrival or removal are both ignored,
        // and the drive stays D.
        Message notVolume = DeviceChange(0x8000, 5, 16);
        Message other = DeviceChange(0x8001, 2, 16);
        Assert.False(detector.WndProc(ref notVolume));
        Assert.False(detector.WndProc(ref other));
        Assert.Equal("D", detector.currentDrive);
    }

    [Fact]
    public void ClearKeepsCopiedTracks()
    {
        TuneAidData data = new TuneAidData();
        data.Tables["DeviceTracks"].Rows.Add(1L);
        data.Tables["DevicePlaylists"].Rows.Add(1L, "List");
        data.Tables["iTunesTracks"].Rows.Add(1L);
        data.Tables["CopiedTracks"].Rows.Add(1L, 2L, 3L);
        // Clear empties the device, playlist and library tables but keeps the CopiedTracks row.
        data.Clear();
        Assert.Empty(data.Tables["DeviceTracks"].Rows);
        Assert.Empty(data.Tables["DevicePlaylists"].Rows);
        Assert.Empty(data.Tables["iTunesTracks"].Rows);
        Assert.Single(data.Tables["CopiedTracks"].Rows);
    }

    [Fact]
    public void BezelShowsStepsAndTurnsFramesWhileShown()
    {
        TuneAidHandler handler = NewHandler();
        handler.dontShowAgainNoDeviceDetected = true;
        handler.taWin.Show();
        MiroMex.bezelControl bezel = handler.taWin.bezel;
        // The bezel's first child control is the overlay, which steps 1 to 4 show and step 0
        // hides.
        Control overlay = bezel.Controls[0];
        handler.fileTransferBezel(true);
        Assert.True(bezel.Visible);
        for (int step = 1; step <= 4; step++)
        {
            handler.setfileTransferBezelStep(step);
            Assert.True(overlay.Visible);
        }
        handler.setfileTransferBezelStep(0);
        Assert.False(overlay.Visible);

        int last = bezel.currentBezel;
        bool wrapped = false;
        // While shown, currentBezel cycles through frames 1 to 8. The wait pumps window messages
        // so the animation can advance, and it ends once a step from 8 back to 1 is seen.
        WaitFor(() =>
        {
            Assert.InRange(bezel.currentBezel, 1, 8);
            wrapped |= last == 8 && bezel.currentBezel == 1;
            last = bezel.currentBezel;
            return wrapped;
        });
        handler.fileTransferBezel(false);
        Assert.False(bezel.Visible);
        // Hiding the bezel also stops its frame timer.
        Assert.False(bezel.timerBezel.Enabled);
        handler.Dispose();
    }
}
