/*
 * Tests how a phone's library is read into the handler's DeviceTracks and DevicePlaylists tables
 * and walked through the native wrapper's pointers. It also checks how closing frees the library,
 * and what happens when the library file is missing or corrupt. Tests that attach a phone detach
 * it in a finally block before disposing the handler.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using TuneAid;
using Xunit;
using static TestSupport;

/// <summary>
/// Declared unsafe because the tests dereference the wrapper's native track and playlist pointers.
/// </summary>
public unsafe class LibraryTests
{
    /// <summary>
    /// Attaches a phone with the given number of tracks and returns once the background load has
    /// counted them all.
    /// </summary>
    static TuneAidHandler LoadPhone(int tracks)
    {
        TuneAidHandler handler = NewHandler();
        Devices.AttachPhone(tracks);
        WaitFor(() => handler.totalTracks == tracks);
        return handler;
    }

    [Fact]
    public void PhoneLibraryFillsTracksAndPlaylists()
    {
        TuneAidHandler handler = LoadPhone(3);
        try
        {
            DataTable tracks = handler.taData.Tables["DeviceTracks"];
            Assert.Equal(3, tracks.Rows.Count);
            Assert.Equal("3 tracks", handler.taWin.lblInfos.Text);
            // Rows are found by track id; the phone's second track has id 1002 and play order 2.
            DataRow second = tracks.Rows.Find(1002L);
            Assert.Equal(2L, second["playOrder"]);
            Assert.Equal("Song 2", second["name"]);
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
            Assert.Equal(0L, second["stopTime"]);
            Assert.Equal(Devices.Date, second["dateAdded"]);
            Assert.Equal(Devices.Date, second["dateLastPlayed"]);
            // A track that was never skipped has a null skip date.
            Assert.Equal(DBNull.Value, second["dateSkipped"]);
            Assert.Equal("MP3", second["fileType"]);
            // Paths keep the device's colon-separated form, starting at iTunes_Control.
            Assert.Equal(":iTunes_Control:Music:F00:T2.mp3", second["path"]);

            DataTable playlists = handler.taData.Tables["DevicePlaylists"];
            Assert.Equal(new object[] { "Library", "Favourites" }, new object[] { playlists.Rows[0]["name"], playlists.Rows[1]["name"] });
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }

    [Fact]
    public void PlaylistsAndTheirTracksAreWalkedInOrder()
    {
        TuneAidHandler handler = LoadPhone(3);
        try
        {
            iPodDBWrapper* db = handler.iPDB;
            // Both walks are cursors kept inside db: a first call starts a walk, each next call
            // advances it, and null marks the end, so these calls must run in this order.
            Assert.Equal(2, iPodDBWrapper.itdb_mhsd_playlists_count(db));
            iPodPlaylist* library = iPodDBWrapper.itdb_mhsd_playlists_first(db);
            Assert.Equal(100L, library->playlist_id);
            iPodPlaylist* favourites = iPodDBWrapper.itdb_mhsd_playlists_next(db);
            Assert.Equal(200L, favourites->playlist_id);
            Assert.Equal("Favourites", new string(favourites->name));
            Assert.True(iPodDBWrapper.itdb_mhsd_playlists_next(db) == null);

            // Tracks of playlist 200 come in playlist order, 1002 before 1001, not in id order.
            iPodTrack* track = iPodDBWrapper.itdb_mhsd_tracks_first_with_playlist_id(db, 200L);
            Assert.Equal(1002L, track->track_id);
            track = iPodDBWrapper.itdb_mhsd_tracks_next_with_playlist_id(db);
            Assert.Equal(1001L, track->track_id);
            Assert.Equal("Song 1", new string(track->title));
            Assert.True(iPodDBWrapper.itdb_mhsd_tracks_next_with_playlist_id(db) == null);
            Assert.Equal(3, iPodDBWrapper.itdb_get_nbr_tracks(db));
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }

    [Fact]
    public void ClosingFreesTheLibraryOnce()
    {
        TuneAidHandler handler = LoadPhone(1);
        try
        {
            // The temporary library copies are listed before closing so that their deletion can be
            // checked afterwards.
            string[] copies = Directory.GetFiles(Path.Combine(AppData, "temp"));
            handler.closeiPodDB();
            Assert.True(handler.iPDB == null);
            Assert.Empty(handler.taData.Tables["DeviceTracks"].Rows);
            Assert.All(copies, copy => Assert.False(File.Exists(copy)));
            // Closing an already freed library a second time must not fail or write to the error
            // log.
            handler.closeiPodDB();
            Assert.False(File.Exists(handler.taErrorLog.errorsFilePath));
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }

    [Fact]
    public void MissingOrCorruptLibraryLoadsNothing()
    {
        TuneAidHandler handler = NewHandler();
        // With no device attached, parsing returns false and logs that the library file is
        // missing.
        Assert.False(handler.parseiPodDB());
        Assert.Contains("couldn't find the iPod's library file", File.ReadAllText(handler.taErrorLog.errorsFilePath));

        // The alter callback overwrites the library database before the phone appears, so the read
        // fails.
        Devices.AttachPhone(2, alter: media => File.WriteAllText(Path.Combine(media, "iTunes_Control/iTunes/iTunes Library.itlp/Library.itdb"), "not a database"));
        try
        {
            // No track count ever arrives, so the test waits for the read thread to exist and then
            // for it to end.
            WaitFor(() => handler.isiPhoneOrTouch && handler.trdRead != null);
            WaitForThread(handler.trdRead);
            Assert.Contains("iPodDB is probablly corrrupted", File.ReadAllText(handler.taErrorLog.errorsFilePath));
            Assert.Equal(0, handler.totalTracks);
            Assert.Empty(handler.taData.Tables["DeviceTracks"].Rows);
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }
}
