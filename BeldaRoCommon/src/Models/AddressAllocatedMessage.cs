/*
 * Message carrying one address string and an array of DNS server strings.
 */
using System.ComponentModel.DataAnnotations;

namespace BeldaRo.Common.Models
{
    public class AddressAllocatedMessage : ICommunicationMessage
    {
        public string Address { get; set; }

        public string[] DnsServers { get; set; }
    }
}
