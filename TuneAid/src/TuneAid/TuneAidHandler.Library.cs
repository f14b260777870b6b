/*
 * Fills taData's DevicePlaylists and DeviceTracks tables from the device along one of three paths.
 * For a phone's Library.itdb, playlists and tracks come one row at a time from the SQLite wrapper
 * iPDB, and the first playlist is the library's own, whose members are the tracks. For an
 * iTunesDB, whether copied from a phone or from a drive-mounted player, parseiTunesDB parses the
 * file into iTDB and walks its glib lists of playlists and tracks. readID3TagsAndAddToDeviceTracks
 * adds a single row for one file from its ID3 tag. The list readers clear their table before
 * filling it and report a failure through errorOccured and a false return.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TuneAid
{
    /// <summary>
    /// Reading the device: the phone's connection, its library (Library.itdb or iTunesDB), a
    /// drive-mounted player's iTunesDB, and the files of a hard recovery.
    /// </summary>
    public partial class TuneAidHandler
    {
        /// <summary>
        /// A NUL-terminated UTF-8 copy of str in native memory, the reverse of
        /// convertUTF8CharsToString.
        /// </summary>
        private unsafe sbyte* convertStringToUTF8Chars(string str)
        {
            // GetBytes writes no byte order mark, so the buffer holds only the encoded text and
            // the added zero. The memory comes from AllocHGlobal, which is released with
            // FreeHGlobal.
            return copyToNativeChars(Encoding.UTF8.GetBytes(str));
        }

        private unsafe sbyte* convertStringToDefaultChars(string str)
        {
            // Encoding.Default is the host's code page on .NET Framework and UTF-8 on .NET Core
            // and later, so the bytes produced depend on the runtime.
            return copyToNativeChars(Encoding.Default.GetBytes(str));
        }

        private unsafe sbyte* copyToNativeChars(byte[] bytes)
        {
            // One byte beyond the text holds the terminator. For example, "ab" gives the three
            // bytes 0x61 0x62 0x00, and an empty array gives a one-byte buffer that holds only the
            // zero.
            sbyte* chars = (sbyte*)Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, (IntPtr)chars, bytes.Length);
            chars[bytes.Length] = 0;
            return chars;
        }

        /// <summary>
        /// The device wrapper hears the device library's notifications and tells
        /// mobileDeviceNotifications of them.
        /// </summary>
        private unsafe void initMobileDevice()
        {
            // The delegate is kept in a field because native code receives only its function
            // pointer, which the garbage collector doesn't track. Without the field, the delegate
            // could be collected while the device library still calls it.
            mdWDelegate = new MDWrapperCallbackDelegate(mobileDeviceNotifications);
            // CreateDeviceWrapper stores the pointer at offset 8 and subscribes to notifications.
            // From then on, mobileDeviceNotifications can be called with type 1 "Connected", 2
            // "Disconnected" or 3 "AFC Disconnected".
            mdW = Module1.CreateDeviceWrapper(mdWDelegate);
        }

        /// <summary>
        /// True for a drive root that holds iPod_Control\iTunes\iTunesDB. drive is a root such as
        /// "E:\" or a letter such as "E"; only the letter is kept.
        /// </summary>
        public bool isiPodDrive(string drive)
        {
            // Substring(0, 1) throws on an empty string. For "e:\" it keeps "E".
            string tmpLetter = drive.Substring(0, 1).ToUpper();
            // The backslashes are turned into the host's separator before the letter is joined. On
            // Windows "E" gives "E:\iPod_Control\iTunes\iTunesDB"; elsewhere it gives
            // "E:/iPod_Control/iTunes/iTunesDB".
            string tmpPath = tmpLetter + ":" + "\\iPod_Control\\iTunes\\iTunesDB".Replace('\\', Path.DirectorySeparatorChar);

            // driveLetter and iPodDBFilePath are overwritten only on a hit, so a miss leaves the
            // values of any drive found earlier in place.
            if (File.Exists(tmpPath))
            {
                driveLetter = tmpLetter;
                iPodDBFilePath = tmpPath;
                return true;
            }
            return false;
        }

        public bool getPaylistsFromiPodDB()
        {
            unsafe
            {
                iPodPlaylist* playlist;
                DataRow dbPlaylist = null;

                try
                {
                    // The table is emptied before the walk, so an exception part way through
                    // leaves only the playlists read so far.
                    taData.Tables["DevicePlaylists"].Clear();

                    // Each next call runs one query with the wrapper's cursor as OFFSET, then
                    // moves the cursor on, and returns null after the last row, which ends the
                    // loop. NextPlaylist hands back the same struct each time and overwrites it
                    // per row, so its values are copied out before the next call.
                    for (playlist = iPodDBWrapper.itdb_mhsd_playlists_first(iPDB); playlist != null; playlist = iPodDBWrapper.itdb_mhsd_playlists_next(iPDB))
                    {
                        dbPlaylist = taData.Tables["DevicePlaylists"].NewRow();
                        dbPlaylist["id"] = playlist->playlist_id;
                        // NextPlaylist copied the name into a 1024-byte buffer, cut at 1023 bytes,
                        // and a NULL name arrives as "".
                        dbPlaylist["name"] = convertUTF8CharsToString(playlist->name);
                        taData.Tables["DevicePlaylists"].Rows.Add(dbPlaylist);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    // The exception's message and stack trace go into the detail text, joined by "
                    // :: ".
                    errorOccured("iPod Library Corrupted", "It seems that your iPod's database is corrupted.", "Get playlists from iPodDB", e.Message + " :: " + e.StackTrace, true, true);
                    return false;
                }
            }
        }

        /// <summary>
        /// The library's tracks are the members of its own playlist, the first one. Dates count
        /// from the files' epoch, secondsAdded after 1970.
        /// </summary>
        public bool getTracksFromiPodDB(ulong secondsAdded)
        {
            unsafe
            {
                iPodPlaylist* library;
                iPodTrack* track;
                DataRow dbTrack = null;
                int playOrder = 0;

                try
                {
                    taData.Tables["DeviceTracks"].Clear();

                    // NextPlaylist's query orders the playlist named by
                    // db_info.primary_container_pid before all others, so this is the library's
                    // own. With no playlists there are no tracks, which still counts as success
                    // with an empty table.
                    library = iPodDBWrapper.itdb_mhsd_playlists_first(iPDB);
                    if (library == null)
                    {
                        return true;
                    }

                    // Each next call returns the next member in physical_order. NextTrack reuses
                    // one track struct per row, so every field is copied into the DataRow before
                    // the next call.
                    for (track = iPodDBWrapper.itdb_mhsd_tracks_first_with_playlist_id(iPDB, library->playlist_id); track != null; track = iPodDBWrapper.itdb_mhsd_tracks_next_with_playlist_id(iPDB))
                    {
                        dbTrack = taData.Tables["DeviceTracks"].NewRow();
                        dbTrack["id"] = track->track_id;
                        // playOrder is the track's position in the library playlist, counting from
                        // 1; it isn't read from the file.
                        dbTrack["playOrder"] = ++playOrder;
                        dbTrack["name"] = convertUTF8CharsToString(track->title);
                        dbTrack["artist"] = convertUTF8CharsToString(track->artist);
                        dbTrack["album"] = convertUTF8CharsToString(track->album);
                        dbTrack["genre"] = convertUTF8CharsToString(track->genre);
                        dbTrack["comment"] = convertUTF8CharsToString(track->comment);
                        dbTrack["composer"] = convertUTF8CharsToString(track->composer);
                        dbTrack["trackNumber"] = track->track_nr;
                        dbTrack["bpm"] = track->bpm;
                        dbTrack["rating"] = track->rating;
                        dbTrack["playcount"] = track->play_count;
                        dbTrack["skipcount"] = track->skip_count;
                        dbTrack["length"] = track->length;
                        dbTrack["size"] = track->size;
                        dbTrack["startTime"] = track->start_time;
                        dbTrack["stopTime"] = track->stop_time;
                        // For example, a stored 100 with secondsAdded 978307200 gives Unix time
                        // 978307300, one minute and forty seconds into 2001.
                        dbTrack["dateAdded"] = convertDeviceDate(track->date_added, (long)secondsAdded);
                        dbTrack["dateLastPlayed"] = convertDeviceDate(track->date_played, (long)secondsAdded);
                        dbTrack["dateSkipped"] = convertDeviceDate(track->date_skipped, (long)secondsAdded);
                        dbTrack["fileType"] = convertUTF8CharsToString(track->file_type);
                        // The query joins base_location.path and location with "/". Turning every
                        // slash into a colon and putting one in front gives the colon form the
                        // other readers use: "a/b/c.mp3" becomes ":a:b:c.mp3". A NULL part makes
                        // the whole column NULL, which arrives as "" and gives ":".
                        dbTrack["path"] = ":" + convertUTF8CharsToString(track->location).Replace("/", ":");
                        taData.Tables["DeviceTracks"].Rows.Add(dbTrack);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    errorOccured("iPod Library Corrupted", "It seems that your iPod's database is corrupted.", "Get tracks from iPodDB", e.Message + " :: " + e.StackTrace, true, true);
                    return false;
                }
            }
        }

        /// <summary>
        /// A date the device never set (0) stays empty.
        /// </summary>
        private object convertDeviceDate(long deviceTime, long secondsAdded)
        {
            // Zero is checked before the offset is added, so an unset date isn't turned into the
            // offset's own date.
            if (deviceTime == 0)
            {
                return DBNull.Value;
            }
            return convertTime_tToDateTime(deviceTime + secondsAdded);
        }

        /// <summary>
        /// Parses the iTunesDB copied from a phone or from a drive-mounted player into iTDB, then
        /// reads its playlists and tracks and the player's model.
        /// </summary>
        public bool parseiTunesDB()
        {
            unsafe
            {
                // With forceHardRecoveryMode set, only a phone's library goes on. For anything
                // else false is returned, and no error is shown.
                if (Convert.ToBoolean(taSettings.getSetting("forceHardRecoveryMode")))
                {
                    if (!isiPhoneOrTouch)
                    {
                        return false;
                    }
                }

                _GError* gError = null;

                // A player's iTunesDB is read from a copy in the temp folder, as a phone's is.
                if (!isiPhoneOrTouch && File.Exists(iPodDBFilePath))
                {
                    // GetRandomFileName gives an eight-character name with a three-character
                    // extension. Dropping the extension leaves eight random characters, so each
                    // run copies to a fresh file in tmpFolder.
                    tmpiTunesDBFilePath = tmpFolder + "\\" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
                    // Overwrite is allowed, so an existing file under the random name is replaced
                    // rather than causing an exception.
                    File.Copy(iPodDBFilePath, tmpiTunesDBFilePath, true);
                }

                // For a phone, tmpiTunesDBFilePath must already hold the copied library; the same
                // check covers both a phone and a player.
                if (!File.Exists(tmpiTunesDBFilePath))
                {
                    errorOccured("iPod Library Corrupted", "TuneAid couldn't find the iPod's library file.", "Parse iTunesDB", "iTunesDB file not found", true, false);
                    return false;
                }

                // The full path is passed as UTF-8. gError is set only when parsing fails, and it
                // is left for this method to free.
                iTDB = Module1.itdb_parse_file(convertStringToUTF8Chars(Path.GetFullPath(tmpiTunesDBFilePath)), &gError);

                if (iTDB == null)
                {
                    // The detail text is empty when there's no gError, and the error is freed only
                    // after its message has been read.
                    errorOccured("iPod Library Corrupted", "It seems that your iPod's database is corrupted.", "Parse iTunesDB", gError == null ? "" : convertUTF8CharsToString(gError->message), true, true);
                    if (gError != null)
                    {
                        Module1.g_error_free(gError);
                    }
                    return false;
                }

                detectDevice();

                // && makes getTracksFromiTunesDB run only after the playlists were read.
                // totalTracks is set only when both succeed, from the length of the same track
                // list.
                if (getPlaylistsFromiTunesDB() && getTracksFromiTunesDB())
                {
                    totalTracks = (int)iPodDBWrapper.g_list_length(iTDB->tracks);
                    return true;
                }
                return false;
            }
        }

        private bool getPlaylistsFromiTunesDB()
        {
            unsafe
            {
                _GList* gList;
                _Itdb_Playlist* list;
                DataRow dbPlaylist = null;
                // These ids count from 0 in list order and aren't read from the file, so they stay
                // valid only for this parse.
                long playlistID = 0;

                try
                {
                    taData.Tables["DevicePlaylists"].Clear();

                    // Following next until null visits each node of the glib list once, in list
                    // order.
                    for (gList = iTDB->playlists; gList != null; gList = gList->next)
                    {
                        list = (_Itdb_Playlist*)gList->data;

                        dbPlaylist = taData.Tables["DevicePlaylists"].NewRow();
                        dbPlaylist["id"] = playlistID++;
                        dbPlaylist["name"] = convertUTF8CharsToString(list->name);
                        taData.Tables["DevicePlaylists"].Rows.Add(dbPlaylist);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    errorOccured("iPod Library Corrupted", "It seems that your iPod's database is corrupted.", "Get playlists from iTunesDB", e.Message + " :: " + e.StackTrace, true, true);
                    return false;
                }
            }
        }

        private bool getTracksFromiTunesDB()
        {
            unsafe
            {
                _GList* gList;
                _Itdb_Track* track;
                DataRow dbTrack = null;
                int playOrder = 0;

                try
                {
                    taData.Tables["DeviceTracks"].Clear();

                    for (gList = iTDB->tracks; gList != null; gList = gList->next)
                    {
                        track = (_Itdb_Track*)gList->data;

                        dbTrack = taData.Tables["DeviceTracks"].NewRow();
                        dbTrack["id"] = track->id;
                        dbTrack["playOrder"] = ++playOrder;
                        dbTrack["name"] = convertUTF8CharsToString(track->title);
                        dbTrack["artist"] = convertUTF8CharsToString(track->artist);
                        dbTrack["album"] = convertUTF8CharsToString(track->album);
                        dbTrack["genre"] = convertUTF8CharsToString(track->genre);
                        dbTrack["comment"] = convertUTF8CharsToString(track->comment);
                        dbTrack["composer"] = convertUTF8CharsToString(track->composer);
                        dbTrack["trackNumber"] = track->track_nr;
                        dbTrack["bpm"] = track->BPM;
                        dbTrack["rating"] = track->rating;
                        dbTrack["playcount"] = track->playcount;
                        dbTrack["skipcount"] = track->skipcount;
                        dbTrack["length"] = track->tracklen;
                        dbTrack["size"] = track->size;
                        dbTrack["startTime"] = track->starttime;
                        dbTrack["stopTime"] = track->stoptime;
                        // The file's times are converted with itdb_time_mac_to_host and need no
                        // further offset, so 0 is passed. A converted 0 still becomes an empty
                        // date.
                        dbTrack["dateAdded"] = convertDeviceDate(Module1.itdb_time_mac_to_host(track->time_added), 0);
                        dbTrack["dateLastPlayed"] = convertDeviceDate(Module1.itdb_time_mac_to_host(track->time_played), 0);
                        dbTrack["dateSkipped"] = convertDeviceDate(Module1.itdb_time_mac_to_host(track->last_skipped), 0);
                        dbTrack["fileType"] = convertUTF8CharsToString(track->filetype);
                        // ipod_path is kept as libgpod gives it, whereas the Library.itdb reader
                        // rebuilds its path with colons.
                        dbTrack["path"] = convertUTF8CharsToString(track->ipod_path);
                        taData.Tables["DeviceTracks"].Rows.Add(dbTrack);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    errorOccured("iPod Library Corrupted", "It seems that your iPod's database is corrupted.", "Get tracks from iTunesDB", e.Message + " :: " + e.StackTrace, true, true);
                    return false;
                }
            }
        }

        /// <summary>
        /// Adds one DeviceTracks row for a file of the player, with what its ID3 tag holds. A file
        /// without a tag is named after the file.
        /// </summary>
        public void readID3TagsAndAddToDeviceTracks(string file, int id)
        {
            unsafe
            {
                ID3_Tag* tag;
                ID3_Tag.Iterator* iterator;
                ID3_Frame* frame;
                sbyte* text;
                DataRow dbTrack = taData.Tables["DeviceTracks"].NewRow();

                dbTrack["id"] = id;
                // The caller's id serves as the play order too.
                dbTrack["playOrder"] = id;
                dbTrack["name"] = Path.GetFileNameWithoutExtension(file);
                dbTrack["length"] = 0;
                // FileInfo.Length throws if the file is missing, and that happens before any tag
                // work starts.
                dbTrack["size"] = new FileInfo(file).Length;
                // ".mp3" gives "MP3", and a file without an extension gives "".
                dbTrack["fileType"] = Path.GetExtension(file).TrimStart('.').ToUpper();
                // "E:\iPod_Control\Music\F00\X.mp3" is kept as ":iPod_Control:Music:F00:X.mp3".
                dbTrack["path"] = file.Substring(2).Replace("\\", ":").Replace("/", ":");

                // The tag is allocated with the native new and built in place. At the end it must
                // be torn down with DestroyTag and then freed with delete, in that order.
                tag = (ID3_Tag*)Module1.@new((uint)sizeof(ID3_Tag));
                Module1.CreateTag(tag, null);
                // The file is linked by its full path in UTF-8. A file without a tag yields no
                // frames, so the defaults set above stay.
                Module1.LinkTag(tag, convertStringToUTF8Chars(Path.GetFullPath(file)), 0xFFFF);
                iterator = Module1.CreateTagIterator(tag);

                // Frames come in the tag's order, so when a frame id repeats, the later frame's
                // value wins.
                while ((frame = Module1.ID3TagIterator_GetNext(iterator)) != null)
                {
                    // When the frame gives no text, value is "" and the numeric cases store 0.
                    text = Module1.ID3_GetString(frame, ID3_FieldID.ID3FN_TEXT);
                    // id3lib hands the text out in ISO-8859-1.
                    string value = text == null ? "" : new string(text, 0, (int)NativeAPIWrapper.strlen(text), Encoding.GetEncoding("ISO-8859-1"));

                    switch (Module1.GetFrameId(frame))
                    {
                        case ID3_FrameID.ID3FID_TITLE: dbTrack["name"] = value; break;
                        case ID3_FrameID.ID3FID_LEADARTIST: dbTrack["artist"] = value; break;
                        case ID3_FrameID.ID3FID_ALBUM: dbTrack["album"] = value; break;
                        case ID3_FrameID.ID3FID_CONTENTTYPE: dbTrack["genre"] = value; break;
                        case ID3_FrameID.ID3FID_COMMENT: dbTrack["comment"] = value; break;
                        case ID3_FrameID.ID3FID_COMPOSER: dbTrack["composer"] = value; break;
                        // "3/12" is track 3 of 12.
                        case ID3_FrameID.ID3FID_TRACKNUM: dbTrack["trackNumber"] = text == null ? 0 : Module1.atoi(text); break;
                        // atoi stops at the first non-digit: "120.5" gives 120, and text with no
                        // leading digits gives 0.
                        case ID3_FrameID.ID3FID_BPM: dbTrack["bpm"] = text == null ? 0 : Module1.atoi(text); break;
                    }
                }

                // The iterator is deleted before the tag it walks is destroyed.
                Module1.ID3TagIterator_Delete(iterator);
                Module1.DestroyTag(tag);
                Module1.delete(tag);

                // The row is added only once every frame has been read, so an exception earlier
                // adds no row.
                taData.Tables["DeviceTracks"].Rows.Add(dbTrack);
            }
        }
    }
}
