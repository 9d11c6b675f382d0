/*
 * Declares the P/Invoke binding to CreateIpForwardEntry in iphlpapi.dll and the IPv4 route row
 * that it takes by reference; NetworkConfigurator.AddRoute fills the row and calls it.
 */
using System.Runtime.InteropServices;

namespace LanriNia.Common;

internal static class IpForwardApi
{
    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern int CreateIpForwardEntry(ref MIB_IPFORWARDROW pRoute);

    /// <summary>
    /// The fields are plain uints in sequential layout, matching the native row, so their order
    /// must not change.
    /// </summary>
    public struct MIB_IPFORWARDROW
    {
        public uint dwForwardDest;
        public uint dwForwardMask;
        public uint dwForwardPolicy;
        public uint dwForwardNextHop;
        public uint dwForwardIfIndex;
        public uint dwForwardType;
        public uint dwForwardProto;
        public uint dwForwardAge;
        public uint dwForwardNextHopAS;
        public uint dwForwardMetric1;
        public uint dwForwardMetric2;
        public uint dwForwardMetric3;
        public uint dwForwardMetric4;
        public uint dwForwardMetric5;
    }
}
