using CommunityToolkit.Mvvm.ComponentModel;
using LanriNia.Services;

namespace LanriNia.ViewModels;

/// <summary>
/// View model representing the UI state icon and status of the VPN client service.
/// </summary>
internal enum StateMessageIcon
{
    /// <summary>
    /// The device is dissconnected.
    /// </summary>
    Stopped,

    /// <summary>
    /// Tunnel is being established.
    /// </summary>
    Connecting,

    /// <summary>
    /// Connected estabilished.
    /// </summary>
    Connected = 3,

    /// <summary>
    /// Connection encountered an issue.
    /// </summary>
    Error,

    /// <summary>
    /// Stopping is being stopped.
    /// </summary>
    Stopping,

    /// <summary>
    /// This member equals 6, because Connected = 3 shifts the later members. The numbers differ
    /// from VpnClientServiceStatus, so convert between the two by member name, not by integer cast.
    /// </summary>
    SubscriptionExpired
}
