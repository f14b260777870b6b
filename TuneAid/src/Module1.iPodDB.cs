using System;
using System.Runtime.InteropServices;

/// <summary>
/// The phone's music library: Library.itdb with Dynamic.itdb and Locations.itdb attached, read
/// through SQLite one playlist or track at a time.
/// </summary>
internal partial class Module1
{
	[DllImport("libsqlite3.so.0", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern int sqlite3_prepare16_v2(sqlite3* db, char* sql, int bytes, void** stmt, void** tail);

	[DllImport("libsqlite3.so.0", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern int sqlite3_bind_int64(void* stmt, int index, long value);

	[DllImport("libsqlite3.so.0", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern int sqlite3_bind_text(void* stmt, int index, sbyte* value, int bytes, IntPtr destructor);

	[DllImport("libsqlite3.so.0", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern int sqlite3_step(void* stmt);

	[DllImport("libsqlite3.so.0", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern long sqlite3_column_int64(void* stmt, int column);

	[DllImport("libsqlite3.so.0", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern sbyte* sqlite3_column_text(void* stmt, int column);

	[DllImport("libsqlite3.so.0", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern int sqlite3_finalize(void* stmt);

	private const int SQLITE_ROW = 100;

	// Seconds from 1970-01-01 to 2001-01-01, the files' epoch.
	private const long SecondsTo2001 = 978307200L;

	/// <summary>
	/// Opens Library.itdb and attaches the other two files. The wrapper is valid (offset 0) only
	/// when every table the reads use is there; offset 4 then holds the number of playlists.
	/// </summary>
	internal unsafe static iPodDBWrapper* OpenDatabase(iPodDBWrapper* c, sbyte* library, sbyte* dynamic, sbyte* locations)
	{
		sqlite3* db = null;
		memset(c, 0, (uint)sizeof(iPodDBWrapper));
		*(long*)((byte*)c + 16) = SecondsTo2001;
		ToHostPath(library);
		ToHostPath(dynamic);
		ToHostPath(locations);
		int result = sqlite3_open(library, &db);
		*(sqlite3**)((byte*)c + 72) = db;
		if (result != 0 || !Attach(c, dynamic, "dynamic") || !Attach(c, locations, "locations"))
		{
			return c;
		}
		*((byte*)c + 40) = 1;
		void* stmt = Prepare(c, "SELECT (SELECT count(*) FROM container), (SELECT count(*) FROM item), (SELECT count(*) FROM genre_map), (SELECT count(*) FROM item_to_container), (SELECT count(*) FROM db_info), (SELECT count(*) FROM item_stats), (SELECT count(*) FROM location), (SELECT count(*) FROM base_location)");
		if (stmt != null && sqlite3_step(stmt) == SQLITE_ROW)
		{
			*(int*)((byte*)c + 4) = (int)sqlite3_column_int64(stmt, 0);
			*(int*)c = 1;
		}
		sqlite3_finalize(stmt);
		return c;
	}

	private unsafe static bool Attach(iPodDBWrapper* c, sbyte* path, string name)
	{
		void* stmt = Prepare(c, "ATTACH DATABASE ? AS " + name);
		if (stmt == null)
		{
			return false;
		}
		sqlite3_bind_text(stmt, 1, path, -1, new IntPtr(-1));
		bool attached = sqlite3_step(stmt) == 101;
		sqlite3_finalize(stmt);
		return attached;
	}

	/// <summary>
	/// The paths come with the handler's backslashes, which this host's native calls don't take.
	/// </summary>
	private unsafe static void ToHostPath(sbyte* path)
	{
		for (; *path != 0; path++)
		{
			if (*path == '\\')
			{
				*path = (sbyte)'/';
			}
		}
	}

	private unsafe static void* Prepare(iPodDBWrapper* c, string sql)
	{
		void* stmt = null;
		fixed (char* text = sql)
		{
			sqlite3_prepare16_v2(*(sqlite3**)((byte*)c + 72), text, -1, &stmt, null);
		}
		return stmt;
	}

	/// <summary>
	/// The next playlist at the cursor (offset 24), the library's own first, in the playlist the
	/// wrapper owns; null after the last.
	/// </summary>
	internal unsafe static iPodPlaylist* NextPlaylist(iPodDBWrapper* c)
	{
		void* stmt = Prepare(c, "SELECT pid, name FROM container ORDER BY pid = (SELECT primary_container_pid FROM db_info) DESC, ROWID LIMIT 1 OFFSET ?");
		sqlite3_bind_int64(stmt, 1, *(long*)((byte*)c + 24));
		lastFetchResult = sqlite3_step(stmt);
		if (lastFetchResult != SQLITE_ROW)
		{
			sqlite3_finalize(stmt);
			return null;
		}
		if (*(iPodPlaylist**)((byte*)c + 80) == null)
		{
			*(iPodPlaylist**)((byte*)c + 80) = InitPlaylist((iPodPlaylist*)@new((uint)sizeof(iPodPlaylist)));
		}
		iPodPlaylist* playlist = *(iPodPlaylist**)((byte*)c + 80);
		*(long*)playlist = sqlite3_column_int64(stmt, 0);
		CopyColumn(stmt, 1, *(sbyte**)((byte*)playlist + 8));
		sqlite3_finalize(stmt);
		*(long*)((byte*)c + 24) = *(long*)((byte*)c + 24) + 1;
		return playlist;
	}

	/// <summary>
	/// The next track, in play order, of the playlist at offset 64, at the cursor (offset 32), in
	/// the track the wrapper owns; null after the last. Dates are left in the files' epoch.
	/// </summary>
	internal unsafe static iPodTrack* NextTrack(iPodDBWrapper* c)
	{
		void* stmt = Prepare(c, "SELECT item.pid, item.track_number, item.bpm, item_stats.user_rating, item_stats.play_count_user, item.total_time_ms, location.file_size, location.date_created, item_stats.date_played, item_stats.date_skipped, item.start_time_ms, item.stop_time_ms, item_stats.skip_count_user, "
			+ "item.title, item.artist, item.album, genre_map.genre, item.comment, item.composer, base_location.path || '/' || location.location, "
			+ "rtrim(char(location.extension >> 24 & 255, location.extension >> 16 & 255, location.extension >> 8 & 255, location.extension & 255)) "
			+ "FROM item_to_container JOIN item ON item.pid = item_to_container.item_pid LEFT JOIN genre_map ON genre_map.id = item.genre_id "
			+ "LEFT JOIN item_stats ON item_stats.item_pid = item.pid LEFT JOIN location ON location.item_pid = item.pid LEFT JOIN base_location ON base_location.id = location.base_location_id "
			+ "WHERE item_to_container.container_pid = ? ORDER BY item_to_container.physical_order LIMIT 1 OFFSET ?");
		sqlite3_bind_int64(stmt, 1, *(long*)((byte*)c + 64));
		sqlite3_bind_int64(stmt, 2, *(long*)((byte*)c + 32));
		lastFetchResult = sqlite3_step(stmt);
		if (lastFetchResult != SQLITE_ROW)
		{
			sqlite3_finalize(stmt);
			return null;
		}
		if (*(iPodTrack**)((byte*)c + 88) == null)
		{
			*(iPodTrack**)((byte*)c + 88) = InitTrack((iPodTrack*)@new((uint)sizeof(iPodTrack)));
		}
		iPodTrack* track = *(iPodTrack**)((byte*)c + 88);
		*(long*)track = sqlite3_column_int64(stmt, 0);
		*(int*)((byte*)track + 8) = (int)sqlite3_column_int64(stmt, 1);
		*(int*)((byte*)track + 12) = (int)sqlite3_column_int64(stmt, 2);
		*(int*)((byte*)track + 16) = (int)sqlite3_column_int64(stmt, 3);
		*(int*)((byte*)track + 20) = (int)sqlite3_column_int64(stmt, 4);
		for (int i = 0; i < 7; i++)
		{
			*(long*)((byte*)track + 24 + i * 8) = sqlite3_column_int64(stmt, 5 + i);
		}
		*(int*)((byte*)track + 80) = (int)sqlite3_column_int64(stmt, 12);
		for (int i = 0; i < 8; i++)
		{
			CopyColumn(stmt, 13 + i, *(sbyte**)((byte*)track + 104 + i * 8));
		}
		sqlite3_finalize(stmt);
		*(long*)((byte*)c + 32) = *(long*)((byte*)c + 32) + 1;
		return track;
	}

	/// <summary>
	/// The number of tracks in the playlist at offset 64.
	/// </summary>
	internal unsafe static long PlaylistTrackCount(iPodDBWrapper* c)
	{
		void* stmt = Prepare(c, "SELECT count(*) FROM item_to_container WHERE container_pid = ?");
		sqlite3_bind_int64(stmt, 1, *(long*)((byte*)c + 64));
		long count = sqlite3_step(stmt) == SQLITE_ROW ? sqlite3_column_int64(stmt, 0) : 0L;
		sqlite3_finalize(stmt);
		return count;
	}

	/// <summary>
	/// Copies a text column into a 1024-byte buffer, cut to fit; NULL gives "".
	/// </summary>
	private unsafe static void CopyColumn(void* stmt, int column, sbyte* buffer)
	{
		sbyte* text = sqlite3_column_text(stmt, column);
		uint length = text == null ? 0u : Math.Min(strlen(text), 1023u);
		if (length > 0)
		{
			memcpy(buffer, text, length);
		}
		buffer[length] = 0;
	}
}
