using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using LanriNia.Models;
using LanriNia.Services;

namespace LanriNia.ViewModels;

/// <summary>
/// The window's view model: the current screen, the dialog over it, the title and the window's
/// visibility. The window itself reacts to OnClosed, OnMinimized and OnRestore.
/// </summary>
internal partial class MainViewModel : ObservableObject
{
    private readonly RemoteClientService _remoteClientService;
    private readonly StorageService _storageService;

    public event EventHandler OnClosed = delegate { };
    public event EventHandler OnMinimized = delegate { };
    public event EventHandler OnRestore = delegate { };

    [ObservableProperty] private IContentViewModel? content;

    [ObservableProperty] private BaseDialogViewModel? dialog;

    [ObservableProperty] private string title = string.Empty;

    [ObservableProperty] private bool isWindowVisible;

    public MainViewModel(RemoteClientService remoteClientService, StorageService storageService)
    {
        _remoteClientService = remoteClientService;
        _storageService = storageService;
        _remoteClientService.OnSignInRequested += OnSignInRequested;
    }

    /// <summary>
    /// Shows the screen (resolved from Ioc when none is given) and returns it once its OnLoad has
    /// finished.
    /// </summary>
    public async Task<T> GoTo<T>(T? viewModel = null) where T : class, IContentViewModel
    {
        viewModel ??= Ioc.Default.GetService<T>()!;
        Content = viewModel;
        await viewModel.OnLoad();
        return viewModel;
    }

    /// <summary>
    /// Shows the dialog over the screen and completes when the dialog raises OnClosing.
    /// </summary>
    public async Task<T> ShowDialog<T>(T dialog) where T : BaseDialogViewModel
    {
        var closed = new TaskCompletionSource();
        dialog.OnClosing += (_, _) => closed.TrySetResult();
        Dialog = dialog;
        await dialog.OnLoad();
        await closed.Task;
        return dialog;
    }

    /// <summary>
    /// Called once the window has been shown and activated.
    /// </summary>
    public void OnActivate()
    {
        IsWindowVisible = true;
    }

    /// <summary>
    /// Brings the window back, for the tray icon and toasts.
    /// </summary>
    public void Restore()
    {
        OnRestore(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Close()
    {
        IsWindowVisible = false;
        OnClosed(this, EventArgs.Empty);
    }

    /// <summary>
    /// Closes the dialog without applying it.
    /// </summary>
    [RelayCommand]
    private void CloseDialog()
    {
        Dialog?.CloseDialog();
    }

    [RelayCommand]
    private void Minimize()
    {
        OnMinimized(this, EventArgs.Empty);
    }

    /// <summary>
    /// Drops the bearer and the stored token, so the next request signs the device in again.
    /// </summary>
    private void OnSignInRequested()
    {
        _remoteClientService.ClearBearer();
        _storageService.SaveObject(string.Empty, StorageServiceKeys.AuthToken).GetAwaiter().GetResult();
    }
}
