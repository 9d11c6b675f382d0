// Stand-in for the VPN service's VPN server, for local runs and tests; not the real service.
using System.Net;
using System.Net.Quic;
using System.Net.Security;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BeldaRo.Common;
using BeldaRo.Common.Models;

namespace BackendServer;

/// <summary>
/// QUIC peer the client tunnels to. Per connection: stream 1 carries frames (4-byte host-order
/// length, then the bytes), the first being the server token; stream 2 carries messages. Every
/// packet frame is echoed back; an AddressAllocationRequest gets an address from the pool.
/// </summary>
public class VpnPeer(Store store, ILogger<VpnPeer> log) : BackgroundService
{
    const long BadTokenError = 1;
    static readonly SslApplicationProtocol Alpn = new("lanrinia");
    readonly IPAddressRange _pool = new(IPAddress.Parse("10.99.0.2"), IPAddress.Parse("10.99.0.255"));
    readonly HashSet<IPAddress> _inUse = [];

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!QuicListener.IsSupported)
        {
            log.LogInformation("QUIC is not supported on this machine; the VPN peer is off");
            return;
        }
        await Listen(ct);
    }

    [SupportedOSPlatform("windows"), SupportedOSPlatform("linux"), SupportedOSPlatform("macos")]
    async Task Listen(CancellationToken ct)
    {
        try
        {
            using var certificate = CreateCertificate();
            await using var listener = await QuicListener.ListenAsync(new QuicListenerOptions
            {
                ListenEndPoint = new IPEndPoint(IPAddress.Parse(store.VpnAddress), store.VpnPort),
                ApplicationProtocols = [Alpn],
                ConnectionOptionsCallback = (_, _, _) => ValueTask.FromResult(new QuicServerConnectionOptions
                {
                    DefaultStreamErrorCode = 0,
                    DefaultCloseErrorCode = 0,
                    ServerAuthenticationOptions = new SslServerAuthenticationOptions { ApplicationProtocols = [Alpn], ServerCertificate = certificate },
                }),
            }, ct);
            log.LogInformation("VPN peer listening on {EndPoint}", listener.LocalEndPoint);
            while (true)
            {
                QuicConnection connection;
                try { connection = await listener.AcceptConnectionAsync(ct); }
                catch (Exception e) when (e is QuicException or AuthenticationException) { log.LogDebug(e, "Handshake failed"); continue; }
                _ = Serve(connection, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception e) { log.LogError(e, "The VPN peer stopped"); }
    }

    [SupportedOSPlatform("windows"), SupportedOSPlatform("linux"), SupportedOSPlatform("macos")]
    async Task Serve(QuicConnection connection, CancellationToken ct)
    {
        IPAddress address = null;
        try
        {
            await using (connection)
            {
                await using var packets = await connection.AcceptInboundStreamAsync(ct);
                var token = await ReadFrame(packets, ct);
                if (token == null || !store.CheckServerToken(Encoding.UTF8.GetString(token)))
                {
                    log.LogInformation("Refused {Remote}: unknown or expired server token", connection.RemoteEndPoint);
                    await connection.CloseAsync(BadTokenError, ct);
                    return;
                }
                await using var messages = await connection.AcceptInboundStreamAsync(ct);
                using var end = CancellationTokenSource.CreateLinkedTokenSource(ct);

                async Task Talk()
                {
                    while (await messages.ReadMessage(end.Token) is { } message)
                    {
                        if (message is not AddressAllocationRequest) continue;
                        address ??= Allocate() ?? throw new InvalidOperationException("The address pool is exhausted");
                        await messages.SendMessage(new AddressAllocatedMessage { Address = address.ToString(), DnsServers = store.DnsServers });
                    }
                }
                async Task Echo()
                {
                    while (await ReadFrame(packets, end.Token) is { } frame)
                    {
                        await packets.WriteAsync(BitConverter.GetBytes(frame.Length), end.Token);
                        await packets.WriteAsync(frame, end.Token);
                    }
                }

                // The connection ends when either stream ends or fails.
                var first = await Task.WhenAny(Talk(), Echo());
                end.Cancel();
                await first;
                await connection.CloseAsync(0, ct);
            }
        }
        catch (Exception e) { log.LogDebug(e, "Connection from {Remote} ended", connection.RemoteEndPoint); }
        finally
        {
            if (address != null) lock (_inUse) _inUse.Remove(address);
        }
    }

    IPAddress Allocate()
    {
        lock (_inUse)
        {
            var address = _pool.FirstOrDefault(a => !_inUse.Contains(a));
            if (address != null) _inUse.Add(address);
            return address;
        }
    }

    /// <summary>One frame, read exactly; null when the stream ends first.</summary>
    [SupportedOSPlatform("windows"), SupportedOSPlatform("linux"), SupportedOSPlatform("macos")]
    static async Task<byte[]> ReadFrame(QuicStream stream, CancellationToken ct)
    {
        var head = new byte[4];
        if (await stream.ReadAtLeastAsync(head, 4, false, ct) < 4) return null;
        var length = BitConverter.ToInt32(head);
        if (length is < 0 or > ushort.MaxValue) throw new InvalidDataException($"Invalid frame length {length}");
        var data = new byte[length];
        return await stream.ReadAtLeastAsync(data, length, false, ct) < length ? null : data;
    }

    static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var certificate = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // SChannel cannot use the ephemeral key of a made certificate; a PKCS12 round trip stores it.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }
}
