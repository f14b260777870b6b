/*
 * Coordinates device reading, track copying and the UI for the app. The constructor prepares the
 * app-data and temp folders, the settings table with its defaults, the main window, the activation
 * state and the device helpers, and later calls do the work. A drive-letter player is found by
 * searchiPodDrive, while a "Connected" message in mobileDeviceNotifications starts a background
 * thread that copies the device's library files into temp files and asks the window to load them.
 * parseiPodDB hands those files to the native parser, and copyTracks runs on trdCopy to walk the
 * DeviceTracks rows, copy each file to a folder or add it to iTunes, and then rebuild playlists
 * from the CopiedTracks table. The shared flags trdCopyAbort and trdCopyAbortDeviceDisconnected
 * let other threads stop the copy loop, which checks them before each track. Worker threads reach
 * taWin through small wrappers that marshal calls with Invoke.
 */
using System;
using System.Text;
using System.IO;
using System.Data;
using System.Xml;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;

namespace TuneAid
{
    public partial class TuneAidHandler : IDisposable
    {
        // App References

        public TuneAidWin taWin = null;
        /// <summary>
        /// openDialogWin disposes whatever form this holds before it shows the next dialog, so a
        /// stale dialog is released on each new request.
        /// </summary>
        public System.Windows.Forms.Form taDialog = null;
        /// <summary>
        /// openCheckForUpdateWin assigns a new modal form here and disposes it after ShowDialog
        /// returns, so outside that call the reference points at a disposed form.
        /// </summary>
        public System.Windows.Forms.Form taCheckForUpdate = null;
        /// <summary>
        /// openInfoWin creates the form only while this is null and otherwise just focuses it, so
        /// that path keeps a single copy-status window.
        /// </summary>
        public System.Windows.Forms.Form taInfo = null;
        public System.Windows.Forms.Form taLog = null;
        /// <summary>
        /// Native pointer passed as the first argument to each TuneAidInterfaceWrapper call in this
        /// class: the connection check, the device name and every file read from a phone or touch
        /// device.
        /// </summary>
        public unsafe MobileDeviceWrapper* mdW = null;
        /// <summary>
        /// Set by parseiPodDB from itdb_parse. While it is non-null, addTracksToPlaylists walks its
        /// playlist iterator instead of iTDB, and closeiPodDB releases it with deleteWrapper and
        /// sets it back to null.
        /// </summary>
        public unsafe iPodDBWrapper* iPDB = null;
        /// <summary>
        /// Holds the DeviceTracks, iTunesTracks and CopiedTracks tables used by the copy and
        /// playlist code; closeiTunesDB and closeiPodDB clear every table in it.
        /// </summary>
        public TuneAidData taData = null;
        /// <summary>
        /// Its columns are added in the constructor before loading, and copyTracks reads most of
        /// them again at the start of each run, so a changed setting takes effect on the next copy.
        /// </summary>
        public PrivaZa.PrivaZaAppSettings taSettings = null;
        /// <summary>
        /// Created early in the constructor; errorOccured uses a null-conditional call on it
        /// because a failure can happen before this field is set.
        /// </summary>
        public PrivaZa.PrivaZaErrorLog taErrorLog = null;
        public PrivaZa.PrivaZaDriveDetector driveDetector = null;
        /// <summary>
        /// Rebuilt at the start of each iTunes-mode copy run after the previous object is disposed,
        /// and used for the library snapshot, AddFile, persistent IDs and playlist creation.
        /// </summary>
        public iTunesLib.iTunesAppClass taiTunes = null;
        /// <summary>
        /// Runs copyTracks. startThreadCopyTracks aborts a live one before it starts another, and
        /// closeTuneAid aborts it on shutdown.
        /// </summary>
        public System.Threading.Thread trdCopy = null;
        /// <summary>
        /// Shared by the device read (getDBFromMobileDevice) and the hard recovery scan
        /// (parseAllTracksFilesOnDevice); starting either one aborts whichever of the two is still
        /// running.
        /// </summary>
        public System.Threading.Thread trdRead = null;

        // Callbacks

        private MDWrapperCallbackDelegate mdWDelegate = null;

        // Public Vars

        public bool taActivated = false;
        public bool isQuicktimeInstalled = false;
        public bool isiTunesInstalled = false;
        /// <summary>
        /// Set true by the read thread once a phone or touch device answers and set false on
        /// "Disconnected". It selects between drive-letter file paths and device file reads
        /// throughout the copy code.
        /// </summary>
        public bool isiPhoneOrTouch = false;
        /// <summary>
        /// True when the library came from the three-file Library.itdb layout and false when a
        /// single iTunesDB file was read; the Library layout also requires Dynamic.itdb and
        /// Locations.itdb.
        /// </summary>
        public bool isiPodDB = false;
        /// <summary>
        /// When set, copyTracks skips the disk-space check, the iTunes duplicate check, setting the
        /// imported track's fields and recording its IDs, and the final playlist import.
        /// </summary>
        public bool recoveryMode = false;
        /// <summary>
        /// Once true, openDialogWin returns DialogResult.Ignore for dialog type 0 without showing
        /// anything.
        /// </summary>
        public bool dontShowAgainNoDeviceDetected = false;
        /// <summary>
        /// Polled by copyTracks before each track and between phases. startThreadCopyTracks and
        /// abortCopyThread reset it to false, and the busy branch of getTracksFromiTunes sets it.
        /// </summary>
        public bool trdCopyAbort = false;
        /// <summary>
        /// Set together with trdCopyAbort only on a "Disconnected" notification. abortCopyThread
        /// then reports "Aborted" and shows the disconnect message, and copyTracks skips the
        /// playlist import while it is set.
        /// </summary>
        public bool trdCopyAbortDeviceDisconnected = false;
        /// <summary>
        /// Reset at the start of each isCopyFilesToITunesMusicFolderChecked call and set on each of
        /// its failure paths, so it reflects only the latest read of the preferences.
        /// </summary>
        public bool errorReadingiTunesPreferences = false;


        /// <summary>
        /// Holds a bare letter such as "E"; every path built from it appends ":" itself. The
        /// constructor starts it as "".
        /// </summary>
        public string driveLetter = null;
        public string iPodModel = null;

        /// <summary>
        /// The temp folder under the app-data folder. It receives the copied database files and the
        /// staged phone tracks, and closeTuneAid deletes it recursively.
        /// </summary>
        public string tmpFolder = null;
        /// <summary>
        /// copyTracks takes its first character, upper-cased, as the drive for the disk-space
        /// check, so it must start with a drive letter.
        /// </summary>
        public string destinationFolder = null;
        /// <summary>
        /// Media root on the phone that getDBFromMobileDevice chose, or "" when the files sit at
        /// the device root; device track paths are appended to it directly.
        /// </summary>
        public string deviceMediaPath = null;
        /// <summary>
        /// Grows by one text block per duplicate or failed track. It starts null, and string
        /// concatenation treats null as "", so the first append works.
        /// </summary>
        public string userLog = null;

        /// <summary>
        /// Reloaded from the folderDuplicateHandling setting at the start of each copy run; that
        /// setting defaults to 3.
        /// </summary>
        public int fileAlreadyExistsAction = 0; // 0 = Dialog, 1 = Overwrite, 2 = Skip, 3 = Rename

        public int copyTracksType = 0;          // 0 = iTunes, 1 = Folder
        /// <summary>
        /// With 1, the rows come from taWin.tracksGrid.SelectedRows and are matched back to
        /// DeviceTracks through each row's trackID cell.
        /// </summary>
        public int tracksSelection = 0;         // 0 = all, 1 = selection
        public int totalTracks = 0;
        /// <summary>
        /// The full requested count before the 25-track trial cap is applied; the final status
        /// compares this value, not the capped loop count, against 25.
        /// </summary>
        public int tracksToCopy = 0;
        public int tracksCopyCount = 0;
        /// <summary>
        /// Counts tracks already present in iTunes and tracks skipped because the destination file
        /// already existed.
        /// </summary>
        public int tracksDuplicatesCount = 0;
        /// <summary>
        /// Incremented for each caught AddFile exception and for each track that could not be
        /// exported, so a track that is retried can add more than one.
        /// </summary>
        public int tracksCopyErrors = 0;
        public long selectedPlaylist = 0;
        public string detectedDevice = null;
        /// <summary>
        /// Appears only in the error-context text of the copy failure reports.
        /// </summary>
        public string copyingTo = null;

        // Private Vars

        private string settingsFilePath = null;
        private string appDataFolder = null;
        /// <summary>
        /// A random name in tmpFolder that receives an iTunesDB file from a phone; closeiTunesDB
        /// deletes it.
        /// </summary>
        private string tmpiTunesDBFilePath = null;
        /// <summary>
        /// This and the next two hold random temp names for the Library, Dynamic and Locations
        /// files. parseiPodDB passes all three to itdb_parse, and closeiPodDB deletes them.
        /// </summary>
        private string tmpiPodDBLibraryFilePath = null;
        private string tmpiPodDBDynamicFilePath = null;
        private string tmpiPodDBLocationFilePath = null;
        private string iPodDBFilePath = null;
        /// <summary>
        /// Native database walked by the second branch of addTracksToPlaylists (used when iPDB is
        /// null) and read by detectDevice; closeiTunesDB frees it with itdb_free.
        /// </summary>
        private unsafe _Itdb_iTunesDB* iTDB = null;
        /// <summary>
        /// iTunesMinimizeAndHide captures this window handle, and showiTunesWindow and
        /// showiTunesMinimized do nothing while it is null.
        /// </summary>
        private unsafe HWND__* hwiTunes = null;
        /// <summary>
        /// Read from settings at the start of each iTunes-mode copy; when true, getTracksFromiTunes
        /// takes a snapshot of the library into iTunesTracks before any track is copied.
        /// </summary>
        private bool iTunesCheckForDuplicates = false;
        private bool displayMessageUpToDate = false;
        /// <summary>
        /// This and the flags below are reloaded from the matching iTunesImport* settings at the
        /// start of each copy run.
        /// </summary>
        private bool importRating = false;
        private bool importPlaycount = false;
        private bool importSkipcount = false;
        private bool importStartTime = false;
        private bool importStopTime = false;
        private bool importDateLastPlayded = false;
        private bool importLastSkipped = false;

