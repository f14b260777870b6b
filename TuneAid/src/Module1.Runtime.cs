using System;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

namespace CrtImplementationDetails
{
    public static class Progress
    {
        public enum State
        {
            NotStarted,
            Started,
            Finished
        }
    }

    public enum __enative_startup_state
    {
        __uninitialized,
        __initializing,
        __initialized
    }

    /// <summary>
    /// The module's load context; its first field is the handle of the current load message.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct LanguageSupport { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct MessageHandle { }

    public class ThisModule { }
}

/// <summary>
/// The C++ runtime's module state: start-up flags and counters, the lock, and the exit lists.
/// </summary>
internal partial class Module1
{
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;
    // Whether the app domain's globals and the process' native globals are set up, whether the C
    // runtime must be shut down on exit, and how many app domains loaded the module.
    internal static bool appDomainInitialized;
    internal static bool nativeInitialized;
    internal static bool shutdownCrtOnExit;
    internal static int appDomainCount;
    // The process exit list: its first entry, one past its last, and its capacity.
    internal unsafe static delegate* <void>* __onexitbegin_m;
    internal unsafe static delegate* <void>* __onexitend_m;
    internal static uint __exit_list_size;
    // The result of the last fetch from the phone library.
    internal static int lastFetchResult;

    internal static bool IsPerAppDomainPending()
    {
        return perAppDomainProgress != Progress.State.Finished;
    }

    internal static bool IsNativePending()
    {
        return nativeProgress != Progress.State.Finished;
    }

    internal static void SetDefaultDomain()
    {
        isDefaultDomain = true;
    }

    internal unsafe static void InitializePerAppDomain(LanguageSupport* c)
    {
        if (AppDomain.CurrentDomain.IsDefaultAppDomain())
        {
            InitializeDefaultDomainStep(c);
        }
        perAppDomainProgress = Progress.State.Finished;
        appDomainInitialized = true;
        initialized = 1;
    }

    internal unsafe static void RunNativeExitCallback()
    {
        NativeExitCallback(null);
    }

    internal unsafe static void CreateLockHandle(object lockObject)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(lockObject)).ToPointer();
    }

    internal static object GetLockObject()
    {
        return GetLockHandle()?.Target;
    }

    internal unsafe static void FreeLockHandle()
    {
        GCHandle? handle = GetLockHandle();
        if (handle != null)
        {
            handle.Value.Free();
            lockHandle = null;
        }
    }

    internal unsafe static void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
    }

    internal unsafe static void _exit_callback()
    {
        RunExitList(ref __onexitbegin_m, ref __onexitend_m);
    }

    /// <summary>
    /// Calls the registered functions, the last registered first, then frees the list.
    /// </summary>
    private unsafe static void RunExitList(ref delegate* <void>* begin, ref delegate* <void>* end)
    {
        if (begin == null)
        {
            return;
        }
        for (delegate* <void>* p = end; p > begin; )
        {
            p--;
            (*p)();
        }
        Marshal.FreeHGlobal((IntPtr)begin);
        begin = null;
        end = null;
    }

    /// <summary>
    /// The SHA-1 block step: hashes the 64-byte block at offset 20 into the five state words and
    /// empties the block.
    /// </summary>
    internal unsafe static void HashSha1Block(SHA1* c)
    {
        uint* h = (uint*)c;
        byte* block = (byte*)c + 20;
        uint* w = stackalloc uint[80];
        for (int i = 0; i < 16; i++)
        {
            w[i] = (uint)(block[i * 4] << 24 | block[i * 4 + 1] << 16 | block[i * 4 + 2] << 8 | block[i * 4 + 3]);
        }
        for (int i = 16; i < 80; i++)
        {
            w[i] = RotateLeft(w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16], 1);
        }
        uint a = h[0], b = h[1], c2 = h[2], d = h[3], e = h[4];
        for (int i = 0; i < 80; i++)
        {
            uint k, fn;
            if (i < 20) { fn = (b & c2) | (~b & d); k = 0x5A827999; }
            else if (i < 40) { fn = b ^ c2 ^ d; k = 0x6ED9EBA1; }
            else if (i < 60) { fn = (b & c2) | (b & d) | (c2 & d); k = 0x8F1BBCDC; }
            else { fn = b ^ c2 ^ d; k = 0xCA62C1D6; }
            uint t = RotateLeft(a, 5) + fn + e + k + w[i];
            e = d;
            d = c2;
            c2 = RotateLeft(b, 30);
            b = a;
            a = t;
        }
        h[0] += a;
        h[1] += b;
        h[2] += c2;
        h[3] += d;
        h[4] += e;
        *(int*)((byte*)c + 84) = 0;
    }
}
