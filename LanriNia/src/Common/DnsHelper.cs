/*
 * Resolves a host name to its first 4-byte (IPv4) address and caches the answer per host for the
 * process lifetime. A host with no IPv4 address gives null, and that null is cached too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace LanriNia.Common
{
    internal static class DnsHelper
    {
        static Dictionary<string, IPAddress> _cache = new Dictionary<string, IPAddress>();

        public static async Task<IPAddress> ResolveIpv4(string host)
        {
            if (_cache.TryGetValue(host, out IPAddress cachedItem))
            {
                return cachedItem;
            }

            var ip = 
                (await Dns.GetHostAddressesAsync(host)).Where(x => x.GetAddressBytes().Length == 4)?.FirstOrDefault();
            
            _cache.TryAdd(host, ip);
            
            return ip;
        }
    }
}
