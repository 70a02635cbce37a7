/*
 * Mirrors an operation status service into bindable state for a status bar and a details log. Each
 * service event is posted to the UI dispatcher, so every property and Log change happens on the UI
 * thread. A start resets the view and cancels any pending auto-hide. A failure leaves the bar up
 * with a failed title until dismissed, while a success keeps it up for at least 2.5 seconds from
 * the start, then hides it unless a newer completion or start has cancelled that.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaldaRia.App.Services.OperationStatus;

namespace GaldaRia.App.ViewModels;

public partial class OperationStatusViewModel : ViewModelBase
{
    /// <summary>
    /// Minimum time a successful operation stays on screen, measured from OnStarted rather than
    /// from completion.
    /// </summary>
    private static readonly TimeSpan SuccessHoldDelay = TimeSpan.FromSeconds(2.5);

    private readonly IOperationStatusService _service;

    private DateTime _startedAt;
    private CancellationTokenSource? _autoHideCts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBarVisible))]
    private bool _isVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string _title = string.Empty;

    [ObservableProperty] private string _statusLine = string.Empty;

    [ObservableProperty] private bool _isRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private bool _isFailed;

    [ObservableProperty] private bool _hasDetails;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToggleDetailsLabel))]
    [NotifyPropertyChangedFor(nameof(IsBarVisible))]
    private bool _isDetailsVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIndeterminate))]
    [NotifyPropertyChangedFor(nameof(ProgressPercent))]
    private double? _progress;

    /// <summary>
    /// The compact bar hides while the details view is open, so only one of them shows.
    /// </summary>
    public bool IsBarVisible => IsVisible && !IsDetailsVisible;

    public string StatusText => IsFailed ? $"{Title} failed" : Title;

    public bool IsIndeterminate => !Progress.HasValue;

    /// <summary>
    /// Progress is a 0 to 1 fraction: 0.42 shows as 42, and null shows as 0 while IsIndeterminate
    /// is true.
    /// </summary>
    public double ProgressPercent => (Progress ?? 0) * 100;

    public string ToggleDetailsLabel => IsDetailsVisible ? "Hide Details" : "View Details";

    public ObservableCollection<string> Log { get; } = new();

    public OperationStatusViewModel(IOperationStatusService status)
    {
        _service = status;

        _service.Started += (_, _) => Dispatcher.UIThread.Post(OnStarted);
        _service.StatusChanged += (_, s) => Dispatcher.UIThread.Post(() => StatusLine = s);
        _service.ProgressChanged += (_, p) => Dispatcher.UIThread.Post(() => Progress = p);
        _service.LineAppended += (_, line) => Dispatcher.UIThread.Post(() => Log.Add(line));
        _service.Completed += (_, e) => Dispatcher.UIThread.Post(() => OnCompleted(e));
    }

    private void OnStarted()
    {
        // Cancelling an earlier success's pending delay stops it from hiding this new operation.
        _autoHideCts?.Cancel();
        _autoHideCts = null;

        _startedAt = DateTime.UtcNow;
        Title = _service.Title;
        StatusLine = _service.Status;
        Progress = _service.Progress;
        HasDetails = _service.HasDetails;
        Log.Clear();
        IsFailed = false;
        IsDetailsVisible = false;
        IsRunning = true;
        IsVisible = true;
    }

    private async void OnCompleted(OperationCompletedEventArgs e)
    {
        IsRunning = false;

        if (!e.Success)
        {
            IsFailed = true;
            return;
        }

        var elapsed = DateTime.UtcNow - _startedAt;
        // Example: completion after 0.8 s leaves 1.7 s of hold; after 3 s the value is negative,
        // the delay is skipped and the bar hides at once.
        var remaining = SuccessHoldDelay - elapsed;

        Progress = 1;
        StatusLine = string.IsNullOrEmpty(StatusLine) ? "Done." : StatusLine;

        // A fresh token per completion; cancelling and replacing the previous one lets only the
        // latest success hide the bar.
        var cts = new CancellationTokenSource();
        _autoHideCts?.Cancel();
        _autoHideCts = cts;

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where the property writes below must
            // run.
            if (remaining > TimeSpan.Zero)
                await Task.Delay(remaining, cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Catches a cancellation that arrives after the delay ended but before this continuation
        // ran, or when no delay was awaited.
        if (cts.IsCancellationRequested)
            return;

        IsVisible = false;
        IsDetailsVisible = false;
        Log.Clear();
    }

    [RelayCommand]
    private void ToggleDetails()
    {
        // Does nothing when the service reported no details for this operation.
        if (!HasDetails)
            return;
        IsDetailsVisible = !IsDetailsVisible;
    }

    [RelayCommand]
    private void Dismiss()
    {
        // Hides at once whether the operation is running, failed or done; a pending auto-hide may
        // still run later and repeats the same hiding.
        IsVisible = false;
        IsFailed = false;
        IsDetailsVisible = false;
        Log.Clear();
    }
}
