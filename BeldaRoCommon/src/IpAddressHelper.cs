/*
 * Extension methods that turn an IPv4 address into an unsigned 32-bit number with the first octet
 * as its most significant byte, and back again.
 */
using System;
using System.Net;
using System.Text;

namespace BeldaRo.Common
{
    public static class IpAddressHelper
    {

        public static uint ConvertFromIpAddressToInteger(this IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();

            // flip big-endian(network order) to little-endian
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);

            return BitConverter.ToUInt32(bytes, 0);
        }

        public static IPAddress ConvertFromIntegerToIpAddress(this uint ipAddress)
        {
            // GetBytes gives host order, so little-endian machines reverse the bytes into the
            // network order that IPAddress expects.
            byte[] bytes = BitConverter.GetBytes(ipAddress);
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);

            return new IPAddress(bytes);
        }
    }
}