        /// <summary>
        /// Builds the handler in dependency order: the app-data folder, then the error log so later
        /// failures can be logged, the temp folder and settings, the main window, activation (which
        /// needs both the stored key and the window), the data tables, the drive detector and the
        /// mobile-device setup. Any exception is reported through errorOccured, which falls back to
        /// a plain MessageBox while taWin is still null.
        /// </summary>
        public TuneAidHandler()
        {
            Exception taException = null;
            String title = null;
            String taErrMsg = null;

            try
            {
                taActivated = false;
                dontShowAgainNoDeviceDetected = false;

                // Application Data
                appDataFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + "TuneAid";
                // The app-data folder is created on the first run; the settings file and the temp
                // folder both live inside it.
                if (!Directory.Exists(appDataFolder))
                    Directory.CreateDirectory(appDataFolder);

                // Error Log
                taErrorLog = new PrivaZa.PrivaZaErrorLog();

                // Temp folder
                tmpFolder = appDataFolder + "\\" + "temp";
                // The temp folder is needed before any device read, since every database copy and
                // staged track is written here.
                if (!Directory.Exists(tmpFolder))
                    Directory.CreateDirectory(tmpFolder);

                // App Configuration

                taSettings = new PrivaZa.PrivaZaAppSettings();

                // The columns must exist before loadSettings or setSetting can fill them.
                // copyTracks unboxes several of them with direct casts such as (bool) and (short),
                // which succeed only when the boxed value has exactly that type, so these column
                // types and the default values below must agree.
                taSettings.settings.Columns.Add("activationEmail", System.Type.GetType("System.String"));
                taSettings.settings.Columns.Add("activationKey", System.Type.GetType("System.String"));
                taSettings.settings.Columns.Add("beginDate", System.Type.GetType("System.DateTime"));
                taSettings.settings.Columns.Add("automaticalyCheckForUpdates", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("forceHardRecoveryMode", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("sendDebuggingInfosToPrivaZa", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("folderArtist", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("folderAlbum", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("folderDuplicateHandling", System.Type.GetType("System.Int16"));
                taSettings.settings.Columns.Add("iTunesImportRating", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("iTunesImportPlaycount", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("iTunesImportSkipcount", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("iTunesImportStartTime", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("iTunesImportStopTime", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("iTunesImportDateLastPlayed", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("iTunesImportLastSkipped", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("iTunesPlaylistImport", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("iTunesPlaylistImportMode", System.Type.GetType("System.Int16"));
                taSettings.settings.Columns.Add("iTunesCheckForDuplicates", System.Type.GetType("System.Boolean"));
                taSettings.settings.Columns.Add("iTunesDontCopyFilesToComputer", System.Type.GetType("System.Boolean"));

                // The settings file sits in the app-data folder, so each Windows user has separate
                // settings.
                taSettings.settingsFilePath = appDataFolder + "\\" + "settings.conf";

                // When loadSettings returns false, every column gets a default. beginDate is set
                // to now, which starts the 21-day trial period that copyTracks checks.
                if (!taSettings.loadSettings())
                {
                    taSettings.setSetting("activationEmail", "");
                    taSettings.setSetting("activationKey", "");
                    taSettings.setSetting("beginDate", System.DateTime.Now);
                    taSettings.setSetting("automaticalyCheckForUpdates", true);
                    taSettings.setSetting("forceHardRecoveryMode", false);
                    taSettings.setSetting("sendDebuggingInfosToPrivaZa", true);
                    taSettings.setSetting("folderArtist", true);
                    taSettings.setSetting("folderAlbum", true);
                    // Convert.ToInt16 keeps the boxed value a short, matching the Int16 column and
                    // the (short) unbox in copyTracks; 3 is the Rename action of
                    // fileAlreadyExistsAction.
                    taSettings.setSetting("folderDuplicateHandling", Convert.ToInt16(3));
                    taSettings.setSetting("iTunesImportRating", true);
                    taSettings.setSetting("iTunesImportPlaycount", true);
                    taSettings.setSetting("iTunesImportSkipcount", true);
                    taSettings.setSetting("iTunesImportStartTime", true);
                    taSettings.setSetting("iTunesImportStopTime", true);
                    taSettings.setSetting("iTunesImportDateLastPlayed", true);
                    taSettings.setSetting("iTunesImportLastSkipped", true);
                    taSettings.setSetting("iTunesPlaylistImport", true);
                    // Mode 0 adds tracks to an existing iTunes playlist with the same name; mode 1
                    // creates a new playlist named "<name> TuneAid" when that name is already
                    // taken.
                    taSettings.setSetting("iTunesPlaylistImportMode", Convert.ToInt16(0));
                    taSettings.setSetting("iTunesCheckForDuplicates", false);
                    taSettings.setSetting("iTunesDontCopyFilesToComputer", false);
                }

                // QuickTime
                isQuicktimeInstalled = isQuickTimeAvailable();

                // Main window
                taWin = new TuneAidWin(this);

                taWin.displayInfos("");
                // Placeholder text shown until a drive scan or a device read replaces it.
                taWin.setDetectedDevice("Searching...");

                // Activcation

                checkActivation(taSettings.getSetting("activationEmail").ToString(),
                                        taSettings.getSetting("activationKey").ToString());

                // TuneAid DataTables
                taData = new TuneAidData();

                // Drive Letters

                driveDetector = new PrivaZa.PrivaZaDriveDetector();

                // Stays empty until a player drive is found, so a path built from it beforehand
                // would start with ":".
                driveLetter = "";

                // MobileDevice.dll

                initMobileDevice();

            }
            catch (Exception e)
            {
                taException = e;

                title = "TuneAid Loading";
                taErrMsg = "An error occured during TuneAid startup. Please, restart your computer and try again...";
                errorOccured(title, taErrMsg, "TuneAid Loading", taException.Message + " :: " + taException.StackTrace, false, true);

                // Application.Exit closes the message loops and returns without throwing, so the
                // constructor still returns a handler whose later fields may be null.
                Application.Exit();
            }

        }

        /// <summary>
        /// With false nothing is released. Dispose() passes true, so closeTuneAid runs on each
        /// Dispose call.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (disposeManagedResources)
            {
                // Dispose of managed resources
                this.closeTuneAid();
            }
        }

        /// <summary>
        /// Step run after startup: an optional version check, then a drive-letter search unless a
        /// phone is already known. When no drive is found the no-device dialog opens (type 0, which
        /// the user can suppress). Any exception is swallowed here, so a failure leaves the window
        /// unchanged and shows no message.
        /// </summary>
        public void runAfterSarting()
        {
            try
            {
                if (Convert.ToBoolean(taSettings.getSetting("automaticalyCheckForUpdates")))
                {
                    checkVersion(false);
                }

                // A phone already set up by the read thread takes priority, so the drive letters
                // are scanned only when isiPhoneOrTouch is false.
                if (!isiPhoneOrTouch)
                {
                    if (!searchiPodDrive())
                    {
                        detectedDevice = "No device";
                        setCopyingStatus("");

                        // Type 0 is the no-device dialog; openDialogWin returns Ignore without
                        // showing it once dontShowAgainNoDeviceDetected is set.
                        openDialogWin(0, null);
                    }
                    else
                    {
                        taWin.loadDevice();
                    }

                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts iTunes only when no process named "iTunes" is running; in that case nothing
        /// changes here, including isiTunesInstalled. Process.Start returns as soon as the process
        /// is launched, so callers must wait for iTunes themselves, which copyTracks does with an
        /// OK box. If the registry key is missing, OpenSubKey returns null and GetValue throws,
        /// which lands in the catch and sets isiTunesInstalled to false.
        /// </summary>
        public void initiTunes()
        {
            Exception e = null;
            ProcessStartInfo psi = null;
            string itpath = null;
            string eTitle = null;
            string eMessage = null;
            Microsoft.Win32.RegistryKey rk = null;

            if (!isITunesStarted())
            {
                try
                {
                    // check iTunes

                    rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Apple Computer, Inc.\iTunes");
                    // The path is Program Files, a backslash, the ProgramFolder value and
                    // "iTunes.exe". For example, ProgramFolder "iTunes\" gives
                    // "<ProgramFiles>\iTunes\iTunes.exe", so the stored value needs its trailing
                    // separator.
                    itpath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\" + rk.GetValue("ProgramFolder").ToString() + "iTunes.exe";

                    if (File.Exists(itpath))
                    {
                        psi = new ProcessStartInfo(itpath);
                        psi.WindowStyle = ProcessWindowStyle.Normal;

                        Process.Start(psi);

                        // The flag is set true only after Process.Start succeeds; a missing
                        // executable sets it false without any message.
                        isiTunesInstalled = true;
                    }
                    else
                    {
                        isiTunesInstalled = false;
                    }
                }
                catch (Exception eiTunes)
                {
                    e = eiTunes;
                    isiTunesInstalled = false;

                    eTitle = "Init iTunes";
                    eMessage = "An error occured when TuneAid try to starts iTunes.";
                    errorOccured(eTitle, eMessage, "initiTunes", e.Message + " :: " + e.StackTrace, true, true);
                }
            }
        }

        /// <summary>
        /// The native message is a NUL-terminated byte string read with new string(sbyte*), which
        /// uses the system's default code page. Only the exact texts "Connected" and "Disconnected"
        /// are acted on, and type is not used. "Connected" starts a fresh read thread;
        /// "Disconnected" asks a running copy to stop and unloads the device view on the UI thread.
        /// </summary>
        public unsafe void mobileDeviceNotifications(int type, sbyte* msg)
        {
            string msgStr = null;
            TuneAidWin.unloadDeviceCallBack uiuDelegate = null;

            msgStr = new string(msg);

            if (msgStr.Equals("Connected"))
            {
                startThreadGetDBFromMobileDevice();
            }
            else if (msgStr.Equals("Disconnected"))
            {
                // Only a live copy thread is flagged. Setting both flags makes copyTracks skip the
                // playlist import and makes abortCopyThread report "Aborted" with the disconnect
                // message.
                if (trdCopy != null)
                {
                    if (trdCopy.IsAlive)
                    {
                        setCopyingStatus("Stopping");
                        trdCopyAbort = true;
                        trdCopyAbortDeviceDisconnected = true;
                    }
                }

                isiPhoneOrTouch = false;

                // Invoke blocks this notification thread until unloadDevice has finished on the UI
                // thread.
                if (taWin.InvokeRequired)
                {
                    uiuDelegate = new TuneAidWin.unloadDeviceCallBack(taWin.unloadDevice);
                    taWin.Invoke(uiuDelegate);
                }
                else
                {
                    taWin.unloadDevice();
                }
            }
        }

        public unsafe bool isiPhoneOrTouchConnected()
        {
            bool rValue = TuneAidInterfaceWrapper.isiPhoneOrTouchConnected(mdW);

            return rValue;
        }

        /// <summary>
        /// Reads iTunesPrefs.xml from the roaming AppData folder, finds the key "Preferences:130"
        /// inside a nested dict and takes the text of the element that follows it. That text,
        /// without tabs and trimmed, goes into a temp file, and one byte at a fixed position in
        /// that file is compared with "B". Each failure path sets errorReadingiTunesPreferences,
        /// logs through errorOccured and returns false.
        /// </summary>
        public bool isCopyFilesToITunesMusicFolderChecked()
        {
            XmlNode prefDescKey = null;
            XmlNode prefDescData = null;

            XmlDocument xmlDoc = null;
            Exception e = null;

            StreamWriter sw = null;
            StreamReader sr = null;

            string tmpFileStr = null;
            byte[] bArray = null;
            ASCIIEncoding aEncoder = null;
            string eTitle = null;
            string eMessage = null;
            string iTunesPrefFilePathStr = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).ToString() + "\\Apple Computer\\iTunes\\iTunesPrefs.xml";

            // Reset on each call, so the flag describes only this read.
            errorReadingiTunesPreferences = false;

            // Check if the option is enable inside iTunes Preferences

            try
            {
                xmlDoc = new XmlDocument();
                // With a null resolver the XML load does not fetch any external DTD or entity.
                xmlDoc.XmlResolver = null;

                if (File.Exists(iTunesPrefFilePathStr))
                {
                    bool check = false;
                    // Load is retried once a second for as long as it throws IOException, for
                    // example while another process holds the file. Any other exception leaves
                    // through the outer catch.
                    while (check == false)
                    {
                        try
                        {
                            xmlDoc.Load(iTunesPrefFilePathStr);
                            check = true;
                        }
                        catch (IOException)
                        {
                            check = false;
                            Thread.Sleep(1000);
                        }
                    }

                    // The XPath matches a key element whose text is exactly "Preferences:130", at
                    // any depth, inside a dict nested in another dict.
                    prefDescKey = xmlDoc.SelectSingleNode("//dict/dict/key[text()='Preferences:130']");

                    if (prefDescKey == null)
                    {
                        errorReadingiTunesPreferences = true;

                        eTitle = "iTunes Preferences";
                        eMessage = "An error occured while TuneAid was reading iTunes preferences. It seems iTunes has never been open. Please open iTunes at least ones.";
                        errorOccured(eTitle, eMessage, "iTunes Preferences", "XML Node //dict/dict/key[text()='Preferences:130' not found ! " + " (" + iTunesPrefFilePathStr + ")", false, false);

                        return false;
                    }

                    
                    // The value is the key's next sibling. If the key is the last child, this is
                    // null, InnerText throws NullReferenceException, and the outer catch returns
                    // false.
                    prefDescData = prefDescKey.NextSibling;
                    tmpFileStr = tmpFolder + "\\" + "tmpiTunesPrefs.data";
                    // StreamWriter writes the text as UTF-8 without a byte-order mark, so the byte
                    // offsets read below count from the first text character.
                    sw = new StreamWriter(tmpFileStr);
                    sw.Write(prefDescData.InnerText.Replace("\t", "").Trim());
                    sw.Close();
                    sr = new StreamReader(tmpFileStr);
                    bArray = new byte[16];
                    
                    aEncoder = new ASCIIEncoding();
                    // Nothing has been read yet, so seeking from Current starts at 0 and lands on
                    // offset 3360. Read asks for 15 bytes into bArray[0..14], so index 14 is file
                    // offset 3374. If the file is shorter, the unfilled slots stay 0, which never
                    // equals "B".
                    sr.BaseStream.Seek(3360, SeekOrigin.Current);
                    sr.BaseStream.Read(bArray, 0, bArray.Length - 1);
                    sr.Close();
                    File.Delete(tmpFileStr);
                    
                    // Decodes that single byte as ASCII; any other value, including 0 from a short
                    // file, gives false.
                    return aEncoder.GetString(bArray, 14, 1) == "B";
                }
                else
                {
                    errorReadingiTunesPreferences = true;

                    eTitle = "iTunes Preferences";
                    eMessage = "An error occured while TuneAid was reading iTunes preferences. It seems iTunes has never been open. Please open iTunes at least ones.";
                    errorOccured(eTitle, eMessage, "iTunes Preferences", "File not found ! " + " (" + iTunesPrefFilePathStr + ")", false, false);

                    return false;
                }
            }
            catch (Exception eIT)
            {
                e = eIT;

                errorReadingiTunesPreferences = true;

                eTitle = "iTunes Preferences";
                eMessage = "An error occured while TuneAid was reading iTunes preferences. It seems iTunes has never been open. Please open iTunes at least ones.";
                errorOccured(eTitle, eMessage, "iTunes Preferences", e.Message + " (" + iTunesPrefFilePathStr + ")" + " :: " + e.StackTrace, false, true);
            }

            return false;
        }

        /// <summary>
        /// Walks Environment.GetLogicalDrives in order (roots like "C:\") and stops at the first
        /// root that isiPodDrive accepts, so with two players only the first letter in that order
        /// is used. The status becomes "Loading..." only on success; an exception is logged without
        /// a message box and returns false.
        /// </summary>
        public bool searchiPodDrive()
        {
            int i = 0;
            string[] tmpDrives = null;
            Exception e = null;

            string eTitle = null;
            string eMessage = null;

            try
            {
                // Search for the iPod drive ...

                tmpDrives = Environment.GetLogicalDrives();

                for (i = 0; i < tmpDrives.Length; i++)
                {
                    if (isiPodDrive(tmpDrives[i]))
                    {
                        setCopyingStatus("Loading...");

                        return true;
                    }
                }
            }
            catch (Exception eTmp)
            {
                e = eTmp;

                eTitle = "iPod Searching";
                eMessage = "An error occured while searching for iPod drives.";
                errorOccured(eTitle, eMessage, "Search iPod Drives", e.Message + " :: " + e.StackTrace, true, true);
            }

            return false;
        }

        /// <summary>
        /// Resets the device text and status, aborts any live trdRead (a previous device read or a
        /// hard recovery, since both share it), then starts getDBFromMobileDevice as a background
        /// thread so it does not keep the process alive when the app exits.
        /// </summary>
        public void startThreadGetDBFromMobileDevice()
        {
            detectedDevice = "Searching...";
            setCopyingStatus("Loading...");

            if (trdRead != null) {
                if (trdRead.IsAlive) {
                    trdRead.Abort();
                }
            }

            trdRead = new Thread(new ThreadStart(getDBFromMobileDevice));
            trdRead.IsBackground = true;
            trdRead.Start();
        }

        /// <summary>
        /// Runs on trdRead. For a connected phone it prepares four random temp paths, then tries
        /// the library database across three media roots, first the Library.itdb layout and then
        /// the older iTunesDB file. The first read that succeeds fixes isiPodDB and
        /// deviceMediaPath, and the Library layout also requires Dynamic.itdb and Locations.itdb
        /// from the same root. A failed required read returns with no message; success loads the
        /// device on the UI thread.
        /// </summary>
        public void getDBFromMobileDevice()
        {
            unsafe
            {
                Exception e = null;
                string eTitle = null;
                string eMessage = null;
                sbyte* itdbFilePath;
                sbyte* libraryFilePath;
                sbyte* dynamicFilePath;
                sbyte* locationFilePath;
                TuneAidWin.loadDeviceCallBack ldDelegate = null;

                try
                {
                    if (isiPhoneOrTouchConnected())
                    {
                        isiPhoneOrTouch = true;
                        // The device name is decoded as UTF-8 and also goes into error reports
                        // through detectedDevice.
                        detectedDevice = convertUTF8CharsToString(TuneAidInterfaceWrapper.getDeviceName(mdW));

                        // Create temp local files

                        tmpiTunesDBFilePath = tmpFolder + "\\" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()); // must delete file first
                        File.Delete(tmpiTunesDBFilePath);
                        itdbFilePath = convertStringToUTF8Chars(tmpiTunesDBFilePath);
                        
                        tmpiPodDBLibraryFilePath = tmpFolder + "\\" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()); // must delete file first
                        File.Delete(tmpiPodDBLibraryFilePath);
                        libraryFilePath = convertStringToUTF8Chars(tmpiPodDBLibraryFilePath);
                        
                        tmpiPodDBDynamicFilePath = tmpFolder + "\\" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()); // must delete file first
                        File.Delete(tmpiPodDBDynamicFilePath);
                        dynamicFilePath = convertStringToUTF8Chars(tmpiPodDBDynamicFilePath);

                        tmpiPodDBLocationFilePath = tmpFolder + "\\" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()); // must delete file first
                        File.Delete(tmpiPodDBLocationFilePath);
                        locationFilePath = convertStringToUTF8Chars(tmpiPodDBLocationFilePath);

                        // Copy the library database files to the tmp folder

                        if (TuneAidInterfaceWrapper.getFileFromDevice(mdW, convertStringToUTF8Chars("/private/var/mobile/Media" + "/iTunes_Control" + "/iTunes/iTunes Library.itlp/Library.itdb"), libraryFilePath, 2009, 2008, 0))
                        {
                            isiPodDB = true;
                            deviceMediaPath = "/private/var/mobile/Media";
                        }
                        else if (TuneAidInterfaceWrapper.getFileFromDevice(mdW, convertStringToUTF8Chars("" + "/iTunes_Control" + "/iTunes/iTunes Library.itlp/Library.itdb"), libraryFilePath, 2009, 2008, 0))
                        {
                            isiPodDB = true;
                            deviceMediaPath = "";
                        }
                        else if (TuneAidInterfaceWrapper.getFileFromDevice(mdW, convertStringToUTF8Chars("/var/root/Media" + "/iTunes_Control" + "/iTunes/iTunes Library.itlp/Library.itdb"), libraryFilePath, 2009, 2008, 0))
                        {
                            isiPodDB = true;
                            deviceMediaPath = "/var/root/Media";
                        }
                        else if (TuneAidInterfaceWrapper.getFileFromDevice(mdW, convertStringToUTF8Chars("/private/var/mobile/Media" + "/iTunes_Control" + "/iTunes/iTunesDB"), itdbFilePath, 2009, 2008, 0))
                        {
                            isiPodDB = false;
                            deviceMediaPath = "/private/var/mobile/Media";
                        }
                        else if (TuneAidInterfaceWrapper.getFileFromDevice(mdW, convertStringToUTF8Chars("" + "/iTunes_Control" + "/iTunes/iTunesDB"), itdbFilePath, 2009, 2008, 0))
                        {
                            isiPodDB = false;
                            deviceMediaPath = "";
                        }
                        else if (TuneAidInterfaceWrapper.getFileFromDevice(mdW, convertStringToUTF8Chars("/var/root/Media" + "/iTunes_Control" + "/iTunes/iTunesDB"), itdbFilePath, 2009, 2008, 0))
                        {
                            isiPodDB = false;
                            deviceMediaPath = "/var/root/Media";
                        }
                        else
                        {
                            // No layout matched. The thread ends with no message, and the status
                            // stays at the "Loading..." text set by
                            // startThreadGetDBFromMobileDevice.
                            return;
                        }
                            
                        // The Library layout needs its two companion files from the same root; if
                        // either is missing, the device is not loaded.
                        if (isiPodDB)
                        {
                            if (!TuneAidInterfaceWrapper.getFileFromDevice(mdW, convertStringToUTF8Chars(deviceMediaPath + "/iTunes_Control" + "/iTunes/iTunes Library.itlp/Dynamic.itdb"), dynamicFilePath, 2009, 2008, 0))
                            {
                                return;
                            }

                            if (!TuneAidInterfaceWrapper.getFileFromDevice(mdW, convertStringToUTF8Chars(deviceMediaPath + "/iTunes_Control" + "/iTunes/iTunes Library.itlp/Locations.itdb"), locationFilePath, 2009, 2008, 0))
                            {
                                return;
                            }
                        }

                        // loadDevice runs on the UI thread, and Invoke blocks this read thread
                        // until it returns.
                        if (taWin.InvokeRequired)
                        {
                            ldDelegate = new TuneAidWin.loadDeviceCallBack(taWin.loadDevice);
                            taWin.Invoke(ldDelegate);
                        }
                        else
                        {
                            taWin.loadDevice();
                        }

                    }
                }
                catch (Exception eTmp)
                {
                    e = eTmp;

                    eTitle = "iPod Library Corrupted";
                    eMessage = "It seems that your iPod's database is corrupted.";
                    errorOccured(eTitle, eMessage, "Parse iTunesDB", e.Message + " :: " + e.StackTrace, true, true);
                }
            }
        }

        /// <summary>
        /// With forceHardRecoveryMode on, a drive-based player returns false before any parsing,
        /// while phones still parse. Otherwise the Library temp file must exist; the three temp
        /// files go to itdb_parse, a result with ipod_path_is_valid 0 is rejected, and playlists
        /// and then tracks are read. totalTracks is set only when both of those succeed.
        /// </summary>
        public bool parseiPodDB()
        {
            unsafe
            {

                if (Convert.ToBoolean(taSettings.getSetting("forceHardRecoveryMode")))
                {
                    if (!isiPhoneOrTouch)
                    {
                        return false;
                    }
                }

                Exception e = null;
                string eTitle = null;
                string eMessage = null;
                string eMessage2 = null;

                sbyte* itdbFilePath;
                sbyte* dynamicFilePath;
                sbyte* locationFilePath;

                try
                {
                    // The Library file is absent when the read thread took the iTunesDB branch or
                    // stopped early, so this path reports a missing library without sending a
                    // report.
                    if (!File.Exists(tmpiPodDBLibraryFilePath))
                    {
                        eTitle = "iPod Library Corrupted";
                        eMessage = "TuneAid couldn't find the iPod's library file.";
                        errorOccured(eTitle, eMessage, "Parse iPodDB", "iPodDB file not found", true, false);

                        return false;
                    }

                    itdbFilePath = convertStringToUTF8Chars(tmpiPodDBLibraryFilePath);
                    dynamicFilePath = convertStringToUTF8Chars(tmpiPodDBDynamicFilePath);
                    locationFilePath = convertStringToUTF8Chars(tmpiPodDBLocationFilePath);

                    // The native parser receives the Library, Dynamic and Locations files in that
                    // order; the result replaces whatever iPDB held before.
                    iPDB = iPodDBWrapper.itdb_parse(itdbFilePath, dynamicFilePath, locationFilePath);

                    if (iPDB->ipod_path_is_valid == 0)
                    {
                        eMessage2 = "iPodDB not opened. iPodDB is probablly corrrupted.";

                        eTitle = "iPod Library Corrupted";
                        eMessage = "It seems that your iPod's database is corrupted.";
                        errorOccured(eTitle, eMessage, "Parse iPodDB", eMessage2, true, true);

                        return false;
                    }
                }
                catch (Exception eTmp)
                {
                    e = eTmp;

                    eTitle = "iPod Library Corrupted";
                    eMessage = "It seems that your iPod's database is corrupted.";
                    errorOccured(eTitle, eMessage, "Parse iTunesDB", e.Message + " :: " + e.Message, true, true);

                    return false;
                }

                // Parse iTunesDB

                if (getPaylistsFromiPodDB() && getTracksFromiPodDB((ulong)iPDB->seconds_added))
                {
                    totalTracks = iPodDBWrapper.itdb_get_nbr_tracks(iPDB);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the model name through iTDB-&gt;device, so it needs iTDB to be set; iPDB is not
        /// consulted. The name is converted with the system default code page.
        /// </summary>
        public void detectDevice()
        {
            unsafe
            {
                sbyte* deviceModel = iPodDBWrapper.itdb_info_get_ipod_model_name_string((Itdb_IpodModel)(iPodDBWrapper.itdb_device_get_ipod_info(iTDB->device)->ipod_model));
                iPodModel = new string(deviceModel);
            }
        }

        /// <summary>
        /// Shares trdRead with the device read, so starting a hard recovery aborts any database
        /// read still in progress.
        /// </summary>
        public void startThreadHardRecovery()
        {
            if (trdRead != null)
            {
                if (trdRead.IsAlive)
                {
                    trdRead.Abort();
                }
            }

            trdRead = new Thread(new ThreadStart(parseAllTracksFilesOnDevice));
            trdRead.IsBackground = true;
            trdRead.Start();
        }

        /// <summary>
        /// Hard recovery. It ignores the database and lists every file under
        /// &lt;drive&gt;:\iPod_Control\Music, including subfolders, reading tags from each one. Row
        /// ids are 1-based positions in that list. For phones the table is just emptied, and the
        /// run still ends with "Finished". totalTracks counts every file found, whatever its type.
        /// A folder or file that can't be read is reported, and the run ends there.
        /// </summary>
        public void parseAllTracksFilesOnDevice()
        {
            int i;
            string[] filesArray = null;
            TuneAidWin.displayDeviceInfosCallBack dDIDelegate = null;

            string driveRootDir = null;
            string music = null;

            // Clear the Datatable

            taData.Tables["DeviceTracks"].Clear();

            try
            {
                if (!isiPhoneOrTouch)
                {
                    // For driveLetter "E" this gives "E:\iPod_Control\Music"; on Windows the
                    // separator is already a backslash, so the Replace changes nothing.
                    driveRootDir = driveLetter + ":" + "\\iPod_Control\\Music".Replace('\\', Path.DirectorySeparatorChar);
                    // The whole file list, subfolders included, is collected first, so the
                    // progress maximum is known before any tags are read.
                    filesArray = Directory.GetFiles(driveRootDir, "*.*", SearchOption.AllDirectories);

                    setProgressBarMax(filesArray.Length);

                    for (i = 0; i < filesArray.Length; i++)
                    {
                        music = filesArray[i];
                        readID3TagsAndAddToDeviceTracks(music, i + 1);

                        setProgressBarNextStep();
                    }

                    totalTracks = filesArray.Length;
                }
            }
            catch (Exception eTmp)
            {
                // No player at the drive letter, or one unplugged during the read.
                errorOccured("Hard Recovery", "TuneAid couldn't read the music files of your iPod.", "Hard Recovery", eTmp.Message + " :: " + eTmp.StackTrace, false, false);
                return;
            }

            // Reached only when nothing threw; the catch returns first, so an error leaves the
            // previous status in place.
            setCopyingStatus("Finished");

            // displayDeviceInfos runs on the UI thread, and Invoke blocks this worker until it
            // returns.
            if (taWin.InvokeRequired)
            {
                dDIDelegate = new TuneAidWin.displayDeviceInfosCallBack(taWin.displayDeviceInfos);
                taWin.Invoke(dDIDelegate);
            }
            else
            {
                taWin.displayDeviceInfos();
            }
        }

        /// <summary>
        /// Folder mode always writes files to destinationFolder. iTunes mode skips that step when
        /// isCopyFilesToITunesMusicFolderChecked returns true, or when the "don't copy files to
        /// computer" setting is on and the source is a drive. Any other copyTracksType gives false.
        /// Example: iTunes mode, preferences byte not "B", setting off, so the result is true.
        /// </summary>
        public bool isCopyToDestFolderRequired()
        {

            if (copyTracksType == 1)
            {
                return true;
            }
            else if (copyTracksType == 0)
            {
                bool iTunesDontCopyFilesToComputerBoolean = (bool)taSettings.getSetting("iTunesDontCopyFilesToComputer");

                // || short-circuits left to right, so the preferences file is read first, and its
                // error paths can show a message box before the setting is checked.
                if (isCopyFilesToITunesMusicFolderChecked() || (iTunesDontCopyFilesToComputerBoolean && !isiPhoneOrTouch))
                {
                    return false;
                }
                else
                {
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Any live copy is aborted before the new thread starts. trdCopyAbort is cleared before
        /// Start so a stop request left over from an earlier run cannot end the new one at once;
        /// trdCopyAbortDeviceDisconnected is not touched here.
        /// </summary>
        public void startThreadCopyTracks()
        {
            if (trdCopy != null)
            {
                if (trdCopy.IsAlive)
                {
                    trdCopy.Abort();
                }
            }

            trdCopy = new Thread(new ThreadStart(copyTracks));
            // The flag is reset after the new Thread object exists but before it runs, so the copy
            // loop's first check sees false.
            trdCopyAbort = false;
            trdCopy.IsBackground = true;
            trdCopy.Start();
        }

        /// <summary>
        /// Frees the native database only when iTDB is set, then deletes its temp file and clears
        /// every table in taData. Failures are logged without a message box.
        /// </summary>
        public void closeiTunesDB()
        {
            unsafe
            {
                Exception e = null;
                string eTitle = null;
                string eMessage = null;

                try
                {
                    if (iTDB != null)
                    {
                        iPodDBWrapper.itdb_free(iTDB);
                        // The pointer is set to null right after itdb_free and before the file
                        // delete, so a failing delete cannot lead to a second free on a later
                        // call.
                        iTDB = null;

                        File.Delete(tmpiTunesDBFilePath);
                        taData.Clear();

                    }
                }
                catch (Exception eTmp)
                {
                    e = eTmp;

                    eTitle = "iPod Library";
                    eMessage = "TuneAid couln't close the iPod's Library.";
                    errorOccured(eTitle, eMessage, "Close iTunesDB", e.Message + " :: " + e.StackTrace, true, false);
                }
            }
        }

        /// <summary>
        /// Releases the native wrapper, sets the pointer to null, deletes the three temp database
        /// files and clears every table in taData. It runs only while iPDB is set, and errors are
        /// logged without a message box.
        /// </summary>
        public void closeiPodDB()
        {
            unsafe
            {
                Exception e = null;
                iPodDBWrapper* ipodDB = null;

                string eTitle = null;
                string eMessage = null;

                try
            	{
                    if (iPDB != null)
                    {
                        ipodDB = iPDB;
                        if (ipodDB != null)
                        {
                            // The second argument 1 is passed unchanged to the native release
                            // call.
                            iPodDBWrapper.deleteWrapper(ipodDB, 1);
                        }
                        iPDB = null;

                        File.Delete(tmpiPodDBLibraryFilePath);
                        File.Delete(tmpiPodDBDynamicFilePath);
                        File.Delete(tmpiPodDBLocationFilePath);
                        taData.Clear();
                    }
                }
                catch (Exception eTmp)
                {
                	e = eTmp;

                    eTitle = "iPod Library";
                    eMessage = "TuneAid couln't close the iPod's Library.";
                    errorOccured(eTitle, eMessage, "Close iPodDB", e.Message + " :: " + e.StackTrace, true, false);
                }
            }
        }

        /// <summary>
        /// Each UI wrapper in this class follows this pattern: from a worker thread, Control.Invoke
        /// runs the window method on the UI thread and blocks the caller until it returns; on the
        /// UI thread the method is called directly.
        /// </summary>
        public void setCopyingStatus(string copyingStatus)
        {
            object[] objArray = null;
            TuneAidWin.setCopyingStatusCallBack cStati = null;

            if (taWin.InvokeRequired)
            {
                cStati = new TuneAidWin.setCopyingStatusCallBack(taWin.setCopyingStatus);
                // Invoke takes the arguments as an object array in the delegate's parameter order.
                objArray = new object[1];
                objArray[0] = copyingStatus;
                taWin.Invoke(cStati, objArray);
            }
            else
            {
                taWin.setCopyingStatus(copyingStatus);
            }
        }

        /// <summary>
        /// Sets the progress bar maximum through the same Invoke pattern as setCopyingStatus;
        /// callers set it before each loop that calls setProgressBarNextStep.
        /// </summary>
        public void setProgressBarMax(int max)
        {
            object[] objArray = null;
            TuneAidWin.setProgressBarMaxCallBack cStati = null;

            if (taWin.InvokeRequired)
            {
                cStati = new TuneAidWin.setProgressBarMaxCallBack(taWin.setProgressBarMax);
                objArray = new object[1];
                objArray[0] = max;
                taWin.Invoke(cStati, objArray);
            }
            else
            {
                taWin.setProgressBarMax(max);
            }
        }

        /// <summary>
        /// Advances the progress bar by one step through the same Invoke pattern; the copy,
        /// recovery, snapshot and playlist loops call it once per item.
        /// </summary>
        public void setProgressBarNextStep()
        {
            TuneAidWin.setProgressBarNextStepCallBack tauiCallback = null;

            if (taWin.InvokeRequired)
            {
                tauiCallback = new TuneAidWin.setProgressBarNextStepCallBack(taWin.setProgressBarNextStep);
                taWin.Invoke(tauiCallback);
            }
            else
            {
                taWin.setProgressBarNextStep();
            }

        }

        /// <summary>
        /// Shows or hides the file-transfer bezel on the UI thread; abortCopyThread uses false to
        /// hide it.
        /// </summary>
        public void fileTransferBezel(bool show)
        {
            object[] objArray = null;
            TuneAidWin.fileTransferBezelCallBack tauiCallback = null;

            if (taWin.InvokeRequired)
            {
                tauiCallback = new TuneAidWin.fileTransferBezelCallBack(taWin.fileTransferBezel);
                objArray = new object[1];
                objArray[0] = show;
                taWin.Invoke(tauiCallback, objArray);
            }
            else
            {
                taWin.fileTransferBezel(show);
            }
        }

        /// <summary>
        /// Passes a step value to the bezel on the UI thread through the same Invoke pattern.
        /// </summary>
        public void setfileTransferBezelStep(int step)
        {
            object[] objArray = null;
            TuneAidWin.setfileTransferBezelStepCallBack tauiCallback = null;

            if (taWin.InvokeRequired)
            {
                tauiCallback = new TuneAidWin.setfileTransferBezelStepCallBack(taWin.setfileTransferBezelStep);
                objArray = new object[1];
                objArray[0] = step;
                taWin.Invoke(tauiCallback, objArray);
            }
            else
            {
                taWin.setfileTransferBezelStep(step);
            }
        }

        /// <summary>
        /// Disposes the previous dialog form first. Dialog type 0 (no device) returns Ignore
        /// without showing anything once the user has suppressed it. Otherwise the result comes
        /// from showDialogMsg. copyTracks reads type 4 results as Ignore to skip, Retry to rename
        /// and Cancel to stop.
        /// </summary>
        public DialogResult openDialogWin(int type, string[] messages)
        {
            object[] objArray = null;
            TuneAidWin.showDialogMsgCallBack cDial = null;

            if (taDialog != null)
            {
                IDisposable disposable = taDialog as System.IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }

            // The suppression applies only to type 0, so the file-exists dialog still appears.
            if (dontShowAgainNoDeviceDetected && type == 0)
            {
                return DialogResult.Ignore;
            }
            else if (taWin.InvokeRequired)
            {
                cDial = new TuneAidWin.showDialogMsgCallBack(taWin.showDialogMsg);
                objArray = new Object[2];
                objArray[0] = type;
                objArray[1] = messages;

                // Invoke returns the delegate's result boxed as object, so it is cast back to
                // DialogResult.
                return (DialogResult)taWin.Invoke(cDial, objArray);
            }
            else
            {
                return taWin.showDialogMsg(type, messages);
            }
        }

        /// <summary>
        /// Message box entry point that works from any thread; errorOccured, checkDiskSpace and
        /// copyTracks call it from worker threads, which then wait for the user's answer.
        /// </summary>
        public DialogResult openMsgBox(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            object[] objArray = null;
            TuneAidWin.showMsgBoxCallBack cMsg = null;

            if (taWin.InvokeRequired)
            {
                cMsg = new TuneAidWin.showMsgBoxCallBack(taWin.showMsgBox);
                objArray = new Object[4];
                objArray[0] = message;
                objArray[1] = title;
                objArray[2] = buttons;
                objArray[3] = icon;

                return (DialogResult)taWin.Invoke(cMsg, objArray);
            }
            else
            {
                return taWin.showMsgBox(message, title, buttons, icon);
            }
        }

        /// <summary>
        /// Shows one copy-status window, created on first use and only brought to the front
        /// afterwards.
        /// </summary>
        public void openInfoWin()
        {
            if (taInfo == null)
            {
                taInfo = new TuneAidCopyStatus(this);
                taInfo.Show();
            }
            else
            {
                taInfo.Focus();
            }
        }

        /// <summary>
        /// Shows one user-log window, created on first use and only focused afterwards.
        /// </summary>
        public void openLogWin()
        {
            if (taLog == null)
            {
                taLog = new TuneAidUserLog(this);
                taLog.Show();
            }
            else
            {
                taLog.Focus();
            }
        }

        /// <summary>
        /// Shows the update dialog modally with taWin as its owner, which blocks the caller until
        /// the dialog closes, then disposes it.
        /// </summary>
        public void openCheckForUpdateWin(int messageID, string message, string downloadURL)
        {
            taCheckForUpdate = new TuneAidCheckForUpdate(this, messageID, message, downloadURL);
            taCheckForUpdate.ShowDialog(taWin);

            IDisposable disposable = taCheckForUpdate as System.IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// The email is lower-cased and the key upper-cased; dashes are removed from the key for
        /// the check only. On success both are stored through setSetting and the status text is
        /// cleared; otherwise "Running on trial mode" is shown. Example: the key "ab-cd" is checked
        /// as "ABCD" and stored as "AB-CD". taWin must already exist.
        /// </summary>
        public bool checkActivation(string email, string key)
        {
            unsafe
            {
                email = email.ToLower();
                key = key.ToUpper();

                sbyte* ActivationEmail = convertStringToDefaultChars(email);
                // The check sees the key without dashes, while the stored key keeps them, so later
                // checks of a stored key strip them again.
                sbyte* ActivationKey = convertStringToDefaultChars(key.Replace("-", ""));

                taActivated = TuneAidSecurity.CheckActivation(ActivationEmail, ActivationKey);

                if (taActivated)
                {
                    taSettings.setSetting("activationEmail", email);
                    // setSetting receives the normalized forms, so the next startup checks the
                    // same email and key.
                    taSettings.setSetting("activationKey", key);
                    taWin.setTuneAidStatus("");
                }
                else
                {
                    taWin.setTuneAidStatus("Running on trial mode");
                }

                return taActivated;
            }
        }

        /// <summary>
        /// Only the presence of the QuickTime registry key counts; any exception while opening it
        /// also gives false.
        /// </summary>
        private bool isQuickTimeAvailable() {
            Microsoft.Win32.RegistryKey rk = null;

            try
            {
                rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Apple Computer, Inc.\QuickTime");

                if (rk != null) {
                    return true;
                } else {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens a TCP connection to a fixed host on port 80 and closes it straight away. The
        /// constructor blocks until the connection succeeds or fails, and any failure, such as a
        /// DNS error, refusal or timeout, returns false. The using block disposes the client even
        /// on the early return.
        /// </summary>
        public bool internetConnexionExists()
        {

            TcpClient tcpClient = null;

            try
            {
                using (tcpClient = new TcpClient("www.vendor.example", 80))
                {
                    tcpClient.Close();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Central error path, callable from any thread. It writes the local log. It sends the log
        /// only when sendLog is set and the user allows debugging reports. It shows a box unless
        /// hideMsg is set. Null device fields appear as empty text because string concatenation
        /// turns null into "". At startup the log, the settings or the window may not exist yet.
        /// </summary>
        public void errorOccured(string title, string message, string errorContext, string errorDescription, bool hideMsg, bool sendLog)
        {
            string errorDetails = null;
            // The version sent with error reports comes from this local value and is formatted
            // with the current culture.
            double appVersion = 3.3;

            errorDetails = "OS:" + Environment.OSVersion.ToString() + "\r\n" + "Version:" + Environment.Version.ToString() + "\r\n" + "CurrentDirectory:" + Environment.CurrentDirectory + "\r\n" + "SystemDirectory:" + Environment.SystemDirectory + "\r\n" + "CPUs:" + Environment.ProcessorCount.ToString() + "\r\n" + "Device:" + detectedDevice + "\r\n" + "DeviceMediaPath:" + deviceMediaPath + "\r\n" + "DeviceDriveLetter:" + driveLetter + "\r\n" + "iTunesInstalled:" + isiTunesInstalled.ToString() + "\r\n" + "CopyType:" + copyTracksType.ToString();

            taErrorLog?.writeLog(title, message, errorContext + " : " + errorDescription, errorDetails);

            if (sendLog && taSettings != null)
            {
                if (Convert.ToBoolean(taSettings.getSetting("sendDebuggingInfosToPrivaZa")))
                {
                    // taErrorLog has no null check here; the constructor creates it before
                    // taSettings, so whenever taSettings exists the log exists too.
                    taErrorLog.sendLog("TuneAid", appVersion.ToString(), taSettings.getSetting("activationEmail").ToString());
                }
            }
            
            // Without a window, a plain MessageBox appears on the calling thread; otherwise
            // openMsgBox marshals to the UI thread, so a copy or read thread waits here until the
            // user closes the box.
            if (!hideMsg)
            {
                if (taWin == null)
                    MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    openMsgBox(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Takes a snapshot of the whole iTunes library into iTunesTracks (database id, the two
        /// persistent ID halves, name and duration). copyTracks calls this only when
        /// iTunesCheckForDuplicates is on. A stop request returns early and leaves the table partly
        /// filled.
        /// </summary>
        private void getTracksFromiTunes()
        {
            iTunesLib.IITTrack iTunesTrack = null;
            DataRow dbITunesTrack = null;
            int i;
            iTunesLib.IITTrackCollection iTunesTrackList = null;

            try
            {
                // Clear the Datatable

                taData.Tables["iTunesTracks"].Clear();

                iTunesTrackList = taiTunes.LibraryPlaylist.Tracks;

                setCopyingStatus("Preparing copy...");
                setProgressBarMax(iTunesTrackList.Count);

                for (i = 0; i < iTunesTrackList.Count; i++)
                {
                    // The stop flag is checked before each track, so a large library can be
                    // interrupted between items.
                    if (trdCopyAbort)
                    {
                        return;
                    }

                    // The COM track collection is 1-based, so loop index i fetches item i + 1.
                    iTunesTrack = iTunesTrackList.get_Item(i + 1);

                    
                    Object objTmp = iTunesTrack;
                    int tmpLowID;
                    int tmpHighID;
                    // The 64-bit persistent ID arrives as two ints; storing both lets other code
                    // find the same track later with get_ItemByPersistentID.
                    taiTunes.GetITObjectPersistentIDs(ref objTmp, out tmpHighID, out tmpLowID);
                    

                    dbITunesTrack = taData.Tables["iTunesTracks"].NewRow();
                    dbITunesTrack["id"] = iTunesTrack.TrackDatabaseID;

                    dbITunesTrack["iTunesHighID"] = tmpHighID;
                    dbITunesTrack["iTunesLowID"] = tmpLowID;

                    dbITunesTrack["name"] = iTunesTrack.Name;
                    dbITunesTrack["duration"] = iTunesTrack.Duration;

                    taData.Tables["iTunesTracks"].Rows.Add(dbITunesTrack);

                    setProgressBarNextStep();
                }

            }
            catch (Exception eCITTrackColl)
            {
                string eTitle = null;
                string eMessage = null;
                string errStr = eCITTrackColl.Message;

                // On the COM "server busy" error the run is stopped: copyTracks sees trdCopyAbort
                // right after this returns, shows "Stopping...", and abortCopyThread(false)
                // replaces the "Aborted" set here with "Stopped".
                if (errStr.IndexOf("RPC_E_SERVERCALL_RETRYLATER") > -1)
                {
                    eTitle = "iTunes is busy";
                    eMessage = "It seems that iTunes is busy loading or performing another task. Please make sure all it's secondary windows are closed.";
                    errorOccured(eTitle, eMessage, "Get all tracks from iTunes", eCITTrackColl.Message + " :: " + eCITTrackColl.StackTrace, false, false);

                    trdCopyAbort = true;
                    setCopyingStatus("Aborted");

                    return;
                }

                // Any other error is logged and sent without a message box, and the copy goes on
                // with whatever part of the table was filled.
                eTitle = "iTunes is busy";
                eMessage = "It seems that iTunes is busy loading or performing another task. Please make sure all it's secondary windows are closed.";
                errorOccured(eTitle, eMessage, "Get all tracks from iTunes", eCITTrackColl.Message + " :: " + eCITTrackColl.StackTrace, true, true);
            }
        }

        /// <summary>
        /// Sets one named property on an iTunes track, with up to 10 attempts. "Server busy" shows
        /// a box, stops the run through abortCopyThread(true) and returns false. An error whose
        /// text contains 0xA0040203 waits 200 ms and retries. Any other error is logged and still
        /// returns true, as does an unknown name or running out of retries. value must box the
        /// exact type of its cast: a boxed long passed for "Rating" throws InvalidCastException,
        /// which takes the other-error branch.
        /// </summary>
        private bool setiTunesTrackField(iTunesLib.IITTrack iTunesTrack, Object value, string name)
        {
            Exception e;
            string errMessage = null;
            string eTitle = null;
            string eMessage = null;
            int retry = 0;

            while (retry < 10) {

                try
                {
                    // The counter goes up at the start of each attempt, so retries that throw
                    // still count toward the 10.
                    retry++;

                    if (name.Equals("Name")) {
                        iTunesTrack.Name = (string)value;
                    } else if (name.Equals("Artist")) {
                        iTunesTrack.Artist = (string)value;
                    } else if (name.Equals("Album")) {
                        iTunesTrack.Album = (string)value;
                    } else if (name.Equals("Genre")) {
                        iTunesTrack.Genre = (string)value;
                    } else if (name.Equals("Rating")) {
                        iTunesTrack.Rating = (int)value;
                    } else if (name.Equals("PlayedCount")) {
                        iTunesTrack.PlayedCount = (int)value;
                    } else if (name.Equals("PlayedDate")) {
                        iTunesTrack.PlayedDate = (DateTime)value;
                    } else if (name.Equals("Start")) {
                        iTunesTrack.Start = (int)value;
                    } else if (name.Equals("Finish")) {
                        iTunesTrack.Finish = (int)value;
                    }

                    return true;
                }
                catch (Exception eRT)
                {
                    e = eRT;
                    errMessage = e.Message;

                    if (errMessage.IndexOf("RPC_E_SERVERCALL_RETRYLATER") > -1)
                    {
                        eTitle = "iTunes is busy";
                        eMessage = "It seems that iTunes is busy loading or performing another task. Please make sure all it's secondary windows are closed.";
                        errorOccured(eTitle, eMessage, "Import fields in iTunes", e.Message + " :: " + e.StackTrace, false, false);

                        abortCopyThread(true);
                        return false;
                    }
                    else if (errMessage.IndexOf("0xA0040203") > -1)
                    {
                        Thread.Sleep(200);
                        continue;
                    }
                    else
                    {
                        eTitle = "Copy to iTunes";
                        eMessage = errMessage;
                        errorOccured(eTitle, eMessage, "Set Track field \"" + name + "\" with value " + value.ToString(), e.Message + " :: " + e.StackTrace, true, true);

                        return true;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Copies device playlists into iTunes for tracks imported in this run, and runs only when
        /// iTunesPlaylistImport is on. It uses iPDB's iterator when iPDB is set and otherwise
        /// iTDB's linked list, skipping the first playlist. A playlist is handled only when one of
        /// its tracks has a CopiedTracks row; its copied tracks are then added to a same-named
        /// iTunes playlist, creating one as needed. It returns false only when iTunes reports it is
        /// busy.
        /// </summary>
        private bool addTracksToPlaylists()
        {
            unsafe
            {
                string playlistName = null;
                _GList* gList;
                _GList* member;
                iPodTrack* track;
                _Itdb_Track* itdbTrack;
                iTunesLib.IITUserPlaylist iTunesPlaylist = null;
                int iPodTrackCount;
                int i;
                iPodPlaylist* curreIPDBPlaylist;
                iTunesLib.IITTrack iTunesTrack;
                iTunesLib.IITTrack iTunesTrack2;
                
                DataRow drTrack = null;
                DataRow[] drCopiedTracks = null;
                _Itdb_Playlist* list;

                Exception e = null;
                string errMessage = null;
                string eTitle = null;
                string eMessage = null;
                int retry = 0;
                bool foundInCopiedTracks;

                if ((bool)taSettings.getSetting("iTunesPlaylistImport"))
                {
                    // Convert.ToInt16 accepts any boxed numeric type; the value selects between
                    // reusing a same-named playlist (0) and creating a suffixed one (1).
                    int sIPM = Convert.ToInt16(taSettings.getSetting("iTunesPlaylistImportMode"));

                    setCopyingStatus("Importing playlists...");

                if (iPDB != null)
                {
                    // One progress step per playlist, including the skipped first one.
                    i = iPodDBWrapper.itdb_mhsd_playlists_count(iPDB);
                    setProgressBarMax(i);

                    iPodTrackCount = 0;

                    // The next call takes only iPDB, so the iteration position is held by the
                    // native object rather than in this loop.
                    for (curreIPDBPlaylist = iPodDBWrapper.itdb_mhsd_playlists_first(iPDB);
                         curreIPDBPlaylist != null;
                         curreIPDBPlaylist = iPodDBWrapper.itdb_mhsd_playlists_next(iPDB))
                    {
                        // Each playlist gets up to 10 attempts. A clean pass breaks out after one
                        // step, and the catch decides whether to retry the same playlist or move
                        // on.
                        retry = 0;
                        while (retry < 10)
                        {
                            retry++;

                            try
                            {
                                // Skip the first playlist

                                if (iPodTrackCount > 0)
                                {
                                    // First pass: check whether any member was imported in this
                                    // run. Select uses a filter such as "id = 1234" and stops at
                                    // the first hit.
                                    foundInCopiedTracks = false;
                                    for (track = iPodDBWrapper.itdb_mhsd_tracks_first_with_playlist_id(iPDB, curreIPDBPlaylist->playlist_id); track != null; track = iPodDBWrapper.itdb_mhsd_tracks_next_with_playlist_id(iPDB))
                                    {
                                        long track_id = track->track_id;
                                        drCopiedTracks = taData.Tables["CopiedTracks"].Select("id = " + track_id);
                                        if (drCopiedTracks.Length > 0)
                                        {
                                            foundInCopiedTracks = true;
                                            break;
                                        }
                                    }

                                    if (foundInCopiedTracks)
                                    {
                                        playlistName = convertUTF8CharsToString(curreIPDBPlaylist->name);

                                        // get_ItemByName returns null when the library has no
                                        // playlist with that name, so the first import creates it,
                                        // and later runs in mode 0 add to that same playlist.
                                        iTunesPlaylist = (iTunesLib.IITUserPlaylist)taiTunes.LibrarySource.Playlists.get_ItemByName(playlistName);

                                        if (iTunesPlaylist == null)
                                        {
                                            iTunesPlaylist = (iTunesLib.IITUserPlaylist)taiTunes.CreatePlaylist(playlistName);
                                        }
                                        else if (sIPM == 1)
                                        {
                                            iTunesPlaylist = (iTunesLib.IITUserPlaylist)taiTunes.CreatePlaylist(playlistName + " TuneAid");
                                        }

                                        for (track = iPodDBWrapper.itdb_mhsd_tracks_first_with_playlist_id(iPDB, curreIPDBPlaylist->playlist_id); track != null; track = iPodDBWrapper.itdb_mhsd_tracks_next_with_playlist_id(iPDB))
                                        {
                                            long track_id = track->track_id;
                                            drCopiedTracks = taData.Tables["CopiedTracks"].Select("id = " + track_id);

                                            if (drCopiedTracks.Length > 0)
                                            {
                                                drTrack = drCopiedTracks[0];

                                                // Rows without both ID halves are skipped, since the
                                                // track cannot be found in iTunes without them.
                                                if (drTrack["iTunesHighID"] != System.DBNull.Value && drTrack["iTunesLowID"] != System.DBNull.Value)
                                                {
                                                    // The columns may hold the values widened to long;
                                                    // (int) keeps the low 32 bits, and because they were
                                                    // stored from ints the original IDs come back
                                                    // exactly.
                                                    int itunesHighID = (int)Convert.ToInt64(drTrack["iTunesHighID"]);
                                                    int itunesLowID = (int)Convert.ToInt64(drTrack["iTunesLowID"]);

                                                    iTunesTrack = taiTunes.LibraryPlaylist.Tracks.get_ItemByPersistentID(itunesHighID, itunesLowID);

                                                    // A track is skipped only when the playlist already
                                                    // has a same-name track with the same Duration; a
                                                    // same-name track of another length is still added.
                                                    iTunesTrack2 = iTunesPlaylist.Tracks.get_ItemByName(iTunesTrack.Name);
                                                    if (iTunesTrack2 != null)
                                                    {
                                                        if (iTunesTrack2.Duration != iTunesTrack.Duration)
                                                        {
                                                            Object objTmp = iTunesTrack;
                                                            iTunesPlaylist.AddTrack(ref objTmp);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Object objTmp = iTunesTrack;
                                                        iTunesPlaylist.AddTrack(ref objTmp);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // Progress and the processed count move forward for every finished
                                // playlist, including the skipped first one and playlists with no
                                // copied tracks.
                                setProgressBarNextStep();
                                iPodTrackCount++;
                                break;
                            }
                            catch (Exception eARTP)
                            {
                                e = eARTP;
                                errMessage = e.Message;

                                // "Server busy" ends the import and the run; copyTracks then
                                // returns without setting "Finished", and abortCopyThread has
                                // already cleared CopiedTracks.
                                if (errMessage.IndexOf("RPC_E_SERVERCALL_RETRYLATER") > -1)
                                {
                                    eTitle = "iTunes is busy";
                                    eMessage = "It seems that iTunes is busy loading or performing another task. Please make sure all it's secondary windows are closed.";
                                    errorOccured(eTitle, eMessage, "Import playlists in iTunes", e.Message + " :: " + e.StackTrace, false, false);

                                    abortCopyThread(true);
                                    return false;
                                }
                                else if (errMessage.IndexOf("0xA0040203") > -1)
                                {
                                    Thread.Sleep(200);
                                    break;
                                }
                                else if (errMessage.IndexOf("HRESULT") > -1)
                                {
                                    Thread.Sleep(200);

                                    if (iPodTrackCount - 1 > 0)
                                    {
                                        iPDB->number_of_playlists = iPDB->number_of_playlists - 1; 
                                        iPodTrackCount = iPodTrackCount - 1;
                                    }
                                }
                                else if (errMessage.IndexOf(@"The playlist is not modifiable.") > -1)
                                {
                                    eTitle = "Copy to iTunes";
                                    eMessage = errMessage;
                                    errorOccured(eTitle, eMessage, "Add tracks to playlists", e.Message + " : " + playlistName.ToString() + " :: " + e.StackTrace, true, false);
                                    break;
                                }
                                else
                                {
                                    eTitle = "Copy to iTunes";
                                    eMessage = errMessage;
                                    errorOccured(eTitle, eMessage, "Add tracks to playlists", e.Message + " :: " + e.StackTrace, true, true);
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // This branch dereferences iTDB, so it relies on iTDB being set whenever iPDB
                    // is null.
                    i = (int)iPodDBWrapper.g_list_length(iTDB->playlists);
                    setProgressBarMax(i);

                    iPodTrackCount = 0;

                    // The playlists form a GList chain linked through next; each node's data
                    // points at an _Itdb_Playlist.
                    for (gList = iTDB->playlists;
                         gList != null;
                         gList = gList->next)
                    {
                        retry = 0;
                        while (retry < 10)
                        {
                            retry++;

                            try
                            {
                                // Skip the first playlist
                                if (iPodTrackCount > 0)
                                {
                                    list = (_Itdb_Playlist*)gList->data;

                                    foundInCopiedTracks = false;
                                    for (member = list->members;
                                            member != null;
                                            member = member->next)
                                    {
                                        // Each member node's data is one track, and its id is
                                        // matched against CopiedTracks.
                                        itdbTrack = (_Itdb_Track*)member->data;

                                        uint track_id = itdbTrack->id;
                                        drCopiedTracks = taData.Tables["CopiedTracks"].Select("id = " + track_id);
                                        if (drCopiedTracks.Length > 0)
                                        {
                                            foundInCopiedTracks = true;
                                            break;
                                        }
                                    }

                                    if (foundInCopiedTracks)
                                    {
                                        playlistName = convertUTF8CharsToString(list->name);

                                        iTunesPlaylist = (iTunesLib.IITUserPlaylist)taiTunes.LibrarySource.Playlists.get_ItemByName(playlistName);

                                        if (iTunesPlaylist == null)
                                        {
                                            iTunesPlaylist = (iTunesLib.IITUserPlaylist)taiTunes.CreatePlaylist(playlistName);
                                        }
                                        else if (sIPM == 1)
                                        {
                                            iTunesPlaylist = (iTunesLib.IITUserPlaylist)taiTunes.CreatePlaylist(playlistName + " TuneAid");
                                        }

                                        for (member = list->members;
                                                member != null;
                                                member = member->next)
                                        {
                                            itdbTrack = (_Itdb_Track*)member->data;

                                            uint track_id = itdbTrack->id;
                                            drCopiedTracks = taData.Tables["CopiedTracks"].Select("id = " + track_id);

                                            if (drCopiedTracks.Length > 0)
                                            {
                                                drTrack = drCopiedTracks[0];
                                                
                                                if (drTrack["iTunesHighID"] != System.DBNull.Value && drTrack["iTunesLowID"] != System.DBNull.Value)
                                                {
                                                    int itunesHighID = (int)Convert.ToInt64(drTrack["iTunesHighID"]);
                                                    int itunesLowID = (int)Convert.ToInt64(drTrack["iTunesLowID"]);

                                                    iTunesTrack = taiTunes.LibraryPlaylist.Tracks.get_ItemByPersistentID(itunesHighID, itunesLowID);

                                                    iTunesTrack2 = iTunesPlaylist.Tracks.get_ItemByName(iTunesTrack.Name);
                                                    if (iTunesTrack2 != null)
                                                    {
                                                        if (iTunesTrack2.Duration != iTunesTrack.Duration)
                                                        {
                                                            Object objTmp = iTunesTrack;
                                                            iTunesPlaylist.AddTrack(ref objTmp);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Object objTmp = iTunesTrack;
                                                        iTunesPlaylist.AddTrack(ref objTmp);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                setProgressBarNextStep();
                                iPodTrackCount++;
                                break;
                            }
                            catch (Exception eARTP)
                            {
                                e = eARTP;
                                errMessage = e.Message;

                                if (errMessage.IndexOf("RPC_E_SERVERCALL_RETRYLATER") > -1)
                                {
                                    eTitle = "iTunes is busy";
                                    eMessage = "It seems that iTunes is busy loading or performing another task. Please make sure all it's secondary windows are closed.";
                                    errorOccured(eTitle, eMessage, "Import playlists in iTunes", e.Message + " :: " + e.StackTrace, false, false);

                                    abortCopyThread(true);
                                    return false;
                                }
                                else if (errMessage.IndexOf("0xA0040203") > -1)
                                {
                                    Thread.Sleep(200);
                                    break;
                                }
                                else if (errMessage.IndexOf("HRESULT") > -1)
                                {
                                    Thread.Sleep(200);

                                    // Same guard as the iPDB branch, but only the local count
                                    // changes here, since there is no native playlist count to
                                    // adjust.
                                    if (iPodTrackCount - 1 > 0)
                                    {
                                        iPodTrackCount = iPodTrackCount - 1;
                                    }
                                }
                                else if (errMessage.IndexOf(@"The playlist is not modifiable.") > -1)
                                {
                                    eTitle = "Copy to iTunes";
                                    eMessage = errMessage;
                                    errorOccured(eTitle, eMessage, "Add tracks to playlists", e.Message + " : " + playlistName.ToString() + " :: " + e.StackTrace, true, false);
                                    break;
                                }
                                else
                                {
                                    eTitle = "Copy to iTunes";
                                    eMessage = errMessage;
                                    errorOccured(eTitle, eMessage, "Add tracks to playlists", e.Message + " :: " + e.StackTrace, true, true);
                                    break;
                                }
                            }
                        }
                    }
                }
                }

                // Also returns true when the import is switched off or when individual playlists
                // failed and were skipped.
                return true;
            }
        }

        /// <summary>
        /// Matches processes named exactly "iTunes", without ".exe"; any match means iTunes is
        /// running. If the process query throws, the error is logged and false is returned.
        /// </summary>
        private bool isITunesStarted()
        {
            Exception e;
            string eTitle = null;
            string eMessage = null;
            Process[] pis = null;

            try
            {
                pis = Process.GetProcessesByName("iTunes");
                return pis.Length > 0;
            }
            catch (Exception eITS)
            {
                e = eITS;

                eTitle = "Is iTunes running";
                eMessage = "TuneAid couln't check iTunes status.";
                errorOccured(eTitle, eMessage, "Is iTunes running", e.Message + " :: " + e.StackTrace, true, true);
            }

            return false;
        }

        /// <summary>
        /// Shared end of a stopped copy. It clears trdCopyAbort so the next run is not stopped at
        /// once, empties CopiedTracks and iTunesTracks, hides the bezel and sets the status, shows
        /// the disconnect message when flagged, then clears that flag. It does not end the thread,
        /// so callers return right after it.
        /// </summary>
        private void abortCopyThread(bool withError)
        {
            string eTitle = null;
            string eMessage = null;
            // The flag is reset first, so a stop request that arrives during cleanup applies to
            // the next run.
            trdCopyAbort = false;

            taData.Tables["CopiedTracks"].Clear();
            taData.Tables["iTunesTracks"].Clear();

            // Hide bezel
            fileTransferBezel(false);

            // Errors and disconnects read "Aborted", while a user stop or a declined disk check
            // reads "Stopped".
            if (withError || trdCopyAbortDeviceDisconnected)
            {
                setCopyingStatus("Aborted");
            }
            else
            {
                setCopyingStatus("Stopped");
            }
            
            if (trdCopyAbortDeviceDisconnected)
            {
                eTitle = "Copy aborted";
                eMessage = "Your device has been disconnected.";
                errorOccured(eTitle, eMessage, "Device disconnected during copy", "Device disconnected during copy.", false, false);
            }

            trdCopyAbortDeviceDisconnected = false;
        }


        /// <summary>
        /// Adds up the size column of the first tracksCount rows, taken from the table or from the
        /// grid selection, which is the same set and order the copy loop uses after the trial cap.
        /// If no drive named like "D:\" is found, free space stays 0 and any copy with a non-zero
        /// size counts as too large. Any exception is logged and returns true, so the copy goes on.
        /// </summary>
        private bool checkDiskSpace(string driveLetter, int tracksCount)
        {
            Exception e;
            string errMsg2 = null;
            string errStr = null;
            string eTitle = null;
            string eMessage = null;

            DriveInfo[] tmpDriveInfo = null;
            DriveInfo tmpDrive = null;
            DataRow dbTrack = null;

            DataGridViewRow ivr = null;
            string ivrTrackID = null;

            int i = 0;

            try
            {
                long tmpFreeDiskSpaceNeeded = 0;
                long tmpFreeDiskSpace = 0;

                tmpDriveInfo = DriveInfo.GetDrives();

                for (i = 0; i < tmpDriveInfo.Length; i++)
                {
                    tmpDrive = tmpDriveInfo[i];

                    // DriveInfo.Name has the form "D:\"; the comparison is case-sensitive, so
                    // callers pass an upper-case letter.
                    if (tmpDrive.Name.Equals(driveLetter + ":\\"))
                    {
                        tmpFreeDiskSpace = tmpDrive.AvailableFreeSpace;
                    }

                }

                // The loop relies on tracksCount not exceeding the rows available; a larger value
                // makes the index throw, which ends in the catch and returns true.
                for (i = 0; i < tracksCount; i++)
                {
                    if (tracksSelection == 0)
                    {
                        dbTrack = taData.Tables["DeviceTracks"].Rows[i];
                    }
                    else
                    {
                        // A selected row maps back to DeviceTracks through its trackID cell;
                        // Select(...)[0] throws when no row matches, which also goes to the catch.
                        ivr = taWin.tracksGrid.SelectedRows[i];
                        ivrTrackID = ivr.Cells["trackID"].Value.ToString();
                        dbTrack = taData.Tables["DeviceTracks"].Select("id = " + ivrTrackID)[0];
                    }

                    tmpFreeDiskSpaceNeeded = tmpFreeDiskSpaceNeeded + Convert.ToInt64(dbTrack["size"]);
                }

                // On a shortfall the user chooses: Yes copies anyway, and No makes copyTracks stop
                // with "Stopped".
                if (tmpFreeDiskSpaceNeeded > tmpFreeDiskSpace)
                {
                    Double spaceAvailable;
                    Double spaceNeeded;

                    // Integer division by 1048576 (2^20) keeps whole mebibytes before the value
                    // becomes a Double; for example, 5,767,168 bytes shows as 5 MB and the half is
                    // dropped.
                    spaceAvailable = tmpFreeDiskSpace / 1048576L;
                    spaceNeeded = tmpFreeDiskSpaceNeeded / 1048576L;

                    eTitle = "Disk Space Warning";
                    eMessage = "It seems you don't have enough free space on your destination drive \"" + driveLetter + "\" to copy all selected tracks, please free up some space.";

                    eMessage += "\r\n\r\nAvailable space : " + spaceAvailable + " MB";
                    eMessage += "\r\nRequired space : " + spaceNeeded + " MB";

                    eMessage += "\r\n\r\nWoud you like to proceed anyway ?";

                    // Logged with hideMsg set, so the user sees only the Yes/No box below.
                    errorOccured(eTitle, eMessage, "Disk Space Warning", "", true, false);

                    if (openMsgBox(eMessage, eTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (Exception eTmp)
            {
                e = eTmp;
                errMsg2 = e.StackTrace;
                errStr = e.StackTrace;

                eTitle = "Disk Space Warning";
                eMessage = "Sorry, TuneAid can't check available disk space.";
                errorOccured(eTitle, eMessage, "Check Disk Space", errMsg2 + " :: " + errStr, true, false);
            }

            return true;
        }

        /// <summary>
        /// Body of trdCopy. It checks the trial period, starts iTunes and creates its COM object,
        /// optionally takes a snapshot of iTunes tracks, reads the settings, decides the
        /// destination and checks disk space. Then one pass per track builds a target path, handles
        /// name clashes, pulls the file from the phone or drive, and either counts it (folder mode)
        /// or adds it to iTunes and records its IDs. Playlists are imported last. Stops go through
        /// abortCopyThread.
        /// </summary>
        private void copyTracks()
        {
            unsafe
            {
                string eTitle = null;
                string eMessage = null;

            Exception e = null;
            DataRow drTrack = null;
            string driver = null;
            string sourcePath = null;
            string errMsg2 = null;
            bool fileExported = false;
            bool isMemberOfDevice = false;
            int i;
            string trackName = null;
            string trackArtist = null;
            string trackAlbum = null;
            long trackDuration;

            string trackPath = null;
            string trackExt = null;

            bool folderArtistBoolean = false;
            bool folderAlbumBoolean = false;
            bool isCopyToITunesOrFolderWanted = false;
            bool isCopyAborted = false;
            bool isDuplicatedInITunes = false;

            bool iTunesDontCopyFilesToComputerBoolean = false;
            bool isTransferFromiPodDrive = false;
            bool isDirectFromDrive = false;

            iTunesLib.IITTrack iTunesTrack = null;
            DataRow drITunesTrack = null;

            string tmpStrD = null;
            DataRow drCopiedTrack = null;
            string dtmpStr;

            int retry = 0;

            System.IDisposable disposable = null;

            // Trial

            try
            {
                if (!taActivated)
                {
                    // 60*60*24*21 seconds is 21 days, so a trial that began at noon ends at noon
                    // 21 days later, and any copy after that only sets "Finished (Trial)". The
                    // (DateTime) unbox needs beginDate to hold a DateTime.
                    DateTime taBeginDate = (DateTime)taSettings.getSetting("beginDate");

                    DateTime tmpD = System.DateTime.Now;
                    if (System.DateTime.Compare(taBeginDate.AddSeconds((double)(60 * 60 * 24 * 21)), tmpD) < 0)
                    {
                        setCopyingStatus("Finished (Trial)");
                        return;
                    }
                }
            }
            catch (Exception eTrial)
            {
                eMessage = "Sorry, TuneAid can't check trial mode begin date.";
                errorOccured("Trial Mode Checking", eMessage, "Check trial mode", eTrial.Message, false, true);

                setCopyingStatus("Aborted");
                return;
            }

            // iTunes

            try
            {

                // In iTunes mode a missing process is started, and openMsgBox makes this thread
                // wait until the user confirms that iTunes has finished launching.
                if (copyTracksType == 0)
                {
                    if (!isITunesStarted())
                    {
                        setCopyingStatus("Starting iTunes...");
                        initiTunes();

                        if (isiTunesInstalled)
                        {
                            openMsgBox("Please click on OK when iTunes has finished launching.", "iTunes Loading", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            openMsgBox("It seems that iTunes is not installed. Please download and install iTunes.", "iTunes Installation", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            setCopyingStatus("Aborted");
                            return;
                        }
                    }
                }

                // (Re-)Init iTunes
                if (taiTunes != null)
                {
                    // A new COM object is created on each iTunes-mode run; in folder mode the old
                    // reference stays assigned and is not used.
                    disposable = taiTunes as System.IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
                // Creating the COM object throws when iTunes cannot be reached; the catch below
                // reports it and sets "Aborted".
                if (copyTracksType == 0)
                {
                    taiTunes = new iTunesLib.iTunesAppClass();
                }

            }
            catch (Exception eiTunesInit)
            {
                e = eiTunesInit;

                eTitle = "iTunes Loading";
                eMessage = "iTunes isn't responding. Please make sure it is installed, running and that all it's secondary windows are closed.";
                errorOccured(eTitle, eMessage, "iTunes Loading", eiTunesInit.Message, false, false);

                setCopyingStatus("Aborted");
                return;
            }

            // Copy all files...

            if (trdCopyAbort)
            {
                // A stop requested during startup ends the run here with "Stopped", or "Aborted"
                // after a disconnect.
                this.abortCopyThread(false);
            }
            else
            {

                if (copyTracksType == 0) 
                {
                    // The duplicate snapshot is taken only in iTunes mode and only when the
                    // setting is on.
                    iTunesCheckForDuplicates = (bool)taSettings.getSetting("iTunesCheckForDuplicates");
                    if (iTunesCheckForDuplicates)
                    {
                        getTracksFromiTunes();
                    }
                }

                // Catches a stop set during the snapshot, including the "server busy" case inside
                // getTracksFromiTunes.
                if (trdCopyAbort)
                {
                    setCopyingStatus("Stopping...");
                    this.abortCopyThread(false);
                }
                else
                {
                    if (copyTracksType == 0)
                    {
                        setCopyingStatus("Copying to iTunes...");
                    } else {
                        setCopyingStatus("Copying to Folder...");
                    }

                    // Cleared so that the playlist import at the end sees only tracks imported in
                    // this run.
                    taData.Tables["CopiedTracks"].Clear();
                    int tmpCount = 0;

                    // The counters start from zero on each run and feed the status windows.
                    tracksToCopy = 0;
                    tracksCopyCount = 0;
                    tracksDuplicatesCount = 0;
                    tracksCopyErrors = 0;

                    importRating = (bool)taSettings.getSetting("iTunesImportRating");
                    importPlaycount = (bool)taSettings.getSetting("iTunesImportPlaycount");
                    importSkipcount = (bool)taSettings.getSetting("iTunesImportSkipcount");
                    importStartTime = (bool)taSettings.getSetting("iTunesImportStartTime");
                    importStopTime = (bool)taSettings.getSetting("iTunesImportStopTime");
                    importDateLastPlayded = (bool)taSettings.getSetting("iTunesImportDateLastPlayed");
                    importLastSkipped = (bool)taSettings.getSetting("iTunesImportLastSkipped");

                    folderArtistBoolean = (bool)taSettings.getSetting("folderArtist");
                    folderAlbumBoolean = (bool)taSettings.getSetting("folderAlbum");
                    iTunesDontCopyFilesToComputerBoolean = (bool)taSettings.getSetting("iTunesDontCopyFilesToComputer");

                    // folderDuplicateHandling is an Int16 column, so the value unboxes as short
                    // and widens to int here.
                    fileAlreadyExistsAction = (short)taSettings.getSetting("folderDuplicateHandling");

                    // Check if we need to copy files to a Destination Folder

                    isCopyToITunesOrFolderWanted = isCopyToDestFolderRequired();

                    // isTransferFromiPodDrive is true whenever the source is not a phone.
                    // isCopyToITunesOrFolderWanted, computed just above, decides whether files are
                    // written to destinationFolder.
                    isTransferFromiPodDrive = !isiPhoneOrTouch;
                    // A phone source with no destination folder: each file is staged in tmpFolder,
                    // added to iTunes from there, and the staged copy is deleted afterwards.
                    isMemberOfDevice = isiPhoneOrTouch && !isCopyToITunesOrFolderWanted;

                    // A drive source with the "don't copy files to computer" setting on; such runs
                    // skip the disk-space check.
                    isDirectFromDrive = isTransferFromiPodDrive && iTunesDontCopyFilesToComputerBoolean;

                    if (tracksSelection == 0)
                    {
                        tmpCount = taData.Tables["DeviceTracks"].Rows.Count;
                    }
                    else
                    {
                        tmpCount = taWin.tracksGrid.SelectedRows.Count;
                    }

                    // tracksToCopy keeps the full count while tmpCount is capped; the final status
                    // compares tracksToCopy with 25.
                    tracksToCopy = tmpCount;

                    if (!taActivated)
                    {
                        // An unactivated copy handles at most 25 tracks. For example, 40 selected
                        // gives 25 copied and the status "Finished (Trial)".
                        if (tracksToCopy > 25)
                        {
                            tmpCount = 25;
                        }
                    }

                    if (!isDirectFromDrive) // if the files are not used directly from the iPod drive
                    {
                        if (!recoveryMode)
                        {
                            if (isCopyToITunesOrFolderWanted)
                            {
                                // The drive letter comes from the first character of the
                                // destination, so "d:\Music" gives "D"; staging in tmpFolder is
                                // checked against drive C.
                                driver = destinationFolder.Substring(0, 1).ToUpper();
                            }
                            else
                            {
                                driver = "C";
                            }

                            // A declined space warning ends the run with "Stopped" before any file
                            // is copied.
                            if (!checkDiskSpace(driver, tmpCount))
                            {
                                this.abortCopyThread(false);
                                return;
                            }
                        }
                    }

                    setProgressBarMax(tmpCount);

                    for (i = 0; i < tmpCount; i++)
                    {

                        // BEGIN trdCopy Abort by User Action

                        if (trdCopyAbort)
                        {
                            setCopyingStatus("Stopping...");

                            // In iTunes mode, tracks already imported still get their playlists
                            // after a 2-second pause, unless the device was disconnected.
                            if (copyTracksType == 0)
                            {
                                if (!trdCopyAbortDeviceDisconnected)
                                {
                                    Thread.Sleep(2000);
                                    addTracksToPlaylists();
                                }
                            }

                            this.abortCopyThread(false);
                            
                            return;
                        }

                        // END trdCopy Abort by User Action

                        // BEGIN prepare the Track infos : name, artist, album, path

                        if (tracksSelection == 0)
                        {
                            // Rows are taken in table order, or by the trackID cell of the i-th
                            // selected grid row; the grid is read directly from this worker
                            // thread.
                            drTrack = taData.Tables["DeviceTracks"].Rows[i];
                        }
                        else
                        {
                            DataGridViewRow ivr = taWin.tracksGrid.SelectedRows[i];
                            string ivrTrackID = ivr.Cells["trackID"].Value.ToString();
                            drTrack = taData.Tables["DeviceTracks"].Select("id = " + ivrTrackID)[0];
                        }

                        // driver is reset for each track. It ends up holding the file given to
                        // iTunes: the drive path when the file is used straight from the player,
                        // otherwise the written dtmpStr.
                        driver = "";
                        dtmpStr = "";

                        trackName = drTrack["name"].ToString();
                        trackArtist = drTrack["artist"].ToString();
                        trackAlbum = drTrack["album"].ToString();
                        trackDuration = Convert.ToInt64(drTrack["length"]);
                        // Stored paths use ":" as separator, so ":Music:F01:abc.mp3" becomes
                        // "/Music/F01/abc.mp3". The extension is the last four characters with the
                        // dot, for example ".mp3", and a path shorter than four characters makes
                        // Substring throw.
                        trackPath = drTrack["path"].ToString().Replace(":", "/");
                        trackExt = trackPath.Substring(trackPath.Length - 4, 4);

                        // return values
                        fileExported = false;
                        isDuplicatedInITunes = false;
                        isCopyAborted = false;

                        // iTunes : check if the track already exists

                        if ((copyTracksType == 0) && (!recoveryMode))
                        {
                            // The duplicate check runs only in iTunes mode outside recovery; in
                            // other cases every track is treated as new.
                            isDuplicatedInITunes = checkIfTrackExistIniTunes(Convert.ToInt64(drTrack["id"]), trackName, trackDuration);
                        }

                        // if not duplicated in iTunes or if not checking at all or if in recovery mode
                        if (!isDuplicatedInITunes)
                        {

                            // Titles longer than 40 characters keep their first 39: a 45-character
                            // title keeps 39, while exactly 40 stays whole.
                            if (trackName.Length > 40)
                            {
                                tmpStrD = trackName.Substring(0, 39);
                            }
                            else
                            {
                                tmpStrD = trackName;
                            }

                            // Reserved characters are replaced and dots become "_", so a title
                            // cannot add an extension of its own; an invalid result comes back as
                            // "".
                            tmpStrD = formatStringForFileSystem(tmpStrD);

                            // A title that cleans up to nothing gets a random name taken from
                            // Path.GetRandomFileName.
                            if (tmpStrD.Equals(""))
                            {
                                tmpStrD = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
                            }


                            // Builds destinationFolder\artist\album\title without an extension;
                            // the extension is added after the name-clash handling.
                            if (isCopyToITunesOrFolderWanted)
                            {
                                dtmpStr = destinationFolder;

                                string dirArtist = null;
                                string dirAlbum = null;

                                if (trackArtist.Length > 40)
                                {
                                    dirArtist = formatStringForFileSystem(trackArtist.Substring(0, 39));
                                }
                                else
                                {
                                    dirArtist = formatStringForFileSystem(trackArtist);
                                }

                                if (trackAlbum.Length > 40)
                                {
                                    dirAlbum = formatStringForFileSystem(trackAlbum.Substring(0, 39));
                                }
                                else
                                {
                                    dirAlbum = formatStringForFileSystem(trackAlbum);
                                }

                                // An empty cleaned name and a switched-off option both lead to
                                // "Unknown Artist", so with folderArtist off every track still
                                // lands under that folder.
                                if (folderArtistBoolean && !dirArtist.Equals(""))
                                {
                                    dtmpStr += "\\" + dirArtist;

                                    if (!Directory.Exists(dtmpStr))
                                    {
                                        Directory.CreateDirectory(dtmpStr);
                                    }
                                }
                                else
                                {
                                    dtmpStr += "\\" + "Unknown Artist";

                                    if (!Directory.Exists(dtmpStr))
                                    {
                                        Directory.CreateDirectory(dtmpStr);
                                    }
                                }

                                // Same rule for the album level: folderAlbum off or an empty
                                // cleaned album gives "Unknown Album".
                                if (folderAlbumBoolean && !dirAlbum.Equals(""))
                                {
                                    dtmpStr += "\\" + dirAlbum;

                                    if (!Directory.Exists(dtmpStr))
                                    {
                                        Directory.CreateDirectory(dtmpStr);
                                    }
                                }
                                else
                                {
                                    dtmpStr += "\\" + "Unknown Album";

                                    if (!Directory.Exists(dtmpStr))
                                    {
                                        Directory.CreateDirectory(dtmpStr);
                                    }
                                }

                                dtmpStr += "\\" + tmpStrD;

                            }
                            else if (isMemberOfDevice)
                            {
                                // The staged file name is the cleaned title plus extension;
                                // cleaning an already cleaned name again leaves it unchanged.
                                dtmpStr = tmpFolder;
                                dtmpStr += "\\" + formatStringForFileSystem(tmpStrD) + trackExt;
                            }
                            else if (isTransferFromiPodDrive)
                            {
                                // The file is used in place on the player, for example "E" + ":" +
                                // "\Music\F01\abc.mp3".
                                driver = driveLetter + ":" + trackPath.Replace('/', Path.DirectorySeparatorChar);
                            }

                            if (isCopyToITunesOrFolderWanted)
                            {
                                bool tokenFileAlreadyExistsSkip = false;

                                // The clash check uses the full name with its extension, while
                                // dtmpStr itself still lacks it.
                                bool fileAlreadyExists = File.Exists(dtmpStr + trackExt);
                                if (fileAlreadyExists)
                                {
                                    // Action 0 asks for each clash: Ignore skips, Retry renames
                                    // and Cancel stops. Any other result keeps the name, and
                                    // File.Copy later overwrites the file.
                                    if (fileAlreadyExistsAction == 0)
                                    {
                                        string[] fileExistMsg = new string[] { dtmpStr + trackExt };
                                        DialogResult tmpResult = openDialogWin(4, fileExistMsg);

                                        if (tmpResult == DialogResult.Ignore)
                                        {
                                            tokenFileAlreadyExistsSkip = true;
                                        }
                                        else if (tmpResult == DialogResult.Retry)
                                        {
                                            // Renaming picks the first free " N" suffix from 1:
                                            // with "Song.mp3" and "Song 1.mp3" present, the result
                                            // is "Song 2.mp3".
                                            int tmpInc = 1;

                                            while (File.Exists(dtmpStr + " " + tmpInc + trackExt))
                                            {
                                                tmpInc++;
                                            }

                                            dtmpStr += " " + tmpInc;
                                        }
                                        else if (tmpResult == DialogResult.Cancel)
                                        {
                                            // Update status
                                            setCopyingStatus("Stopping...");

                                            // Cancel ends the run the same way as a user stop,
                                            // importing playlists first in iTunes mode unless the
                                            // device was disconnected.
                                            if (copyTracksType == 0)
                                            {
                                                Thread.Sleep(2000);

                                                if (!trdCopyAbortDeviceDisconnected)
                                                {
                                                    addTracksToPlaylists();
                                                }
                                            }

                                            this.abortCopyThread(false);
                                            return;
                                        }
                                    }
                                    else if (fileAlreadyExistsAction == 3)
                                    {
                                        int tmpInc = 1;

                                        while (File.Exists(dtmpStr + " " + tmpInc + trackExt))
                                        {
                                            tmpInc++;
                                        }

                                        dtmpStr += " " + tmpInc;
                                    }
                                }

                                // The extension is added only after any numeric suffix, so the
                                // suffix sits before ".mp3".
                                dtmpStr += trackExt;

                                // Skip (action 2 or Ignore) marks the track only when the file
                                // really existed; it is then counted as a duplicate and not
                                // copied. Action 1 keeps the name, and File.Copy overwrites.
                                if (fileAlreadyExistsAction == 2 || tokenFileAlreadyExistsSkip)
                                {
                                    isCopyAborted = fileAlreadyExists;
                                }

                            }
                        }
                            
                        // An iTunes duplicate adds a block to userLog and increments the duplicate
                        // count; the file is neither copied nor imported.
                        if (copyTracksType == 0 && isDuplicatedInITunes)
                        {
                            userLog = userLog + "----------------------------------------------------------------\r\nError: Duplicate track in iTunes\r\nArtist Name (on device): " + trackArtist + "\r\nTrack Title (on device): " + trackName + "\r\nArtist Name (in iTunes): " + trackArtist + "\r\nTrack Title (in iTunes): " + trackName + "\r\nTrack Path: " + trackPath + "\r\n";
                            tracksDuplicatesCount++;

                        }
                        else if (!isDuplicatedInITunes && isCopyAborted)
                        {
                            // A skipped existing file counts as a duplicate but writes no log
                            // block.
                            tracksDuplicatesCount++;
                        }

                        // BEGIN Copy file from iPod

                        if (isCopyToITunesOrFolderWanted || isMemberOfDevice)
                        {
                            // The file is pulled only when it was not skipped, is not an iTunes
                            // duplicate and no stop is pending.
                            if (!isCopyAborted && !isDuplicatedInITunes && !trdCopyAbort)
                            {
                                // fileExported tell if the track as been found and copied to the destinationFolder
                                if (isiPhoneOrTouch)
                                {
                                    // Phone read: fileExported starts true and is cleared only on
                                    // a failed or throwing device read.
                                    fileExported = true;
                                    try
                                    {
                                        sbyte* tmpDest = convertStringToUTF8Chars(dtmpStr);

                                        // The device path is deviceMediaPath plus trackPath, for
                                        // example "/private/var/mobile/Media" +
                                        // "/iTunes_Control/Music/F00/x.m4a".
                                        if (!TuneAidInterfaceWrapper.getFileFromDevice(mdW, convertStringToUTF8Chars(deviceMediaPath + trackPath), tmpDest, 201, 101, 0))
                                        {
                                            fileExported = false;
                                            eTitle = "File copying";
                                            eMessage = "TuneAid can't find file on the device.";
                                            errorOccured(eTitle, eMessage, "Copy " + copyingTo + " : Get file from mobile device", "Mobile Device GetFile can't find file", true, false);
                                        }
                                    }
                                    catch (Exception eTrackCopy)
                                    {
                                        e = eTrackCopy;
                                        fileExported = false;
                                        eTitle = "File copying";
                                        eMessage = "TuneAid can't find file on the device.";
                                        errorOccured(eTitle, eMessage, "Copy " + copyingTo + " : Get file from mobile device", e.Message + " :: " + e.StackTrace, true, true);
                                    }
                                }
                                else
                                {
                                    fileExported = false;
                                    sourcePath = "";

                                    try
                                    {
                                        // The drive path is the letter, ":" and the track path
                                        // with "/" turned into the platform separator.
                                        sourcePath = driveLetter + ":" + trackPath.Replace('/', Path.DirectorySeparatorChar);
                                        
                                        if (File.Exists(sourcePath))
                                        {
                                            // Overwrite is on, which is how action 1 and an
                                            // unmatched dialog result replace an existing file.
                                            File.Copy(sourcePath, dtmpStr, true);
                                            fileExported = true;
                                        }
                                        else
                                        {
                                            eTitle = "File copying";
                                            eMessage = "TuneAid can't find file on the device.";
                                            errorOccured(eTitle, eMessage, "Copy " + copyingTo + " : Get file from iPod", "File don't exists on iPod", true, false);
                                        }
                                    }
                                    catch (Exception eTrackCopy)
                                    {
                                        e = eTrackCopy;

                                        eTitle = "File copying";
                                        eMessage = "TuneAid can't find file on the device.";
                                        errorOccured(eTitle, eMessage, "Copy " + copyingTo + " : Get file from iPod", e.Message + "(" + sourcePath + ")" + " :: " + e.StackTrace, true, false);
                                    }
                                    
                                }
                            }
                            else
                            {
                                // A skipped, duplicate or stopped track still gets fileExported
                                // true. In iTunes mode a skipped clash therefore adds the existing
                                // file at that path to iTunes, while tracksCopyCount leaves it
                                // out.
                                fileExported = true;
                            }

                        }
                        else
                        {
                            // Files used straight from the drive need no copy; the
                            // File.Exists(driver) test below guards against a missing source.
                            fileExported = true;
                        }


                        // END Copy file from iPod

                        if (driver.Equals(""))
                        {
                            // driver is empty unless a drive path was set, so otherwise iTunes
                            // receives the file that was just written or staged.
                            driver = dtmpStr;
                        }


                        // BEGIN Copy/Export/ track to File or iTunes

                        if (copyTracksType == 1 && fileExported && !trdCopyAbort)
                        {
                            // Copy to folder
                            if (!isCopyAborted)
                            {
                                // Folder mode counts a track only when it was really copied, not
                                // skipped.
                                tracksCopyCount++;
                            }
                        }
                        else if (copyTracksType == 0 && !isDuplicatedInITunes && fileExported && File.Exists(driver) && !trdCopyAbort)
                        {
                            // Copy to iTunes

                            retry = 0;
                            // Up to 10 attempts per track: success breaks, 0xA0040203 waits 200 ms
                            // and retries, "server busy" ends the whole run, and any other error
                            // is logged before moving to the next track.
                            while (retry < 10)
                            {
                                retry++;

                                try
                                {

                                    // When AddFile returns null, the track is still counted as
                                    // copied, but no IDs are recorded for it.
                                    iTunesLib.IITOperationStatus iTunesTrackCol = taiTunes.LibraryPlaylist.AddFile(driver);

                                    if (iTunesTrackCol != null)
                                    {
                                        // Waits in 1 ms sleeps until iTunes reports that the add
                                        // has finished, so the track can be read from the status
                                        // object afterwards.
                                        while (iTunesTrackCol.InProgress == true)
                                        {
                                            // add some delay
                                            Thread.Sleep(1);
                                        }

                                        if (!recoveryMode)
                                        {
                                            // get track id in itunes
                                            iTunesTrack = iTunesTrackCol.Tracks.get_Item(1);
                                            // Called with the device row id; the import flags read
                                            // at the start of the run are available to it through
                                            // fields.
                                            setTrackFields(iTunesTrack, Convert.ToInt64(drTrack["id"]));
                                            int iTunesHighID;
                                            int iTunesLowID;

                                            Object objTmp = iTunesTrack;
                                            // The persistent IDs are saved so addTracksToPlaylists
                                            // can find this track again after the loop.
                                            taiTunes.GetITObjectPersistentIDs(ref objTmp, out iTunesHighID, out iTunesLowID);

                                            // BEGIN Saving all new Tracks informations

                                            // iTunesTracks Datatable
                                            if (taData.Tables["iTunesTracks"].Select("id = " + iTunesTrack.TrackDatabaseID).Length == 0)
                                            // Only if track id doesn't exist in the iTunesTracks DataTable
                                            {
                                                // The Select filter above keeps one row per iTunes
                                                // database id, so the table also covers tracks
                                                // imported during this run.
                                                drITunesTrack = taData.Tables["iTunesTracks"].NewRow();
                                                drITunesTrack["id"] = Convert.ToInt64(iTunesTrack.TrackDatabaseID);
                                                drITunesTrack["iTunesHighID"] = iTunesHighID;
                                                drITunesTrack["iTunesLowID"] = iTunesLowID;
                                                drITunesTrack["name"] = iTunesTrack.Name;
                                                drITunesTrack["duration"] = iTunesTrack.Duration;

                                                taData.Tables["iTunesTracks"].Rows.Add(drITunesTrack);
                                            }

                                            // CopiedTracks Datatable
                                            if (taData.Tables["CopiedTracks"].Select("id = " + drTrack["id"]).Length == 0)
                                            // Only if track id doesn't exist in the CopiedTracks DataTable
                                            {
                                                // Maps a device track id to its iTunes persistent ID
                                                // halves; one row per device id, which the playlist
                                                // import relies on.
                                                drCopiedTrack = taData.Tables["CopiedTracks"].NewRow();
                                                drCopiedTrack["id"] = drTrack["id"];
                                                drCopiedTrack["iTunesHighID"] = iTunesHighID;
                                                drCopiedTrack["iTunesLowID"] = iTunesLowID;

                                                taData.Tables["CopiedTracks"].Rows.Add(drCopiedTrack);
                                            }

                                            // END Save all new Tracks information

                                        }
                                    }

                                    if (!isCopyAborted)
                                    {
                                        tracksCopyCount++;
                                    }

                                    // The staged temp copy of a phone track is deleted once iTunes
                                    // has taken it.
                                    if (isMemberOfDevice)
                                    {
                                        File.Delete(driver);
                                    }

                                    break;

                                 }
                                catch (Exception eAddTrackInTunes)
                                {
                                    e = eAddTrackInTunes;

                                        // Each caught attempt counts, so a track retried after
                                        // 0xA0040203 can add more than one error.
                                        tracksCopyErrors++;

                                        errMsg2 = e.Message;

                                    if (errMsg2.IndexOf("RPC_E_SERVERCALL_RETRYLATER") > -1)
                                    {
                                        eTitle = "iTunes is busy";
                                        eMessage = "It seems that iTunes is busy loading or performing another task. Please make sure all it's secondary windows are closed.";
                                        errorOccured(eTitle, eMessage, "Copying tracks to iTunes", e.Message + " :: " + e.StackTrace, false, false);

                                        // Stops the run with "Aborted"; the playlist import and
                                        // the final status are skipped.
                                        abortCopyThread(true);
                                        return;
                                    }
                                    else if (errMsg2.IndexOf("0xA0040203") > -1)
                                    {
                                        Thread.Sleep(200);
                                        continue;
                                    }
                                    else
                                    {
                                        // Records the failure for the user log window before
                                        // moving on to the next track.
                                        userLog = userLog + "----------------------------------------------------------------\r\nError: " + errMsg2 + "\r\nArtist Name: " + trackArtist + "\r\nTrack Title: " + trackName + "\r\nTrack Path: " + trackPath + "\r\n";

                                        eTitle = "Copy to iTunes";
                                        eMessage = errMsg2;
                                        errorOccured(eTitle, eMessage, "Import track in iTunes", e.Message + " :: " + e.StackTrace, true, true);

                                        break;
                                    }
                                }

                            }
                        }
                        else if (!isDuplicatedInITunes && !isCopyAborted) {
                            // Reached when the file was not exported, the source was missing, or a
                            // stop was requested during this track; each such case is logged and
                            // counted as an error.
                            userLog = userLog + "----------------------------------------------------------------\r\nError: Copying file from device\r\nArtist Name: " + trackArtist + "\r\nTrack Title: " + trackName + "\r\nTrack Path: " + trackPath + "\r\n";
                            tracksCopyErrors++;
                        }

                        // END Copy/Export/ track to File or iTunes

                        setProgressBarNextStep();
                    }

                    // After the last track, a 2-second pause comes before the playlist import; a
                    // false result means the run was already ended by "server busy".
                    if (copyTracksType == 0 && !recoveryMode)
                    {
                        Thread.Sleep(2000);

                        if (!addTracksToPlaylists())
                        {
                            return;
                        }

                        taData.Tables["CopiedTracks"].Clear();
                    }

                    // An unactivated run that was cut at 25 tracks reports "Finished (Trial)"; a
                    // run of 25 or fewer reports "Finished".
                    if (!taActivated)
                    {
                        if (tracksToCopy > 25)
                        {
                            setCopyingStatus("Finished (Trial)");
                        }
                        else
                        {
                            setCopyingStatus("Finished");
                        }
                    }
                    else
                    {
                        setCopyingStatus("Finished");
                    }

                    if (copyTracksType == 0)
                    {
                        // Shows iTunes again at the end of a run; this has effect only when a
                        // window handle was captured earlier.
                        showiTunesWindow(true);
                    }
                }
            }
            }
        }

        /// <summary>
        /// Stores each iTunes process's main window handle in hwiTunes and hides it, so with
        /// several processes the last one's handle is kept. A process without a window gives
        /// IntPtr.Zero, which becomes a null handle that the show and hide calls ignore.
        /// </summary>
        private void iTunesMinimizeAndHide()
        {
            unsafe
            {
                int i;
                Exception e = null;

                Process[] pis = null;

                try
                {
                    pis = Process.GetProcessesByName("iTunes");

                    for (i = 0; i < pis.Length; i++)
                    {
                        // MainWindowHandle is zero for a process that has no visible main window.
                        System.IntPtr tmpIntHWND = pis[i].MainWindowHandle;
                        hwiTunes = (HWND__*)tmpIntHWND.ToInt64();

                        showiTunesWindow(false);
                    }
                }
                catch (Exception eiTunesMAH)
                {
                    e = eiTunesMAH;
                    errorOccured("iTunes", "TuneAid couldn't minimize and hide iTunes.", "Minimize and hide iTunes", e.Message, false, true);
                }
            }
        }

        /// <summary>
        /// Sends a fixed sequence of ShowWindow commands to the captured handle, one sequence to
        /// show and one to hide; it does nothing while hwiTunes is null.
        /// </summary>
        private void showiTunesWindow(bool show)
        {
            unsafe
            {
                Exception e = null;

                try
                {
                    if (hwiTunes != null)
                    {
                        if (show)
                        {
                            NativeAPIWrapper.ShowWindow(hwiTunes, 1);
                            NativeAPIWrapper.ShowWindow(hwiTunes, 5);
                            NativeAPIWrapper.ShowWindow(hwiTunes, 1);
                        }
                        else
                        {
                            NativeAPIWrapper.ShowWindow(hwiTunes, 2);
                            NativeAPIWrapper.ShowWindow(hwiTunes, 0);
                        }
                    }
                }
                catch (Exception eiTunesSW)
                {
                    e = eiTunesSW;
                    errorOccured("iTunes", "TuneAid couldn't show or hide iTunes.", "Show or hide iTunes window", e.Message, false, true);
                }
            }
        }

        /// <summary>
        /// Another fixed ShowWindow sequence on the captured handle, again only when it is set.
        /// </summary>
        private void showiTunesMinimized()
        {
            unsafe
            {
                Exception e = null;

                try
                {
                    if (hwiTunes != null)
                    {
                        NativeAPIWrapper.ShowWindow(hwiTunes, 2);
                        NativeAPIWrapper.ShowWindow(hwiTunes, 5);
                    }
                }
                catch (Exception eiTunesSM)
                {
                    e = eiTunesSM;
                    errorOccured("iTunes", "TuneAid couldn't show and minimize iTunes.", "Show iTunes minimized", e.Message, false, true);
                }
            }
        }

        /// <summary>
        /// Replaces characters that file names cannot hold: "&lt;" and "&gt;" become brackets, ":"
        /// "\" "/" "*" "?" '"' "|" become spaces, "." becomes "_", and the result is trimmed. For
        /// example, "AC/DC: Live?" becomes "AC DC  Live". A result that still contains an invalid
        /// path or file-name character, such as a tab, becomes "".
        /// </summary>
        private string formatStringForFileSystem(string str)
        {

            str = str.Replace("<", "[");
            str = str.Replace(">", "]");
            str = str.Replace(":", " ");
            str = str.Replace("\\", " ");
            str = str.Replace("/", " ");
            str = str.Replace("*", " ");
            str = str.Replace("?", " ");
            str = str.Replace("\"", " ");
            str = str.Replace("|", " ");
            str = str.Replace(".", "_");

            str = str.Trim();

            // Control characters are not replaced above, so a name containing one is turned into
            // "", and callers then use a random name or an "Unknown" folder.
            if (str.IndexOfAny(Path.GetInvalidPathChars()) > -1)
            {
                return "";
            }
            else if (str.IndexOfAny(Path.GetInvalidFileNameChars()) > -1)
            {
                return "";
            }
            else
            {
                return str;
            }
        }

        /// <summary>
        /// Returns "" for a null or empty native string. Otherwise it copies strlen bytes (the
        /// bytes before the NUL) into an array and decodes them as UTF-8, so multi-byte characters
        /// survive: the bytes C3 A9 give "é".
        /// </summary>
        private unsafe string convertUTF8CharsToString(sbyte* orginalStr)
        {
            if (orginalStr == null)
            {
                return "";
            }

            uint count = NativeAPIWrapper.strlen(orginalStr);
            if (count == 0)
            {
                return "";
            }

            byte[] destByteArray = new byte[count];
            for (; count != 0; count--)
            {
                // The loop copies from the end, with count working as both length and index: with
                // count 3, it fills slots 2, 1 and 0.
                destByteArray[count - 1] = (byte)(orginalStr[count - 1]);
            }

            return System.Text.Encoding.UTF8.GetString(destByteArray);
        }

        /// <summary>
        /// Same copy as convertUTF8CharsToString, but it decodes with Encoding.Default, the
        /// system's ANSI code page, for strings that are not UTF-8.
        /// </summary>
        private unsafe string convertDefaultCharsToString(sbyte* orginalStr)
        {
            if (orginalStr == null)
            {
                return "";
            }

            uint count = NativeAPIWrapper.strlen(orginalStr);
            if (count == 0)
            {
                return "";
            }

            byte[] destByteArray = new byte[count];
            for (; count != 0; count--)
            {
                destByteArray[count - 1] = (byte)(orginalStr[count - 1]);
            }

            return System.Text.Encoding.Default.GetString(destByteArray);
        }

        /// <summary>
        /// Treats the value as seconds after the base date given in the code, with no time-zone
        /// conversion and Kind Unspecified; for example, 90 gives the base plus 1 minute 30
        /// seconds.
        /// </summary>
        private DateTime convertTime_tToDateTime(long orgTime)
        {
            DateTime dt = new DateTime(1970, 1, 1);

            return dt.AddSeconds(orgTime);
        }

        /// <summary>
        /// Standard dispose pattern: the true path runs closeTuneAid, and SuppressFinalize tells
        /// the runtime not to finalize this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Shutdown cleanup: aborts a live copy thread, frees both native databases with their temp
        /// files, then removes the temp folder. Errors are logged without a message box.
        /// </summary>
        private void closeTuneAid()
        {
            Exception e = null;

            try
            {
                if (trdCopy != null && trdCopy.IsAlive)
                {
                    trdCopy.Abort();
                }

                this.closeiTunesDB();
                this.closeiPodDB();

                if (Directory.Exists(tmpFolder))
                {
                    // The recursive delete also removes staged tracks and any temp database file
                    // that the close methods did not delete.
                    Directory.Delete(tmpFolder, true);
                }
            }
            catch (Exception eCOF)
            {
                e = eCOF;
                errorOccured("TuneAid Close", "", "TuneAid Close", e.Message, true, false);
            }
        }
    }
}
