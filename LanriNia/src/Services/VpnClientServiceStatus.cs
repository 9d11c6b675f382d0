using LanriNia.Common;
using System.Net.Security;
using System.Net.Sockets;

namespace LanriNia.Services;

/// <summary>
/// Represents the status of the VPN client service.
/// </summary>
internal enum VpnClientServiceStatus
{
    /// <summary>
    /// Disconnected/Stopped
    /// </summary>
    Stopped,

    /// <summary>
    /// The client service is trying to connect.
    /// </summary>
    Connecting,

    /// <summary>
    /// The client service has encountered an issue.
    /// </summary>
    Error,

    /// <summary>
    /// The client service is stopping.
    /// </summary>
    Stopping,

    /// <summary>
    /// Connected
    /// </summary>
    Connected,

    /// <summary>
    /// No active subscription
    /// </summary>
    SubscriptionExpired
}
