/*
 * Envelope that pairs a message's JSON with the type to deserialize it into.
 */
using System;

namespace BeldaRo.Common.Models
{
    public class MessageContainer
    {
        public Type Type { get; set; }

        public string Message { get; set; }
    }
}
