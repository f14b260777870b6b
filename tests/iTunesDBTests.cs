/*
 * Tests how TuneAidHandler reads an iTunesDB from a phone or from a drive into its DeviceTracks
 * and DevicePlaylists tables. The fields of one track are compared with the values Devices writes.
 * AssertTracks holds the expectations the loading tests share, and the tests differ in how the
 * device is found and loaded. The last test checks that closing the database twice empties both
 * tables and logs nothing.
 */
using System;
using System.Data;
using System.IO;
using TuneAid;
using Xunit;
using static TestSupport;

public unsafe class iTunesDBTests
{
    /// <summary>
    /// Column types are compared exactly: counts, sizes and times are long, bpm is a short and
    /// rating is a double, so a boxed int in any of these would fail Assert.Equal.
    /// </summary>
    static void AssertTracks(TuneAidHandler handler)
    {
        DataTable tracks = handler.taData.Tables["DeviceTracks"];
        Assert.Equal(3, tracks.Rows.Count);
        Assert.Equal(3, handler.totalTracks);
        // The track is selected by name, so the row order of the table is not assumed.
        DataRow second = tracks.Select("name = 'Song 2'")[0];
        Assert.Equal(2L, second["playOrder"]);
        Assert.Equal("Artist 0", second["artist"]);
        Assert.Equal("Album 0", second["album"]);
        Assert.Equal("Rock", second["genre"]);
        Assert.Equal("Comment 2", second["comment"]);
        Assert.Equal("Composer", second["composer"]);
        Assert.Equal(2L, second["trackNumber"]);
        Assert.Equal((short)120, second["bpm"]);
        Assert.Equal(60.0, second["rating"]);
        Assert.Equal(2L, second["playcount"]);
        Assert.Equal(3L, second["skipcount"]);
        Assert.Equal(1044L, second["length"]);
        Assert.Equal(6144L, second["size"]);
        Assert.Equal(2000L, second["startTime"]);
        Assert.Equal(Devices.Date, second["dateAdded"]);
        Assert.Equal(Devices.Date, second["dateLastPlayed"]);
        Assert.Equal(DBNull.Value, second["dateSkipped"]);
        Assert.Equal("MPEG audio file", second["fileType"]);
        // The path keeps the device's colon-separated form rather than being turned into a Windows
        // path.
        Assert.Equal(":iPod_Control:Music:F00:T2.mp3", second["path"]);

        DataTable playlists = handler.taData.Tables["DevicePlaylists"];
        Assert.Equal(2, playlists.Rows.Count);
        // Favourites must be the second playlist row; the first row is not checked.
        Assert.Equal("Favourites", playlists.Rows[1]["name"]);
    }

    [Fact]
    public void PhoneWithAniTunesDBLoadsIt()
    {
        TuneAidHandler handler = NewHandler();
        try
        {
            Devices.AttachPhone(3, iTunesDB: true);
            WaitFor(() => handler.totalTracks == 3);
            Assert.False(handler.isiPodDB);
            AssertTracks(handler);
            Assert.False(string.IsNullOrEmpty(handler.iPodModel));
            // Trimming the expected text lets it match the label even if the model adds leading or
            // trailing spaces.
            Assert.Equal(("iPhone " + handler.iPodModel).Trim(), handler.taWin.lblDevice.Text);
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }

    [Fact]
    public void DrivePlayerIsFoundOnlyWithItsiTunesDBThenLoads()
    {
        TuneAidHandler handler = NewHandler();
        // Without the database file the drive is not recognised; once MakePlayer has written it,
        // the same drive is recognised and driveLetter holds the bare letter.
        Devices.MakePlayer(3, iTunesDB: false);
        Assert.False(handler.isiPodDrive("E:\\"));

        Devices.MakePlayer(3);
        Assert.True(handler.isiPodDrive("E:\\"));
        Assert.Equal("E", handler.driveLetter);
        handler.taWin.loadDevice();
        AssertTracks(handler);
        Assert.Equal("3 tracks", handler.taWin.lblInfos.Text);
        handler.Dispose();
    }

    [Fact]
    public void iTunesDBClosesOnce()
    {
        TuneAidHandler handler = NewHandler();
        Devices.MakePlayer(3);
        handler.isiPodDrive("E");
        Assert.True(handler.parseiTunesDB());
        handler.closeiTunesDB();
        Assert.Empty(handler.taData.Tables["DeviceTracks"].Rows);
        Assert.Empty(handler.taData.Tables["DevicePlaylists"].Rows);
        // A second close must neither throw nor write the error log.
        handler.closeiTunesDB();
        Assert.False(File.Exists(handler.taErrorLog.errorsFilePath));
        handler.Dispose();
    }
}
