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

            uint value = BitConverter.ToUInt32(bytes, 0);
            return value;
        }

        public static IPAddress ConvertFromIntegerToIpAddress(this uint ipAddress)
        {
            byte[] bytes = BitConverter.GetBytes(ipAddress);
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);

            IPAddress ip = new IPAddress(bytes);

            return ip;
        }
    }
}
