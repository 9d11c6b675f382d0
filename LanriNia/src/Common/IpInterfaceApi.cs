/*
 * Declares iphlpapi bindings and the MIB_IPINTERFACE_ROW layout used to read and change
 * per-interface IP settings. A row is first prepared with InitializeIpInterfaceEntry. Family and
 * either InterfaceLuid or InterfaceIndex are then filled in, so GetIpInterfaceEntry can load the
 * current values. After edits, the same row is passed to SetIpInterfaceEntry.
 * ConvertInterfaceIndexToLuid turns an interface index into the LUID the row can carry. The calls
 * that return a uint give NO_ERROR (zero) on success and a Win32 error code otherwise.
 */
using System.Runtime.InteropServices;

namespace LanriNia.Common;

internal static class IpInterfaceApi
{
    /// <summary>
    /// Values match the Windows address family constants and fit the row's 16-bit Family field:
    /// AF_INET selects the IPv4 settings of an interface, AF_INET6 the IPv6 ones.
    /// </summary>
    public enum ADDRESS_FAMILY : ushort
    {
        AF_INET = 2,
        AF_INET6 = 23,
    }

    [ComVisible(false)]
    internal enum NL_ROUTER_DISCOVERY_BEHAVIOR
    {
        RouterDiscoveryDisabled = 0,
        RouterDiscoveryEnabled = 1,
        RouterDiscoveryDhcp = 2,
        /// <summary>
        /// The value -1 tells SetIpInterfaceEntry to leave the current router discovery setting as
        /// it is.
        /// </summary>
        RouterDiscoveryUnchanged = -1
    }

    [ComVisible(false)]
    internal enum NL_LINK_LOCAL_ADDRESS_BEHAVIOR
    {
        LinkLocalAlwaysOff = 0,
        LinkLocalDelayed = 1,
        LinkLocalAlwaysOn = 2,
        /// <summary>
        /// The value -1 tells SetIpInterfaceEntry to leave the current link-local address setting
        /// as it is.
        /// </summary>
        LinkLocalUnchanged = -1
    }

    /// <summary>
    /// Every offset is spelled out so the managed struct matches the native row byte for byte. A
    /// field at a wrong offset would shift what Windows reads for every value after it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 8, CharSet = CharSet.Auto)]
    [ComVisible(false)]
    internal struct MIB_IPINTERFACE_ROW
    {
        [FieldOffset(0)]
        [MarshalAs(UnmanagedType.U2)]
        internal UInt16 Family;

        /// <summary>
        /// Family takes only two bytes, so bytes 2 to 7 are padding that puts the 64-bit LUID on an
        /// 8-byte boundary.
        /// </summary>
        [FieldOffset(8)]
        [MarshalAs(UnmanagedType.U8)]
        internal UInt64 InterfaceLuid;

        [FieldOffset(16)]
        [MarshalAs(UnmanagedType.U4)]
        internal UInt32 InterfaceIndex;

        [FieldOffset(20)]
        [MarshalAs(UnmanagedType.U4)]
        internal UInt32 MaxReassemblySize;

        [FieldOffset(24)]
        [MarshalAs(UnmanagedType.U8)]
        internal UInt64 InterfaceIdentifier;

        [FieldOffset(32)]
        [MarshalAs(UnmanagedType.U4)]
        internal UInt32 MinRouterAdvertisementInterval;

        [FieldOffset(36)]
        [MarshalAs(UnmanagedType.U4)]
        internal UInt32 MaxRouterAdvertisementInterval;

        /// <summary>
        /// The flags from here to offset 48 are single bytes, zero meaning off and nonzero meaning
        /// on, packed one per offset.
        /// </summary>
        [FieldOffset(40)]
        [MarshalAs(UnmanagedType.U1)]
        internal Byte AdvertisingEnabled;

        [FieldOffset(41)]
        [MarshalAs(UnmanagedType.U1)]
        internal Byte ForwardingEnabled;

        [FieldOffset(42)]
        [MarshalAs(UnmanagedType.U1)]
        internal Byte WeakHostSend;

        [FieldOffset(43)]
        [MarshalAs(UnmanagedType.U1)]
        internal Byte WeakHostReceive;

        [FieldOffset(44)]
        [MarshalAs(UnmanagedType.U1)]
        internal Byte UseAutomaticMetric;

        [FieldOffset(45)]
        [MarshalAs(UnmanagedType.U1)]
        internal Byte UseNeighborUnreachabilityDetection;

        [FieldOffset(46)]
        [MarshalAs(UnmanagedType.U1)]
        internal Byte ManagedAddressConfigurationSupported;

        [FieldOffset(47)]
        [MarshalAs(UnmanagedType.U1)]
        internal Byte OtherStatefulConfigurationSupported;

        [FieldOffset(48)]
        [MarshalAs(UnmanagedType.U1)]
        internal Byte AdvertiseDefaultRoute;

