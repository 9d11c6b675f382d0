/*
 * Builds the status message shown on the start screen from an exception, an error text or a VPN
 * service status. Each message pairs display text with a StateMessageIcon and an optional tooltip.
 * OpenAccountSettings lets the message navigate to account settings.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using LanriNia.Common;
using LanriNia.Services;

namespace LanriNia.ViewModels
{
    internal partial class StateMessageViewModel : ObservableObject
    {
        [ObservableProperty] private string message;

        [ObservableProperty] private StateMessageIcon status;

        [ObservableProperty] private string toolTip;

        [RelayCommand]
        private async Task OpenAccountSettings()
        {
            await Ioc.Default.GetService<MainViewModel>().GoTo<AccountSettingsViewModel>(null);
        }

        /// <summary>
        /// The title becomes the visible message, defaulting to "Error", while the exception text
        /// goes to the tooltip prefixed with "Error: ".
        /// </summary>
        public static StateMessageViewModel FromException(Exception exception, string? title = null) =>
            new StateMessageViewModel()
            {
                Status = StateMessageIcon.Error, Message = title ?? "Error", ToolTip = "Error: " + exception.Message
            };

        public static StateMessageViewModel Error(string? title = null, string? tooltip = null) =>
            new StateMessageViewModel()
            {
                Status = StateMessageIcon.Error, Message = title ?? "Error", ToolTip = tooltip ?? string.Empty
            };

        public static StateMessageViewModel FromServiceStatusCode(VpnClientServiceStatus status, string title)
        {
            // Each VPN status maps to the icon of the same name; any other value falls back to
            // Stopped.
            var mappedStatus = status switch
            {
                VpnClientServiceStatus.Stopped => StateMessageIcon.Stopped,
                VpnClientServiceStatus.Connecting => StateMessageIcon.Connecting,
                VpnClientServiceStatus.Connected => StateMessageIcon.Connected,
                VpnClientServiceStatus.Error => StateMessageIcon.Error,
                VpnClientServiceStatus.Stopping => StateMessageIcon.Stopping,
                VpnClientServiceStatus.SubscriptionExpired => StateMessageIcon.SubscriptionExpired,
                _ => StateMessageIcon.Stopped
            };

            // A null or empty title is replaced by the status's GetDescription() text; ToolTip is
            // not set here.
            return new StateMessageViewModel()
            {
                Status = mappedStatus, Message = string.IsNullOrEmpty(title) ? status.GetDescription() : title
            };
        }
    }
}
