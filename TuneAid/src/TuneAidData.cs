/*
 * Defines an in-memory schema of four tables, covering a device's playlists and tracks and two
 * lists of track IDs. Each table is keyed by an Int64 "id" primary key, so rows can be found with
 * Rows.Find, and adding a duplicate id raises a ConstraintException. Clear empties three of the
 * tables and leaves CopiedTracks as it is.
 */
using System;
using System.Data;

public class TuneAidData : DataSet
{
    public TuneAidData()
    {

        DataTable devicePlaylists;
        devicePlaylists = this.Tables.Add("DevicePlaylists");

        DataColumn playlistsColumnID;
        playlistsColumnID = devicePlaylists.Columns.Add("id", System.Type.GetType("System.Int64"));
        devicePlaylists.Columns.Add("name", System.Type.GetType("System.String"));

        DataColumn[] playlistsPk = new DataColumn[1];
        playlistsPk[0] = playlistsColumnID;
        // Setting the primary key also makes id unique and non-null, so every playlist row needs
        // its own id.
        devicePlaylists.PrimaryKey = playlistsPk;

        DataTable deviceTracks;
        deviceTracks = Tables.Add("DeviceTracks");

        DataColumn deviceTracksColumnID;
        // DeviceTracks has 24 typed columns of per-track data, and assigning a value that cannot
        // be converted to a column's type throws.
        deviceTracksColumnID = deviceTracks.Columns.Add("id", System.Type.GetType("System.Int64"));
        deviceTracks.Columns.Add("playOrder", System.Type.GetType("System.Int64"));
        deviceTracks.Columns.Add("name", System.Type.GetType("System.String"));
        deviceTracks.Columns.Add("artist", System.Type.GetType("System.String"));
        deviceTracks.Columns.Add("album", System.Type.GetType("System.String"));
        deviceTracks.Columns.Add("genre", System.Type.GetType("System.String"));
        deviceTracks.Columns.Add("comment", System.Type.GetType("System.String"));
        deviceTracks.Columns.Add("trackNumber", System.Type.GetType("System.Int64"));
        deviceTracks.Columns.Add("path", System.Type.GetType("System.String"));
        deviceTracks.Columns.Add("composer", System.Type.GetType("System.String"));
        deviceTracks.Columns.Add("rating", System.Type.GetType("System.Double"));
        deviceTracks.Columns.Add("ratingImg", System.Type.GetType("System.String"));
        deviceTracks.Columns.Add("playcount", System.Type.GetType("System.Int64"));
        deviceTracks.Columns.Add("skipcount", System.Type.GetType("System.Int64"));
        // bpm is Int16, so it cannot hold values above 32767.
        deviceTracks.Columns.Add("bpm", System.Type.GetType("System.Int16"));
        deviceTracks.Columns.Add("length", System.Type.GetType("System.Int64"));
        deviceTracks.Columns.Add("size", System.Type.GetType("System.Int64"));
        // The three date columns are DateTime, unlike the date strings that PrivaZaErrorLog
        // stores.
        deviceTracks.Columns.Add("dateAdded", System.Type.GetType("System.DateTime"));
        deviceTracks.Columns.Add("dateLastPlayed", System.Type.GetType("System.DateTime"));
        deviceTracks.Columns.Add("dateSkipped", System.Type.GetType("System.DateTime"));
        deviceTracks.Columns.Add("startTime", System.Type.GetType("System.Int64"));
        deviceTracks.Columns.Add("stopTime", System.Type.GetType("System.Int64"));
        deviceTracks.Columns.Add("fileType", System.Type.GetType("System.String"));
        deviceTracks.Columns.Add("fileTypeImg", System.Type.GetType("System.String"));

        DataColumn[] deviceTracksPk = new DataColumn[1];
        deviceTracksPk[0] = deviceTracksColumnID;
        deviceTracks.PrimaryKey = deviceTracksPk;

        DataTable copiedTracks;
        copiedTracks = this.Tables.Add("CopiedTracks");

        DataColumn copiedTracksColumnID;
        copiedTracksColumnID = copiedTracks.Columns.Add("id", System.Type.GetType("System.Int64"));
        // CopiedTracks pairs its id with iTunesHighID and iTunesLowID, the same two columns that
        // iTunesTracks holds, so rows of the two tables can be matched on them.
        copiedTracks.Columns.Add("iTunesHighID", System.Type.GetType("System.Int64"));
        copiedTracks.Columns.Add("iTunesLowID", System.Type.GetType("System.Int64"));

        DataColumn[] copiedTracksPk = new DataColumn[1];
        copiedTracksPk[0] = copiedTracksColumnID;
        copiedTracks.PrimaryKey = copiedTracksPk;

        DataTable iTunesTracks;
        iTunesTracks = Tables.Add("iTunesTracks");

        DataColumn iTunesTracksID;
        iTunesTracksID = iTunesTracks.Columns.Add("id", System.Type.GetType("System.Int64"));
        iTunesTracks.Columns.Add("iTunesHighID", System.Type.GetType("System.Int64"));
        iTunesTracks.Columns.Add("iTunesLowID", System.Type.GetType("System.Int64"));
        iTunesTracks.Columns.Add("name", System.Type.GetType("System.String"));
        iTunesTracks.Columns.Add("duration", System.Type.GetType("System.Int64"));

        DataColumn[] iTunesTracksPK = new DataColumn[1];
        iTunesTracksPK[0] = iTunesTracksID;
        iTunesTracks.PrimaryKey = iTunesTracksPK;
    }

    /// <summary>
    /// Hides DataSet.Clear instead of overriding it, so it runs only through a TuneAidData
    /// reference; a call through a DataSet reference empties all four tables. Here CopiedTracks
    /// keeps its rows.
    /// </summary>
    public void Clear()
    {
        this.Tables["DevicePlaylists"].Clear();
        this.Tables["DeviceTracks"].Clear();
        this.Tables["iTunesTracks"].Clear();
    }
}
