/*
 * Runs a VPN client. It finds a server through RemoteClientService, connects P2pClientService and
 * requests a tunnel address. It then opens a Wintun adapter session, points routes and DNS at it,
 * and moves packets both ways until one side ends. Start launches StartInternal without waiting
 * for it. That loop reconnects after each ended pass, pausing 15 seconds after errors, until Stop
 * cancels the shared token source or the subscription expires. Each pass owns one session, which
 * its finally block stops, ends and closes before the next pass. Callers learn status only through
 * OnStatusChanged, and byte counts flow into DataCounter.
 */
using Newtonsoft.Json;
using LanriNia.Common;
using LanriNia.Models;
using BeldaRo.Common.Client;
using BeldaRo.Common.Models;
using Serilog;
using System;
using System.Buffers;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Quic;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static LanriNia.Common.WintunWrapper;
using Microsoft.IdentityModel.Tokens;

namespace LanriNia.Services
{
    internal class VpnClientService
    {
        /// <summary>
        /// Starts with an empty handler, so Invoke can be called with no subscribers and needs no
        /// null check.
        /// </summary>
        public event StatusChangeHandler OnStatusChanged =
            delegate (VpnClientServiceStatus c, string d)
            { };

        private readonly P2pClientService _p2pService;
        /// <summary>
        /// Handle of the Wintun adapter that CreateAdapterSession opened for the current pass;
        /// ReleaseAdapterSession closes it and sets it back to zero.
        /// </summary>
        private nint _adapter = nint.Zero;
        /// <summary>
        /// Read once per StartInternal run, before any tunnel route exists. Every pass reuses it
        /// for the exclusion routes and for turning IPv6 back on.
        /// </summary>
        private NetworkConfiguration _defaultNetworkConfig;
        /// <summary>
        /// Created by StartInternal and cancelled by Stop or on subscription expiry. The reconnect
        /// loop and both packet pumps check it, and each pass also has its own session token.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private RemoteClientService _remoteClientService;
        private DataCounter _statistic;
        private ServerInfo _selectedServer;
        /// <summary>
        /// Task of the latest StartInternal run; the next run reads it so it can wait for this one
        /// to finish.
        /// </summary>
        private Task? _startTask;

        public VpnClientService(P2pClientService p2pService, RemoteClientService remoteClientService)
        {
            _p2pService = p2pService;
            _statistic = new DataCounter();
            _remoteClientService = remoteClientService;
        }

        public DataCounter Statistic => _statistic;

        public ServerInfo SelectedServerInfo => _selectedServer;

        /// <summary>
        /// Returns as soon as StartInternal reaches its first incomplete await; the run goes on in
        /// the background and reports only through OnStatusChanged.
        /// </summary>
        public async Task Start(string location)
        {
            _startTask = StartInternal(location);

            await Task.CompletedTask;
        }

        /// <summary>
        /// An empty or null location asks for the closest server; any other value asks for a server
        /// in that country. Worked case: a null reply makes r?.Success == false evaluate to false,
        /// so the expiry check is skipped. It then makes r?.Success != true evaluate to true, so a
        /// UserException with an empty error part is thrown, which StartInternal reports before
        /// retrying. A failed reply with "sub-expired" throws SubscriptionExpiredException instead,
        /// and that ends the run.
        /// </summary>
        private async Task<ServerInfo?> GetServer(string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                
                var r = await _remoteClientService.GetClosestServer();
                if (r?.Success == false && r.ErrorCode == "sub-expired")
                {
                    throw new SubscriptionExpiredException();
                }
                if (r?.Success != true)
                {
                    throw new UserException("Unable to find the nearest server. " + r?.Error + ". Please try again.");
                }

                return new ServerInfo()
                {
                    EndPoint = new IPEndPoint(IPAddress.Parse(r.Result.Ip), r.Result.Port),
                    Token = r.Result.ServerToken,
                    CountryName = r.Result.CountryName,
                    Longitude = r.Result.Location.Longitude,
                    Latitude = r.Result.Location.Latitude
                };
            }
            else
            {
                var r = await _remoteClientService.GetCountryServer(location);

                if (r?.Success == false && r.ErrorCode == "sub-expired")
                {
                    throw new SubscriptionExpiredException();
                }

                if (r?.Success != true)
                {
                    throw new UserException("Unable to find a server for this country. " + r?.Error + ". Please try again.");
                }
                
                return new ServerInfo()
                {
                    EndPoint = new IPEndPoint(IPAddress.Parse(r.Result.Ip), r.Result.Port),
                    Token = r.Result.ServerToken,
                    CountryName = r.Result.CountryName,
                    Longitude = r.Result.Location.Longitude,
                    Latitude = r.Result.Location.Latitude
                };
            }
        }

