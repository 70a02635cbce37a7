/*
 * Runs game launches for the panel and decides when they are allowed, using the queue state from
 * QueueActionsViewModel and whether the game process is detected. Queue property changes re-raise
 * the derived CanLaunch flags, refresh the join commands, update the countdown text and may start
 * an auto-launch through AutoLaunchCoordinator. Every launch path sets IsLaunching while it runs,
 * so a second launch is refused. Each path reports progress through the operation status service
 * and failures through ErrorRaised. The three toggles start from stored preferences and are saved
 * whenever they change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaldaRia.App.Services;
using GaldaRia.App.Services.MainScreen;
using GaldaRia.App.Services.OperationStatus;
using GaldaRia.Core.Models;
using GaldaRia.Platform;

namespace GaldaRia.App.ViewModels.MainScreen;

public partial class LaunchPanelViewModel : ViewModelBase
{
    private readonly IGameLauncher _gameLauncher;
    private readonly AutoLaunchCoordinator _autoLaunch;
    private readonly IUserPreferencesStore _prefs;
    private readonly QueueActionsViewModel _queue;
    private readonly IPzProcessDetector _pzDetector;
    private readonly IOperationStatusService _operation;
    /// <summary>
    /// Created on the first StartCountdown call and reused after that, so the Tick handler is
    /// attached only once.
    /// </summary>
    private DispatcherTimer? _countdownTimer;
    /// <summary>
    /// Blocks overlapping AssistLinkedTravelAsync runs; the finally block there always clears it.
    /// </summary>
    private bool _checkingLinkedTravel;

    /// <summary>
    /// The join commands name their CanExecute through CanLaunchGame and CanLoginAsPlayer, so
    /// OnIsLaunchingChanged refreshes them by hand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LaunchStandaloneCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenProjectPalCommand))]
    [NotifyPropertyChangedFor(nameof(CanLaunchGame))]
    [NotifyPropertyChangedFor(nameof(CanLaunchPz))]
    [NotifyPropertyChangedFor(nameof(CanLoginAsPlayer))]
    private bool _isLaunching;

    [ObservableProperty] private bool _autoLaunchFromQueue;
    [ObservableProperty] private bool _autoLaunchProjectPal;
    [ObservableProperty] private bool _chimeEnabled;
    [ObservableProperty] private string? _timeLeftText;
    [ObservableProperty] private string? _standaloneLaunchMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenProjectPalCommand))]
    [NotifyPropertyChangedFor(nameof(CanLaunchPz))]
    [NotifyPropertyChangedFor(nameof(CanLoginAsPlayer))]
    [NotifyPropertyChangedFor(nameof(ShowOpenProjectPal))]
    private bool _isPzRunning;

    public event EventHandler<string>? ErrorRaised;

    public LaunchPanelViewModel(
        IGameLauncher gameLauncher,
        AutoLaunchCoordinator autoLaunch,
        IUserPreferencesStore prefs,
        QueueActionsViewModel queue,
        IPzProcessDetector pzDetector,
        IOperationStatusService operation)
    {
        _gameLauncher = gameLauncher;
        _autoLaunch = autoLaunch;
        _prefs = prefs;
        _queue = queue;
        _pzDetector = pzDetector;
        _operation = operation;

        // These assign the backing fields directly, so the generated change handlers do not run
        // during construction and no save or auto-launch attempt happens yet.
        _autoLaunchFromQueue = prefs.Current.AutoLaunchFromQueue;
        _autoLaunchProjectPal = prefs.Current.AutoLaunchProjectPal;
        _chimeEnabled = prefs.Current.ChimeEnabled;
        // This must come after _pzDetector is assigned, because SafeIsPzRunning reads it.
        _isPzRunning = SafeIsPzRunning();
    
        _queue.PropertyChanged += (_, e) =>
        {
            // Only these queue properties feed the launch flags; any other change is ignored.
            if (e.PropertyName
                is "QueueState"
                or "IsReadyToLaunch"
                or "IsCharacterCreating"
                or "IsOnline"
                or "CanJoinOrRejoinGame")
            {
                OnPropertyChanged(nameof(CanLaunchGame));
                OnPropertyChanged(nameof(CanLaunchPz));
                OnPropertyChanged(nameof(CanLoginAsPlayer));
                LaunchGameCommand.NotifyCanExecuteChanged();
                LoginAsPlayerCommand.NotifyCanExecuteChanged();
                // Only a new QueueState can move the expiry target or change the auto-launch
                // decision.
                if (e.PropertyName == nameof(QueueActionsViewModel.QueueState))
                {
                    UpdateTimeLeft();
                    TryAutoLaunch();
                }
            }
        };
    }

    /// <summary>
    /// True when the WLP game-join mode is available and the game is not yet running.
    /// </summary>
    public bool CanLaunchPz =>
        PzJoinRuntime.IsSupported &&
        _queue.UsesWlp &&
        _queue.CanJoinOrRejoinGame &&
        !IsLaunching &&
        !IsPzRunning;

    /// <summary>
    /// True when game-join mode is available while the PZ process is already running;
    /// the primary action then becomes "Join game" instead of launching.
    /// </summary>
    public bool CanLoginAsPlayer =>
        PzJoinRuntime.IsSupported &&
        _queue.UsesWlp &&
        _queue.CanJoinOrRejoinGame &&
        !IsLaunching &&
        IsPzRunning;

    /// <summary>
    /// The process is not watched, so callers must call this to pick up a game that started or
    /// exited.
    /// </summary>
    public void RefreshPzRunning()
    {
        IsPzRunning = SafeIsPzRunning();
    }

    public bool SupportsStandaloneLaunch => PzJoinRuntime.IsSupported;

    private bool CanLaunchStandalone() => SupportsStandaloneLaunch && !IsLaunching;

    public bool SupportsProjectPal => PzJoinRuntime.IsSupported && PzJoinRuntime.HasProjectPalAssets;

    public bool ShowOpenProjectPal => SupportsProjectPal && IsPzRunning;

    private bool CanOpenProjectPal() => ShowOpenProjectPal && !IsLaunching;

    private bool SafeIsPzRunning()
    {
        // If detection throws, the game counts as not running, which enables launching instead of
        // joining.
        try { return _pzDetector.IsPzRunning(); }
        catch { return false; }
    }

    /// <summary>Alias of CanLaunchPz (gates the launch button).</summary>
    public bool CanLaunchGame => CanLaunchPz;

    public string LaunchGameText => "Launch and join";

    public string LoginAsPlayerText => "Join game";

    public void StartCountdown()
    {
        if (_countdownTimer is null)
        {
            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += (_, _) => UpdateTimeLeft();
        }

        _countdownTimer.Start();
        // Updates at once so the text does not lag one second behind the start.
        UpdateTimeLeft();
    }

    public void StopCountdown()
    {
        _countdownTimer?.Stop();
    }

    private void UpdateTimeLeft()
    {
        // LeaveGameTime is preferred, and JoinGameTime is used only when it is null.
        var target = _queue.QueueState?.LeaveGameTime ?? _queue.QueueState?.JoinGameTime;
        // Without WLP the deadline is five minutes after the target, so a join at 12:00 UTC
        // expires at 12:05. With WLP the queue's own ExpiresAt is used, converted to UTC.
        var expiresAt = !_queue.UsesWlp
            ? target?.AddMinutes(5)
            : _queue.QueueState?.ExpiresAt?.UtcDateTime;

        if (expiresAt is null)
        {
            TimeLeftText = null;
            return;
        }

        var now = DateTime.UtcNow;
        var timeLeft = expiresAt.Value - now;

        if (timeLeft <= TimeSpan.Zero)
        {
            TimeLeftText = "Expired";
            return;
        }

        // For example, 3723 seconds left shows "1h 2m 3s", while 125 seconds shows "2:05".
        if (timeLeft.TotalHours >= 1)
            TimeLeftText = $"{(int)timeLeft.TotalHours}h {timeLeft.Minutes}m {timeLeft.Seconds}s";
        else
            TimeLeftText = $"{timeLeft.Minutes}:{timeLeft.Seconds:D2}";
    }

    private void TryAutoLaunch()
    {
        // The coordinator is told whether either join path is currently enabled, so it can turn
        // the launch down when neither is.
        if (_autoLaunch.ShouldLaunch(
                _queue.QueueState,
                AutoLaunchFromQueue,
                CanLaunchGame || CanLoginAsPlayer))
        {
            // The task is discarded. A second trigger during a launch is absorbed by the
            // IsLaunching check in LaunchPzAsync.
            _ = LaunchPzAsync();
        }
    }

    partial void OnIsLaunchingChanged(bool value)
    {
        LaunchGameCommand.NotifyCanExecuteChanged();
        LoginAsPlayerCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Because the preference is saved before TryAutoLaunch runs, turning the toggle on can launch
    /// at once if the queue is already ready.
    /// </summary>
    partial void OnAutoLaunchFromQueueChanged(bool value)
    {
        _prefs.Current.AutoLaunchFromQueue = value;
        _prefs.Save();
        TryAutoLaunch();
    }

    partial void OnAutoLaunchProjectPalChanged(bool value)
    {
        _prefs.Current.AutoLaunchProjectPal = value;
        _prefs.Save();
    }

    partial void OnChimeEnabledChanged(bool value)
    {
        _prefs.Current.ChimeEnabled = value;
        _prefs.Save();
    }

    partial void OnIsPzRunningChanged(bool value)
    {
        LaunchGameCommand.NotifyCanExecuteChanged();
        LoginAsPlayerCommand.NotifyCanExecuteChanged();
    }

    public async Task AssistLinkedTravelAsync(QueueMe? state, CancellationToken ct)
    {
        // Assisting only happens when the game is already running and idle and the state carries a
        // linked travel id the coordinator accepts.
        if (ct.IsCancellationRequested
            || _checkingLinkedTravel
            || IsLaunching
            || !IsPzRunning
            || !PzJoinRuntime.IsSupported
            || state?.LinkedTravelId is not { } travelId
            || !_autoLaunch.ShouldAssistTravel(state))
            return;

        _checkingLinkedTravel = true;
        try
        {
            // Preparation is awaited, so the queue may have changed by the time it returns.
            if (!await _gameLauncher.PrepareLinkedTravelAsync(travelId, ct))
                return;

            var current = _queue.QueueState;
            // Each condition is checked again against the latest queue state: same entry, same
            // travel id, WLP status "Ready", and still eligible.
            if (!ct.IsCancellationRequested
                && !_queue.IsBusy
                && CanLoginAsPlayer
                && current is not null
                && current.EntryId == state.EntryId
                && current.LinkedTravelId == travelId
                && current.WlpStatus == "Ready"
                && _autoLaunch.ShouldAssistTravel(current))
            {
                // The launch is recorded with the coordinator before it starts, whatever its
                // outcome.
                _autoLaunch.MarkLaunched(current);
                await LaunchPzAsync(linkedTravel: true, ct);
            }
        }
        finally
        {
            _checkingLinkedTravel = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanLaunchGame))]
    private async Task LaunchGameAsync()
    {
        // This records the launch with the coordinator before it runs, even if it later fails.
        _autoLaunch.MarkLaunched(_queue.QueueState);
        await LaunchPzAsync();
    }

    [RelayCommand(CanExecute = nameof(CanLoginAsPlayer))]
    private Task LoginAsPlayerAsync() => LaunchGameAsync();

    [RelayCommand(CanExecute = nameof(CanLaunchStandalone))]
    private async Task LaunchStandaloneAsync()
    {
        // This is checked again because the method can run outside the command's CanExecute gate.
        if (!CanLaunchStandalone()) return;

        // This runs a fresh detection rather than trusting the cached IsPzRunning, which may be
        // stale.
        if (SafeIsPzRunning())
        {
            StandaloneLaunchMessage = "Project Zomboid is already running.";
            ErrorRaised?.Invoke(this, StandaloneLaunchMessage);
            return;
        }

        IsLaunching = true;
        StandaloneLaunchMessage = "Starting Project Zomboid…";
        _operation.Start("Launch Project Zomboid");
        _operation.SetStatus(StandaloneLaunchMessage);
        try
        {
            var result = await _gameLauncher.LaunchStandaloneAsync();
            _operation.Complete(result.Outcome == GameLaunchOutcome.Launched, result.ErrorMessage);
            // The message is replaced by the result's error, so a launch with no error clears it
            // to null.
            StandaloneLaunchMessage = result.ErrorMessage;
            if (result.ErrorMessage is { } msg)
                ErrorRaised?.Invoke(this, msg);
        }
        finally
        {
            // Refreshing here lets the join and Project Pal commands see the newly started
            // process.
            RefreshPzRunning();
            IsLaunching = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenProjectPal))]
    private async Task OpenProjectPalAsync()
    {
        _operation.Start("Open Project Pal");
        _operation.SetStatus("Connecting to Project Zomboid…");
        // A null error means success and is passed on as the completion flag.
        var error = await _gameLauncher.OpenProjectPalAsync();
        _operation.Complete(error is null, error);
        if (error is not null)
            ErrorRaised?.Invoke(this, error);
    }

    private async Task LaunchPzAsync(bool linkedTravel = false, CancellationToken ct = default)
    {
        // This guard turns overlapping calls, such as an auto-launch during a manual launch, into
        // no-ops.
        if (IsLaunching) return;
        IsLaunching = true;
        _operation.Start(linkedTravel
            ? $"Travel to {_queue.QueueState?.ServerName}"
            : "Join Project Zomboid");
        _operation.SetStatus("Waiting for the game to accept the connection…");
        try
        {
            var result = await _gameLauncher.LaunchAsync(_queue.QueueState, ct, linkedTravel);
            _operation.Complete(result.Outcome == GameLaunchOutcome.Launched, result.ErrorMessage);
            // Unlike the standalone path, an error message is raised only when the outcome is not
            // Launched.
            if (result.Outcome != GameLaunchOutcome.Launched && result.ErrorMessage is { } msg)
                ErrorRaised?.Invoke(this, msg);
        }
        finally
        {
            // IsPzRunning is not refreshed here; callers rely on RefreshPzRunning for that.
            IsLaunching = false;
        }
    }
}
