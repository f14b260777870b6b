using System;
using System.IO;
using System.Text;

namespace TuneAid
{
    /// <summary>
    /// What the handler asks of the phone, through Module1's device wrapper.
    /// </summary>
    public static unsafe class TuneAidInterfaceWrapper
    {
        public static bool isiPhoneOrTouchConnected(MobileDeviceWrapper* mdW)
        {
            return Module1.IsDeviceConnected(mdW) && Module1.IsAfcConnected(mdW);
        }

        /// <summary>
        /// The device's "DeviceName" value, as a NUL-terminated UTF-8 copy.
        /// </summary>
        public static sbyte* getDeviceName(MobileDeviceWrapper* mdW)
        {
            fixed (byte* key = Encoding.ASCII.GetBytes("DeviceName\0"))
            {
                __CFString* value = Module1.AMDeviceCopyValue(mdW->device, 0u, Module1.__CFStringMakeConstantString((sbyte*)key));
                if (value == null)
                {
                    return null;
                }
                int size = Module1.CFStringGetLength(value) * 4 + 1;
                sbyte* name = (sbyte*)Module1.malloc((uint)size);
                Module1.CFStringGetCString(value, name, size, 0x08000100u);
                Module1.CFRelease(value);
                return name;
            }
        }

        /// <summary>
        /// Copies a device file to a local file. Paths under the media root ("/iTunes_Control...")
        /// go through the standard AFC link, which sees that root as "/"; any other path through
        /// the alternate one, which sees the whole filesystem. False when the device file can't be
        /// opened.
        /// </summary>
        public static bool getFileFromDevice(MobileDeviceWrapper* mdW, sbyte* devicePath, sbyte* localPath, int messageID, int errorMessageID, int flags)
        {
            ulong fileRef = 0;
            uint length;
            byte[] buffer = new byte[65536];

            if (new string(devicePath).StartsWith("/iTunes_Control"))
            {
                Module1.UseStandardAfc(mdW);
            }
            else
            {
                Module1.UseAlternateAfc(mdW);
            }

            if (!Module1.IsAfcConnected(mdW) || Module1.AFCFileRefOpen(mdW->afcConnection, devicePath, 1uL, &fileRef) != 0)
            {
                return false;
            }

            try
            {
                using (FileStream local = new FileStream(new string(localPath, 0, (int)Module1.strlen(localPath), Encoding.UTF8), FileMode.Create))
                {
                    fixed (byte* data = buffer)
                    {
                        do
                        {
                            length = (uint)buffer.Length;
                            if (Module1.AFCFileRefRead(mdW->afcConnection, fileRef, data, &length) != 0)
                            {
                                return false;
                            }
                            local.Write(buffer, 0, (int)length);
                        }
                        while (length > 0);
                    }
                }
            }
            finally
            {
                Module1.AFCFileRefClose(mdW->afcConnection, fileRef);
            }
            return true;
        }
    }
}
