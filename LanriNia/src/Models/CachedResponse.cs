/*
 * Holds a response text under a name, together with the date it was requested.
 */
using LiteDB;
using System;

namespace LanriNia.Models
{
    internal class CachedResponse
    {
        public string Name { get; set; }
        public string ResponseText { get; set; }
        public DateTime RequestDate { get; set; }
    }
}
