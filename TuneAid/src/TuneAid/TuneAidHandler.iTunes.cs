using System;
using System.Data;
using System.Windows.Forms;
using System.Xml;

namespace TuneAid
{
    /// <summary>
    /// What a copy into iTunes needs beside copyTracks, and the check for a newer version.
    /// </summary>
    public partial class TuneAidHandler
    {
        /// <summary>
        /// True when the iTunes library read by getTracksFromiTunes holds a track of that name and
        /// length: the device's length is in milliseconds, iTunes' in seconds.
        /// </summary>
        private bool checkIfTrackExistIniTunes(long deviceTrackId, string name, long duration)
        {
            double seconds = duration / 1000.0;

            if (!iTunesCheckForDuplicates)
            {
                return false;
            }

            foreach (DataRow drITunesTrack in taData.Tables["iTunesTracks"].Rows)
            {
                if (drITunesTrack["name"].ToString().Equals(name) && Math.Abs(Convert.ToInt64(drITunesTrack["duration"]) - seconds) <= 1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gives the iTunes track the device track's fields; rating, play count, last played
        /// date, start and stop times only as the import settings say. Times go from milliseconds
        /// to iTunes' seconds; an unset date or stop time is left alone.
        /// </summary>
        private void setTrackFields(iTunesLib.IITTrack iTunesTrack, long deviceTrackId)
        {
            DataRow drTrack = taData.Tables["DeviceTracks"].Rows.Find(deviceTrackId);

            if (!setiTunesTrackField(iTunesTrack, drTrack["name"].ToString(), "Name")
                || !setiTunesTrackField(iTunesTrack, drTrack["artist"].ToString(), "Artist")
                || !setiTunesTrackField(iTunesTrack, drTrack["album"].ToString(), "Album")
                || !setiTunesTrackField(iTunesTrack, drTrack["genre"].ToString(), "Genre"))
            {
                return;
            }

            if (importRating && !setiTunesTrackField(iTunesTrack, Convert.ToInt32(drTrack["rating"]), "Rating"))
            {
                return;
            }
            if (importPlaycount && !setiTunesTrackField(iTunesTrack, Convert.ToInt32(drTrack["playcount"]), "PlayedCount"))
            {
                return;
            }
            if (importDateLastPlayded && drTrack["dateLastPlayed"] != DBNull.Value && !setiTunesTrackField(iTunesTrack, (DateTime)drTrack["dateLastPlayed"], "PlayedDate"))
            {
                return;
            }
            if (importStartTime && !setiTunesTrackField(iTunesTrack, (int)(Convert.ToInt64(drTrack["startTime"]) / 1000), "Start"))
            {
                return;
            }
            if (importStopTime && Convert.ToInt64(drTrack["stopTime"]) > 0)
            {
                setiTunesTrackField(iTunesTrack, (int)(Convert.ToInt64(drTrack["stopTime"]) / 1000), "Finish");
            }
        }

        /// <summary>
        /// Asks the vendor's server whether a version newer than this one (3.3) exists. A newer one
        /// opens the update window with the server's message and link; otherwise the program says
        /// it is up to date when asked to. Without a connection nothing is shown.
        /// </summary>
        public void checkVersion(bool displayMessageUpToDate)
        {
            XmlDocument xmlDoc = null;
            string answer = null;
            double appVersion = 3.3;

            this.displayMessageUpToDate = displayMessageUpToDate;

            try
            {
                if (internetConnexionExists())
                {
                    answer = taErrorLog.httpPost("http://www.vendor.example/support/check_version.php", "product=TuneAid&version=" + appVersion.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(answer);

                    int messageID = Convert.ToInt32(xmlDoc.SelectSingleNode("//PrivaZa/messageID").InnerText);

                    if (messageID != 0)
                    {
                        openCheckForUpdateWin(messageID, xmlDoc.SelectSingleNode("//PrivaZa/message").InnerText, xmlDoc.SelectSingleNode("//PrivaZa/downloadURL").InnerText);
                    }
                    else if (this.displayMessageUpToDate)
                    {
                        openMsgBox("TuneAid is up to date.", "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception e)
            {
                errorOccured("Check for updates", "TuneAid couldn't check for updates.", "Check version", e.Message + " :: " + e.StackTrace, true, false);
            }
        }
    }
}
