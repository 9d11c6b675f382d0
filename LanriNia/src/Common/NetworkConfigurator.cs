/*
 * Reads and changes Windows network settings in three ways: WMI queries on
 * Win32_NetworkAdapterConfiguration and the StandardCimv2 classes, IP Helper calls through
 * IpInterfaceApi, NetworkInterfaceApi and IpForwardApi, and the .NET NetworkInterface list.
 * ScanDefaultConfiguration combines several of them to find the adapter Windows would use for
 * internet traffic, its IPv4 index, a gateway and its IPv6 binding state. The other methods are
 * independent setters and lookups. Each one is keyed by interface index, by adapter name or by
 * adapter description, so callers must pass the identifier that method expects. The only state
 * shared between calls is the static server address.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using Serilog;

namespace LanriNia.Common;

[SuppressMessage("Interoperability", "CA1416:Проверка совместимости платформы", Justification = "All methods are designed to work only on Windows platform")]
internal static class NetworkConfigurator
{
    /// <summary>
    /// This is a public static field rather than readonly, so any reassignment is seen by every
    /// later reader.
    /// </summary>
    public static IPAddress WinTunServerIpv4 = IPAddress.Parse("10.99.0.1");

    public static async Task<NetworkConfiguration> ScanDefaultConfiguration()
    {
        // Runs on the thread pool because the WMI queries and interface enumeration below block.
        return await Task.Run(async () =>
        {
            var defaultInterface = GetDefaultInterface();
            // This index is the same number GetBestInterface reported for the chosen adapter.
            var interfaceIndex = defaultInterface.GetIPProperties().GetIPv4Properties().Index;
            var interfaceName = defaultInterface?.Name ?? string.Empty;
            // The gateway comes from its own WMI query and is not taken from defaultInterface; see
            // GetDefaultGateway.
            var defaultGateway = GetDefaultGateway();
            var isIpv6Enabled = GetIpv6InterfaceState(defaultInterface.Name);
            Log.Logger.Information($"Default interface: '{interfaceName}'; Default gateway: {defaultGateway}; Ipv6 status: {isIpv6Enabled}");

            // The index is cast to uint because that is the form SetDnsClientServerAddress,
            // SetInterfaceMtu and AddRoute take.
            return new NetworkConfiguration
            {
                DefaultGateway = IPAddress.Parse(defaultGateway),
                DefaultInterfaceName = interfaceName,
                IsIpv6Enabled = isIpv6Enabled,
                DefaultInterfaceIndex = (uint)interfaceIndex,
            };
        });
    }

    public static IPAddress[] GetDnsServers(string interfaceName)
    {
        // The DNS client classes live in the StandardCimv2 namespace, and adapters there are
        // matched by ElementName.
        using var searcher = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT * FROM MSFT_DNSClientServerAddress");
        using var results = searcher.Get();
        var dnsList = new List<IPAddress>();

        foreach (var moDNS in results)
        {
            var name = moDNS["ElementName"] as string;

            // Every matching object adds its servers, so several matches yield one concatenated
            // list in enumeration order.
            if (interfaceName.Equals(name, StringComparison.CurrentCultureIgnoreCase))
            {
                // A null ServerAddresses counts as no servers, and entries that fail to parse
                // after trimming are skipped.
                var servers = (string[])moDNS["ServerAddresses"] ?? [];
                foreach (var dns in servers)
                {
                    if (IPAddress.TryParse(dns.Trim(), out var ipAddress))
                    {
                        if (ipAddress != null)
                        {
                            dnsList.Add(ipAddress);
                        }
                    }
                }
            }
        }

        return dnsList.ToArray();
    }

    public static void SetDnsClientServerAddress(uint interfaceIndex, string[] dnsServers)
    {
        // Only IP-enabled adapters are returned, and each is matched on InterfaceIndex rather than
        // on name.
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=TRUE");
        using var results = searcher.Get();

        foreach (ManagementObject networkConfiguration in results)
        {
            var index = Convert.ToUInt32(networkConfiguration["InterfaceIndex"]);
            if (interfaceIndex == index)
            {
                var parameters = networkConfiguration.GetMethodParameters("SetDNSServerSearchOrder");
                // The array becomes the whole search order, with the first entry tried first.
                parameters["DNSServerSearchOrder"] = dnsServers;
                // Any non-zero WMI return value aborts with its hex code. If no adapter has the
                // index, nothing changes and no error is raised.
                var result = (uint)networkConfiguration.InvokeMethod("SetDNSServerSearchOrder", parameters, null)["ReturnValue"];
                if (result != 0)
                {
                    throw new Exception($"Unable to setup DNS: 0x{result:X}");
                }
            }
        }
    }

    public static uint GetInterfaceIndexByName(string name)
    {
        // The first interface whose name matches, ignoring case, wins and its IPv4 index is
        // returned; with no match the exception below is thrown.
        foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces().AsSpan())
            if (networkInterface.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return (uint)networkInterface.GetIPProperties().GetIPv4Properties().Index;

        throw new Exception("Interface not found");
    }

    public static void SetStaticIPv4(string adapterDescription, string ipAddress, string subnetMask, string? gateway = null)
    {
        // Single quotes in the description are doubled so the description stays inside the WQL
        // string literal; every adapter with that exact description is configured.
        using var searcher = new ManagementObjectSearcher(new SelectQuery($"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE Description = '{adapterDescription.Replace("'", "''")}'"));
        foreach (ManagementObject mo in searcher.Get())
        {
            using (var parameters = mo.GetMethodParameters("EnableStatic"))
            {
                parameters["IPAddress"] = new[] { ipAddress };
                parameters["SubnetMask"] = new[] { subnetMask };
                mo.InvokeMethod("EnableStatic", parameters, null);

                // The gateway is applied only after EnableStatic and only when it is non-empty,
                // with a cost metric of 1.
                if (!string.IsNullOrEmpty(gateway))
                {
                    using (var gatewayParams = mo.GetMethodParameters("SetGateways"))
                    {
                        gatewayParams["DefaultIPGateway"] = new[] { gateway };
                        gatewayParams["GatewayCostMetric"] = new[] { 1 };
                        mo.InvokeMethod("SetGateways", gatewayParams, null);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The ipv6 flag selects the family: AF_INET6, or AF_INET otherwise. The row starts from
    /// InitializeIpInterfaceEntry defaults, with only the MTU set.
    /// </summary>
    public static void SetInterfaceMtu(uint interfaceIndex, uint mtu, bool ipv6 = false)
    {
        // The LUID is resolved first because the row is addressed by LUID, with its index cleared
        // to zero.
        var result = IpInterfaceApi.ConvertInterfaceIndexToLuid(interfaceIndex, out var interfaceLuid);
        if (result != 0) throw new InvalidOperationException($"Unable to get interface luid: 0x{result:X}");

        var row = new IpInterfaceApi.MIB_IPINTERFACE_ROW();
        IpInterfaceApi.InitializeIpInterfaceEntry(ref row);
        row.Family = (ushort)(ipv6 ? IpInterfaceApi.ADDRESS_FAMILY.AF_INET6 : IpInterfaceApi.ADDRESS_FAMILY.AF_INET);
        row.InterfaceLuid = interfaceLuid;
        row.InterfaceIndex = 0;
        row.NlMtu = mtu;

        result = IpInterfaceApi.SetIpInterfaceEntry(ref row);
        if (result != 0)
        {
            throw new Exception($"SetIpInterfaceEntry failed: 0x{result:X}");
        }
    }

    public static void SetIPv6Metric(uint interfaceIndex, uint metric)
    {
        var result = IpInterfaceApi.ConvertInterfaceIndexToLuid(interfaceIndex, out var interfaceLuid);
        if (result != 0) throw new InvalidOperationException($"ConvertInterfaceIndexToLuid: 0x{result:X}");

        var row = new IpInterfaceApi.MIB_IPINTERFACE_ROW();
        IpInterfaceApi.InitializeIpInterfaceEntry(ref row);
        row.Family = (ushort)IpInterfaceApi.ADDRESS_FAMILY.AF_INET6;
        row.InterfaceLuid = interfaceLuid;
        row.InterfaceIndex = 0;

        // Unlike SetInterfaceMtu, this reads the live IPv6 row first, so every other field keeps
        // its current value and only the metric changes.
        result = IpInterfaceApi.GetIpInterfaceEntry(ref row);
        if (result != 0) throw new InvalidOperationException($"GetIpInterfaceEntry: 0x{result:X}");

        // Automatic metric is switched off; otherwise the manual value set next would not be used.
        row.UseAutomaticMetric = 0;
        row.Metric = metric;

        result = IpInterfaceApi.SetIpInterfaceEntry(ref row);
        if (result != 0) throw new InvalidOperationException($"SetIpInterfaceEntry failed: 0x{result:X}");
    }

    public static void SetIpv6InterfaceState(string interfaceName, bool enabled)
    {
        // Rows for component ms_tcpip6 are the per-adapter IPv6 bindings, and the chosen Enable or
        // Disable method is invoked on each row whose Name matches.
        using var query = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT * FROM MSFT_NetAdapterBindingSettingData WHERE ComponentID='ms_tcpip6'");
        using var results = query.Get();
        var methodName = enabled ? "Enable" : "Disable";
        foreach (ManagementObject managementObject in results)
        {
            // An error on one row is swallowed so the loop moves on to the remaining rows; the
            // caller gets no failure signal.
            try
            {
                var name = managementObject["Name"] as string;

                if (!interfaceName.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }

                var inParams = managementObject.GetMethodParameters(methodName);
                managementObject.InvokeMethod(methodName, inParams, new InvokeMethodOptions());
            }
            catch { }
        }
    }

    public static bool GetIpv6InterfaceState(string interfaceName)
    {
        using var query = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT * FROM MSFT_NetAdapterBindingSettingData WHERE ComponentID='ms_tcpip6'");
        using var results = query.Get();
        foreach (ManagementObject managementObject in results)
        {
            try
            {
                var name = managementObject["Name"] as string;

                if (!interfaceName.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }

                // The first matching row decides, with its Enabled property converted to bool. No
                // match, or an error on every match, yields false.
                return Convert.ToBoolean(managementObject["Enabled"]);
            }
            catch { }
        }

        return false;
    }

    public static void AddRoute(IPAddress destinationIp, IPAddress mask, IPAddress nextHop, uint interfaceIndex, uint metric)
    {
        var route = new IpForwardApi.MIB_IPFORWARDROW
        {
            dwForwardDest = BitConverter.ToUInt32(destinationIp.GetAddressBytes(), 0),
            dwForwardMask = BitConverter.ToUInt32(mask.GetAddressBytes(), 0),
            dwForwardNextHop = BitConverter.ToUInt32(nextHop.GetAddressBytes(), 0),
            dwForwardMetric1 = metric,
            dwForwardType = 3,
            dwForwardProto = 3,
            dwForwardAge = 0,
            dwForwardIfIndex = interfaceIndex,
        };

        var result = IpForwardApi.CreateIpForwardEntry(ref route);
        // Both zero and 5010 are treated as success; any other code becomes a UserException.
        if (result == 0) return;
        if (result == 5010) return;
        throw new UserException("Unable create route");
    }

    public static string GetDefaultGateway()
    {
        try
        {
            // https://docs.microsoft.com/en-us/windows/desktop/CIMWin32Prov/win32-networkadapterconfiguration
            using var query = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True");
            using var results = query.Get();
            // The first IP-enabled adapter in WMI order that has a gateway wins, whichever adapter
            // GetDefaultInterface picked.
            foreach (var queryObj in results)
            {
                var addresses = (string[])queryObj["DefaultIPGateway"];
                if (addresses != null && addresses.Length > 0)
                {
                    return addresses[0];
                }
            }
        }
        catch (Exception ex)
        {
            // A failure is logged as a warning and falls through to the empty-string result.
            Log.Logger.Warning(ex, "Unable to get information about Default interface");
        }

        return string.Empty;
    }

    public static NetworkInterface GetDefaultInterface()
    {
        if (NetworkInterfaceApi.GetBestInterface(BitConverter.ToUInt32(IPAddress.Parse("8.8.8.8").GetAddressBytes(), 0), out var bestIfIndex) != 0)
        {
            throw new Exception("Unable to find best interface index");
        }

        // The index is mapped back to a NetworkInterface that supports IPv4; with no match
        // FirstOrDefault gives null.
        return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(ni => ni.Supports(NetworkInterfaceComponent.IPv4) && ni.GetIPProperties().GetIPv4Properties().Index == bestIfIndex)!;
    }
}
