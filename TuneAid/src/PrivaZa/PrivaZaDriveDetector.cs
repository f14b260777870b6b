/*
 * Watches Windows WM_DEVICECHANGE messages (0x219) for volumes being attached or removed, and
 * stores the drive letter of the volume in currentDrive. status becomes 1 after an arrival and 0
 * after a removal. WndProc takes one window message and returns true only when it has read a
 * volume broadcast, whose unit bitmask DriveMaskToLetter turns into a letter.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

/// <summary>
/// Lays out four sequential ints to match the start of the unmanaged broadcast, so dbcv_devicetype
/// sits at byte offset 4, the value checked before marshalling.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal class DEV_BROADCAST_VOLUME
{
    public int dbcv_size;
    public int dbcv_devicetype;
    public int dbcv_reserved;
    public int dbcv_unitmask;
}

namespace PrivaZa
{
    public class PrivaZaDriveDetector
    {
        public string currentDrive;
        /// <summary>
        /// Starts at 0, is set to 0 after a removal and 1 after an arrival.
        /// </summary>
        public int status;

        public PrivaZaDriveDetector()
        {
            this.status = 0;
        }

        public bool WndProc(ref Message m)
        {
            bool processed = false;
            int i;
            int dataSize;
            DEV_BROADCAST_VOLUME volume = null;
            volume = null;

            if (m.Msg == 0x219)
            {
                IntPtr wParam = m.WParam;
                i = (Int32)wParam;
                switch (i)
                {
                    // DBT_DEVICEARRIVAL: the device type at offset 4 must be 2 (DBT_DEVTYP_VOLUME)
                    // before LParam is marshalled as a volume; other device types break out and
                    // return false.
                    case 0x8000:
                        // collect data to know if we detect a change with the proper drive
                        dataSize = (Int32)Marshal.ReadInt32((System.IntPtr)m.LParam, 4);
                        if (dataSize  == 0x2)
                        {
                            // Marshal data from the unmanaged block to the managed object.
                            volume = (DEV_BROADCAST_VOLUME)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_VOLUME));
                            this.currentDrive = DriveMaskToLetter(volume.dbcv_unitmask);
                            this.status = 1;

                            return true;
                        }
                        break;
                    case 0x8001:
                        dataSize = (Int32)Marshal.ReadInt32((System.IntPtr)m.LParam, 4);

                        break;
                    // DBT_DEVICEREMOVECOMPLETE: the same volume check as an arrival, but status
                    // goes back to 0 while currentDrive still names the removed drive.
                    case 0x8004:
                        // collect data to know if we detect a change with the proper drive
                        dataSize = (Int32)Marshal.ReadInt32((System.IntPtr)m.LParam, 4);
                        if (dataSize == 0x2)
                        {
                            dataSize = (Int32)Marshal.ReadInt32((System.IntPtr)m.LParam, 4);
                            if (dataSize == 0x2)
                            {
                                // Marshal data from the unmanaged block to the managed object.
                                volume = (DEV_BROADCAST_VOLUME)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_VOLUME));
                                this.currentDrive = DriveMaskToLetter(volume.dbcv_unitmask);
                                this.status = 0;
                                return true;
                            }
                        }
                        break;
                }
            }

            return processed;
        }

        /// <summary>
        /// Finds the highest set bit by halving until one is left, e.g. mask 0x10 goes 16, 8, 4, 2,
        /// 1, so i = 4 and the result is "E"; mask 0x14 also gives "E". Mask 0 gives "A", and any
        /// bit at position 26 or above, including int.MinValue after 31 halvings, gives "?".
        /// </summary>
        private string DriveMaskToLetter(int mask)
        {
		    int i;
		    string retval = null;

            retval = null;
		    string driveString = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
		    i = 0;
		    //http://msdn.microsoft.com/library/default.asp?url=/library/en-us/fileio/fs/logical_drive_letter_assignments.asp
		    while (mask / 2 != 0) {
			    mask /= 2;
			    i++;
		    }
            if (i < driveString.Length)
                retval = driveString.Substring(i, 1);
		    else
			    retval = "?";
		    return retval;
	    }
    }
}
