/*
 * Tests copying a device's tracks into a destination folder laid out in artist and album
 * subfolders, on the handler's copy thread. Each test builds a handler and a fake player or phone,
 * then starts an Answers task to answer the copy's modal dialogs in advance. It then starts the
 * thread, waits for it to end, and checks the status label, the counters and the files on disk.
 * The disk space warning is the first dialog answered in these tests, and the duplicate setting
 * decides what happens to a file that already exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TuneAid;
using Xunit;
using static TestSupport;

public class FolderCopyTests
{
    /// <summary>
    /// Builds a handler over a fake player on drive E with the given number of tracks. The
    /// duplicate setting is stored before the drive is detected and loaded. Copy type 1 and a
    /// freshly emptied destination folder set up the folder copy these tests run.
    /// </summary>
    static TuneAidHandler PlayerHandler(int tracks, short duplicateHandling)
    {
        TuneAidHandler handler = NewHandler();
        handler.taSettings.setSetting("folderDuplicateHandling", duplicateHandling);
        Devices.MakePlayer(tracks);
        handler.isiPodDrive("E");
        handler.taWin.loadDevice();
        handler.copyTracksType = 1;
        handler.destinationFolder = NewFolder("folder");
        return handler;
    }

    // The disk space warning comes first on this host; a user answers Yes.
    static string[] Copy(TuneAidHandler handler, params object[] answers)
    {
        // The answers task starts before the thread, so it is already polling when the first modal
        // dialog opens; dialogs.Result blocks until every answer is given or a dialog fails to
        // appear.
        var dialogs = Answers(new object[] { DialogResult.Yes }.Concat(answers).ToArray());
        handler.startThreadCopyTracks();
        WaitForThread(handler.trdCopy);
        return dialogs.Result;
    }

    /// <summary>
    /// Tracks alternate between two artists and two albums by parity, so track 25 goes to Artist
    /// 1/Album 1/Song 25.mp3; name replaces the file name when a duplicate was written under
    /// another name.
    /// </summary>
    static string Song(TuneAidHandler handler, int track, string name = null) =>
        Path.Combine(handler.destinationFolder, "Artist " + track % 2, "Album " + track % 2, (name ?? "Song " + track) + ".mp3");

    [Fact]
    public void PhoneCopyStopsAtTheTrialCapInTheArtistAlbumTree()
    {
        TuneAidHandler handler = NewHandler();
        try
        {
            Devices.AttachPhone(30);
            // The library loads on a background thread, and WaitFor pumps window messages while it
            // waits for the count to reach 30.
            WaitFor(() => handler.totalTracks == 30);
            handler.copyTracksType = 1;
            handler.destinationFolder = NewFolder("trial");
            Copy(handler);

            Assert.Equal("Finished (Trial)", handler.taWin.lblCopyingStatus.Text);
            // All 30 tracks are queued but the trial copies 25. Track 25 is the last one written,
            // matching the test data file byte for byte, and track 26 is absent.
            Assert.Equal(30, handler.tracksToCopy);
            Assert.Equal(25, handler.tracksCopyCount);
            Assert.Equal(25, Directory.GetFiles(handler.destinationFolder, "*.mp3", SearchOption.AllDirectories).Length);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Data, "one.mp3")), File.ReadAllBytes(Song(handler, 25)));
            Assert.False(File.Exists(Song(handler, 26)));
            Assert.False(handler.taWin.bezel.Visible);

            handler.openInfoWin();
            Assert.Contains("Copied: 25", ((TuneAidCopyStatus)handler.taInfo).lblCounts.Text);
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }

    [Theory]
    [InlineData(1, "Song 1", 0)]
    [InlineData(2, null, 1)]
    [InlineData(3, "Song 1 1", 0)]
    public void ExistingFilesFollowTheDuplicateSetting(short setting, string written, int duplicates)
    {
        TuneAidHandler handler = PlayerHandler(1, setting);
        Directory.CreateDirectory(Path.GetDirectoryName(Song(handler, 1)));
        File.WriteAllText(Song(handler, 1), "already there");
        Copy(handler);

        Assert.Equal("Finished", handler.taWin.lblCopyingStatus.Text);
        Assert.Equal(duplicates, handler.tracksDuplicatesCount);
        // Setting 1 overwrites the 13-byte placeholder with the 6144-byte track. Setting 2 skips
        // it and counts a duplicate. Setting 3 keeps the placeholder and writes the track beside
        // it as Song 1 1.
        Assert.Equal(setting == 1 ? 6144 : 13, new FileInfo(Song(handler, 1)).Length);
        if (setting == 3)
            Assert.Equal(6144, new FileInfo(Song(handler, 1, written)).Length);
        handler.Dispose();
    }

    [Fact]
    public void TheDialogSkipsRenamesOrStops()
    {
        TuneAidHandler handler = PlayerHandler(3, 0);
        foreach (int track in new[] { 1, 2, 3 })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Song(handler, track)));
            File.WriteAllText(Song(handler, track), "already there");
        }
        // After the leading Yes, the three duplicate dialogs get Ignore for track 1 (skipped),
        // Retry for track 2 (written as Song 2 1) and Cancel for track 3, which stops the copy
        // before that track.
        string[] dialogs = Copy(handler, DialogResult.Ignore, DialogResult.Retry, DialogResult.Cancel);

        Assert.Contains("This file already exists", dialogs[1]);
        Assert.Equal(13, new FileInfo(Song(handler, 1)).Length);
        Assert.Equal(6144, new FileInfo(Song(handler, 2, "Song 2 1")).Length);
        Assert.False(File.Exists(Song(handler, 3, "Song 3 1")));
        Assert.Equal("Stopped", handler.taWin.lblCopyingStatus.Text);
        Assert.Equal(1, handler.tracksDuplicatesCount);
        Assert.Equal(1, handler.tracksCopyCount);
        handler.Dispose();
    }

    [Fact]
    public void MissingDeviceFileCountsAnErrorAndIsLogged()
    {
        TuneAidHandler handler = PlayerHandler(2, 1);
        // The player's second track file is removed from its music folder, so the copy fails on
        // that one track and still finishes the other.
        File.Delete(Path.Combine("E:", "iPod_Control", "Music", "F00", "T2.mp3"));
        Copy(handler);

        Assert.Equal("Finished", handler.taWin.lblCopyingStatus.Text);
        Assert.Equal(1, handler.tracksCopyCount);
        Assert.Equal(1, handler.tracksCopyErrors);
        Assert.Contains("Track Title: Song 2", handler.userLog);
        handler.openLogWin();
        Assert.Contains("Error: Copying file from device", ((TuneAidUserLog)handler.taLog).txtLog.Text);
        handler.Dispose();
    }

    [Fact]
    public void StopEndsTheCopy()
    {
        TuneAidHandler handler = PlayerHandler(3, 1);
        // The action runs on the disk space dialog just before its Yes and sets the abort flag
        // while that dialog is open.
        var dialogs = Answers(new Action<Form>(d => handler.trdCopyAbort = true), DialogResult.Yes);
        handler.startThreadCopyTracks();
        WaitForThread(handler.trdCopy);

        // Stop was pressed while the disk space warning was open.
        Assert.Contains("Disk Space Warning", dialogs.Result[0]);
        // The flag is cleared again once the copy has stopped.
        Assert.False(handler.trdCopyAbort);
        Assert.Equal("Stopped", handler.taWin.lblCopyingStatus.Text);
        Assert.Equal(0, handler.tracksCopyCount);
        Assert.False(File.Exists(Song(handler, 1)));
        handler.Dispose();
    }
}
