using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services.Update;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// Modal update prompt — "Update now / Later" with a progress bar that lights up during
/// download.
///
/// On "Update now" the prompt downloads the new release through
/// <see cref="IUpdateService.DownloadAsync"/>, swaps progress onto the UI thread via
/// <see cref="Dispatcher.UIThread"/>, then calls
/// <see cref="IUpdateService.ApplyAndRestart"/>.
/// </summary>
public partial class UpdatePromptViewModel : ViewModelBase
{
    private readonly IUpdateService _updates;
    private readonly ILogger<UpdatePromptViewModel> _log;

    [ObservableProperty]
    private string _version = "";

    [ObservableProperty]
    private string _notes = "";

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private string? _errorMessage;

    private AvailableUpdate? _update;

    public UpdatePromptViewModel(IUpdateService updates, ILogger<UpdatePromptViewModel> log)
    {
        _updates = updates;
        _log = log;
    }

    /// <summary>Sets which release the prompt is offering. Called right after construction.</summary>
    public void SetUpdate(AvailableUpdate update)
    {
        _update = update;
        Version = update.Version;
        Notes = string.IsNullOrWhiteSpace(update.ReleaseNotes)
            ? "A new version of GaldaRia is available."
            : update.ReleaseNotes;
    }

    /// <summary>Raised when the prompt should be dismissed (Skip).</summary>
    public event EventHandler? CloseRequested;

    [RelayCommand]
    private async Task InstallAsync()
    {
        // Guards against a second click while a download runs and against Install before SetUpdate
        // has supplied a release.
        if (_update is null || IsDownloading)
        {
            return;
        }

        // Reset before downloading so a retry after a failure starts from zero progress with the
        // old error cleared.
        IsDownloading = true;
        ErrorMessage = null;
        Progress = 0;

        try
        {
#pragma warning disable VSTHRD101, VSTHRD110 // Progress<T> has no main-context sync; Dispatcher.UIThread handles marshalling explicitly
            // Each progress report is posted to the UI thread, because DownloadAsync may report
            // from a worker thread and Progress is bound to the view.
            var progress = new Progress<int>(p => Dispatcher.UIThread.Post(() => Progress = p));
#pragma warning restore VSTHRD101, VSTHRD110
            // ConfigureAwait(true) resumes on the UI thread, so ApplyAndRestart and the catch
            // block's property updates run where the bindings live.
            await _updates.DownloadAsync(_update, progress).ConfigureAwait(true);
            _updates.ApplyAndRestart(_update);
        }
#pragma warning disable CA1031 // surface every failure to the prompt — never crash
        catch (Exception ex)
        {
            _log.LogError(ex, "Update install failed.");
            ErrorMessage = ex.Message;
            // Only the failure path clears IsDownloading; on success the app is expected to
            // restart, so the bar stays lit.
            IsDownloading = false;
        }
#pragma warning restore CA1031
    }

    [RelayCommand]
    private void Skip() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
