/*
 * Tests phone attach and detach. On attach, the library folder is copied from the device's media
 * root into the app's temp folder and loaded; detach clears the window and the data, and a later
 * attach loads again. Other tests cover a phone without a library, a failed single-file fetch
 * through the native interface, and a phone that goes away while a copy waits on its first dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TuneAid;
using Xunit;
using static TestSupport;

public unsafe class PhoneTests
{
    /// <summary>
    /// Reads the contents of every file in the folder without a set order, so the comparisons below
    /// match files by content rather than by position.
    /// </summary>
    static byte[][] Contents(string folder) => Directory.GetFiles(folder).Select(File.ReadAllBytes).ToArray();

    [Theory]
    [InlineData("private/var/mobile/Media", "/private/var/mobile/Media")]
    [InlineData("var/root/Media", "/var/root/Media")]
    public void AttachCopiesTheLibraryFromItsRootAndLoadsIt(string root, string deviceMediaPath)
    {
        TuneAidHandler handler = NewHandler();
        try
        {
            Devices.AttachPhone(3, root);
            WaitFor(() => handler.totalTracks == 3);

            Assert.True(handler.isiPhoneOrTouch);
            Assert.True(handler.isiPodDB);
            // The media path is the root the library was found under, with a leading slash.
            Assert.Equal(deviceMediaPath, handler.deviceMediaPath);
            Assert.Equal("iPhone", handler.taWin.lblDevice.Text);
            string itlp = Path.Combine(Devices.Phone, root, "iTunes_Control", "iTunes", "iTunes Library.itlp");
            byte[][] copies = Contents(Path.Combine(AppData, "temp"));
            Assert.Equal(3, copies.Length);
            // Each library file must have a byte-identical copy among the three temp files.
            foreach (byte[] original in Contents(itlp))
                Assert.Contains(copies, copy => copy.SequenceEqual(original));
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        Assert.Equal("No device", handler.taWin.lblDevice.Text);
        Assert.Empty(handler.taData.Tables["DeviceTracks"].Rows);

        // Attached again, the list shows the playlists' names.
        try
        {
            Devices.AttachPhone(3, root);
            WaitFor(() => handler.totalTracks == 3);
            ListBox playlists = handler.taWin.lstPlaylists;
            // The displayed text of each item, in list order, must be the two playlist names.
            Assert.Equal(new[] { "Library", "Favourites" }, playlists.Items.Cast<object>().Select(playlists.GetItemText));
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }

    [Fact]
    public void PhoneWithoutLibraryLoadsNothing()
    {
        TuneAidHandler handler = NewHandler();
        try
        {
            Devices.AttachPhone(2, library: false);
            // No track count arrives here, so the test waits for the read thread to start and then
            // to finish.
            WaitFor(() => handler.isiPhoneOrTouch && handler.trdRead != null);
            WaitForThread(handler.trdRead);
            Assert.Equal(0, handler.totalTracks);
            Assert.True(handler.iPDB == null);
            Assert.Empty(handler.taData.Tables["DeviceTracks"].Rows);
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }

    [Fact]
    public void MissingDeviceFileIsNotCopied()
    {
        TuneAidHandler handler = NewHandler();
        try
        {
            Devices.AttachPhone(1);
            WaitFor(() => handler.totalTracks == 1);
            string local = Path.Combine(NewFolder("missing"), "copy.mp3");
            // The native call takes null-terminated UTF-8 strings, and fixed pins both byte arrays
            // so their addresses stay valid during the call.
            fixed (byte* device = Encoding.UTF8.GetBytes("/iTunes_Control/Music/F00/none.mp3\0"))
            fixed (byte* path = Encoding.UTF8.GetBytes(local + "\0"))
            {
                // Asking for a file the phone doesn't have returns false and leaves no local file
                // behind.
                Assert.False(TuneAidInterfaceWrapper.getFileFromDevice(handler.mdW, (sbyte*)device, (sbyte*)path, 201, 101, 0));
            }
            Assert.False(File.Exists(local));
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }

    [Fact]
    public void DetachDuringCopyAbortsIt()
    {
        TuneAidHandler handler = NewHandler();
        handler.destinationFolder = NewFolder("detach");
        try
        {
            Devices.AttachPhone(3);
            WaitFor(() => handler.totalTracks == 3);
            handler.copyTracksType = 1;

            // The phone goes away while the copy waits on the disk space warning.
            var dialogs = Answers(new Action<Form>(d => Devices.DetachPhone(handler)), DialogResult.Yes, DialogResult.OK);
            handler.startThreadCopyTracks();
            WaitForThread(handler.trdCopy);

            Assert.Contains("Copy aborted", dialogs.Result[1]);
            Assert.Contains("Your device has been disconnected.", File.ReadAllText(handler.taErrorLog.errorsFilePath));
            Assert.Equal("Aborted", handler.taWin.lblCopyingStatus.Text);
            // The abort flag is cleared again, and no track was copied.
            Assert.False(handler.trdCopyAbort);
            Assert.Equal(0, handler.tracksCopyCount);
        }
        finally
        {
            Devices.DetachPhone(handler);
        }
        handler.Dispose();
    }
}
