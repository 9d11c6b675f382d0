/*
 * Process-level helpers for exiting, guessing a startup launch, checking for a single instance,
 * checking for administrator rights, relaunching elevated and opening a URL through the shell.
 */
using System.Diagnostics;
using System.Security.Principal;
using Serilog;

namespace LanriNia.Common;

internal static class ProcessHelper
{
    public static void Exit()
    {
        Log.Information("Exit");
        Environment.Exit(0);
    }

    public static async Task<bool> IsStartedAsStartup()
    {
        try
        {
            // A launch counts as startup when the system has been up for under 15 seconds; the
            // method completes synchronously despite being async.
            return Environment.TickCount64 < 15000;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    public static bool IsProcessOwned()
    {
        var runningProcess = Process.GetCurrentProcess();
        // Another process with the same name and a different Id means this is not the only
        // instance.
        var anotherProcesses = Process.GetProcessesByName(runningProcess.ProcessName).Any(p => p.Id != runningProcess.Id);
        return !anotherProcesses;
    }

    public static bool IsUserAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);

        }
        catch (Exception ex)
        {
            // Any failure while reading the token reports a non-administrator.
            return false;
        }
    }

    public static async Task RunApplicationAsAdministrator(string arguments)
    {
        ProcessStartInfo proc = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
        proc.UseShellExecute = true;
        proc.WorkingDirectory = Environment.CurrentDirectory;
        // The runas verb with shell execute asks Windows for elevation, then restarts the same
        // executable with the given arguments.
        proc.Verb = "runas";
        proc.Arguments = arguments;

        try
        {
            Process.Start(proc);
        }
        catch (Exception ex)
        {
            // A refused or failed elevation is only logged; the current process keeps running and
            // nothing waits for the new one.
            Log.Error(ex, "This application requires elevated credentials in order to operate correctly");
        }
    }

    public static bool OpenWebBrowserLink(string destinationUrl)
    {
        try
        {
            Process.Start(new ProcessStartInfo(destinationUrl) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, $"Unable to open link '{destinationUrl}'");
            return false;
        }
    }
}