        private async Task StartInternal(string location)
        {
            OnStatusChanged.Invoke(VpnClientServiceStatus.Connecting, "Preparing the configuration..");

            // These lines run synchronously inside the Start call, before Start stores the new
            // task, so _startTask here still holds the previous run's task. A second Start
            // therefore waits until the earlier run has left its loop.
            if(_startTask != null && _startTask.IsCompleted == false)
            {
                await _startTask;
            }

            _cancellationTokenSource = new CancellationTokenSource();
            // Restarting the counter clears the history and restarts the idle clock for this run.
            _statistic.Start();
            // Read before the first pass changes any route or IPv6 setting, so every later pass
            // still sees the original gateway and interface.
            _defaultNetworkConfig = await NetworkConfigurator.ScanDefaultConfiguration();
            
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                // Stays zero until a session exists, which tells ReleaseAdapterSession in finally
                // whether there is a session to end.
                var session = IntPtr.Zero;
                // Cancelled in finally, so the sender stops calling Wintun before its session ends.
                using var sessionCancellation = new CancellationTokenSource();
                // Starts as a completed task, so finally can await it even when the pass failed
                // before the sender started.
                Task dataSender = Task.CompletedTask;

                try
                {
                    OnStatusChanged.Invoke(VpnClientServiceStatus.Connecting, "Looking for a server..");
                    
                    _selectedServer = await GetServer(location);

                    OnStatusChanged.Invoke(VpnClientServiceStatus.Connecting, "Connecting..");

                    await _p2pService.Connect(_selectedServer);
                    
                    var addressMessage = await RequestAddressAllocation();
                    
                    if (addressMessage == null)
                    {
                        throw new UserException("The server refused the connection.");
                    }

                    OnStatusChanged.Invoke(VpnClientServiceStatus.Connecting, "Updating settings..");

                    // The server-assigned address becomes the adapter's static IPv4 address, and
                    // routing switches to the tunnel inside this call.
                    session = await InstallVpnClient(IPAddress.Parse(addressMessage.Address));
                    
                    if (session == IntPtr.Zero)
                    {
                        throw new UserException("Unable to create session");
                    }

                    dataSender = DataSender(session, sessionCancellation.Token);
                    var dataReceiver = DataReceiver(session,  sessionCancellation.Token);
                
                    OnStatusChanged.Invoke(VpnClientServiceStatus.Connected, string.Empty);

                    // The pass ends as soon as the receiver, the sender or the P2P connection
                    // finishes. The session token cancelled in finally then ends the pump loops at
                    // their next check.
                    await Task.WhenAny(dataReceiver, dataSender, _p2pService.WaitConnectionEnd());
                    
                    // After this, the loop reconnects straight away with no pause, unless
                    // cancellation was requested.
                    OnStatusChanged?.Invoke(VpnClientServiceStatus.Stopped, string.Empty);
                }
                catch (SubscriptionExpiredException err)
                {
                    // Cancelling also tells any pump still running to stop; the return skips the
                    // retry, and finally still cleans up the pass.
                    _cancellationTokenSource.Cancel();
                    OnStatusChanged.Invoke(VpnClientServiceStatus.SubscriptionExpired, "Your subscription has expired. Please renew it to continue using the service.");
                    return;
                }
                catch (Exception err)
                {
                    // Once Stop has cancelled, any exception ends the run without raising an Error
                    // status.
                    if(_cancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    OnStatusChanged.Invoke(VpnClientServiceStatus.Error, err.Message);
                    // A fixed 15-second wait before the next attempt. It takes no token, so a Stop
                    // during the wait is only seen when the loop condition is next checked.
                    await Task.Delay(15000);
                }
                finally
                {
                    // Order matters: the sender is awaited before the session ends, then the
                    // adapter is closed, and only after that is IPv6 restored on the default
                    // interface.
                    sessionCancellation.Cancel();
                    await dataSender;
                    ReleaseAdapterSession(session);
                    await UninstallVpnClient();
                }
            }
        }

