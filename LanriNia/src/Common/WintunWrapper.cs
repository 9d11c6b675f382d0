/*
 * Binds the Wintun driver's exported functions. An adapter is opened by name or created, and a
 * session is started on it with a ring capacity that must be a power of two. Outgoing packets are
 * allocated in the session and then sent. Each received packet must be released back to the
 * session. The session is ended before the adapter is closed. Handles are nint values that are
 * zero on failure.
 */
using System.Runtime.InteropServices;

namespace LanriNia.Common;

//https://www.wintun.net/
internal static class WintunWrapper
{
    private const string Dll = "wintun.dll";

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint WintunOpenAdapter([MarshalAs(UnmanagedType.LPWStr)] string name);

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint WintunCreateAdapter([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string tunnelType, ref Guid requestedGUID);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void WintunCloseAdapter(nint adapter);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint WintunStartSession(nint adapter, uint capacity);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void WintunEndSession(nint session);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint WintunAllocateSendPacket(nint session, uint packetSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void WintunSendPacket(nint session, nint packet);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint WintunReceivePacket(nint session, out uint packetSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void WintunReleaseReceivePacket(nint session, nint packet);
}
