/*
 * Runs a queue screen. A background loop loads the account's players once, then every five seconds
 * fetches the queue overview, the caller's queue state and the server status in parallel, and
 * posts them to the UI thread. The join, leave, swap, extend-login and drop-back commands all go
 * through one busy/error wrapper, which replaces the queue state with the server's reply. Computed
 * Can* properties gate the commands, and the change hooks re-query them. When a queue state brings
 * a new join game time for a created character, an auto-join file is written and the game is
 * launched.
 */
using System.Collections.ObjectModel;
using System.Text;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services;
using GaldaRia.Core.Api;
using GaldaRia.Core.Models;
using GaldaRia.Platform;

namespace GaldaRia.App.ViewModels;

public partial class QueueViewModel : ViewModelBase
{
    /// <summary>
    /// Wait between polls; the first poll runs at once, not after this interval.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly QueueClient _queue;
    private readonly MeClient _me;
    private readonly ServerClient _server;
    private readonly IBrowserLauncher _browser;
    private readonly ILogger<QueueViewModel> _log;

    /// <summary>
    /// Non-null while a poll loop is running; Activate checks it so it never starts a second loop.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private Task? _pollTask;
    /// <summary>
    /// Join game time that last triggered a launch, so later polls that return the same value do
    /// not launch again.
    /// </summary>
    private DateTime? _lastLaunchedJoinGameTime;
    /// <summary>
    /// Set only on the UI thread once both lists are filled. A failed load leaves it false, so the
    /// next Activate tries again.
    /// </summary>
    private bool _playersLoaded;

