using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using GaldaRia.App.ViewModels;
using GaldaRia.App.Views;

namespace GaldaRia.App.Services.Diagnostics;

/// <summary>
/// Crash handling for the whole managed process. Three entry points cover
/// background-thread faults, faulted-but-unobserved Tasks, and UI-thread
/// exceptions.
/// </summary>
public static class CrashHandler
{
    /// <summary>
    /// Becomes 1 on the first crash; every later crash skips the dialog and terminates immediately.
    /// </summary>
    private static int _shown;
    private static IServiceProvider? _services;

    /// <summary>
    /// Wires the background-thread and unobserved-task hooks. Safe to call once
    /// before the Avalonia lifetime exists.
    /// <para>
    /// Deliberately does NOT touch <see cref="Dispatcher.UIThread"/>; UI-thread
    /// hooks are installed separately via <see cref="InstallUiThread"/>
    /// from OnFrameworkInitializationCompleted.
    /// </para>
    /// </summary>
    public static void Install(IServiceProvider services)
    {
        _services = services;
        // When IsTerminating is set the runtime ends the process once this handler returns, so the
        // handler blocks until the dialog is closed.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
                Handle(new CrashReport("AppDomain", DateTime.UtcNow, ex), e.IsTerminating);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Marking the exception observed keeps the runtime from escalating it.
            e.SetObserved();
            Handle(new CrashReport("Task", DateTime.UtcNow, e.Exception), false);
        };
    }

    /// <summary>
    /// Wires the UI-thread backstop to Avalonia's dispatcher. Must run after the
    /// Avalonia lifetime exists (called from OnFrameworkInitializationCompleted),
    /// which is why this is split from Install.
    /// </summary>
    public static void InstallUiThread()
        => Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            // Marked handled so the dispatcher keeps running while the crash dialog is shown.
            e.Handled = true;
            Handle(new CrashReport("UI Thread", DateTime.UtcNow, e.Exception), false);
        };

    private static void Handle(CrashReport report, bool blockCallingThread)
    {
        // A second crash, including one raised while the first dialog is open, writes its file and
        // then fails fast.
        if (Interlocked.Exchange(ref _shown, 1) != 0)
        {
            WriteCrashFile(report);
            Environment.FailFast(report.FormatForDisplay());
            return;
        }
        // The file is written before any UI work, so a report survives a dialog that fails.
        WriteCrashFile(report);
        try
        {
            if (blockCallingThread)
            {
                using var done = new ManualResetEventSlim(false);
                // Post is used rather than Invoke because the calling thread may be the UI thread
                // or unable to pump messages.
                Dispatcher.UIThread.Post(() => ShowDialog(report, done));
                // Bounded so a dialog that never signals cannot wedge the
                // process; the exit follows regardless.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    // The UI thread cannot wait on its own queue, so it runs the queue until the
                    // dialog signals.
                    using var stop = new CancellationTokenSource();
                    _ = Task.Run(() => { done.Wait(TimeSpan.FromMinutes(5)); stop.Cancel(); });
                    Dispatcher.UIThread.MainLoop(stop.Token);
                }
                else
                    done.Wait(TimeSpan.FromMinutes(5));
                Environment.Exit(1);
                return;
            }
            // Shows the dialog directly when already on the UI thread; otherwise it is posted.
            if (Dispatcher.UIThread.CheckAccess())
                ShowDialog(report, null);
            else
                Dispatcher.UIThread.Post(() => ShowDialog(report, null));
        }
        catch
        {
            Environment.FailFast(report.FormatForDisplay());
        }
    }

    private static void ShowDialog(CrashReport report, ManualResetEventSlim? done)
    {
        try
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop
                || desktop.MainWindow == null || _services == null)
            {
                // The waiter is released before FailFast so a blocked thread is never left waiting
                // on a missing window.
                done?.Set();
                Environment.FailFast(report.FormatForDisplay());
                return;
            }
            var vm = _services.GetRequiredService<CrashDialogViewModel>();
            vm.SetReport(report);
            var window = new CrashDialogWindow { DataContext = vm };
            window.Closed += (_, _) =>
            {
                done?.Set();
                // Non-terminating crashes shut the app down with exit code 1 once the dialog
                // closes; terminating ones exit through Handle instead.
                if (done == null) desktop.Shutdown(1);
            };
            window.ShowDialog(desktop.MainWindow);
        }
        catch
        {
            done?.Set();
            Environment.FailFast(report.FormatForDisplay());
        }
    }

    private static void WriteCrashFile(CrashReport report)
    {
        try
        {
            // The name has second resolution, so crashes within the same second append to one
            // file.
            var name = $"crash-{report.UtcTimestamp:yyyyMMdd-HHmmss}.log";
            File.AppendAllText(Path.Combine(Platform.AppPaths.LogsDir, name),
                report.FormatForDisplay() + Environment.NewLine);
        }
        catch { /* crash path must never throw */ }
    }
}