        /// <summary>
        /// Waits up to one minute for an AddressAllocatedMessage and returns null on timeout. The
        /// handler is attached before the request is sent, so a fast reply is not missed. It
        /// detaches itself on the first match, and is detached in any case when this returns.
        /// </summary>
        private async Task<AddressAllocatedMessage?> RequestAddressAllocation()
        {
            var timeout = TimeSpan.FromMinutes(1);
            var tcs = new TaskCompletionSource<AddressAllocatedMessage>();
            MessageHandler? messageHandler = null;

            messageHandler = (ICommunicationMessage message) =>
            {
                if (message is AddressAllocatedMessage addressAllocated)
                {
                    // Detaching before SetResult stops a later matching message from calling
                    // SetResult again, which would throw InvalidOperationException.
                    _p2pService.OnMessage -= messageHandler;
                    tcs.SetResult(addressAllocated);
                }
            };

            _p2pService.OnMessage += messageHandler;

            try
            {
                await SendMessage(new AddressAllocationRequest());

                if (await Task.WhenAny(tcs.Task, Task.Delay(timeout)) == tcs.Task && tcs.Task.IsCompleted)
                {
                    return tcs.Task.Result;
                }
            }
            finally
            {
                _p2pService.OnMessage -= messageHandler;
            }

            return null;
        }

        private async Task SendMessage<T>(T message) where T : ICommunicationMessage
        {
            await _p2pService.SendMessage(message);
        }

        /// <summary>
        /// Reads frames from the P2P stream, each a 4-byte length followed by that many packet
        /// bytes, and injects each packet into the Wintun session. BitConverter reads the length in
        /// machine byte order, so on little-endian Windows the bytes 00 05 00 00 give 1280. A
        /// zero-byte read means the stream ended, and the receiver returns, ending the pass. The
        /// exceptions for bad lengths are not caught here; they fault the task, which also ends the
        /// pass.
        /// </summary>
        async Task DataReceiver(IntPtr session,  CancellationToken cancellationToken)
        {
            int dataToReceive = 0;

            while (!_cancellationTokenSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                byte[] buffer;
                
                var dataLenBuffer = ArrayPool<byte>.Shared.Rent(4);

                try
                {
                    dataToReceive = -1;

                    var receivedBytes = await _p2pService.ReceiveData(dataLenBuffer, 0, 4);

                    if (receivedBytes == 0)
                    {
                        return;
                    }

                    if (receivedBytes < 4)
                    {
                        throw new Exception("invalid data from server");
                    }

                    dataToReceive = BitConverter.ToInt32(dataLenBuffer);

                    // Allowed lengths are 0 to 65535; anything else is treated as a corrupt
                    // stream.
                    if (dataToReceive < 0 || dataToReceive > ushort.MaxValue)
                    {
                        throw new Exception("invalid data from server");
                    }

                    // Rent can return a longer array than requested, so dataToReceive, not
                    // buffer.Length, bounds both the read and the copy.
                    buffer = ArrayPool<byte>.Shared.Rent(dataToReceive);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(dataLenBuffer);
                }
                
                try
                {
                    var receivedBytes = await _p2pService.ReceiveData(buffer, 0, dataToReceive);
                    
                    if (receivedBytes == 0)
                    {
                        return;
                    }

                    // Counted before the Wintun write, so packets dropped below for lack of ring
                    // space are still included.
                    _statistic.SetReceived(receivedBytes);

                    // A zero pointer means Wintun could not provide space for the packet; the
                    // packet is dropped and only a warning is logged.
                    nint packetPointer = WintunAllocateSendPacket(session, (uint)receivedBytes);
                        
                    if (packetPointer != nint.Zero)
                    {
                        Marshal.Copy(buffer, 0, packetPointer, Math.Min(receivedBytes, dataToReceive));
                        WintunSendPacket(session, packetPointer);
                    }
                    else
                    {
                        Log.Logger.Warning("Unable to allocate send packet");
                    }
                }
                catch (QuicException err)
                {
                    // These three errors mean the connection is gone, and they end the receiver;
                    // any other QUIC error is ignored, and the next frame is read.
                    if (err.QuicError == QuicError.ConnectionTimeout || err.QuicError == QuicError.ConnectionAborted || err.QuicError == QuicError.ConnectionRefused)
                    {
                        return;
                    }
                }
                finally
                {
                    // This also runs on the return paths, so each frame buffer goes back to the
                    // pool once per iteration.
                    ArrayPool<byte>.Shared.Return(buffer);                    
                }
            }
        }