    public ObservableCollection<Player> Characters { get; } = new();
    public ObservableCollection<Player> StaffAccounts { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanJoin), nameof(CanSwap))]
    private Player? selectedPlayer;

    [ObservableProperty]
    private QueueOverview? overview;

    [ObservableProperty] private string estimatedWaitText = "—";

    /// <summary>
    /// Replaced whole by every poll and by every command reply, so every property that derives from
    /// it is re-notified here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(InQueue), nameof(Position),
        nameof(CanLeave), nameof(CanSwap), nameof(CanExtendLogin), nameof(CanDropBack),
        nameof(IsCharacterCreating), nameof(IsAwaitingConnect), nameof(DropBacksUsedText))]
    private QueueMe? queueState;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CanDropBack), nameof(DropBackEnabled),
        nameof(DropBacksUsedText), nameof(DropBackButtonText))]
    private ServerStatus? serverStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanJoin), nameof(CanLeave), nameof(CanSwap),
        nameof(CanExtendLogin), nameof(CanDropBack))]
    private bool isBusy;

    [ObservableProperty] private string? error;
    [ObservableProperty] private bool isLaunching;

    public bool InQueue => QueueState?.InQueue == true;
    public int? Position => QueueState?.Position;

    public bool CanJoin => SelectedPlayer is not null && !InQueue && !IsBusy;
    public bool CanLeave => InQueue && !IsBusy;
    /// <summary>
    /// Swapping needs a local selection that differs from the player already queued; picking the
    /// queued player again disables it.
    /// </summary>
    public bool CanSwap => InQueue && !IsBusy
        && SelectedPlayer is not null
        && QueueState?.SelectedPlayer is not null
        && SelectedPlayer.PlayerId != QueueState.SelectedPlayer.PlayerId;
    /// <summary>
    /// Offered only while a join or leave time is set and the server reports no extension used yet.
    /// </summary>
    public bool CanExtendLogin => InQueue && !IsBusy
        && QueueState is not null
        && (QueueState.JoinGameTime is not null || QueueState.LeaveGameTime is not null)
        && !QueueState.DidExtendLoginChance;

    public bool DropBackEnabled =>
        ServerStatus is { MaxDropBacksPerSession: > 0, DropBackMinutes: > 0 };

    /// <summary>
    /// Example: with MaxDropBacksPerSession 2, one drop-back used allows another and two used
    /// blocks it. It also needs no join time and a selected player known to be offline; a null
    /// IsOnlineNow blocks it.
    /// </summary>
    public bool CanDropBack => InQueue && !IsBusy && DropBackEnabled
        && QueueState is { JoinGameTime: null }
        && QueueState.SelectedPlayer?.IsOnlineNow == false
        && QueueState.DropBacksUsedThisSession < (ServerStatus?.MaxDropBacksPerSession ?? 0);

    /// <summary>
    /// These two split the "join time set" state by whether the selected character exists yet. Both
    /// are false without a join time.
    /// </summary>
    public bool IsCharacterCreating =>
        QueueState?.JoinGameTime is not null &&
        QueueState.SelectedPlayer is { IsCreated: false };

    public bool IsAwaitingConnect =>
        QueueState?.JoinGameTime is not null &&
        QueueState.SelectedPlayer is { IsCreated: true };

    /// <summary>
    /// For example "Drop-backs used: 1/3". Empty when drop-backs are off or no queue state has
    /// arrived.
    /// </summary>
    public string DropBacksUsedText =>
        ServerStatus is { MaxDropBacksPerSession: > 0 } status && QueueState is not null
            ? $"Drop-backs used: {QueueState.DropBacksUsedThisSession}/{status.MaxDropBacksPerSession}"
            : string.Empty;

    public string DropBackButtonText =>
        ServerStatus is { DropBackMinutes: > 0 } status
            ? $"Drop back ({status.DropBackMinutes} min)"
            : "Drop back";

    public QueueViewModel(
        QueueClient queue,
        MeClient me,
        ServerClient server,
        IBrowserLauncher browser,
        ILogger<QueueViewModel> log)
    {
        _queue = queue;
        _me = me;
        _server = server;
        _browser = browser;
        _log = log;
    }

    public void Activate()
    {
        // A second Activate without a Deactivate in between is ignored.
        if (_pollCts is not null) return;
        _pollCts = new CancellationTokenSource();
        var ct = _pollCts.Token;
        // Starts the loop on the thread pool, so every UI update inside it goes through
        // Dispatcher.UIThread.Post.
        _pollTask = Task.Run(() => PollLoopAsync(ct), ct);
    }

    public void Deactivate()
    {
        // Cancels but does not wait for the loop. Clearing _pollCts lets a later Activate start a
        // fresh loop.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
        _pollTask = null;
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        if (!_playersLoaded)
            await LoadPlayersAsync(ct).ConfigureAwait(false);

        // Polls once right away so the screen fills without waiting a full interval.
        await PollOnceAsync(ct).ConfigureAwait(false);
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            // Cancellation ends the wait with OperationCanceledException, caught below.
            // PollOnceAsync catches its own failures, so one bad poll never stops the loop.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await PollOnceAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    private async Task LoadPlayersAsync(CancellationToken ct)
    {
        try
        {
            // A null result counts as no players. Only alive characters are listed, and staff
            // accounts are kept whatever their status.
            var players = await _me.GetPlayersAsync(ct).ConfigureAwait(false) ?? [];
            var chars = players.Where(p => p.Type == PlayerType.Character && p.CharacterStatus == CharacterStatus.Alive).ToArray();
            var staff = players.Where(p => p.Type == PlayerType.Staff).ToArray();
            // Bound collections must be changed on the UI thread, so the filtered arrays are built
            // here and copied in there.
            Dispatcher.UIThread.Post(() =>
            {
                Characters.Clear();
                foreach (var c in chars) Characters.Add(c);
                StaffAccounts.Clear();
                foreach (var s in staff) StaffAccounts.Add(s);
                _playersLoaded = true;
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogError(ex, "Player list load failed.");
            Dispatcher.UIThread.Post(() => Error = ex.Message);
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        try
        {
            var overviewTask = _queue.GetOverviewAsync(ct);
            var meTask = _queue.GetMeAsync(ct);
            var statusTask = _server.GetStatusAsync(ct);
            // If any of the three requests fails, the catch below runs and none of the results is
            // applied, so the screen keeps the previous values.
            await Task.WhenAll(overviewTask, meTask, statusTask).ConfigureAwait(false);

            // .Result does not block here, because WhenAll has already finished all three tasks.
            var overview = overviewTask.Result;
            var me = meTask.Result;
            var status = statusTask.Result;

            Dispatcher.UIThread.Post(() =>
            {
                Overview = overview;
                EstimatedWaitText = FormatWait(overview?.EstimatedWaitSeconds);
                ServerStatus = status;
                QueueState = me;
                // A successful poll clears any earlier poll or command error.
                Error = null;
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Queue poll failed.");
            Dispatcher.UIThread.Post(() => Error = ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanJoin))]
    private async Task JoinAsync()
    {
        // Checked again because the selection may have changed since CanJoin was last evaluated.
        if (SelectedPlayer is null) return;
        await RunQueueActionAsync(
            ct => _queue.JoinAsync(SelectedPlayer.PlayerId, ct),
            "Queue join failed.").ConfigureAwait(false);
    }

    [RelayCommand(CanExecute = nameof(CanLeave))]
    private async Task LeaveAsync()
    {
        await RunQueueActionAsync(
            _queue.LeaveAsync,
            "Queue leave failed.").ConfigureAwait(false);
    }

    [RelayCommand(CanExecute = nameof(CanSwap))]
    private async Task SwapAsync()
    {
        if (SelectedPlayer is null) return;
        await RunQueueActionAsync(
            ct => _queue.SwapAsync(SelectedPlayer.PlayerId, ct),
            "Queue swap failed.").ConfigureAwait(false);
    }

    [RelayCommand(CanExecute = nameof(CanExtendLogin))]
    private async Task ExtendLoginAsync()
    {
        await RunQueueActionAsync(
            _queue.ExtendLoginAsync,
            "Extend login failed.").ConfigureAwait(false);
    }

    [RelayCommand(CanExecute = nameof(CanDropBack))]
    private async Task DropBackAsync()
    {
        await RunQueueActionAsync(
            _queue.DropBackAsync,
            "Drop back failed.").ConfigureAwait(false);
    }

    private async Task RunQueueActionAsync(Func<CancellationToken, Task<QueueMe>> action, string errorLabel)
    {
        // Set before the await. The reset runs through Post because after ConfigureAwait(false)
        // the code may no longer be on the UI thread.
        IsBusy = true;
        Error = null;
        try
        {
            // Uses CancellationToken.None, so Deactivate does not cancel a command already sent.
            var me = await action(CancellationToken.None).ConfigureAwait(false);
            // The server's reply becomes the new queue state right away, without waiting for the
            // next poll. This can also trigger a launch.
            Dispatcher.UIThread.Post(() => { QueueState = me; });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, errorLabel);
            Dispatcher.UIThread.Post(() => Error = ex.Message);
        }
        finally
        {
            Dispatcher.UIThread.Post(() => { IsBusy = false; });
        }
    }

    /// <summary>
    /// Started without being awaited from OnQueueStateChanged, so every failure is caught here and
    /// shown as Error.
    /// </summary>
    private async Task LaunchPzAsync()
    {
        Dispatcher.UIThread.Post(() => IsLaunching = true);
        try
        {
            var server = await _server.GetAsync().ConfigureAwait(false);

            // Stops without launching if host or port is missing.
            if (server is null
                || string.IsNullOrWhiteSpace(server.Host)
                || server.Port is null)
            {
                _log.LogWarning("Cannot launch PZ — server connection details unavailable.");
                Dispatcher.UIThread.Post(() => Error = "Server connection details unavailable.");
                return;
            }

            // Credentials come from the queue state's selected player, not from the locally
            // selected one.
            var player = QueueState?.SelectedPlayer;
            if (player is null || string.IsNullOrEmpty(player.Username) || string.IsNullOrEmpty(player.Password))
            {
                _log.LogWarning("Cannot launch PZ — character credentials unavailable.");
                Dispatcher.UIThread.Post(() => Error = "Character credentials unavailable.");
                return;
            }

            // The file is written before the URI is opened. If writing throws, the catch below
            // runs and the launch is skipped.
            WriteAutoJoinFile(server, player);
            _log.LogInformation("Launching PZ to {Host}:{Port} as {User}", server.Host, server.Port, player.Username);
            _browser.Open("steam://rungameid/108600");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "PZ launch failed.");
            Dispatcher.UIThread.Post(() => Error = ex.Message);
        }
        finally
        {
            Dispatcher.UIThread.Post(() => IsLaunching = false);
        }
    }

    /// <summary>
    /// Writes newline-separated key=value lines. The port line is left out when there is no port,
    /// and a null server password becomes an empty value. Callers check host and credentials before
    /// calling this.
    /// </summary>
    private static void WriteAutoJoinFile(ServerInfo server, QueueSelectedPlayer player)
    {
        Directory.CreateDirectory(AppPaths.ZomboidDir);
        var sb = new StringBuilder();
        sb.Append("ip=").Append(SanitizeValue(server.Host!)).Append('\n');
        if (server.Port is { } port)
            sb.Append("port=").Append(port).Append('\n');
        sb.Append("serverPassword=").Append(SanitizeValue(server.Password ?? string.Empty)).Append('\n');
        sb.Append("username=").Append(SanitizeValue(player.Username!)).Append('\n');
        sb.Append("password=").Append(SanitizeValue(player.Password!)).Append('\n');
        File.WriteAllText(AppPaths.AutoJoinFilePath, sb.ToString());
    }

    /// <summary>
    /// Removes CR and LF so a value cannot break into an extra line. For example "ab\ncd" becomes
    /// "abcd".
    /// </summary>
    private static string SanitizeValue(string v) =>
        v.Replace("\r", string.Empty).Replace("\n", string.Empty);

    /// <summary>
    /// Examples: null, 0 or negative gives "—"; 45.4 gives "~45 sec"; 170 gives "~3 min"; 5400
    /// gives "~1.5 hr"; 7200 gives "~2 hr". A value of 3599 gives "~60 min", because the minute
    /// branch rounds.
    /// </summary>
    private static string FormatWait(double? seconds)
    {
        if (seconds is null or <= 0) return "—";
        var s = seconds.Value;
        if (s < 60) return $"~{(int)Math.Round(s)} sec";
        if (s < 3600) return $"~{(int)Math.Round(s / 60)} min";
        var hrs = s / 3600;
        return $"~{hrs:0.#} hr";
    }

    partial void OnSelectedPlayerChanged(Player? value)
    {
        // Only these two commands depend on the local selection.
        JoinCommand.NotifyCanExecuteChanged();
        SwapCommand.NotifyCanExecuteChanged();
    }

    partial void OnQueueStateChanged(QueueMe? value)
    {
        JoinCommand.NotifyCanExecuteChanged();
        LeaveCommand.NotifyCanExecuteChanged();
        SwapCommand.NotifyCanExecuteChanged();
        ExtendLoginCommand.NotifyCanExecuteChanged();
        DropBackCommand.NotifyCanExecuteChanged();

        // A character still being created does not launch, and _lastLaunchedJoinGameTime is left
        // unset. A later state with the same join time and IsCreated true then launches.
        if (value?.JoinGameTime is { } jgt
            && jgt != _lastLaunchedJoinGameTime
            && value.SelectedPlayer?.IsCreated == true)
        {
            _lastLaunchedJoinGameTime = jgt;
            _ = LaunchPzAsync();
        }
    }

    /// <summary>
    /// Only the drop-back command reads server status.
    /// </summary>
    partial void OnServerStatusChanged(ServerStatus? value) => DropBackCommand.NotifyCanExecuteChanged();
    /// <summary>
    /// Busy affects every command, so all five are re-queried in both directions.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        JoinCommand.NotifyCanExecuteChanged();
        LeaveCommand.NotifyCanExecuteChanged();
        SwapCommand.NotifyCanExecuteChanged();
        ExtendLoginCommand.NotifyCanExecuteChanged();
        DropBackCommand.NotifyCanExecuteChanged();
    }
}
