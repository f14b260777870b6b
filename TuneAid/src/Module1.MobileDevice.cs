using System;
using System.Runtime.InteropServices;

/// <summary>
/// The phone's connect and disconnect steps over the device library.
/// </summary>
internal partial class Module1
{
	internal unsafe delegate void DeviceNotificationCallback(am_device_notification_callback_info* info);

	// The wrapper the device library's notifications act on, and the callback it was given.
	internal unsafe static MobileDeviceWrapper* notificationWrapper;

	internal static DeviceNotificationCallback notificationCallback;

	/// <summary>
	/// Connects, pairs and starts a session on a device not yet connected, then opens the AFC
	/// service the flag at offset 35 asks for. Only a device that was not connected before is
	/// announced with "Connected"; a restart of the AFC link is not.
	/// </summary>
	internal unsafe static void ConnectDevice(MobileDeviceWrapper* c)
	{
		am_device* device = *(am_device**)c;
		bool connecting = !IsDeviceConnected(c);
		if (connecting)
		{
			if (AMDeviceConnect(device) != 0)
			{
				return;
			}
			if (AMDeviceIsPaired(device) == 0 && AMDevicePair(device) != 0)
			{
				return;
			}
			if (AMDeviceValidatePairing(device) != 0 || AMDeviceStartSession(device) != 0)
			{
				return;
			}
			*((byte*)c + 32) = 1;
			*((byte*)c + 34) = 1;
		}
		afc_connection* handle = null;
		afc_connection* conn = null;
		IntPtr service = Marshal.StringToHGlobalAnsi(IsAlternateAfc(c) ? "com.apple.afc2" : "com.apple.afc");
		if (AMDeviceStartService(device, __CFStringMakeConstantString((sbyte*)service), &handle, null) == 0 && AFCConnectionOpen(handle, 0u, &conn) == 0)
		{
			*(afc_connection**)((byte*)c + 40) = conn;
			*((byte*)c + 33) = 1;
		}
		Marshal.FreeHGlobal(service);
		if (connecting)
		{
			FireCallback(c, 1, "Connected");
		}
	}

	/// <summary>
	/// The device is gone or let go: the connected and session flags are cleared and the wrapper's
	/// callback hears "Disconnected". With doKnock the device itself is told, which needs it to be
	/// still there.
	/// </summary>
	internal unsafe static void SetDisconnected(MobileDeviceWrapper* c, bool doKnock)
	{
		if (doKnock && *(am_device**)c != null)
		{
			AMDeviceStopSession(*(am_device**)c);
			AMDeviceDisconnect(*(am_device**)c);
		}
		*((byte*)c + 32) = 0;
		*((byte*)c + 34) = 0;
		FireCallback(c, 2, "Disconnected");
	}

	/// <summary>
	/// Forgets the AFC link, which the caller has closed or lost.
	/// </summary>
	internal unsafe static void SetAfcDisconnected(MobileDeviceWrapper* c, bool fireCallback)
	{
		*((byte*)c + 33) = 0;
		*(afc_connection**)((byte*)c + 40) = null;
		if (fireCallback)
		{
			FireCallback(c, 3, "AFC Disconnected");
		}
	}

	internal unsafe static void FireCallback(MobileDeviceWrapper* c, int type, string message)
	{
		IntPtr callback = *(IntPtr*)((byte*)c + 8);
		if (callback != IntPtr.Zero)
		{
			IntPtr msg = Marshal.StringToHGlobalAnsi(message);
			Marshal.GetDelegateForFunctionPointer<TuneAid.MDWrapperCallbackDelegate>(callback)(type, (sbyte*)msg);
			Marshal.FreeHGlobal(msg);
		}
	}

	/// <summary>
	/// Makes the wrapper, hands it the callback and subscribes it to the device library's
	/// notifications.
	/// </summary>
	internal unsafe static MobileDeviceWrapper* CreateDeviceWrapper(TuneAid.MDWrapperCallbackDelegate callback)
	{
		MobileDeviceWrapper* c = (MobileDeviceWrapper*)malloc((uint)sizeof(MobileDeviceWrapper));
		memset(c, 0, (uint)sizeof(MobileDeviceWrapper));
		*(IntPtr*)((byte*)c + 8) = Marshal.GetFunctionPointerForDelegate(callback);
		SetEnabled(c, enable: true);
		notificationWrapper = c;
		notificationCallback = deviceNotificationCallback;
		AMDeviceNotificationSubscribe(notificationCallback, 0u, 0u, 0u, (void**)((byte*)c + 16));
		return c;
	}
}
