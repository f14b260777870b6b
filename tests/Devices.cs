/*
 * Builds the devices that the tests attach. A phone goes into the folder named by TUNEAID_PHONE
 * and holds either three SQLite databases for the library or an iTunesDB. A drive player is made
 * as the folder "E:" with an iTunesDB. Both iTunesDB variants are written through libgpod, so both
 * kinds of device carry the same tracks, playlist, counts, rating and date. AttachPhone builds its
 * tree beside the target and moves it in, while DetachPhone deletes it and polls the handler until
 * the form shows that the phone is gone. Data, Sqlite and WaitFor come from TestSupport.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using TuneAid;
using static TestSupport;

/// <summary>
/// The devices the tests make: a phone folder for the mobile-device stand-in with its library,
/// and a drive-mounted player's iTunesDB written with libgpod.
/// </summary>
static unsafe class Devices
{
    public static string Phone => Environment.GetEnvironmentVariable("TUNEAID_PHONE");

    // Seconds from 2001 of the tracks' dates: 2023-03-08 20:26:40 when read.
    public const long Date2001 = 700000000;
    /// <summary>
    /// The same moment as Date2001. WriteiTunesDB turns it into Unix seconds, so the SQLite and
    /// iTunesDB fixtures share the date.
    /// </summary>
    public static readonly DateTime Date = new DateTime(2023, 3, 8, 20, 26, 40);

    /// <summary>
    /// Makes the phone aside and moves it into place, so the stand-in attaches it whole. Track i
    /// (from 1) is "Song i" by "Artist i%2" on "Album i%2", in the library and, for the first
    /// two, in the playlist "Favourites" in reverse order.
    /// </summary>
    public static void AttachPhone(int tracks, string mediaRoot = "private/var/mobile/Media", bool library = true, bool iTunesDB = false, Action<string> alter = null)
    {
        string phone = Phone + ".new";
        // Removes a leftover tree from an earlier run before building a new one.
        if (Directory.Exists(phone))
            Directory.Delete(phone, true);
        string media = Path.Combine(phone, mediaRoot);
        string music = Path.Combine(media, "iTunes_Control", "Music", "F00");
        string itlp = Path.Combine(media, "iTunes_Control", "iTunes", "iTunes Library.itlp");
        Directory.CreateDirectory(music);
        // The itlp path is a directory that holds Library.itdb, Dynamic.itdb and Locations.itdb.
        Directory.CreateDirectory(itlp);
        for (int i = 1; i <= tracks; i++)
            File.Copy(Path.Combine(Data, "one.mp3"), Path.Combine(music, "T" + i + ".mp3"));
        // iTunesDB wins over library. With both false, the phone has music files but no database.
        if (iTunesDB)
            WriteiTunesDB(Path.Combine(media, "iTunes_Control", "iTunes", "iTunesDB"), tracks);
        else if (library)
            WriteLibrary(itlp, tracks);
        // alter gets the media folder while the tree is still aside, so its changes are already
        // present when the phone appears.
        alter?.Invoke(media);
        Directory.Move(phone, Phone);
    }

    public static void DetachPhone(TuneAidHandler handler)
    {
        if (Directory.Exists(Phone))
        {
            Directory.Delete(Phone, true);
            // Waits until the handler has dropped the phone: the phone flag is cleared, iPDB is
            // null, and the label reads "No device", the text unloadDevice sets.
            WaitFor(() => !handler.isiPhoneOrTouch && handler.iPDB == null && handler.taWin.lblDevice.Text == "No device");
        }
    }

    static void WriteLibrary(string itlp, int tracks)
    {
        // "Favourites" (container 200) lists pid 1002 then 1001 by physical_order, that is track 2
        // then track 1. db_info points at the hidden container 100 as the main library.
        StringBuilder library = new StringBuilder(@"
CREATE TABLE item (pid INTEGER PRIMARY KEY, media_kind INTEGER, title TEXT, artist TEXT, album TEXT, composer TEXT, comment TEXT, genre_id INTEGER, track_number INTEGER, bpm INTEGER, total_time_ms REAL, start_time_ms REAL, stop_time_ms REAL, date_modified INTEGER);
CREATE TABLE genre_map (id INTEGER PRIMARY KEY, genre TEXT);
CREATE TABLE container (pid INTEGER PRIMARY KEY, distinguished_kind INTEGER, date_created INTEGER, name TEXT, parent_pid INTEGER, is_hidden INTEGER);
CREATE TABLE item_to_container (item_pid INTEGER, container_pid INTEGER, physical_order INTEGER, shuffle_order INTEGER);
CREATE TABLE db_info (pid INTEGER, primary_container_pid INTEGER, media_folder_url TEXT);
INSERT INTO genre_map VALUES (1, 'Rock');
INSERT INTO container VALUES (200, 0, 0, 'Favourites', 0, 0), (100, 0, 0, 'Library', 0, 1);
INSERT INTO db_info VALUES (1, 100, 'iTunes_Control/Music');
INSERT INTO item_to_container VALUES (1002, 200, 0, 0), (1001, 200, 1, 1);
");
        StringBuilder dynamic = new StringBuilder("CREATE TABLE item_stats (item_pid INTEGER, has_been_played INTEGER, date_played INTEGER, play_count_user INTEGER, play_count_recent INTEGER, date_skipped INTEGER, skip_count_user INTEGER, skip_count_recent INTEGER, bookmark_time_ms REAL, user_rating INTEGER);\n");
        StringBuilder locations = new StringBuilder("CREATE TABLE location (item_pid INTEGER, sub_id INTEGER, base_location_id INTEGER, location_type INTEGER, location TEXT, extension INTEGER, kind_id INTEGER, date_created INTEGER, file_size INTEGER);\nCREATE TABLE base_location (id INTEGER, path TEXT);\nINSERT INTO base_location VALUES (1, 'iTunes_Control/Music');\n");
        for (int i = 1; i <= tracks; i++)
        {
            // Pid is 1000 + i. For i = 3 this gives pid 1003, 'Song 3', 'Artist 1', 'Album 1' and
            // track number 3, with a total time of 1044 ms and a start at 2000 ms, the same
            // lengths the iTunesDB uses.
            library.AppendFormat("INSERT INTO item VALUES ({0}, 1, 'Song {1}', 'Artist {2}', 'Album {2}', 'Composer', 'Comment {1}', 1, {1}, 120, 1044.0, 2000.0, 0.0, 0);\n", 1000 + i, i, i % 2);
            // Every item also goes into library container 100 at position i.
            library.AppendFormat("INSERT INTO item_to_container VALUES ({0}, 100, {1}, {1});\n", 1000 + i, i);
            // Each item gets play date Date2001, play count i, skip count 3 and rating 60,
            // matching the iTunesDB's counts and rating.
            dynamic.AppendFormat("INSERT INTO item_stats VALUES ({0}, 1, {1}, {2}, 0, 0, 3, 0, 0, 60);\n", 1000 + i, Date2001, i);
            // The location is relative to base_location 1, iTunes_Control/Music, so it resolves to
            // the file AttachPhone copied.
            locations.AppendFormat("INSERT INTO location VALUES ({0}, 0, 1, 0, 'F00/T{1}.mp3', {2}, 1, {3}, 6144);\n", 1000 + i, i, 0x4D503320, Date2001);
        }
        Sqlite(Path.Combine(itlp, "Library.itdb"), library.ToString());
        Sqlite(Path.Combine(itlp, "Dynamic.itdb"), dynamic.ToString());
        Sqlite(Path.Combine(itlp, "Locations.itdb"), locations.ToString());
    }

    [DllImport("libgpod.so.4")] static extern _Itdb_iTunesDB* itdb_new();
    [DllImport("libgpod.so.4")] static extern _Itdb_Playlist* itdb_playlist_new(sbyte* title, bool spl);
    [DllImport("libgpod.so.4")] static extern void itdb_playlist_set_mpl(_Itdb_Playlist* playlist);
    [DllImport("libgpod.so.4")] static extern void itdb_playlist_add(_Itdb_iTunesDB* itdb, _Itdb_Playlist* playlist, int position);
    [DllImport("libgpod.so.4")] static extern void itdb_playlist_add_track(_Itdb_Playlist* playlist, _Itdb_Track* track, int position);
    [DllImport("libgpod.so.4")] static extern _Itdb_Track* itdb_track_new();
    [DllImport("libgpod.so.4")] static extern void itdb_track_add(_Itdb_iTunesDB* itdb, _Itdb_Track* track, int position);
    [DllImport("libgpod.so.4")] static extern bool itdb_write_file(_Itdb_iTunesDB* itdb, sbyte* filename, _GError** error);
    [DllImport("libgpod.so.4")] static extern void itdb_free(_Itdb_iTunesDB* itdb);
    [DllImport("libglib-2.0.so.0")] static extern sbyte* g_strdup(sbyte* text);

    /// <summary>
    /// The pinned buffer lives only during the call, so g_strdup copies it into glib memory, and
    /// that copy is what libgpod keeps.
    /// </summary>
    static sbyte* Text(string text)
    {
        fixed (byte* bytes = Encoding.UTF8.GetBytes(text + "\0"))
            return g_strdup((sbyte*)bytes);
    }

    /// <summary>
    /// The same tracks as the phone library, in an iTunesDB: the master playlist, then
    /// "Favourites" with tracks 2 and 1.
    /// </summary>
    public static void WriteiTunesDB(string file, int tracks)
    {
        _Itdb_iTunesDB* itdb = itdb_new();
        _Itdb_Playlist* master = itdb_playlist_new(Text("iPod"), false);
        itdb_playlist_set_mpl(master);
        itdb_playlist_add(itdb, master, -1);
        _Itdb_Playlist* favourites = itdb_playlist_new(Text("Favourites"), false);
        itdb_playlist_add(itdb, favourites, -1);
        // Indexed from 1, like the tracks, so slot 0 stays unused.
        _Itdb_Track*[] added = new _Itdb_Track*[tracks + 1];
        for (int i = 1; i <= tracks; i++)
        {
            _Itdb_Track* track = itdb_track_new();
            track->title = Text("Song " + i);
            track->artist = Text("Artist " + i % 2);
            track->album = Text("Album " + i % 2);
            track->genre = Text("Rock");
            track->comment = Text("Comment " + i);
            track->composer = Text("Composer");
            track->filetype = Text("MPEG audio file");
            // The colon-separated path is relative to the player's root and matches the files
            // MakePlayer copies into iPod_Control/Music/F00.
            track->ipod_path = Text(":iPod_Control:Music:F00:T" + i + ".mp3");
            track->track_nr = i;
            track->BPM = 120;
            track->rating = 60;
            track->playcount = (uint)i;
            track->skipcount = 3;
            track->tracklen = 1044;
            track->size = 6144;
            track->starttime = 2000;
            track->time_added = (long)(Date - new DateTime(1970, 1, 1)).TotalSeconds;
            track->time_played = track->time_added;
            itdb_track_add(itdb, track, -1);
            itdb_playlist_add_track(master, track, -1);
            added[i] = track;
        }
        // "Favourites" gets track 2 and then track 1. With one track it holds only track 1, and
        // with none the loop does not run.
        for (int i = Math.Min(2, tracks); i >= 1; i--)
            itdb_playlist_add_track(favourites, added[i], -1);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        _GError* error = null;
        fixed (byte* name = Encoding.UTF8.GetBytes(file + "\0"))
            itdb_write_file(itdb, (sbyte*)name, &error);
        // Frees the database together with the playlists and tracks added to it.
        itdb_free(itdb);
    }

    /// <summary>
    /// A drive-mounted player: the folder "E:" in the working directory, as drive E looks here.
    /// </summary>
    public static void MakePlayer(int tracks, bool iTunesDB = true)
    {
        // A relative folder literally named "E:" in the working directory. Its full path is passed
        // to WriteiTunesDB.
        if (Directory.Exists("E:"))
            Directory.Delete("E:", true);
        string music = Path.Combine("E:", "iPod_Control", "Music", "F00");
        Directory.CreateDirectory(music);
        for (int i = 1; i <= tracks; i++)
            File.Copy(Path.Combine(Data, "one.mp3"), Path.Combine(music, "T" + i + ".mp3"));
        // With iTunesDB false, the player has only music files and no database.
        if (iTunesDB)
            WriteiTunesDB(Path.GetFullPath(Path.Combine("E:", "iPod_Control", "iTunes", "iTunesDB")), tracks);
    }
}
