using System.Runtime.InteropServices;

namespace Morph.Core;

/// <summary>Asks Windows to keep the system on while a batch is converting.
/// A movie is the longest thing this app does, and "convert this folder and go to bed" is a
/// reasonable way to use it.</summary>
public static class KeepAwake
{
    private static readonly object Gate = new();
    private static IntPtr _request;

    public static bool Active { get { lock (Gate) return _request != IntPtr.Zero; } }

    public static void On()
    {
        lock (Gate)
        {
            // Calling On twice keeps one request; a single Off then releases it.
            if (_request != IntPtr.Zero) return;
            var ctx = new REASON_CONTEXT { Version = 0, Flags = 1 /*POWER_REQUEST_CONTEXT_SIMPLE_STRING*/, Reason = "Morph is converting files" };
            IntPtr h = PowerCreateRequest(ref ctx);
            // A failed request returns 0 or INVALID_HANDLE_VALUE (-1).
            if (h == IntPtr.Zero || h == new IntPtr(-1)) return;
            // The handle is kept only once the request is actually set, otherwise it is closed
            // here so nothing leaks.
            if (PowerSetRequest(h, 1 /*PowerRequestSystemRequired*/)) _request = h;
            else CloseHandle(h);
        }
    }

    public static void Off()
    {
        lock (Gate)
        {
            if (_request == IntPtr.Zero) return;
            // Cleared before closing so the system may sleep again.
            PowerClearRequest(_request, 1);
            CloseHandle(_request);
            _request = IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct REASON_CONTEXT
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)] public string Reason;
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr PowerCreateRequest(ref REASON_CONTEXT context);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool PowerSetRequest(IntPtr request, int type);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool PowerClearRequest(IntPtr request, int type);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
}
