using LanriNia.ViewModels;
using Microsoft.Toolkit.Uwp.Notifications;

namespace LanriNia.Services;

/// <summary>
/// Windows toasts; a click on one restores the window.
/// </summary>
internal class ToastNotificationsService
{
    private readonly MainViewModel _mainViewModel;
    private readonly DispatcherService _dispatcherService;

    public ToastNotificationsService(MainViewModel mainViewModel, DispatcherService dispatcherService)
    {
        _mainViewModel = mainViewModel;
        _dispatcherService = dispatcherService;
    }

    public void Register()
    {
        // Activation arrives on a background thread.
        ToastNotificationManagerCompat.OnActivated += _ => _dispatcherService.Invoke(_mainViewModel.Restore);
    }

    public void ShowToast(string text)
    {
        new ToastContentBuilder()
            .AddText(Defaults.ApplicationName)
            .AddText(text)
            .Show();
    }
}