        /// <summary>
        /// Bytes 49 to 51 are padding, so this 32-bit enum sits on a 4-byte boundary after the
        /// single-byte flag at 48.
        /// </summary>
        [FieldOffset(52)]
        [MarshalAs(UnmanagedType.I4)]
        internal NL_ROUTER_DISCOVERY_BEHAVIOR RouterDiscoveryBehavior;

        [FieldOffset(56)]
        [MarshalAs(UnmanagedType.U4)]
        internal UInt32 DadTransmits;

        [FieldOffset(60)]
        [MarshalAs(UnmanagedType.U4)]
        internal UInt32 BaseReachableTime;

        [FieldOffset(64)]
        [MarshalAs(UnmanagedType.U4)]
        internal UInt32 RetransmitTime;

        [FieldOffset(68)]
        [MarshalAs(UnmanagedType.U4)]
        internal UInt32 PathMtuDiscoveryTimeout;

        [FieldOffset(72)]
        [MarshalAs(UnmanagedType.I4)]
        internal NL_LINK_LOCAL_ADDRESS_BEHAVIOR LinkLocalAddressBehavior;

        [FieldOffset(76)]
        [MarshalAs(UnmanagedType.I4)]
        internal UInt32 LinkLocalAddressTimeout;

        /// <summary>
        /// Sixteen 32-bit entries fill 64 bytes, and 80 plus 64 gives 144, the offset of the next
        /// field.
        /// </summary>
        [FieldOffset(80)]
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType=UnmanagedType.U4, SizeConst = 16)]
        internal UInt32[] ZoneIndices;

        [FieldOffset(144)]
        [MarshalAs(UnmanagedType.U4)]
        internal UInt32 SitePrefixLength;

        [FieldOffset(148)]
        [MarshalAs(UnmanagedType.U4)]
        internal UInt32 Metric;

        [FieldOffset(152)]
        [MarshalAs(UnmanagedType.U4)]
        internal UInt32 NlMtu;

        /// <summary>
        /// The readonly fields that follow report interface state returned by GetIpInterfaceEntry.
        /// C# code can read them but cannot assign them.
        /// </summary>
        [FieldOffset(156)]
        [MarshalAs(UnmanagedType.U1)]
        internal readonly Byte Connected;

        [FieldOffset(157)]
        [MarshalAs(UnmanagedType.U1)]
        internal readonly Byte SupportsWakeUpPatterns;

        [FieldOffset(158)]
        [MarshalAs(UnmanagedType.U1)]
        internal readonly Byte SupportsNeighborDiscovery;

        [FieldOffset(159)]
        [MarshalAs(UnmanagedType.U1)]
        internal readonly Byte SupportsRouterDiscovery;

        [FieldOffset(160)]
        [MarshalAs(UnmanagedType.U4)]
        internal readonly UInt32 ReachableTime;

        [FieldOffset(164)]
        [MarshalAs(UnmanagedType.U1)]
        internal readonly Byte TransmitOffload;

        [FieldOffset(165)]
        [MarshalAs(UnmanagedType.U1)]
        internal readonly Byte ReceiveOffload;

        /// <summary>
        /// Unlike the readonly fields just above, this flag is writable, so it can be set before
        /// the row is passed to SetIpInterfaceEntry.
        /// </summary>
        [FieldOffset(166)]
        [MarshalAs(UnmanagedType.U1)]
        internal Byte DisableDefaultRoutes;
    }

    /// <summary>
    /// https://learn.microsoft.com/en-us/windows/win32/api/netioapi/nf-netioapi-setipinterfaceentry
    /// </summary>
    /// <param name="row">MIB_IPINTERFACE_ROW – A pointer to the row that will be applied to the TCP/IP configuration.</param>
    /// <returns>NO_ERROR if successful or an error code otherwise.</returns>
    [DllImport("iphlpapi.dll", SetLastError = true)]
   public static extern uint SetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);

    /// <summary>
    /// https://learn.microsoft.com/en-us/windows/win32/api/netioapi/nf-netioapi-initializeipinterfaceentry
    /// </summary>
    /// <param name="row">MIB_IPINTERFACE_ROW</param>
    [DllImport("iphlpapi.dll")]
    public static extern void InitializeIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);

    /// <summary>
    /// https://learn.microsoft.com/en-us/windows/win32/api/netioapi/nf-netioapi-convertinterfaceindextoluid
    /// </summary>
    /// <param name="InterfaceIndex">InterfaceIndex</param>
    /// <param name="InterfaceLuid">InterfaceLuid</param>
    /// <returns>return NO_ERROR or error code</returns>
    [DllImport("iphlpapi.dll")]
    public static extern uint ConvertInterfaceIndexToLuid(UInt32 InterfaceIndex, out UInt64 InterfaceLuid);

    /// <summary>
    /// https://learn.microsoft.com/en-us/windows/win32/api/netioapi/nf-netioapi-getipinterfaceentry
    /// </summary>
    /// <param name="row">A pointer to the row filled in by this function.</param>
    /// <returns>NO_ERROR if successful or an error code otherwise.</returns>
    [DllImport("iphlpapi.dll")]
    public static extern uint GetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);
}
