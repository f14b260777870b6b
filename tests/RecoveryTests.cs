/*
 * Tests hard recovery, which lists the music files found in a player's music folder by reading
 * their own tags rather than its library. It then copies those files into the artist and album
 * tree. A second test presses the same button with no player present.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TuneAid;
using Xunit;
using static TestSupport;

public class RecoveryTests
{
    [Fact]
    public void HardRecoveryListsTheFilesWithTheirTagsAndCopiesThem()
    {
        TuneAidHandler handler = NewHandler();
        // The player's library is empty, and the four files are put straight into its music
        // folder, so only the recovery scan can find them.
        Devices.MakePlayer(0);
        string music = Path.Combine("E:", "iPod_Control", "Music", "F00");
        foreach (string file in new[] { "one.mp3", "two.mp3", "untagged.mp3" })
            File.Copy(Path.Combine(Data, file), Path.Combine(music, file));
        // An ID3v2.3 tag whose title is ISO-8859-1 text, before the untagged file's audio.
        byte[] title = Encoding.GetEncoding("ISO-8859-1").GetBytes("\0Café du Nord");
        // The size byte is 10 for the frame header plus the 13-byte title, and the frame size is
        // those 13 bytes; the title's leading zero is ID3's ISO-8859-1 encoding byte. Every value
        // stays below 128, so each char becomes one ASCII byte.
        byte[] tag = Encoding.ASCII.GetBytes("ID3\x03\0\0\0\0\0" + (char)(10 + title.Length) + "TIT2\0\0\0" + (char)title.Length + "\0\0");
        File.WriteAllBytes(Path.Combine(music, "latin.mp3"), tag.Concat(title).Concat(File.ReadAllBytes(Path.Combine(Data, "untagged.mp3"))).ToArray());
        Assert.True(handler.isiPodDrive("E"));

        // With this set, the no-device dialog returns Ignore without opening (as the start tests
        // show), so no unanswered modal box blocks the window.
        handler.dontShowAgainNoDeviceDetected = true;
        handler.taWin.Show();
        // The window is shown first because PerformClick clicks only a button that can be
        // selected, and that requires it to be visible.
        handler.taWin.Controls.OfType<Button>().Single(b => b.Text == "Hard Recovery").PerformClick();
        WaitForThread(handler.trdRead);

        Assert.True(handler.recoveryMode);
        Assert.Equal("Finished", handler.taWin.lblCopyingStatus.Text);
        Assert.Equal(4, handler.totalTracks);
        DataTable tracks = handler.taData.Tables["DeviceTracks"];
        DataRow one = tracks.Select("path = ':iPod_Control:Music:F00:one.mp3'")[0];
        Assert.Equal("First Song", one["name"]);
        Assert.Equal("The Band", one["artist"]);
        Assert.Equal("The Album", one["album"]);
        Assert.Equal("nice", one["comment"]);
        Assert.Equal(3L, one["trackNumber"]);
        Assert.Equal(6144L, one["size"]);
        Assert.Equal("MP3", one["fileType"]);
        DataRow untagged = tracks.Select("path = ':iPod_Control:Music:F00:untagged.mp3'")[0];
        // A file without tags takes its name from the file name and has no artist.
        Assert.Equal("untagged", untagged["name"]);
        Assert.Equal(DBNull.Value, untagged["artist"]);
        Assert.Equal("Café du Nord", tracks.Select("path = ':iPod_Control:Music:F00:latin.mp3'")[0]["name"]);

        handler.copyTracksType = 1;
        handler.destinationFolder = NewFolder("recovered");
        // A recovery copy checks no disk space, so no dialog opens.
        handler.startThreadCopyTracks();
        WaitForThread(handler.trdCopy);
        Assert.Equal("Finished", handler.taWin.lblCopyingStatus.Text);
        Assert.Equal(4, handler.tracksCopyCount);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Data, "one.mp3")), File.ReadAllBytes(Path.Combine(handler.destinationFolder, "The Band", "The Album", "First Song.mp3")));
        // Files without artist and album tags go under Unknown Artist and Unknown Album.
        Assert.True(File.Exists(Path.Combine(handler.destinationFolder, "Unknown Artist", "Unknown Album", "untagged.mp3")));
        Assert.True(File.Exists(Path.Combine(handler.destinationFolder, "Unknown Artist", "Unknown Album", "Café du Nord.mp3")));
        handler.Dispose();
    }

    [Fact]
    public void HardRecoveryWithNoPlayerIsReported()
    {
        TuneAidHandler handler = NewHandler();
        handler.dontShowAgainNoDeviceDetected = true;
        handler.taWin.Show();
        // The answer is started before the click so that it is already waiting when the modal
        // report opens.
        var shown = Answer(DialogResult.OK);
        handler.taWin.Controls.OfType<Button>().Single(b => b.Text == "Hard Recovery").PerformClick();
        WaitForThread(handler.trdRead);

        // The box titled "Hard Recovery" says "TuneAid couldn't read the music files of your iPod.".
        Assert.Equal("OK\nHard Recovery", shown.Result[0]);
        Assert.NotEqual("Finished", handler.taWin.lblCopyingStatus.Text);
        handler.Dispose();
    }
}
