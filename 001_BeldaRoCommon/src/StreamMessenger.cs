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
            await stream.WriteAsync(Encoding.UTF8.GetBytes(json));
        }

        public static async Task<ICommunicationMessage> ReadMessage(this QuicStream stream, CancellationToken cancellationToken)
        {
            var buffer = new byte[1024];
            var messageString = new StringBuilder();
            while (true)
            {
                if (cancellationToken.IsCancellationRequested) break;

                var byteRead = await stream.ReadAsync(buffer, cancellationToken);
                var value = Encoding.UTF8.GetString(buffer, 0, byteRead);
                messageString.Append(value);
                if (byteRead < buffer.Length) break;
            }

            var mc = JsonConvert.DeserializeObject<MessageContainer>(messageString.ToString());
            if (mc == null || mc.Type == null || !typeof(ICommunicationMessage).IsAssignableFrom(mc.Type)) return null;
            var message = JsonConvert.DeserializeObject(mc.Message, mc.Type) as ICommunicationMessage;

            return message;
        }

    }
}
