using BeldaRo.Common;
using BeldaRo.Common.Models;
using LanriNia.Models;
using Serilog;
using System.Net;
using System.Net.Quic;
using System.Net.Security;
using System.Text;

namespace LanriNia.Services;

/// <summary>
/// QUIC link to the VPN peer. The first bidirectional stream carries packets and starts with the
/// server token; the second carries messages. A packet frame is a 4-byte length (BitConverter, host
/// order, as DataReceiver reads it) and then the bytes.
/// </summary>
internal class P2pClientService
{
    private const string ApplicationProtocol = "lanrinia";

    private QuicConnection? _connection;
    private QuicStream? _packetStream;
    private QuicStream? _messageStream;
    private CancellationTokenSource _cancellationTokenSource = new();
    private TaskCompletionSource _connectionEnd = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public event MessageHandler OnMessage = delegate { };

    public async Task Connect(ServerInfo server)
    {
        await Disconnect();

        _cancellationTokenSource = new CancellationTokenSource();
        _connectionEnd = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        _connection = await QuicConnection.ConnectAsync(new QuicClientConnectionOptions
        {
            RemoteEndPoint = server.EndPoint,
            DefaultStreamErrorCode = 0,
            DefaultCloseErrorCode = 0,
            IdleTimeout = TimeSpan.FromSeconds(30),
            KeepAliveInterval = TimeSpan.FromSeconds(10),
            ClientAuthenticationOptions = new SslClientAuthenticationOptions
            {
                ApplicationProtocols = [new SslApplicationProtocol(ApplicationProtocol)],
                TargetHost = server.EndPoint.Address.ToString(),
                // The peer's certificate is its own; the server token is what admits this client.
                RemoteCertificateValidationCallback = (_, _, _, _) => true
            }
        }, _cancellationTokenSource.Token);

        _packetStream = await _connection.OpenOutboundStreamAsync(QuicStreamType.Bidirectional, _cancellationTokenSource.Token);
        var token = Encoding.UTF8.GetBytes(server.Token ?? string.Empty);
        await SendData(token, token.Length);

        _messageStream = await _connection.OpenOutboundStreamAsync(QuicStreamType.Bidirectional, _cancellationTokenSource.Token);
        _ = ReadMessages(_messageStream, _connectionEnd, _cancellationTokenSource.Token);
    }

    /// <summary>
    /// Raises OnMessage for each message until the stream ends or fails, which ends the connection.
    /// </summary>
    private async Task ReadMessages(QuicStream stream, TaskCompletionSource connectionEnd, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var message = await stream.ReadMessage(cancellationToken);
                if (message == null)
                {
                    break;
                }

                OnMessage(message);
            }
        }
        catch (Exception ex) when (ex is QuicException or OperationCanceledException or ObjectDisposedException)
        {
            Log.Logger.Information($"Message stream closed: {ex.Message}");
        }
        finally
        {
            connectionEnd.TrySetResult();
        }
    }

    public async Task SendMessage<T>(T message) where T : ICommunicationMessage
    {
        var stream = _messageStream ?? throw new InvalidOperationException("Not connected");
        await stream.SendMessage(message);
    }

    /// <summary>
    /// Writes one frame: the length, then the first count bytes of the buffer.
    /// </summary>
    public async Task<int> SendData(byte[] buffer, int count)
    {
        var stream = _packetStream ?? throw new InvalidOperationException("Not connected");
        await stream.WriteAsync(BitConverter.GetBytes(count), _cancellationTokenSource.Token);
        await stream.WriteAsync(buffer.AsMemory(0, count), _cancellationTokenSource.Token);
        return count;
    }

    /// <summary>
    /// Reads exactly count bytes into the buffer at offset; fewer (0 when nothing came) only when the
    /// stream ends.
    /// </summary>
    public async Task<int> ReceiveData(byte[] buffer, int offset, int count)
    {
        var stream = _packetStream ?? throw new InvalidOperationException("Not connected");
        var received = 0;

        while (received < count)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset + received, count - received), _cancellationTokenSource.Token);
            if (read == 0)
            {
                break;
            }

            received += read;
        }

        return received;
    }

    public Task WaitConnectionEnd() => _connectionEnd.Task;

    public async Task Disconnect()
    {
        _cancellationTokenSource.Cancel();

        var connection = _connection;
        _connection = null;
        _packetStream = null;
        _messageStream = null;

        if (connection != null)
        {
            try
            {
                await connection.CloseAsync(0);
            }
            catch (Exception ex)
            {
                Log.Logger.Warning(ex, "Unable to close the connection");
            }

            await connection.DisposeAsync();
        }

        _connectionEnd.TrySetResult();
    }

    /// <summary>
    /// The peer's address, which must keep using the physical gateway.
    /// </summary>
    public IPAddress[] GetExcludedIpAddresses()
    {
        return _connection == null ? [] : [_connection.RemoteEndPoint.Address];
    }
}
