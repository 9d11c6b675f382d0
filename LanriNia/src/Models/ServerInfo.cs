/*
 * Server chosen by VpnClientService.GetServer: the endpoint to connect to, its token, its country
 * name and its map coordinates.
 */
using System.Net;

namespace LanriNia.Models
{
    internal class ServerInfo
    {
        public IPEndPoint EndPoint { get; set; }
        public string Token { get; set; }
        public string CountryName { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
    }
}
