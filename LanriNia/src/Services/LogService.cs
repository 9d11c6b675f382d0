using Serilog;
using System.IO;

namespace LanriNia.Services;

/// <summary>
/// Points Serilog's static logger at a daily rolling file under the user's local app data.
/// </summary>
internal class LogService
{
    public LogService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Defaults.ApplicationName, "Logs");

        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(folder, "log-.txt"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
            .CreateLogger();
    }
}
