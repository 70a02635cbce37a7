using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using GaldaRia.App.Services;
using GaldaRia.App.Services.Changelogs;
using GaldaRia.App.Views;

namespace GaldaRia.App.ViewModels;

/// <summary>The footer's actions: release notes, community links, log collection and crash tests.</summary>
public partial class MainScreenViewModel
{
    /// <summary>The crash-test buttons show in debug builds only.</summary>
#if DEBUG
    public bool ShowDebugTools => true;
#else
    public bool ShowDebugTools => false;
#endif

    [RelayCommand]
    private void ShowReleaseNotes()
    {
        var vm = _sp.GetRequiredService<WhatsNewViewModel>();
        vm.SetEntries(_sp.GetRequiredService<IChangelogService>().All);
        ShowDialog(new WhatsNewWindow { DataContext = vm });
    }

    [RelayCommand]
    private void OpenDiscord() => _sp.GetRequiredService<IBrowserLauncher>().Open(AppLinks.DiscordUrl);

    [RelayCommand]
    private void OpenWebsite() => _sp.GetRequiredService<IBrowserLauncher>().Open(AppLinks.WebsiteUrl);

    [RelayCommand]
    private void CollectLogs()
    {
        var vm = _sp.GetRequiredService<CollectDebugLogsViewModel>();
        vm.LoadCandidates();
        ShowDialog(new CollectDebugLogsWindow { DataContext = vm });
    }

    [RelayCommand]
    private static void ThrowOnUiThread() =>
        throw new InvalidOperationException("Crash test: exception on the UI thread.");

    [RelayCommand]
    private static void ThrowInTask()
    {
        _ = Task.Run(() => throw new InvalidOperationException("Crash test: exception in a fire-and-forget task."));
        // An unobserved task fault is only reported when the task is collected, so collect soon after.
        _ = Task.Delay(500).ContinueWith(_ =>
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }, TaskScheduler.Default);
    }

    [RelayCommand]
    private static void ThrowOnBackgroundThread() =>
        new Thread(() => throw new InvalidOperationException("Crash test: exception on a background thread."))
            { IsBackground = true }.Start();

    private static void ShowDialog(Avalonia.Controls.Window window)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
            _ = window.ShowDialog(owner);
    }
}