        /// <summary>
        /// Moves packets from Wintun to the P2P connection on a thread-pool thread.
        /// WintunReceivePacket returns zero when no packet is waiting, and the loop then polls
        /// again at once. Each packet is copied into a pooled buffer and released back to Wintun
        /// before the network send, so its ring slot frees up without waiting for the send.
        /// </summary>
        async Task DataSender(IntPtr session, CancellationToken cancellationToken)
        {
            await Task.Run(async () =>
            {
                Log.Logger.Information($"DataSender started, session: {session}");

                while (!_cancellationTokenSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        var pointer = WintunReceivePacket(session, out uint size);
                        
                        if (pointer == nint.Zero)
                        {
                            continue;
                        }
                        
                        var buffer = ArrayPool<byte>.Shared.Rent((int)size);
                        
                        Marshal.Copy(pointer, buffer, 0, (int)size);
                        WintunReleaseReceivePacket(session, pointer);
                                                    
                        try
                        {
                            var sent = await _p2pService.SendData(buffer, (int)size);

                            _statistic.SetSend(sent);
                            continue;
                        }
                        finally
                        {
                            ArrayPool<byte>.Shared.Return(buffer);
                        }
                    }
                    catch (QuicException err)
                    {
                        // These QUIC errors and ObjectDisposedException end the sender, and with
                        // it the pass. Other QUIC errors and cancellations just go round the loop,
                        // where both tokens are checked again.
                        if (err.QuicError == QuicError.ConnectionTimeout || err.QuicError == QuicError.ConnectionAborted || err.QuicError == QuicError.ConnectionRefused)
                        {
                            return;
                        }
                    }
                    catch (TaskCanceledException)
                    {
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (ObjectDisposedException err)
                    {
                        return;
                    }
                    catch (Exception err)
                    {
                        _statistic.SetError(1);
                        // Any other error is logged, and the loop carries on with the next packet.
                        Log.Logger.Error(err, "DataSender error");
                    }
                }

                Log.Logger.Information("DataSender stopped");
            });
        }

        /// <summary>
        /// Opens the named adapter if it already exists; otherwise it tries to create it up to ten
        /// times, 500 ms apart, waiting at most about five seconds. If every attempt fails, it
        /// throws UserException. Otherwise it returns the started session handle, which may be
        /// zero; the caller checks for that.
        /// </summary>
        async Task<IntPtr> CreateAdapterSession(string vpnAdapterName, uint capacity)
        {
            Guid guid = Guid.Empty;

            _adapter = WintunOpenAdapter(vpnAdapterName);

            // Create a global Wintun adapter object.
            if (_adapter == 0)
            {
                for (int i = 0; i < 10; i++)
                {
                    _adapter = WintunCreateAdapter(vpnAdapterName, vpnAdapterName, ref guid);

                    if (_adapter == 0)
                    {
                        await Task.Delay(500);
                    }
                    else
                    {
                        break;
                    }
                }
            }

            if (_adapter == 0)
            {
                throw new UserException("Failed to create Wintun adapter");
            }

            // Start session, allocate 4MB ring capacity
            // See https://git.zx2c4.com/wintun/about/#example
            return WintunStartSession(_adapter, capacity);
        }

        /// <summary>
        /// Addresses that must keep using the physical network: the P2P endpoints plus the resolved
        /// IPv4 address of the API host. InstallVpnClient gives each one a route through the
        /// original gateway, so traffic to them does not enter the tunnel that depends on them.
        /// </summary>
        public async Task<IPAddress[]> GetExcludedIpAddresses()
        {
            IPAddress[] p2pEndpoints = _p2pService.GetExcludedIpAddresses();
            IPAddress apiEndpoint = await DnsHelper.ResolveIpv4(new Uri(Defaults.ApiUrl).DnsSafeHost);

            return p2pEndpoints.Concat([apiEndpoint]).ToArray();
        }

        async Task<IntPtr> InstallVpnClient(IPAddress clientIpAddress)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

    
            string tunMask = "255.255.255.0";
            string vpnClientAdapterName = Defaults.ApplicationName + "ClientAdapter";
            var session = await CreateAdapterSession(vpnClientAdapterName, 4194304);
            var sessionCreateDuration = stopwatch.Elapsed;

            try
            {
                NetworkConfigurator.SetStaticIPv4(vpnClientAdapterName + " Tunnel", clientIpAddress.ToString(), tunMask, null);
            }
            catch (Exception err)
            {
                Log.Logger.Error(err, $"Unable to set static IP {clientIpAddress}");
            }


