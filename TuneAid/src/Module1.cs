/*
 * Declares the native entry points the program calls and runs the module's load and unload
 * bookkeeping. The imports cover a mobile-device library and its AFC file calls, CoreFoundation
 * strings, the C runtime, SQLite, ID3 tags, libgpod, glib and several Win32 calls.
 * InitializeModule increments appDomainCount and records a stage message in a GCHandle before each
 * step; on failure it unwinds through CleanupAfterLoadFailure and rethrows with the last message
 * set. OnDomainUnload runs the per-domain exit callback once, and the domain whose decrement
 * reaches zero also runs the native one. Device, database, track, playlist and SHA1 state live in
 * raw blocks read by byte offset, and Init, Free and Destroy helpers pair each allocation with its
 * release.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using CrtImplementationDetails;
using TuneAid;

internal partial class Module1
{
	/// <summary>
	/// Set to 1 by the first OnDomainUnload call that gets past the initialized check; the
	/// Interlocked.Exchange on it keeps the unload body from running a second time.
	/// </summary>
	[FixedAddressValueType]
	internal static int uninitialized;

	/// <summary>
	/// This and the other Progress.State fields are returned to NotStarted by their matching Reset
	/// method.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State vtablesProgress;

	[FixedAddressValueType]
	internal static bool isDefaultDomain;

	[FixedAddressValueType]
	internal static Progress.State nativeProgress;

	/// <summary>
	/// OnDomainUnload does nothing while this is 0, so an unload before initialization runs no exit
	/// callbacks.
	/// </summary>
	[FixedAddressValueType]
	internal static int initialized;

	[FixedAddressValueType]
	internal static Progress.State perProcessProgress;

	[FixedAddressValueType]
	internal static Progress.State perAppDomainProgress;

	/// <summary>
	/// Capacity recorded for the per-domain exit list; _initatexit_app_domain sets it to 32 when it
	/// allocates the list's 128-byte block.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// Holds a value from _encode_pointer, not a plain address. Begin and end start equal, which
	/// marks the list as empty.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate* <void>* __onexitbegin_app_domain;

	[FixedAddressValueType]
	internal unsafe static delegate* <void>* __onexitend_app_domain;

	/// <summary>
	/// The shared lock object's GCHandle, stored as a raw pointer; null means no lock has been
	/// created, and GetLockHandle turns it back into a handle.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void* lockHandle;

	/// <summary>
	/// Counts AddLockReference calls; ReleaseLockReference frees the lock handle when the count
	/// drops to zero.
	/// </summary>
	[FixedAddressValueType]
	internal static int lockRefCount;

	/// <summary>
	/// AMDeviceCopyValue returns a CoreFoundation string the caller owns under the copy rule, so it
	/// is released with CFRelease once read. The other device imports down to
	/// AMDeviceNotificationSubscribe return a uint result.
	/// </summary>
	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDeviceCopyValue")]
	public unsafe static extern __CFString* AMDeviceCopyValue(am_device* device, uint __unnamed001, __CFString* cfstring);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCRenamePath")]
	public unsafe static extern uint AFCRenamePath(afc_connection* conn, sbyte* oldpath, sbyte* newpath);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCDirectoryCreate")]
	public unsafe static extern uint AFCDirectoryCreate(afc_connection* conn, sbyte* dirname);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCDirectoryClose")]
	public unsafe static extern uint AFCDirectoryClose(afc_connection* conn, afc_directory* dir);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCDirectoryRead")]
	public unsafe static extern uint AFCDirectoryRead(afc_connection* conn, afc_directory* dir, sbyte** dirent);

	/// <summary>
	/// AFCDirectoryOpen fills a directory handle that AFCDirectoryRead walks one entry name at a
	/// time and AFCDirectoryClose releases, all on the same connection.
	/// </summary>
	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCDirectoryOpen")]
	public unsafe static extern uint AFCDirectoryOpen(afc_connection* conn, sbyte* path, afc_directory** dir);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCFileRefWrite")]
	public unsafe static extern uint AFCFileRefWrite(afc_connection* conn, ulong @ref, void* buf, uint len);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCFileRefRead")]
	public unsafe static extern uint AFCFileRefRead(afc_connection* conn, ulong @ref, void* buf, uint* len);

	/// <summary>
	/// AFCFileInfoOpen and AFCDeviceInfoOpen produce a dictionary that AFCKeyValueRead steps
	/// through key by key and AFCKeyValueClose frees.
	/// </summary>
	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCFileInfoOpen")]
	public unsafe static extern uint AFCFileInfoOpen(afc_connection* conn, sbyte* path, afc_dictionary** info);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCKeyValueClose")]
	public unsafe static extern uint AFCKeyValueClose(afc_dictionary* dict);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCKeyValueRead")]
	public unsafe static extern uint AFCKeyValueRead(afc_dictionary* dict, sbyte** key, sbyte** val);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCDeviceInfoOpen")]
	public unsafe static extern uint AFCDeviceInfoOpen(afc_connection* conn, afc_dictionary** info);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDShutdownNotificationProxy")]
	public unsafe static extern uint AMDShutdownNotificationProxy(void* p0);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDPostNotification")]
	public unsafe static extern uint AMDPostNotification(void* __unnamed000, __CFString* notification, __CFString* userinfo);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCConnectionClose")]
	public unsafe static extern uint AFCConnectionClose(afc_connection* conn);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCRemovePath")]
	public unsafe static extern uint AFCRemovePath(afc_connection* conn, sbyte* dirname);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCFileRefClose")]
	public unsafe static extern uint AFCFileRefClose(afc_connection* conn, ulong @ref);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCFileRefOpen")]
	public unsafe static extern uint AFCFileRefOpen(afc_connection* conn, sbyte* path, ulong mode, ulong* @ref);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AFCConnectionOpen")]
	public unsafe static extern uint AFCConnectionOpen(afc_connection* handle, uint io_timeout, afc_connection** conn);

	/// <summary>
	/// The handle type AMDeviceStartService writes is the one AFCConnectionOpen takes as its first
	/// argument, so a service must be started before its connection can be opened.
	/// </summary>
	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDeviceStartService")]
	public unsafe static extern uint AMDeviceStartService(am_device* device, __CFString* service_name, afc_connection** handle, uint* unknown);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDeviceStartSession")]
	public unsafe static extern uint AMDeviceStartSession(am_device* device);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDeviceStopSession")]
	public unsafe static extern uint AMDeviceStopSession(am_device* device);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDeviceValidatePairing")]
	public unsafe static extern uint AMDeviceValidatePairing(am_device* device);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDevicePair")]
	public unsafe static extern uint AMDevicePair(am_device* device);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDeviceIsPaired")]
	public unsafe static extern uint AMDeviceIsPaired(am_device* device);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDeviceConnect")]
	public unsafe static extern uint AMDeviceConnect(am_device* device);

	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDeviceDisconnect")]
	public unsafe static extern uint AMDeviceDisconnect(am_device* device);

	/// <summary>
	/// The callback delegate must stay referenced from managed code for as long as native code may
	/// call it, because the marshalled function pointer does not keep the delegate alive.
	/// </summary>
	[DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDeviceNotificationSubscribe")]
	public unsafe static extern uint AMDeviceNotificationSubscribe(DeviceNotificationCallback callback, uint unused0, uint unused1, uint unused2, void** notification);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _getFiberPtrId();

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _amsg_exit(int p0);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void __security_init_cookie();

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Sleep(uint p0);

	[DllImport("msvcm90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string p0, Exception p1);

	[DllImport("msvcm90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string p0);

	[DllImport("msvcm90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void TerminateModuleLoad();

	[DllImport("msvcm90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadFailure(Exception p0, Exception p1);

	[DllImport("msvcm90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void RegisterModuleUninitializer(EventHandler p0);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _cexit();

	[DllImport("libc", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* @new(uint p0);

	[DllImport("libc", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void delete(void* p0);

	/// <summary>
	/// Pointers stored by _initatexit_m and _initatexit_app_domain pass through _encode_pointer, so
	/// they must go through _decode_pointer before they can be used as addresses.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _encode_pointer(void* p0);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _decode_pointer(void* p0);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _encoded_null();

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int toupper(int p0);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int strcmp(sbyte* p0, sbyte* p1);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void free(void* p0);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint strlen(sbyte* p0);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* strcat(sbyte* p0, sbyte* p1);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* strcpy(sbyte* p0, sbyte* p1);

	/// <summary>
	/// sqlite3_open writes the database handle through its second argument; CloseDatabase later
	/// passes the stored handle to sqlite3_close.
	/// </summary>
	[DllImport("libsqlite3.so.0", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int sqlite3_open(sbyte* p0, sqlite3** p1);

	[DllImport("libsqlite3.so.0", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int sqlite3_close(sqlite3* p0);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* malloc(uint p0);

	/// <summary>
	/// Both conversion calls are used twice by the helpers below: once with a null output to
	/// measure, then again to fill a buffer of that size.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int MultiByteToWideChar(uint p0, uint p1, sbyte* p2, int p3, char* p4, int p5);

	[DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern byte CFStringGetCString(__CFString* p0, sbyte* p1, int p2, uint p3);

	[DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int CFStringGetLength(__CFString* p0);

	[DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void CFRelease(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* QTGetCFConstant(sbyte* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern __CFString* CFStringCreateWithCString(__CFAllocator* p0, sbyte* p1, uint p2);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _wmkdir(char* p0);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _mkdir(sbyte* p0);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int strncmp(sbyte* p0, sbyte* p1, uint p2);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint fread(void* p0, uint p1, uint p2, _iobuf* p3);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _wremove(char* p0);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int fclose(_iobuf* p0);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint fwrite(void* p0, uint p1, uint p2, _iobuf* p3);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern _iobuf* _wfopen(char* p0, char* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _wclosedir(_WDIR* p0);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int wcscmp(char* p0, char* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern _wdirent* _wreaddir(_WDIR* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern _WDIR* _wopendir(char* p0);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _wstat64(char* p0, _stat64* p1);

	[DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern __CFString* __CFStringMakeConstantString(sbyte* p0);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int atoi(sbyte* p0);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* memset(void* p0, int p1, uint p2);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* memcpy(void* p0, void* p1, uint p2);

	[DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int ShowWindow(HWND__* p0, int p1);

	/// <summary>
	/// These library imports bind exported symbol names. The ones declared ThisCall take the tag,
	/// frame or iterator object as their first argument.
	/// </summary>
	[DllImport("libid3-3.8.so.3", EntryPoint = "_Z13ID3_GetStringPK9ID3_Frame11ID3_FieldID", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* ID3_GetString(ID3_Frame* p0, ID3_FieldID p1);

	[DllImport("libid3-3.8.so.3", EntryPoint = "_ZNK9ID3_Frame5GetIDEv", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern ID3_FrameID GetFrameId(ID3_Frame* p0);

	[DllImport("libid3-3.8.so.3", EntryPoint = "_ZN7ID3_Tag14CreateIteratorEv", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern ID3_Tag.Iterator* CreateTagIterator(ID3_Tag* p0);

	[DllImport("libid3-3.8.so.3", EntryPoint = "_ZN7ID3_Tag4LinkEPKct", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint LinkTag(ID3_Tag* p0, sbyte* p1, ushort p2);

	[DllImport("libid3-3.8.so.3", EntryPoint = "_ZN7ID3_TagD1Ev", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DestroyTag(ID3_Tag* p0);

	[DllImport("libid3-3.8.so.3", EntryPoint = "_ZN7ID3_TagC1EPKc", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern ID3_Tag* CreateTag(ID3_Tag* p0, sbyte* p1);

	/// <summary>
	/// An iterator from CreateTagIterator is advanced with ID3TagIterator_GetNext and released with
	/// ID3TagIterator_Delete.
	/// </summary>
	[DllImport("libid3-3.8.so.3", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern ID3_Frame* ID3TagIterator_GetNext(ID3_Tag.Iterator* p0);

	[DllImport("libid3-3.8.so.3", CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern void ID3TagIterator_Delete(ID3_Tag.Iterator* p0);

	/// <summary>
	/// itdb_parse_file reports failure through a GError out-parameter, which is released with
	/// g_error_free. A parsed database is released with itdb_free.
	/// </summary>
	[DllImport("libgpod.so.4", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern long itdb_time_mac_to_host(long p0);

	[DllImport("libglib-2.0.so.0", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint g_list_length(_GList* p0);

	[DllImport("libgpod.so.4", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern _Itdb_IpodInfo* itdb_device_get_ipod_info(_Itdb_Device* p0);

	[DllImport("libgpod.so.4", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* itdb_info_get_ipod_model_name_string(Itdb_IpodModel p0);

	[DllImport("libgpod.so.4", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void itdb_free(_Itdb_iTunesDB* p0);

	[DllImport("libglib-2.0.so.0", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void g_error_free(_GError* p0);

	[DllImport("libgpod.so.4", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern _Itdb_iTunesDB* itdb_parse_file(sbyte* p0, _GError** p1);

	/// <summary>
	/// SetDllDirectoryW changes where Windows searches when later native libraries load, so it must
	/// run before the first call into any library it is meant to help locate.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SetDllDirectoryW(char* p0);

	/// <summary>
	/// Reports whether the native load path is acceptable. With the DllMain reason unset or the
	/// vcclrit reason set, the load is valid. Otherwise it is valid only when the DllMain reason is
	/// neither 1 nor 0.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsNativeLoadValid()
	{
		if (__native_dllmain_reason == uint.MaxValue)
		{
			return true;
		}
		if (__native_vcclrit_reason != uint.MaxValue)
		{
			return true;
		}
		// Example: with the vcclrit reason still unset, a DllMain reason of 0 or 1 gives false and
		// a reason of 2 or 3 gives true.
		return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
	}

	/// <summary>
	/// Ignores its cookie and returns 0 on every call.
	/// </summary>
	internal unsafe static int KeepAliveCallback(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsInitialization()
	{
		// Example: with per-domain work pending and appDomainInitialized false, this returns true
		// whatever the native state is. With only native work pending, it also needs
		// nativeInitialized false and the startup state still __uninitialized.
		return (IsPerAppDomainPending() && !appDomainInitialized) || (IsNativePending() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized);
	}

	internal static void ResetInitialized()
	{
		// Each Reset method restores exactly one static, so a full reset has to call every one of
		// them.
		initialized = 0;
	}

	internal static void ResetUninitialized()
	{
		uninitialized = 0;
	}

	internal static void ResetIsDefaultDomain()
	{
		isDefaultDomain = false;
	}

	internal static void ResetPerProcessProgress()
	{
		perProcessProgress = Progress.State.NotStarted;
	}

	internal static void ResetNativeProgress()
	{
		nativeProgress = Progress.State.NotStarted;
	}

	internal static void ResetPerAppDomainProgress()
	{
		perAppDomainProgress = Progress.State.NotStarted;
	}

	internal static void ResetVtablesProgress()
	{
		vtablesProgress = Progress.State.NotStarted;
	}

	internal unsafe static void InitializeDefaultDomainStep(LanguageSupport* c)
	{
		// Each stage overwrites the message held in the language-support handle, so when a step
		// throws, InitializeModule's catch reports the text of the last stage entered.
		SetMessage((MessageHandle*)c, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		SetDefaultDomain();
	}

	[DebuggerStepThrough]
	internal unsafe static void RegisterDomainUnload(LanguageSupport* c)
	{
		SetMessage((MessageHandle*)c, "The C++ module failed to load during registration for the unload events.\n");
		// OnDomainUnload is registered as the uninitializer, and that is where the exit callbacks
		// run when the domain unloads.
		RegisterModuleUninitializer(OnDomainUnload);
	}

	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	internal unsafe static int NativeExitCallback(void* cookie)
	{
		// Runs the exit callback before clearing any state. _cexit runs only when shutdownCrtOnExit
		// is set, after which the startup state returns to uninitialized so a later start can
		// initialize again.
		_exit_callback();
		appDomainInitialized = false;
		if (shutdownCrtOnExit)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			shutdownCrtOnExit = false;
		}
		nativeInitialized = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void OnDomainUnload(object source, EventArgs arguments)
	{
		// Exchange returns the old value, so only the first caller sees 0 and runs the body.
		// Example: with two domains, the first unload takes the count from 2 to 1 and runs only
		// the per-domain callback; the second takes it from 1 to 0 and also runs the native one.
		if (initialized != 0 && Interlocked.Exchange(ref uninitialized, 1) == 0)
		{
			bool lastAppDomain = Interlocked.Decrement(ref appDomainCount) == 0;
			_app_exit_callback();
			if (lastAppDomain)
			{
				RunNativeExitCallback();
			}
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void CleanupAfterLoadFailure(LanguageSupport* c, Exception innerException)
	{
		try
		{
			// Uses the same counting as OnDomainUnload. If either callback throws,
			// ThrowModuleLoadFailure receives the original load error and the cleanup error
			// together.
			bool lastAppDomain = Interlocked.Decrement(ref appDomainCount) == 0;
			RunAppExitCallback();
			if (lastAppDomain)
			{
				RunNativeExitCallback();
			}
		}
		catch (Exception ex)
		{
			ThrowModuleLoadFailure(innerException, ex);
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void InitializeModule(LanguageSupport* c)
	{
		// counted records whether the increment really happened. Cleanup then decrements only
		// what was counted, even when an exception interrupts partway.
		bool counted = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetMessage((MessageHandle*)c, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			// The try is empty and the increment sits in finally, which keeps an asynchronous
			// thread abort from landing between the increment and setting counted, which the
			// cleanup depends on.
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref appDomainCount);
				counted = true;
			}
			InitializePerAppDomain(c);
		}
		catch (Exception ex)
		{
			if (counted)
			{
				CleanupAfterLoadFailure(c, ex);
			}
			// GetMessage returns whichever stage message was set last before the failure, and that
			// text becomes the load exception's message.
			ThrowModuleLoadException(GetMessage((MessageHandle*)c), ex);
		}
	}

	internal unsafe static LanguageSupport* CreateLanguageSupport(LanguageSupport* c)
	{
		// The start of c serves as the message handle, so it must be created here before any
		// SetMessage call and freed only by DestroyLanguageSupport.
		CreateMessageHandle((MessageHandle*)c);
		return c;
	}

	internal unsafe static void DestroyLanguageSupport(LanguageSupport* c)
	{
		FreeMessageHandle((MessageHandle*)c);
	}

	/// <summary>
	/// Allocates a GCHandle with no target and stores its value in the first int of c; SetMessage
	/// later points that same handle at each stage's text.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static MessageHandle* CreateMessageHandle(MessageHandle* c)
	{
		*(int*)c = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
		return c;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeMessageHandle(MessageHandle* c)
	{
		// Frees the handle, then zeroes the slot, so the slot reads 0 after
		// DestroyLanguageSupport.
		GCHandle.FromIntPtr(new IntPtr(*(int*)c)).Free();
		*(int*)c = 0;
	}

	[DebuggerStepThrough]
	internal unsafe static MessageHandle* SetMessage(MessageHandle* c, string t)
	{
		// Retargets the existing handle instead of allocating a new one, so repeated stage
		// messages need no extra frees.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)c));
		handle.Target = t;
		return c;
	}

	internal unsafe static string GetMessage(MessageHandle* c)
	{
		// Returns null if no message has been set since CreateMessageHandle, because the handle
		// starts with a null target.
		return (string)GCHandle.FromIntPtr(new IntPtr(*(int*)c)).Target;
	}

	[DebuggerStepThrough]
	internal unsafe static GCHandle? GetLockHandle()
	{
		// A null pointer means no lock was ever created, and the method returns null instead of a
		// handle.
		if (lockHandle != null)
		{
			return GCHandle.FromIntPtr(new IntPtr(lockHandle));
		}
		return null;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsLockInitialized()
	{
		return GetLockObject() != null;
	}

	[DebuggerStepThrough]
	internal unsafe static void AddLockReference()
	{
		// Example: the first call finds no lock, creates one, sets the count to 0 and then
		// increments it to 1. A second call only increments, to 2.
		if (!IsLockInitialized())
		{
			lockHandle = null;
			CreateLockHandle(new object());
			lockRefCount = 0;
		}
		lockRefCount++;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EnsureLock()
	{
		AddLockReference();
		return IsLockInitialized();
	}

	[DebuggerStepThrough]
	internal static void ReleaseLockReference()
	{
		// Example: going from 2 to 1 keeps the handle; going from 1 to 0 frees it. Each release
		// has to pair with an AddLockReference, because the handle is freed only at exactly zero.
		lockRefCount--;
		if (lockRefCount == 0)
		{
			FreeLockHandle();
		}
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		// The list is set up only when EnsureLock obtained a lock. Otherwise result stays 0 and
		// the list pointers keep their previous values.
		if (EnsureLock())
		{
			// One 128-byte block backs the list. Begin and end receive the same encoded pointer,
			// which marks the list as empty, and 32 is recorded as its capacity.
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_m = (delegate* <void>*)_encode_pointer(intPtr.ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size = 32u;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		// Unlike _initatexit_m, this returns 1 even when EnsureLock fails, and in that case no
		// list is allocated.
		if (EnsureLock())
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (delegate* <void>*)_encode_pointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal unsafe static delegate* <void*> ResolveFunctionPointer(delegate* <void*> methodToken)
	{
		// The incoming pointer's value is used as a method metadata token in this module, not as
		// an address; the resolved method's native entry point is what gets returned.
		IntPtr functionPointer = GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer();
		return (delegate* <void*>)functionPointer.ToPointer();
	}

	internal unsafe static void* DestroySha1(SHA1* c, uint e)
	{
		// Bit 0 of e decides whether the block itself goes back to free. With e = 0 the state is
		// cleared and the memory stays with the caller. The same pointer value is returned either
		// way and must not be dereferenced after a freeing call.
		ClearSha1(c);
		if ((e & 1) != 0)
		{
			delete(c);
		}
		return c;
	}

	internal unsafe static void StrToUpper(sbyte* str)
	{
		// Stops at the first zero byte and passes each earlier byte through toupper in place. An
		// empty string leaves the loop without running it.
		sbyte* ptr = str;
		while (*ptr != 0)
		{
			*ptr = (sbyte)toupper(*ptr);
			ptr++;
		}
	}

	/// <summary>
	/// Closes the SQLite handle and resets every cursor and ID field, so a later open starts from a
	/// blank state. Offsets 80 and 88 hold a playlist and a track that the wrapper owns; they are
	/// destroyed and freed with it, and both slots are cleared.
	/// </summary>
	internal unsafe static void CloseDatabase(iPodDBWrapper* c)
	{
		sqlite3_close(*(sqlite3**)((byte*)c + 72));
		*(sqlite3**)((byte*)c + 72) = null;
		*(int*)((byte*)c + 4) = 0;
		*(int*)c = 0;
		*((byte*)c + 40) = 0;
		*((byte*)c + 52) = 0;
		*(long*)((byte*)c + 24) = 0L;
		*(long*)((byte*)c + 32) = 0L;
		*(long*)((byte*)c + 16) = 0L;
		*(long*)((byte*)c + 64) = 0L;
		if (*(iPodPlaylist**)((byte*)c + 80) != null)
		{
			DestroyPlaylist(*(iPodPlaylist**)((byte*)c + 80), 1u);
			*(iPodPlaylist**)((byte*)c + 80) = null;
		}
		if (*(iPodTrack**)((byte*)c + 88) != null)
		{
			DestroyTrack(*(iPodTrack**)((byte*)c + 88), 1u);
			*(iPodTrack**)((byte*)c + 88) = null;
		}
		// lastFetchResult is a static shared by every wrapper, so closing any one database resets
		// it for all of them.
		lastFetchResult = 0;
	}

	internal unsafe static void* DestroyPlaylist(iPodPlaylist* c, uint e)
	{
		FreePlaylist(c);
		if ((e & 1) != 0)
		{
			delete(c);
		}
		return c;
	}

	internal unsafe static void* DestroyTrack(iPodTrack* c, uint e)
	{
		FreeTrack(c);
		if ((e & 1) != 0)
		{
			delete(c);
		}
		return c;
	}

	internal unsafe static iPodPlaylist* FirstPlaylist(iPodDBWrapper* c)
	{
		*(long*)((byte*)c + 24) = 0L;
		// NextPlaylist continues from the cursor at offset 24, so zeroing it first restarts the
		// walk from the beginning.
		return NextPlaylist(c);
	}

	internal unsafe static iPodTrack* FirstTrack(iPodDBWrapper* c, long playlistID)
	{
		*(long*)((byte*)c + 64) = playlistID;
		*(long*)((byte*)c + 32) = 0L;
		// The playlist id at offset 64 and the cursor at offset 32 are set before NextTrack reads
		// them, so this call must come before NextTrack when switching to another playlist.
		return NextTrack(c);
	}

	internal unsafe static long StartTrackQuery(iPodDBWrapper* c, long playlistID)
	{
		*(long*)((byte*)c + 64) = playlistID;
		*(long*)((byte*)c + 32) = 0L;
		// Sets the same playlist id and cursor as FirstTrack, but returns the count from
		// PlaylistTrackCount instead of fetching a first track.
		return PlaylistTrackCount(c);
	}

	/// <summary>
	/// Zeroes the fields at 0 and 16 and gives the slot at offset 8 a 1024-byte malloc buffer,
	/// which FreePlaylist returns with free.
	/// </summary>
	internal unsafe static iPodPlaylist* InitPlaylist(iPodPlaylist* c)
	{
		*(long*)c = 0L;
		*(sbyte**)((byte*)c + 8) = (sbyte*)malloc(1024u);
		*(int*)((byte*)c + 16) = 0;
		return c;
	}

	internal unsafe static void FreePlaylist(iPodPlaylist* c)
	{
		*(long*)c = 0L;
		*(int*)((byte*)c + 16) = 0;
		// The slot is set to null after free, so a later FreePlaylist passes null to free, which
		// C's free ignores.
		free(*(void**)((byte*)c + 8));
		*(void**)((byte*)c + 8) = null;
	}

	/// <summary>
	/// Zeroes every scalar field, then gives the track eight 1024-byte string buffers at offsets
	/// 104 to 160. Each one is released in FreeTrack.
	/// </summary>
	internal unsafe static iPodTrack* InitTrack(iPodTrack* c)
	{
		*(long*)c = 0L;
		*(int*)((byte*)c + 12) = 0;
		*(int*)((byte*)c + 16) = 0;
		*(int*)((byte*)c + 20) = 0;
		*(long*)((byte*)c + 24) = 0L;
		*(long*)((byte*)c + 32) = 0L;
		*(long*)((byte*)c + 40) = 0L;
		*(long*)((byte*)c + 48) = 0L;
		*(long*)((byte*)c + 64) = 0L;
		*(long*)((byte*)c + 72) = 0L;
		*(int*)((byte*)c + 80) = 0;
		*(long*)((byte*)c + 56) = 0L;
		*(int*)((byte*)c + 84) = 0;
		*(int*)((byte*)c + 8) = 0;
		*(int*)((byte*)c + 88) = 0;
		*(long*)((byte*)c + 96) = 0L;
		*(sbyte**)((byte*)c + 104) = (sbyte*)malloc(1024u);
		*(sbyte**)((byte*)c + 112) = (sbyte*)malloc(1024u);
		*(sbyte**)((byte*)c + 120) = (sbyte*)malloc(1024u);
		*(sbyte**)((byte*)c + 128) = (sbyte*)malloc(1024u);
		*(sbyte**)((byte*)c + 136) = (sbyte*)malloc(1024u);
		*(sbyte**)((byte*)c + 152) = (sbyte*)malloc(1024u);
		*(sbyte**)((byte*)c + 160) = (sbyte*)malloc(1024u);
		*(sbyte**)((byte*)c + 144) = (sbyte*)malloc(1024u);
		return c;
	}

	internal unsafe static void FreeTrack(iPodTrack* c)
	{
		*(long*)c = 0L;
		*(int*)((byte*)c + 12) = 0;
		*(int*)((byte*)c + 16) = 0;
		*(int*)((byte*)c + 20) = 0;
		*(long*)((byte*)c + 24) = 0L;
		*(long*)((byte*)c + 32) = 0L;
		*(long*)((byte*)c + 40) = 0L;
		*(long*)((byte*)c + 48) = 0L;
		*(long*)((byte*)c + 64) = 0L;
		*(long*)((byte*)c + 72) = 0L;
		*(int*)((byte*)c + 80) = 0;
		*(long*)((byte*)c + 56) = 0L;
		*(int*)((byte*)c + 84) = 0;
		*(int*)((byte*)c + 8) = 0;
		*(int*)((byte*)c + 88) = 0;
		*(long*)((byte*)c + 96) = 0L;
		// These eight frees match the eight buffers InitTrack allocates, at the same offsets. A
		// buffer added to InitTrack needs a matching free and null here.
		free(*(void**)((byte*)c + 104));
		free(*(void**)((byte*)c + 112));
		free(*(void**)((byte*)c + 120));
		free(*(void**)((byte*)c + 128));
		free(*(void**)((byte*)c + 136));
		free(*(void**)((byte*)c + 152));
		free(*(void**)((byte*)c + 160));
		free(*(void**)((byte*)c + 144));
		*(void**)((byte*)c + 104) = null;
		*(void**)((byte*)c + 112) = null;
		*(void**)((byte*)c + 120) = null;
		*(void**)((byte*)c + 128) = null;
		*(void**)((byte*)c + 136) = null;
		*(int*)((byte*)c + 8) = 0;
		*(void**)((byte*)c + 152) = null;
		*(void**)((byte*)c + 160) = null;
		*(void**)((byte*)c + 144) = null;
	}

	/// <summary>
	/// Copies the device pointer from the start of info into notificationWrapper before branching,
	/// so the wrapper holds the latest device whatever the event code is.
	/// </summary>
	internal unsafe static void deviceNotificationCallback(am_device_notification_callback_info* info)
	{
		*(am_device**)notificationWrapper = *(am_device**)info;
		// Code 1 runs ConnectDevice. Code 2 shuts down the notification proxy and marks both the
		// device and AFC as disconnected without firing callbacks. Any other code changes only the
		// stored device pointer.
		if (*(int*)((byte*)info + 8) == 1)
		{
			ConnectDevice(notificationWrapper);
		}
		else if (*(int*)((byte*)info + 8) == 2)
		{
			ShutdownNotificationProxy(notificationWrapper);
			SetDisconnected(notificationWrapper, doKnock: false);
			SetAfcDisconnected(notificationWrapper, fireCallback: false);
		}
	}

	internal unsafe static void DestroyDeviceWrapper(MobileDeviceWrapper* c)
	{
		// DisconnectDevice does nothing unless the connected flag at offset 32 is set; the int at
		// offset 60 is cleared in either case.
		DisconnectDevice(c);
		if (*(int*)((byte*)c + 60) != 0)
		{
			*(int*)((byte*)c + 60) = 0;
		}
	}

	internal unsafe static void RestartAfcConnection(MobileDeviceWrapper* c)
	{
		// The AFC handle at offset 40 is closed and marked disconnected before ConnectDevice runs.
		// UseStandardAfc and UseAlternateAfc set the flag at offset 35 before calling here, so
		// ConnectDevice runs with the new choice in place.
		AFCConnectionClose(*(afc_connection**)((byte*)c + 40));
		SetAfcDisconnected(c, fireCallback: false);
		ConnectDevice(c);
	}

	internal unsafe static void UseStandardAfc(MobileDeviceWrapper* c)
	{
		// Example: connected with the flag already 0, nothing happens. When disconnected, or
		// connected with the flag at 1, the flag becomes 0 and the connection restarts.
		// UseAlternateAfc mirrors this with the flag at 1.
		if (!IsAfcConnected(c) || *((byte*)c + 35) != 0)
		{
			*((byte*)c + 35) = 0;
			RestartAfcConnection(c);
		}
	}

	internal unsafe static void UseAlternateAfc(MobileDeviceWrapper* c)
	{
		if (!IsAfcConnected(c) || *((byte*)c + 35) == 0)
		{
			*((byte*)c + 35) = 1;
			RestartAfcConnection(c);
		}
	}

	internal unsafe static void DisconnectDevice(MobileDeviceWrapper* c)
	{
		if (IsDeviceConnected(c))
		{
			// The AFC connection is closed before the device disconnect and the session stop, so
			// it is not left open on a device that has gone.
			if (IsAfcConnected(c))
			{
				AFCConnectionClose(*(afc_connection**)((byte*)c + 40));
				SetAfcDisconnected(c, fireCallback: false);
			}
			AMDeviceDisconnect(*(am_device**)c);
			AMDeviceStopSession(*(am_device**)c);
			*((byte*)c + 34) = 0;
			*(am_device**)c = null;
			SetDisconnected(c, doKnock: false);
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsDeviceConnected(MobileDeviceWrapper* c)
	{
		// The single-byte flags are laid out as 32 device connected, 33 AFC connected, 34 session
		// active, 35 alternate AFC, 36 enabled and 37 pending, as the accessors here read and
		// write them.
		return *((byte*)c + 32) != 0;
	}

	internal unsafe static void SetEnabled(MobileDeviceWrapper* c, [MarshalAs(UnmanagedType.U1)] bool enable)
	{
		*(bool*)((byte*)c + 36) = enable;
	}

	internal unsafe static void ShutdownNotificationProxy(MobileDeviceWrapper* c)
	{
		// The proxy pointer at offset 48 is set to null after shutdown, so a repeated call finds
		// null and skips AMDShutdownNotificationProxy.
		if (*(void**)((byte*)c + 48) != null)
		{
			AMDShutdownNotificationProxy(*(void**)((byte*)c + 48));
			*(void**)((byte*)c + 48) = null;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsAfcConnected(MobileDeviceWrapper* c)
	{
		return *((byte*)c + 33) != 0;
	}

	internal unsafe static void SetPendingFlag(MobileDeviceWrapper* c)
	{
		*((byte*)c + 37) = 1;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsSessionActive(MobileDeviceWrapper* c)
	{
		return *((byte*)c + 34) != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsAlternateAfc(MobileDeviceWrapper* c)
	{
		return *((byte*)c + 35) != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool Utf8ToWide(MobileDeviceWrapper* c, sbyte* src, char** dest)
	{
		// Code page 65001 is the Windows UTF-8 code page. With length -1, the first call measures
		// the string including its terminator and returns a char count, and the buffer gets two
		// bytes per char. Example: "abc" measures 4 chars, giving an 8-byte buffer. The caller
		// owns *dest and frees it. A count of 0 from the second call gives false. c is not read.
		int num = MultiByteToWideChar(65001u, 0u, src, -1, null, 0);
		*dest = (char*)malloc((uint)(num * 2));
		num = MultiByteToWideChar(65001u, 0u, src, -1, *dest, num);
		return num > 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool WideToUtf8(MobileDeviceWrapper* c, char* src, sbyte** dest)
	{
		// Same two-pass pattern in the other direction. The byte count includes the terminator, so
		// "é" measures 3 bytes: two for the character and one for the zero.
		int num = WideCharToMultiByte(65001u, 0u, src, -1, null, 0, null, null);
		*dest = (sbyte*)malloc((uint)num);
		num = WideCharToMultiByte(65001u, 0u, src, -1, *dest, num, null, null);
		return num > 0;
	}

	internal static uint RotateLeft(uint x, int bits)
	{
		// Example: RotateLeft(0x80000001, 1) gives 0x00000003. With bits 0, C# masks the 32-bit
		// right-shift count to 0, so the result is x.
		return (x << bits) | (x >> 32 - bits);
	}

	internal unsafe static void WriteUInt32BigEndian(byte* @byte, uint num)
	{
		*@byte = (byte)(num >> 24);
		*(@byte + 1) = (byte)(num >> 16);
		*(@byte + 2) = (byte)(num >> 8);
		*(@byte + 3) = (byte)num;
	}

	/// <summary>
	/// Loads fixed start constants into the five state words at offsets 0 to 16 and zeroes the fill
	/// count at 84 and the length at 88. The 64-byte buffer at offset 20 is left as it is, because
	/// a fill count of 0 already marks it as empty.
	/// </summary>
	internal unsafe static SHA1* InitSha1(SHA1* c)
	{
		*(int*)c = 1732584193;
		*(int*)((byte*)c + 4) = -271733879;
		*(int*)((byte*)c + 8) = -1732584194;
		*(int*)((byte*)c + 12) = 271733878;
		*(int*)((byte*)c + 16) = -1009589776;
		*(int*)((byte*)c + 84) = 0;
		*(int*)((byte*)c + 88) = 0;
		return c;
	}

	internal unsafe static void ClearSha1(SHA1* c)
	{
		*(int*)((byte*)c + 16) = 0;
		*(int*)((byte*)c + 12) = 0;
		*(int*)((byte*)c + 8) = 0;
		*(int*)((byte*)c + 4) = 0;
		*(int*)c = 0;
		// Zeroes the 64-byte input buffer so no buffered input bytes remain after clearing.
		for (int i = 0; i < 64; i++)
		{
			*((byte*)c + 20 + i) = 0;
		}
		*(int*)((byte*)c + 88) = 0;
		*(int*)((byte*)c + 84) = 0;
	}

	/// <summary>
	/// Offset 88 accumulates the total number of bytes passed in; offset 84 holds how many bytes
	/// are currently in the buffer at offset 20.
	/// </summary>
	internal unsafe static void UpdateSha1(SHA1* c, sbyte* data, int num)
	{
		*(int*)((byte*)c + 88) = *(int*)((byte*)c + 88) + num;
		while (num > 0)
		{
			// Example: with 60 bytes buffered and num at 10, space is 4, so 4 bytes are copied,
			// the fill reaches 64 and a block is hashed. The next pass recomputes space from
			// offset 84, so the loop advances only if HashSha1Block leaves the fill count below
			// 64; at 64, space and count would both be 0 and num would never shrink.
			int space = 64 - *(int*)((byte*)c + 84);
			int count = num < space ? num : space;
			memcpy((byte*)c + 20 + *(int*)((byte*)c + 84), data, (uint)count);
			num -= count;
			data += count;
			*(int*)((byte*)c + 84) = *(int*)((byte*)c + 84) + count;
			if (*(int*)((byte*)c + 84) == 64)
			{
				HashSha1Block(c);
			}
		}
	}

	[STAThread]
	internal static int Main(string[] args)
	{
		Process[] processes = null;
		TuneAidHandler tuneAidHandler = null;
		// Both settings are made before any window is created, which Windows Forms requires for
		// them to take effect.
		System.Windows.Forms.Application.EnableVisualStyles();
		System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(defaultValue: false);
		processes = Process.GetProcessesByName("TuneAid");
		// The count includes this process, so the UI starts only when exactly one process named
		// TuneAid is found. A second instance, or a count of 0, returns 0 without showing a
		// window.
		if (processes.Length == 1)
		{
			tuneAidHandler = new TuneAidHandler();
			// Application.Run happens only when the handler produced a window that has not already
			// been disposed; otherwise Main returns 0 straight away.
			if (tuneAidHandler.taWin != null && !tuneAidHandler.taWin.IsDisposed)
			{
				System.Windows.Forms.Application.Run(tuneAidHandler.taWin);
			}
		}
		return 0;
	}

	internal unsafe static void* DestroyDatabase(iPodDBWrapper* c, uint e)
	{
		// Closing first releases the SQLite handle and the owned playlist and track; bit 0 of e
		// then decides whether the wrapper's own block is freed.
		CloseDatabase(c);
		if ((e & 1) != 0)
		{
			delete(c);
		}
		return c;
	}
}
