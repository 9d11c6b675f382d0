/*
 * Describes a span of IPv4 addresses between two ends and lists them lazily by turning both ends
 * into 32-bit numbers with IpAddressHelper and counting upward.
 */
using System.Collections.Generic;
using System.Net;

namespace BeldaRo.Common
{
    public class IPAddressRange : IEnumerable<IPAddress>
    {
        private IPAddress _from;
        private IPAddress _to;

        public IPAddressRange(IPAddress from, IPAddress to)
        {
            _from = from;
            _to = to;
        }

        /// <summary>
        /// Each enumeration starts again from _from. The upper end is not yielded: ends worth 5 and
        /// 8 as numbers give 5, 6 and 7, and nothing comes out when _to is not above _from.
        /// </summary>
        public IEnumerator<IPAddress> GetEnumerator()
        {
            var fromIndex = _from.ConvertFromIpAddressToInteger();
            var toIndex = _to.ConvertFromIpAddressToInteger();

            for (uint i = fromIndex; i < toIndex; i++)
            {
                yield return i.ConvertFromIntegerToIpAddress();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public override string ToString()
        {
            return _from.ToString() + "-" + _to.ToString();
        }
    }
}
