// Stand-in for iTunes' COM library (iTunesLib). It holds only the members the program calls and
// keeps one library, shared with the iTunes stand-in program, in an XML file under the iTunes
// folder of ApplicationData. AddFile imports a file for real: its tags and duration are read with
// TagLibSharp, and it is copied into the media folder when the preference says so.
using System;
using System.Data;
using System.IO;
using Microsoft.Win32;

namespace iTunesLib
{
    public interface IITTrack
    {
        string Name { get; set; }
        string Artist { get; set; }
        string Album { get; set; }
        string Genre { get; set; }
        int Rating { get; set; }
        int PlayedCount { get; set; }
        DateTime PlayedDate { get; set; }
        int Start { get; set; }
        int Finish { get; set; }
        int Duration { get; }
        int TrackDatabaseID { get; }
    }

    public interface IITTrackCollection
    {
        int Count { get; }
        IITTrack get_Item(int index);
        IITTrack get_ItemByName(string name);
        IITTrack get_ItemByPersistentID(int highID, int lowID);
    }

    public interface IITOperationStatus
    {
        bool InProgress { get; }
        IITTrackCollection Tracks { get; }
    }

    public interface IITPlaylist
    {
        string Name { get; }
        IITTrackCollection Tracks { get; }
    }

    public interface IITUserPlaylist : IITPlaylist
    {
        IITTrack AddTrack(ref object iTrackToAdd);
    }

    public interface IITLibraryPlaylist : IITPlaylist
    {
        IITOperationStatus AddFile(string filePath);
    }

    public interface IITPlaylistCollection
    {
        IITPlaylist get_ItemByName(string name);
    }

    public interface IITSource
    {
        IITPlaylistCollection Playlists { get; }
    }

    /// <summary>
    /// The library file, its media folder and the preferences file the iTunes program writes.
    /// </summary>
    public static class iTunesLibrary
    {
        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Apple Computer", "iTunes");
        public static string LibraryFile => Path.Combine(Folder, "iTunes Library.xml");
        public static string PreferencesFile => Path.Combine(Folder, "iTunesPrefs.xml");
        public static string MediaFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Music", "iTunes", "iTunes Media");

        // In the preferences blob "Preferences:130", the bit that asks for files to be copied into
        // the media folder sits in byte 2531; in base64 it is character 3374.
        private const int CopyFilesByte = 2531;

        public static DataSet Load()
        {
            DataSet library = new DataSet("iTunes");
            DataTable tracks = library.Tables.Add("Track");
            tracks.Columns.Add("id", typeof(int));
            tracks.Columns.Add("persistentID", typeof(long));
            foreach (string name in new[] { "name", "artist", "album", "genre", "location" })
                tracks.Columns.Add(name, typeof(string));
            foreach (string name in new[] { "rating", "playedCount", "start", "finish", "duration" })
                tracks.Columns.Add(name, typeof(int));
            tracks.Columns.Add("playedDate", typeof(DateTime));
            tracks.PrimaryKey = new[] { tracks.Columns["id"] };
            DataTable playlists = library.Tables.Add("Playlist");
            playlists.Columns.Add("id", typeof(int));
            playlists.Columns.Add("name", typeof(string));
            DataTable members = library.Tables.Add("PlaylistTrack");
            members.Columns.Add("playlistID", typeof(int));
            members.Columns.Add("trackID", typeof(int));
            if (File.Exists(LibraryFile))
                library.ReadXml(LibraryFile, XmlReadMode.IgnoreSchema);
            return library;
        }

        public static void Save(DataSet library)
        {
            Directory.CreateDirectory(Folder);
            library.WriteXml(LibraryFile, XmlWriteMode.IgnoreSchema);
        }

