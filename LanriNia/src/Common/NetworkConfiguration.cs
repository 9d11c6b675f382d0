/*
 * Snapshot of the default gateway, the default interface and its IPv6 state, taken before the
 * tunnel changes them.
 */
using System.Net;

namespace LanriNia.Common
{
    internal class NetworkConfiguration
    {
        public IPAddress DefaultGateway { get; set; }
        public string DefaultInterfaceName { get; set; }
        public bool IsIpv6Enabled { get; set; }
        public uint DefaultInterfaceIndex { get; set; }
    }
}
