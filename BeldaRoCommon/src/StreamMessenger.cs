/*
 * Sends and receives ICommunicationMessage objects over a QUIC stream as length-prefixed JSON. The
 * sender serializes the message, wraps that text with its type in a MessageContainer, serializes
 * the container, and writes the length and then the UTF-8 bytes. The reader undoes these steps in
 * reverse order. Both ends use BitConverter for the length, so they must share its byte order.
 */
using Newtonsoft.Json;
using BeldaRo.Common.Models;
using System;
using System.Net.Quic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BeldaRo.Common
{
    public static class StreamMessenger
    {
        public static async Task SendMessage<T>(this QuicStream stream, T message)
            where T : ICommunicationMessage
        {
            var mc = new MessageContainer()
            {
                Message = JsonConvert.SerializeObject(message),
                Type = typeof(T),
            };

            var json = JsonConvert.SerializeObject(mc);
            var bytes = Encoding.UTF8.GetBytes(json);
            // Each message goes after its 4-byte length (BitConverter), so the reader knows where it
            // ends.
            await stream.WriteAsync(BitConverter.GetBytes(bytes.Length));
            await stream.WriteAsync(bytes);
        }

        public static async Task<ICommunicationMessage> ReadMessage(this QuicStream stream, CancellationToken cancellationToken)
        {
            // Reads one whole message, however the network splits or joins it; null when the stream
            // ends first.
            var length = new byte[4];
            if (await stream.ReadAtLeastAsync(length, length.Length, false, cancellationToken) < length.Length) return null;
            var buffer = new byte[BitConverter.ToInt32(length)];
            if (await stream.ReadAtLeastAsync(buffer, buffer.Length, false, cancellationToken) < buffer.Length) return null;
            var messageString = Encoding.UTF8.GetString(buffer);

            var mc = JsonConvert.DeserializeObject<MessageContainer>(messageString);
            // Checks that the named type is a message type before the second deserialize, which
            // builds whatever type the container names.
            if (mc == null || mc.Type == null || !typeof(ICommunicationMessage).IsAssignableFrom(mc.Type)) return null;
            return JsonConvert.DeserializeObject(mc.Message, mc.Type) as ICommunicationMessage;
        }

    }
}