        public static bool CopyFilesToMediaFolder()
        {
            try
            {
                System.Xml.XmlDocument prefs = new System.Xml.XmlDocument();
                prefs.Load(PreferencesFile);
                string blob = prefs.SelectSingleNode("//dict/dict/key[text()='Preferences:130']").NextSibling.InnerText.Trim();
                return (Convert.FromBase64String(blob)[CopyFilesByte] & 0x40) != 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the preferences, with the choice to copy files into the media folder.
        /// </summary>
        public static void WritePreferences(bool copyFiles)
        {
            byte[] blob = new byte[2560];
            blob[CopyFilesByte] = (byte)(copyFiles ? 0x40 : 0);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(PreferencesFile, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n<dict>\n\t<key>User Preferences</key>\n\t<dict>\n\t\t<key>Preferences:130</key>\n\t\t<data>\n\t\t" + Convert.ToBase64String(blob) + "\n\t\t</data>\n\t</dict>\n</dict>\n</plist>\n");
        }

        /// <summary>
        /// Records where the program is installed, as its installer does.
        /// </summary>
        public static void Install(string programFolder)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Apple Computer, Inc.\iTunes"))
            {
                // The program folder is relative to the root and ends with a separator.
                key.SetValue("ProgramFolder", programFolder.TrimStart('/').Replace('/', '\\').TrimEnd('\\') + "\\");
            }
            if (!File.Exists(PreferencesFile))
                WritePreferences(true);
        }
    }

    public class iTunesAppClass
    {
        internal DataSet library = iTunesLibrary.Load();

        public IITLibraryPlaylist LibraryPlaylist => new LibraryPlaylistClass(this);

        public IITSource LibrarySource => new SourceClass(this);

        public IITPlaylist CreatePlaylist(string playlistName)
        {
            DataTable playlists = library.Tables["Playlist"];
            int id = playlists.Rows.Count + 1;
            playlists.Rows.Add(id, playlistName);
            iTunesLibrary.Save(library);
            return new UserPlaylistClass(this, id);
        }

        public void GetITObjectPersistentIDs(ref object iObject, out int highID, out int lowID)
        {
            // Only tracks work here, since any other object fails the cast. iTunes accepts any of
            // its objects, such as playlists.
            long persistentID = (long)((TrackClass)iObject).Row["persistentID"];
            highID = (int)(persistentID >> 32);
            lowID = (int)persistentID;
        }
    }

    internal class TrackClass : IITTrack
    {
        private readonly iTunesAppClass app;
        internal readonly DataRow Row;

        internal TrackClass(iTunesAppClass app, DataRow row)
        {
            this.app = app;
            Row = row;
        }

        private T Get<T>(string column) => Row[column] == DBNull.Value ? default(T) : (T)Row[column];

        private void Set(string column, object value)
        {
            Row[column] = value;
            iTunesLibrary.Save(app.library);
        }

        public string Name { get => Get<string>("name"); set => Set("name", value); }
        public string Artist { get => Get<string>("artist"); set => Set("artist", value); }
        public string Album { get => Get<string>("album"); set => Set("album", value); }
        public string Genre { get => Get<string>("genre"); set => Set("genre", value); }
        public int Rating { get => Get<int>("rating"); set => Set("rating", value); }
        public int PlayedCount { get => Get<int>("playedCount"); set => Set("playedCount", value); }
        public DateTime PlayedDate { get => Get<DateTime>("playedDate"); set => Set("playedDate", value); }
        public int Start { get => Get<int>("start"); set => Set("start", value); }
        public int Finish { get => Get<int>("finish"); set => Set("finish", value); }
        public int Duration => Get<int>("duration");
        public int TrackDatabaseID => Get<int>("id");
    }

    internal class TrackCollectionClass : IITTrackCollection
    {
        private readonly iTunesAppClass app;
        private readonly DataRow[] rows;

        internal TrackCollectionClass(iTunesAppClass app, DataRow[] rows)
        {
            this.app = app;
            this.rows = rows;
        }

        public int Count => rows.Length;

        // COM collections count from 1.
        public IITTrack get_Item(int index) => new TrackClass(app, rows[index - 1]);

        public IITTrack get_ItemByName(string name)
        {
            DataRow row = Array.Find(rows, r => r["name"].ToString() == name);
            return row == null ? null : new TrackClass(app, row);
        }

        public IITTrack get_ItemByPersistentID(int highID, int lowID)
        {
            long persistentID = ((long)highID << 32) | (uint)lowID;
            DataRow row = Array.Find(rows, r => (long)r["persistentID"] == persistentID);
            return row == null ? null : new TrackClass(app, row);
        }
    }

    internal class OperationStatusClass : IITOperationStatus
    {
        /// <summary>
        /// Always false, because AddFile here finishes the import before it returns. In iTunes, the
        /// status reports true while an import is still running.
        /// </summary>
        public bool InProgress => false;
        public IITTrackCollection Tracks { get; internal set; }
    }

    internal class LibraryPlaylistClass : IITLibraryPlaylist
    {
        private readonly iTunesAppClass app;
        private static readonly Random random = new Random();

        internal LibraryPlaylistClass(iTunesAppClass app)
        {
            this.app = app;
        }

        public string Name => "Library";

        public IITTrackCollection Tracks => new TrackCollectionClass(app, app.library.Tables["Track"].Select());

        public IITOperationStatus AddFile(string filePath)
        {
            DataTable tracks = app.library.Tables["Track"];
            DataRow row = tracks.NewRow();
            string location = Path.GetFullPath(filePath);
            row["id"] = tracks.Rows.Count == 0 ? 1 : (int)tracks.Compute("max(id)", "") + 1;
            byte[] persistentID = new byte[8];
            random.NextBytes(persistentID);
            row["persistentID"] = BitConverter.ToInt64(persistentID, 0);
            row["name"] = Path.GetFileNameWithoutExtension(location);
            row["duration"] = 0;
            using (TagLib.File file = TagLib.File.Create(location))
            {
                if (!string.IsNullOrEmpty(file.Tag.Title))
                    row["name"] = file.Tag.Title;
                row["artist"] = file.Tag.FirstPerformer;
                row["album"] = file.Tag.Album;
                row["genre"] = file.Tag.FirstGenre;
                row["duration"] = (int)Math.Round(file.Properties.Duration.TotalSeconds);
            }
            if (iTunesLibrary.CopyFilesToMediaFolder())
            {
                string folder = Path.Combine(iTunesLibrary.MediaFolder, row["artist"] as string ?? "Unknown Artist", row["album"] as string ?? "Unknown Album");
                Directory.CreateDirectory(folder);
                string copy = Path.Combine(folder, Path.GetFileName(location));
                File.Copy(location, copy, true);
                location = copy;
            }
            row["location"] = location;
            tracks.Rows.Add(row);
            iTunesLibrary.Save(app.library);
            return new OperationStatusClass { Tracks = new TrackCollectionClass(app, new[] { row }) };
        }
    }

    internal class UserPlaylistClass : IITUserPlaylist
    {
        private readonly iTunesAppClass app;
        private readonly int id;

        internal UserPlaylistClass(iTunesAppClass app, int id)
        {
            this.app = app;
            this.id = id;
        }

        public string Name => app.library.Tables["Playlist"].Select("id = " + id)[0]["name"].ToString();

        public IITTrackCollection Tracks
        {
            get
            {
                DataTable tracks = app.library.Tables["Track"];
                DataRow[] members = app.library.Tables["PlaylistTrack"].Select("playlistID = " + id);
                return new TrackCollectionClass(app, Array.ConvertAll(members, m => tracks.Rows.Find(m["trackID"])));
            }
        }

        public IITTrack AddTrack(ref object iTrackToAdd)
        {
            TrackClass track = (TrackClass)iTrackToAdd;
            app.library.Tables["PlaylistTrack"].Rows.Add(id, track.TrackDatabaseID);
            iTunesLibrary.Save(app.library);
            return track;
        }
    }

    internal class SourceClass : IITSource, IITPlaylistCollection
    {
        private readonly iTunesAppClass app;

        internal SourceClass(iTunesAppClass app)
        {
            this.app = app;
        }

        public IITPlaylistCollection Playlists => this;

        public IITPlaylist get_ItemByName(string name)
        {
            foreach (DataRow row in app.library.Tables["Playlist"].Rows)
            {
                if (row["name"].ToString() == name)
                    return new UserPlaylistClass(app, (int)row["id"]);
            }
            return null;
        }
    }
}
