/*
 * Imports GetBestInterface, which yields the interface index Windows would use to reach an IPv4
 * destination.
 */
using System.Runtime.InteropServices;

namespace LanriNia.Common;

internal static class NetworkInterfaceApi
{
    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);
}