            IPAddress defaultGateway = _defaultNetworkConfig.DefaultGateway;
            string defaultInterfaceName = _defaultNetworkConfig.DefaultInterfaceName;
            uint defaultInterfaceIndex = _defaultNetworkConfig.DefaultInterfaceIndex;

            uint defaultInterfaceMetric = 5000;
            uint vpnInterfaceMetric = 5;

            try
            {
                var ipsToExclude = await GetExcludedIpAddresses();

                foreach (var ip in ipsToExclude)
                {
                    // Using IPAddress.Broadcast as the mask makes each of these a /32 host route
                    // through the pre-tunnel gateway and interface.
                    NetworkConfigurator.AddRoute(ip, IPAddress.Broadcast, defaultGateway, defaultInterfaceIndex, defaultInterfaceMetric);
                }

                uint vpnInterfaceIndex = NetworkConfigurator.GetInterfaceIndexByName(vpnClientAdapterName);

                // IPv6 is turned off on the physical interface here; UninstallVpnClient turns it
                // back on only if the scan found it enabled.
                NetworkConfigurator.SetIpv6InterfaceState(defaultInterfaceName, false);

                NetworkConfigurator.AddRoute(IPAddress.Any, IPAddress.Any, NetworkConfigurator.WinTunServerIpv4, vpnInterfaceIndex, vpnInterfaceMetric);

                NetworkConfigurator.SetDnsClientServerAddress(
                    vpnInterfaceIndex, 
                    new[] { "1.1.1.1", "8.8.8.8" });

                NetworkConfigurator.AddRoute(
                    IPAddress.Parse("1.1.1.1"), 
                    IPAddress.Broadcast,
                    NetworkConfigurator.WinTunServerIpv4, 
                    defaultInterfaceIndex, 
                    defaultInterfaceMetric);

                NetworkConfigurator.AddRoute(
                    IPAddress.Parse("8.8.8.8"), 
                    IPAddress.Broadcast,
                    NetworkConfigurator.WinTunServerIpv4,
                    defaultInterfaceIndex, 
                    defaultInterfaceMetric);

                NetworkConfigurator.SetInterfaceMtu(vpnInterfaceIndex, 1380, false);
            }
            catch
            {
                // The caller only gets the session from the return value, so it is ended here.
                ReleaseAdapterSession(session);
                throw;
            }

            stopwatch.Stop();
            
            Log.Logger.Information($"Installing VPN Client network params finished. Session create duration {sessionCreateDuration}, Total {stopwatch.Elapsed}");

            return session;
        }

        /// <summary>
        /// Ends the session, then closes the adapter handle that this pass opened. Errors are
        /// swallowed so this call inside finally cannot replace the exception being handled.
        /// </summary>
        void ReleaseAdapterSession(nint session)
        {
            try
            {
                if(session != nint.Zero)
                    WintunEndSession(session);
                if(_adapter != nint.Zero)
                    WintunCloseAdapter(_adapter);
                // Cleared after closing, so a repeated call does not close the same handle again.
                _adapter = nint.Zero;
            }
            catch { }
        }

        /// <summary>
        /// Turns IPv6 back on for the default interface when the pre-tunnel scan found it enabled.
        /// Errors are logged rather than rethrown, because this runs inside finally.
        /// </summary>
        async Task UninstallVpnClient()
        {
            var config = _defaultNetworkConfig;

            // Null here means the scan produced no configuration, so there is nothing to restore.
            if (config == null)
            {
                Log.Logger.Warning("Unable to find default network configuration");
                return;
            }

            try
            {
                if (config.IsIpv6Enabled)
                {
                    NetworkConfigurator.SetIpv6InterfaceState(config.DefaultInterfaceName, true);
                }
            }
            catch (Exception err)
            {
                Log.Logger.Error(err, "Unable recover network configuration");
            }
            
            await Task.CompletedTask;
        }

        /// <summary>
        /// Cancels first so the loop and the pumps see the request. It then disconnects the
        /// transport the pass is waiting on and stops the statistics timer. StartInternal may also
        /// raise Stopped when its own pass ends.
        /// </summary>
        public async Task Stop()
        {
            OnStatusChanged.Invoke(VpnClientServiceStatus.Stopping, string.Empty);
            // Needs a prior Start whose run has already created the token source; until then the
            // field is null.
            _cancellationTokenSource!.Cancel();
            await _p2pService.Disconnect();
            _statistic.Stop();
            OnStatusChanged.Invoke(VpnClientServiceStatus.Stopped, string.Empty);
        }
    }
}
