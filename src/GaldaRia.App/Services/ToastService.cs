using Avalonia.Threading;
using GaldaRia.App.ViewModels;

namespace GaldaRia.App.Services;

/// <summary>Shows a message on the main window's toast strip for a while.</summary>
public sealed class ToastService(MainWindowViewModel shell) : IToastService
{
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4);
    private int _shown;

    public void Show(string message, TimeSpan? duration = null) => Dispatcher.UIThread.Post(() =>
    {
        // Only the newest toast may hide the strip, so an older timer never cuts a newer one short.
        var id = ++_shown;
        shell.ToastMessage = message;
        shell.IsToastVisible = true;
        DispatcherTimer.RunOnce(() =>
        {
            if (id == _shown) shell.IsToastVisible = false;
        }, duration ?? DefaultDuration);
    });
}
