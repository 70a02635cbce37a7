/*
 * Backs the crash dialog. SetReport fills the displayed text and derives a crash log path from the
 * report's UTC timestamp. The commands copy that text to the clipboard, reveal the log location in
 * the file manager, or raise CloseRequested so the view can close itself. Copy results are shown
 * by rewriting the button label.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services;
using GaldaRia.App.Services.Diagnostics;
using GaldaRia.Platform;

namespace GaldaRia.App.ViewModels;

public partial class CrashDialogViewModel : ViewModelBase
{
    private readonly IShellService _shell;
    private readonly ILogger<CrashDialogViewModel> _log;

    [ObservableProperty] private string _reportText = "";
    [ObservableProperty] private string _logsDirPath = AppPaths.LogsDir;
    [ObservableProperty] private string? _crashFilePath;
    [ObservableProperty] private string _copyButtonText = "Copy";

    public event EventHandler? CloseRequested;

    public CrashDialogViewModel(IShellService shell, ILogger<CrashDialogViewModel> log)
    {
        _shell = shell;
        _log = log;
    }

    public void SetReport(CrashReport report)
    {
        ReportText = report.FormatForDisplay();
        // The name comes only from the UTC timestamp, to the second: an eight-digit date, a dash,
        // then a six-digit time.
        var fileName = $"crash-{report.UtcTimestamp:yyyyMMdd-HHmmss}.log";
        CrashFilePath = System.IO.Path.Combine(AppPaths.LogsDir, fileName);
    }

    [RelayCommand]
    private async Task CopyAsync()
    {
        try
        {
            var clip = GetTopLevel()?.Clipboard;
            // With no desktop lifetime or no clipboard, the outcome is shown on the button instead
            // of throwing.
            if (clip is null) { CopyButtonText = "Copy unavailable"; return; }
            // ConfigureAwait(true) resumes on the captured context, so the label below is set
            // there.
            await clip.SetTextAsync(ReportText).ConfigureAwait(true);
            CopyButtonText = "Copied ✓";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Crash report copy failed.");
            CopyButtonText = "Copy failed";
        }
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        // Before SetReport the crash file path is null, so a placeholder child of the logs folder
        // is used. This keeps the path handed over inside that folder.
        var path = CrashFilePath ?? System.IO.Path.Combine(LogsDirPath, "_");
        _shell.RevealInFileManager(path);
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Prefers the window whose DataContext is this view model, so the dialog's own clipboard is
    /// used. Falls back to the main window, and returns null outside a classic desktop lifetime.
    /// </summary>
    private Avalonia.Controls.TopLevel? GetTopLevel()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
        {
            foreach (var w in d.Windows)
            {
                if (w.DataContext == this) return w;
            }
            return d.MainWindow;
        }
        return null;
    }
}
