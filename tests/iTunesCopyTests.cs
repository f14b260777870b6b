/*
 * Tests copying tracks from an attached device into an iTunes library through TuneAidHandler's
 * copy thread, checking both the library contents and the dialogs the copy raises. ResetiTunes
 * kills any running iTunes, deletes the library folder and the registry key, and optionally
 * reinstalls from TUNEAID_ITUNES, so each test starts from the same state. PhoneHandler and Copy
 * attach a device and run one copy with queued dialog answers. Track and Playlist then read the
 * resulting library back as DataSet rows. Dispose kills any iTunes process the copy started.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using iTunesLib;
using Microsoft.Win32;
using TuneAid;
using Xunit;
using static TestSupport;

public class iTunesCopyTests : IDisposable
{
    public void Dispose()
    {
        foreach (Process running in Process.GetProcessesByName("iTunes"))
            running.Kill();
    }

    /// <summary>
    /// No iTunes running, an empty library, and the stand-in installed or not.
    /// </summary>
    static void ResetiTunes(bool installed)
    {
        foreach (Process running in Process.GetProcessesByName("iTunes"))
            running.Kill();
        // Kill returns before the process has ended, so this waits until none remain before the
        // library folder is deleted.
        WaitFor(() => Process.GetProcessesByName("iTunes").Length == 0);
        if (Directory.Exists(iTunesLibrary.Folder))
            Directory.Delete(iTunesLibrary.Folder, true);
        // With false passed, a missing key throws nothing, so a reset after an earlier uninstalled
        // run still works.
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Apple Computer, Inc.\iTunes", false);
        if (installed)
            iTunesLibrary.Install(Environment.GetEnvironmentVariable("TUNEAID_ITUNES"));
    }

    static TuneAidHandler PhoneHandler(int tracks)
    {
        TuneAidHandler handler = NewHandler();
        Devices.AttachPhone(tracks);
        // The device is picked up in the background; the handler's track count reaching the
        // requested number is the sign that it has been loaded.
        WaitFor(() => handler.totalTracks == tracks);
        handler.copyTracksType = 0;
        return handler;
    }

    static string[] Copy(TuneAidHandler handler, params DialogResult[] answers)
    {
        // Answers takes objects, so the DialogResult values are converted first; Result later
        // holds the text of each dialog, in the order the dialogs appeared.
        var dialogs = Answers(answers.Cast<object>().ToArray());
        handler.startThreadCopyTracks();
        // startThreadCopyTracks returns at once, so this waits on trdCopy so that the counters and
        // the library are final before anything reads them.
        WaitForThread(handler.trdCopy);
        return dialogs.Result;
    }

    /// <summary>
    /// Single throws unless exactly one track has this name, so a duplicate import also fails the
    /// test.
    /// </summary>
    static DataRow Track(string name) => iTunesLibrary.Load().Tables["Track"].Select("name = '" + name + "'").Single();

    static string[] Playlist(string name)
    {
        DataSet library = iTunesLibrary.Load();
        // Follows Playlist to PlaylistTrack to Track rows and returns track names in membership
        // order; several playlists with the same name have their tracks concatenated.
        return library.Tables["Playlist"].Select("name = '" + name + "'")
            .SelectMany(p => library.Tables["PlaylistTrack"].Select("playlistID = " + p["id"]))
            .Select(m => library.Tables["Track"].Select("id = " + m["trackID"]).Single()["name"].ToString()).ToArray();
    }

    [Fact]
    public void CopyStartsiTunesImportsFieldsAndRebuildsPlaylistsThenSkipsDuplicates()
    {
        ResetiTunes(installed: true);
        TuneAidHandler handler = PhoneHandler(3);
        try
        {
            // The first answer goes to the dialog shown while iTunes loads, and Yes goes to the
            // second dialog.
            string[] dialogs = Copy(handler, DialogResult.OK, DialogResult.Yes);
            Assert.Contains("iTunes Loading", dialogs[0]);
            Assert.Equal("Finished", handler.taWin.lblCopyingStatus.Text);
            Assert.Equal(3, handler.tracksCopyCount);
            Assert.Equal(1, Process.GetProcessesByName("iTunes").Length);

            DataRow song = Track("Song 2");
            Assert.Equal("Artist 0", song["artist"]);
            Assert.Equal("Album 0", song["album"]);
            Assert.Equal("Rock", song["genre"]);
            Assert.Equal(60, song["rating"]);
            Assert.Equal(2, song["playedCount"]);
            Assert.Equal(Devices.Date, song["playedDate"]);
            Assert.Equal(2, song["start"]);
            Assert.StartsWith(iTunesLibrary.MediaFolder, song["location"].ToString());
            Assert.True(File.Exists(song["location"].ToString()));
            // No mp3 may remain in the temp folder under AppData after the copy.
            Assert.Empty(Directory.GetFiles(Path.Combine(AppData, "temp"), "*.mp3"));
            // Favourites keeps its own order, Song 2 before Song 1, while the playlist named
            // Library gets no tracks.
            Assert.Equal(new[] { "Song 2", "Song 1" }, Playlist("Favourites"));
            Assert.Empty(Playlist("Library"));

            // With duplicate checking on, a second copy of the same three tracks counts all of
            // them as duplicates, copies none, logs the error and leaves three rows. Only one
            // answer is queued here, because iTunes is already running.
            handler.taSettings.setSetting("iTunesCheckForDuplicates", true);
            Copy(handler, DialogResult.Yes);
            Assert.Equal(3, handler.tracksDuplicatesCount);
            Assert.Equal(0, handler.tracksCopyCount);
            Assert.Contains("Error: Duplicate track in iTunes", handler.userLog);
            Assert.Equal(3, iTunesLibrary.Load().Tables["Track"].Rows.Count);
        }
        finally
        {
            // Detaching in finally keeps a failed assertion from leaving the phone attached for
            // the next test.
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }

    [Fact]
    public void ImportSwitchesLeaveTheirFieldsUnset()
    {
        ResetiTunes(installed: true);
        TuneAidHandler handler = PhoneHandler(1);
        try
        {
            // With these four import switches off, rating, play count, start time and last played
            // date must stay null, while artist is still filled in.
            foreach (string setting in new[] { "iTunesImportRating", "iTunesImportPlaycount", "iTunesImportStartTime", "iTunesImportDateLastPlayed" })
                handler.taSettings.setSetting(setting, false);
            Copy(handler, DialogResult.OK, DialogResult.Yes);

            DataRow song = Track("Song 1");
            Assert.Equal("Artist 1", song["artist"]);
            Assert.Equal(DBNull.Value, song["rating"]);
            Assert.Equal(DBNull.Value, song["playedCount"]);
            Assert.Equal(DBNull.Value, song["playedDate"]);
            Assert.Equal(DBNull.Value, song["start"]);
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }

    [Fact]
    public void PlaylistsAreAddedToOnceOrCopiedUnderTheirModeOneName()
    {
        ResetiTunes(installed: true);
        TuneAidHandler handler = NewHandler();
        // A drive-based player with two tracks is used here; isiPodDrive and loadDevice load it
        // directly, with no waiting.
        Devices.MakePlayer(2);
        handler.isiPodDrive("E");
        handler.taWin.loadDevice();
        handler.copyTracksType = 0;

        Copy(handler, DialogResult.OK, DialogResult.Yes);
        // Each copy imports both tracks again, so three copies give six rows, yet Favourites still
        // lists each track only once.
        Copy(handler, DialogResult.Yes);
        Assert.Equal(new[] { "Song 2", "Song 1" }, Playlist("Favourites"));

        // Mode 1, stored as a short, creates a separate playlist whose name has " TuneAid"
        // appended, and leaves Favourites unchanged.
        handler.taSettings.setSetting("iTunesPlaylistImportMode", (short)1);
        Copy(handler, DialogResult.Yes);
        Assert.Equal(new[] { "Song 2", "Song 1" }, Playlist("Favourites"));
        Assert.Equal(new[] { "Song 2", "Song 1" }, Playlist("Favourites TuneAid"));
        Assert.Equal(6, iTunesLibrary.Load().Tables["Track"].Rows.Count);
        handler.Dispose();
    }

    [Fact]
    public void CopyWithoutiTunesInstalledIsAborted()
    {
        // Without the installation, the copy shows an installation dialog, ends as Aborted and
        // starts no iTunes process.
        ResetiTunes(installed: false);
        TuneAidHandler handler = PhoneHandler(1);
        try
        {
            string[] dialogs = Copy(handler, DialogResult.OK);
            Assert.Contains("iTunes Installation", dialogs[0]);
            Assert.Equal("Aborted", handler.taWin.lblCopyingStatus.Text);
            Assert.Empty(Process.GetProcessesByName("iTunes"));
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }
}
