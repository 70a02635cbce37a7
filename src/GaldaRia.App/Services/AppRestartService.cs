using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace GaldaRia.App.Services;

/// <summary>Closes the launcher and starts it again with the same command line.</summary>
public sealed class AppRestartService : IAppRestartService
{
    public void RelaunchAndExit()
    {
        // The new instance starts once this one has left Main and let go of the single-instance
        // mutex; started earlier, it would find the mutex held and quit.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Process.Start(RelaunchInfo())?.Dispose();
        Dispatcher.UIThread.Post(() =>
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());
    }

    private static ProcessStartInfo RelaunchInfo()
    {
        var args = Environment.GetCommandLineArgs();
        var start = new ProcessStartInfo(Environment.ProcessPath!);
        // Run through the dotnet host, the first argument is the launcher's own assembly.
        var fromHost = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet";
        foreach (var arg in args.Skip(fromHost ? 0 : 1))
            start.ArgumentList.Add(arg);
        return start;
    }
}
