using LanriNia.Common;
using LanriNia.ViewModels;

namespace LanriNia.Services;

/// <summary>
/// Tray icon: a double-click or "Open" restores the window, "Exit" ends the app.
/// </summary>
internal class TaskBarService
{
    private readonly MainViewModel _mainViewModel;
    private System.Windows.Forms.NotifyIcon? _notifyIcon;

    public TaskBarService(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
    }

    public void CreateTaskbar()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => _mainViewModel.Restore());
        menu.Items.Add("Exit", null, (_, _) =>
        {
            // Hidden first, so no icon is left in the tray after the process ends.
            _notifyIcon!.Visible = false;
            ProcessHelper.Exit();
        });

        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = Defaults.ApplicationName,
            ContextMenuStrip = menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => _mainViewModel.Restore();
    }
}
