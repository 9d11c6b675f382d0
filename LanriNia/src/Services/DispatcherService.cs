using System.Windows;

namespace LanriNia.Services;

/// <summary>
/// Runs work on the application's dispatcher, so bound properties are set on the UI thread.
/// </summary>
internal class DispatcherService
{
    public void Invoke(Action action)
    {
        Application.Current.Dispatcher.Invoke(action);
    }

    public async Task InvokeAsync(Func<Task> action)
    {
        await await Application.Current.Dispatcher.InvokeAsync(action);
    }
}
