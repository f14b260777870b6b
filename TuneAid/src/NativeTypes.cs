using System;
using System.Runtime.InteropServices;

// Native handles that the code only passes around: the device library's and CoreFoundation's
// objects, the C runtime's and Windows' structures, and the SQLite connection.
public struct am_device { }
public struct afc_connection { }
public struct afc_directory { }
public struct afc_dictionary { }
public struct __CFString { }
public struct __CFAllocator { }
public struct HWND__ { }
public struct _iobuf { }
public struct _WDIR { }
public struct _wdirent { }
public struct _stat64 { }
public struct _EXCEPTION_POINTERS { }
public struct sqlite3 { }

/// <summary>
/// What the device library hands the notification callback: the device, then the message
/// (1 attached, 2 detached).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
public unsafe struct am_device_notification_callback_info
{
    [FieldOffset(0)] public am_device* dev;
    [FieldOffset(8)] public uint msg;
}

/// <summary>
/// One attached phone: 0 device, 8 the callback told of "Connected" and "Disconnected",
/// 16 the notification subscription, 32 connected, 33 AFC connected, 34 session, 35 alternate AFC,
/// 36 enabled, 37 pending, 40 AFC connection, 48 notification proxy.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 64)]
public unsafe struct MobileDeviceWrapper
{
    [FieldOffset(0)] public am_device* device;
    [FieldOffset(8)] public IntPtr callback;
    [FieldOffset(16)] public void* notification;
    [FieldOffset(40)] public afc_connection* afcConnection;
}

/// <summary>
/// The SHA-1 state: five words, the 64-byte block at 20, the bytes buffered at 84 and the total
/// at 88.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 92)]
public struct SHA1 { }

/// <summary>
/// An opened phone library: 24 and 32 are the playlist and track cursors, 64 the playlist whose
/// tracks are read, 72 the SQLite connection, 80 and 88 the playlist and track it owns.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 96)]
public unsafe struct iPodDBWrapper
{
    [FieldOffset(0)] public int ipod_path_is_valid;
    [FieldOffset(4)] public int number_of_playlists;
    [FieldOffset(16)] public long seconds_added;

    public static iPodDBWrapper* itdb_parse(sbyte* libraryPath, sbyte* dynamicPath, sbyte* locationsPath)
    {
        return Module1.OpenDatabase((iPodDBWrapper*)Module1.@new((uint)sizeof(iPodDBWrapper)), libraryPath, dynamicPath, locationsPath);
    }

    public static int itdb_get_nbr_tracks(iPodDBWrapper* c)
    {
        iPodPlaylist* library = Module1.FirstPlaylist(c);
        return library == null ? 0 : (int)Module1.StartTrackQuery(c, library->playlist_id);
    }

    public static int itdb_mhsd_playlists_count(iPodDBWrapper* c) => c->number_of_playlists;
    public static iPodPlaylist* itdb_mhsd_playlists_first(iPodDBWrapper* c) => Module1.FirstPlaylist(c);
    public static iPodPlaylist* itdb_mhsd_playlists_next(iPodDBWrapper* c) => Module1.NextPlaylist(c);
    public static iPodTrack* itdb_mhsd_tracks_first_with_playlist_id(iPodDBWrapper* c, long playlistID) => Module1.FirstTrack(c, playlistID);
    public static iPodTrack* itdb_mhsd_tracks_next_with_playlist_id(iPodDBWrapper* c) => Module1.NextTrack(c);
    public static void deleteWrapper(iPodDBWrapper* c, uint e) => Module1.DestroyDatabase(c, e);

    public static void itdb_free(_Itdb_iTunesDB* itdb) => Module1.itdb_free(itdb);
    public static uint g_list_length(_GList* list) => Module1.g_list_length(list);
    public static _Itdb_IpodInfo* itdb_device_get_ipod_info(_Itdb_Device* device) => Module1.itdb_device_get_ipod_info(device);
    public static sbyte* itdb_info_get_ipod_model_name_string(Itdb_IpodModel model) => Module1.itdb_info_get_ipod_model_name_string(model);
}

[StructLayout(LayoutKind.Explicit, Size = 24)]
public unsafe struct iPodPlaylist
{
    [FieldOffset(0)] public long playlist_id;
    [FieldOffset(8)] public sbyte* name;
}

