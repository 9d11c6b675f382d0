using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;

namespace LanriNia.ViewModels;

internal partial class WelcomeViewModel
{
    /// <summary>
    /// Runs the check again and opens the starter screen when it passes.
    /// </summary>
    [RelayCommand]
    private async Task Retry()
    {
        await OnLoad();

        if (CanContinue)
        {
            await Ioc.Default.GetService<MainViewModel>()!.GoTo<StarterViewModel>();
        }
    }
}