/// <summary>
/// One track row; the strings are the eight 1024-byte buffers from 104 on.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 168)]
public unsafe struct iPodTrack
{
    [FieldOffset(0)] public long track_id;
    [FieldOffset(8)] public int track_nr;
    [FieldOffset(12)] public int bpm;
    [FieldOffset(16)] public int rating;
    [FieldOffset(20)] public int play_count;
    [FieldOffset(24)] public long length;
    [FieldOffset(32)] public long size;
    [FieldOffset(40)] public long date_added;
    [FieldOffset(48)] public long date_played;
    [FieldOffset(56)] public long date_skipped;
    [FieldOffset(64)] public long start_time;
    [FieldOffset(72)] public long stop_time;
    [FieldOffset(80)] public int skip_count;
    [FieldOffset(104)] public sbyte* title;
    [FieldOffset(112)] public sbyte* artist;
    [FieldOffset(120)] public sbyte* album;
    [FieldOffset(128)] public sbyte* genre;
    [FieldOffset(136)] public sbyte* comment;
    [FieldOffset(144)] public sbyte* composer;
    [FieldOffset(152)] public sbyte* location;
    [FieldOffset(160)] public sbyte* file_type;
}

// libgpod and glib, with the layouts of Debian's libgpod 0.8 on a 64-bit host (itdb.h).
public unsafe struct _GList
{
    public void* data;
    public _GList* next;
    public _GList* prev;
}

public unsafe struct _GError
{
    public uint domain;
    public int code;
    public sbyte* message;
}

public struct _Itdb_Device { }

public enum Itdb_IpodModel { }

[StructLayout(LayoutKind.Explicit)]
public unsafe struct _Itdb_IpodInfo
{
    [FieldOffset(16)] public int ipod_model;
}

[StructLayout(LayoutKind.Explicit)]
public unsafe struct _Itdb_iTunesDB
{
    [FieldOffset(0)] public _GList* tracks;
    [FieldOffset(8)] public _GList* playlists;
    [FieldOffset(24)] public _Itdb_Device* device;
}

[StructLayout(LayoutKind.Explicit)]
public unsafe struct _Itdb_Playlist
{
    [FieldOffset(8)] public sbyte* name;
    [FieldOffset(24)] public _GList* members;
}

[StructLayout(LayoutKind.Explicit)]
public unsafe struct _Itdb_Track
{
    [FieldOffset(8)] public sbyte* title;
    [FieldOffset(16)] public sbyte* ipod_path;
    [FieldOffset(24)] public sbyte* album;
    [FieldOffset(32)] public sbyte* artist;
    [FieldOffset(40)] public sbyte* genre;
    [FieldOffset(48)] public sbyte* filetype;
    [FieldOffset(56)] public sbyte* comment;
    [FieldOffset(72)] public sbyte* composer;
    [FieldOffset(216)] public uint id;
    [FieldOffset(220)] public uint size;
    [FieldOffset(224)] public int tracklen;
    [FieldOffset(236)] public int track_nr;
    [FieldOffset(264)] public long time_added;
    [FieldOffset(280)] public long time_played;
    [FieldOffset(292)] public uint rating;
    [FieldOffset(296)] public uint playcount;
    [FieldOffset(312)] public short BPM;
    [FieldOffset(320)] public uint starttime;
    [FieldOffset(324)] public uint stoptime;
    [FieldOffset(396)] public uint skipcount;
    [FieldOffset(404)] public uint last_skipped;
}

// id3lib (id3/globals.h and id3/tag.h).
[StructLayout(LayoutKind.Sequential, Size = 4120)]
public struct ID3_Tag
{
    public struct Iterator { }
}

public struct ID3_Frame { }

public enum ID3_FrameID
{
    ID3FID_NOFRAME = 0,
    ID3FID_COMMENT = 4,
    ID3FID_ALBUM = 29,
    ID3FID_BPM = 30,
    ID3FID_COMPOSER = 31,
    ID3FID_CONTENTTYPE = 32,
    ID3FID_TITLE = 47,
    ID3FID_LEADARTIST = 61,
    ID3FID_TRACKNUM = 68
}

public enum ID3_FieldID
{
    ID3FN_NOFIELD = 0,
    ID3FN_TEXT = 2
}

namespace TuneAid
{
    public unsafe delegate void MDWrapperCallbackDelegate(int type, sbyte* msg);

    /// <summary>
    /// The Windows and C runtime calls the handler makes, through Module1's imports.
    /// </summary>
    public static unsafe class NativeAPIWrapper
    {
        public static int ShowWindow(HWND__* hWnd, int nCmdShow) => Module1.ShowWindow(hWnd, nCmdShow);
        public static uint strlen(sbyte* str) => Module1.strlen(str);
    }
}
