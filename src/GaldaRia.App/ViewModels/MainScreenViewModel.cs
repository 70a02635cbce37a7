using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaRia.Core.Api;
using GaldaRia.Core.Auth;
using GaldaRia.Core.Models;
using GaldaRia.App.Services.MainScreen;
using GaldaRia.App.Services.Update;
using GaldaRia.App.Views;
using GaldaRia.App.ViewModels.MainScreen;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// Thin coordinator for the main launcher screen. Owns navigation, the poll loop
/// (which fans out to <see cref="AccountPanelViewModel"/> + <see cref="ToolsPanelViewModel"/>
/// + <see cref="ServerInfoViewModel"/> + <see cref="PlayerSelectionViewModel"/> +
/// <see cref="CharacterColumnViewModel"/> + <see cref="QueueActionsViewModel"/> +
/// <see cref="LaunchPanelViewModel"/>), the chime observer, and the relays XAML
/// binds against.
/// </summary>
public partial class MainScreenViewModel : ViewModelBase
{
    private static readonly TimeSpan BaseTick = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan QueueOverviewInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan QueueMeInQueueInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan QueueMeIdleInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ServerStatusInterval = TimeSpan.FromSeconds(60);

    private readonly QueueClient _queue;
    private readonly ServerClient _serverApi;
    private readonly AuthService _auth;
    private readonly ChimeTrigger _chimeTrigger;
    private readonly IUpdateService _updates;
    private readonly GaldaRia.App.Services.OperationStatus.IOperationStatusService _opStatus;
    private readonly IServiceProvider _sp;
    private readonly ILogger<MainScreenViewModel> _log;
    private CancellationTokenSource? _pollCts;
    private Task? _pollTask;
    [ObservableProperty] private string? _error;

    // Per-poll throttle anchors. MinValue until the first poll for each.
    private DateTime _lastQueueOverview = DateTime.MinValue;
    private DateTime _lastQueueMe = DateTime.MinValue;
    private DateTime _lastServerStatus = DateTime.MinValue;

    public bool UsesWlp => _queue.UsesWlp;

    /// <summary>Java mods workflow. WLP mod IDs are not Java files.</summary>
    public bool SupportsJavaMods => UsesWlp && PzJoinRuntime.IsSupported;

    // Account-scoped panels. Panel composition + column/queue/launch split keep
    // every existing binding path working via the relay properties below.
    public AccountPanelViewModel Account { get; }
    public ToolsPanelViewModel Tools { get; }
    public ServerInfoViewModel Server { get; }
    public PlayerSelectionViewModel Roster { get; }
    public CharacterColumnViewModel Column { get; }
    public QueueActionsViewModel Queue { get; }
    public LaunchPanelViewModel Launch { get; }
    public OperationStatusViewModel OperationStatus { get; }
    public JavaModsViewModel JavaMods { get; }

    // ── Player roster + selection — delegates to PlayerSelectionViewModel ──
    public ObservableCollection<PlayerVm> Players => Roster.Players;

    public PlayerVm? SelectedPlayer
    {
        get => Roster.SelectedPlayer;
        set => Roster.SelectedPlayer = value;
    }

    public bool HasSelection => Roster.HasSelection;
    public PlayerVm? ViewedPlayer => Column.ViewedPlayer;
    public bool HasViewedPlayer => Column.HasViewedPlayer;

    // ── Left nav / main panel ──────────────────────────────────────────────
    // Order: Settings, [JavaMods (WLP+Java only)], Character.
    public MainPanelKind ActivePanel { get; private set; } = MainPanelKind.Character;
    public bool IsCharacterPanelActive => ActivePanel == MainPanelKind.Character;
    public bool IsSettingsPanelActive  => ActivePanel == MainPanelKind.Settings;
    public bool IsJavaModsPanelActive  => ActivePanel == MainPanelKind.JavaMods;

    /// <summary>
    /// True when the body column should show its normal content (player card,
    /// PZ running card, etc.). The operation status view takes over the column
    /// entirely while its details are visible.
    /// </summary>
    public bool IsBodyContentVisible => !OperationStatus.IsDetailsVisible;

    // The selected tab is also driven by the row's active style; we also need
    // the row to light up when a panel is auto-selected by the menu bar.
    [ObservableProperty] private int _navSelectedIndex = -1;
    partial void OnNavSelectedIndexChanged(int value) => ApplyNavSelection(value);

    /// <summary>Maps a nav row index to its panel.</summary>
    private void ApplyNavSelection(int index)
    {
        // Index 1 maps to JavaMods only when SupportsJavaMods; otherwise it, like -1 and any other
        // index, falls back to Character.
        var kind = index switch
        {
            0 => MainPanelKind.Settings,
            1 when SupportsJavaMods => MainPanelKind.JavaMods,
            _ => MainPanelKind.Character,
        };
        SetActivePanel(kind);

        if (kind == MainPanelKind.JavaMods)
            _ = JavaMods.OpenAsync();

        // If the user clicks any menu item other than Character, deselect the
        // roster (and its contextual Character viewing) so the left menu doesn't
        // keep tinting Character from a stale selection.
        if (kind != MainPanelKind.Character)
        {
            // Stops the Roster.PropertyChanged handler from switching back to Character while
            // clearing; the flag is reset in finally so a throwing ClearSelection does not leave
            // sync disabled.
            _suppressSelectionSync = true;
            try { Column.ClearSelection(); }
            finally { _suppressSelectionSync = false; }
        }
    }

    private void SetActivePanel(MainPanelKind kind)
    {
        // Skips duplicate notifications when re-selecting the current panel.
        if (ActivePanel == kind) return;
        ActivePanel = kind;
        OnPropertyChanged(nameof(ActivePanel));
        OnPropertyChanged(nameof(IsCharacterPanelActive));
        OnPropertyChanged(nameof(IsSettingsPanelActive));
        OnPropertyChanged(nameof(IsJavaModsPanelActive));
    }

    private bool _suppressSelectionSync;

    // ── Queue panel proxies ───────────────────────────────────────
    //
    // Bindings like `{Binding IsBusy}` on the queue panel resolve against
    // MainScreenView's DataContext (this view-model). If we don't expose
    // the queue sub-VM's state here, those bindings bind to a nonexistent
    // property and the controls stay disabled forever.

    /// <summary>Relay — see <see cref="QueueActionsViewModel.QueueState"/>.</summary>
    public QueueMe? QueueState
    {
        get => Queue.QueueState;
        set => Queue.QueueState = value;
    }

    /// <summary>Relay — see <see cref="QueueActionsViewModel.IsBusy"/>.</summary>
    public bool IsBusy
    {
        get => Queue.IsBusy;
        set => Queue.IsBusy = value;
    }

    /// <summary>Relay — see <see cref="QueueActionsViewModel.CanJoinImmediately"/>.</summary>
    public bool CanJoinImmediately
    {
        get => Queue.CanJoinImmediately;
        set => Queue.CanJoinImmediately = value;
    }

    public bool InQueue => Queue.InQueue;
    public bool HasActiveSession => Queue.HasActiveSession;

    /// <summary>In queue or already playing — shows queue stats and Leave.</summary>
    public bool ShowActiveSession => Queue.ShowActiveSession;
    public int? Position => Queue.Position;
    public bool IsOnline => Queue.IsOnline;

    /// <summary>Joined while PZ was auth-locked — launcher should Login as Player.</summary>
    public bool IsIdle => Queue.IsIdle;

    /// <summary>PZ main menu / creating a character — not Login as Player.</summary>
    public bool IsCharacterCreating => Queue.IsCharacterCreating;

    /// <summary>WLP says launch; server accepts a second session during their hold window.</summary>
    public bool IsReadyToLaunch => Queue.IsReadyToLaunch;

    /// <summary>Legacy queue flow only — WLP uses active session + selector ready state.</summary>
    public bool ShowLegacyReady => !UsesWlp && IsReadyToLaunch;

    /// <summary>Not in queue and no active session — show Normal vs First Login pickers.</summary>
    public bool ShowJoinSelectors => UsesWlp && !InQueue && !HasActiveSession;

    public bool ShowQueueJoinAction => !UsesWlp || ShowJoinSelectors;

    public bool CanJoin => Queue.CanJoin;
    public bool CanLeave => Queue.CanLeave;
    public bool CanSwap => Queue.CanSwap;
    public string JoinButtonText => Queue.JoinButtonText;
    public string ActiveCharacterName => Queue.ActiveCharacterName;

    /// <summary>Relay — see <see cref="QueueActionsViewModel.JoinCommand"/>.</summary>
    public IRelayCommand JoinCommand => Queue.JoinCommand;

    /// <summary>Relay — see <see cref="QueueActionsViewModel.LeaveCommand"/>.</summary>
    public IRelayCommand LeaveCommand => Queue.LeaveCommand;

    /// <summary>Relay — see <see cref="QueueActionsViewModel.SwapCommand"/>.</summary>
    public IRelayCommand SwapCommand => Queue.SwapCommand;


    // ── Launch proxies ─────────────────────────────────────────────
    //
    // Same pattern as the queue panel proxies above: the Launch panel
    // binds to properties on MainScreenViewModel, not on MainScreen.Launch,
    // so each property the XAML consumes gets a relay here.

    /// <summary>Relay — see <see cref="LaunchPanelViewModel.IsLaunching"/>.</summary>
    public bool IsLaunching
    {
        get => Launch.IsLaunching;
        set => Launch.IsLaunching = value;
    }

    /// <summary>Relay — see <see cref="LaunchPanelViewModel.AutoLaunchFromQueue"/>.</summary>
    public bool AutoLaunchFromQueue
    {
        get => Launch.AutoLaunchFromQueue;
        set => Launch.AutoLaunchFromQueue = value;
    }

    /// <summary>Relay — see <see cref="LaunchPanelViewModel.ChimeEnabled"/>.</summary>
    public bool ChimeEnabled
    {
        get => Launch.ChimeEnabled;
        set => Launch.ChimeEnabled = value;
    }

    /// <summary>Relay — see <see cref="LaunchPanelViewModel.TimeLeftText"/>.</summary>
    public string TimeLeftText => Launch.TimeLeftText;

    public bool CanLaunchGame => Launch.CanLaunchGame;
    public bool CanLaunchPz => Launch.CanLaunchPz;
    public bool CanLoginAsPlayer => Launch.CanLoginAsPlayer;
    public bool IsPzRunning => Launch.IsPzRunning;

    public bool CanJoinOrRejoinGame => Queue.CanJoinOrRejoinGame;

    /// <summary>Relay — see <see cref="LaunchPanelViewModel.LaunchGameCommand"/>.</summary>
    public IRelayCommand LaunchGameCommand => Launch.LaunchGameCommand;

    /// <summary>Relay — see <see cref="LaunchPanelViewModel.LoginAsPlayerCommand"/>.</summary>
    public IRelayCommand LoginAsPlayerCommand => Launch.LoginAsPlayerCommand;

    /// <summary>
    /// PZ heap / GC flags. Bound by the <c>Settings</c> column next to the
    /// left rail.
    /// </summary>
    public PzJvmSettingsViewModel JvmSettings { get; }

    /// <summary>Theme picker. Bound by the settings panel.</summary>
    public AppearanceSettingsViewModel Appearance { get; }

    public bool CanExtendLogin => Queue.CanExtendLogin;

    /// <summary>Relay — see <see cref="QueueActionsViewModel.ExtendLoginCommand"/>.</summary>
    public IRelayCommand ExtendLoginCommand => Queue.ExtendLoginCommand;
    public bool CanDropBack => Queue.CanDropBack;

    /// <summary>Relay — see <see cref="QueueActionsViewModel.DropBackCommand"/>.</summary>
    public IRelayCommand DropBackCommand => Queue.DropBackCommand;

    /// <summary>Relay — see <see cref="QueueActionsViewModel.DropBacksUsedText"/>.</summary>
    public string DropBacksUsedText => Queue.DropBacksUsedText;

    public MainScreenViewModel(
        QueueClient queue,
        ServerClient server,
        AuthService auth,
        PzJvmSettingsViewModel jvmSettings,
        AppearanceSettingsViewModel appearance,
        ChimeTrigger chimeTrigger,
        IUpdateService updates,
        GaldaRia.App.Services.OperationStatus.IOperationStatusService opStatus,
        AccountPanelViewModel account,
        ToolsPanelViewModel tools,
        ServerInfoViewModel serverInfo,
        PlayerSelectionViewModel roster,
        CharacterColumnViewModel column,
        QueueActionsViewModel queueActions,
        LaunchPanelViewModel launch,
        OperationStatusViewModel operationStatus,
        JavaModsViewModel javaMods,
        IServiceProvider sp,
        ILogger<MainScreenViewModel> log)
    {
        _queue = queue;
        _serverApi = server;
        _auth = auth;
        JvmSettings = jvmSettings;
        Appearance = appearance;
        _chimeTrigger = chimeTrigger;
        _updates = updates;
        _opStatus = opStatus;
        Account = account;
        Tools = tools;
        Server = serverInfo;
        Server.UsesWlp = UsesWlp;
        Roster = roster;
        Column = column;
        Queue = queueActions;
        Launch = launch;
        OperationStatus = operationStatus;
        JavaMods = javaMods;
        _sp = sp;
        _log = log;

        // Surface queue-action and launch errors through the shared `Error` banner
        // so the user sees them in the body column instead of a silent console log.
        Queue.ErrorRaised += (_, msg) => Dispatcher.UIThread.Post(() => Error = msg);

        // Roster errors only go to the banner in the legacy flow.
        if (!UsesWlp)
            Roster.ErrorRaised += (_, msg) => Error = msg;
        Launch.ErrorRaised += (_, msg) => Dispatcher.UIThread.Post(() => Error = msg);

        // Forward selection PropertyChanged as relay events for XAML bindings
        // like `{Binding HasSelection}` and `{Binding SelectedPlayer.*}`.
        Roster.PropertyChanged += (_, e) =>
        {
            // Both relays are forwarded even while suppressed, so bindings stay current; only the
            // panel switch is skipped.
            if (e.PropertyName != nameof(PlayerSelectionViewModel.SelectedPlayer)) return;
            OnPropertyChanged(nameof(SelectedPlayer));
            OnPropertyChanged(nameof(HasSelection));
            if (_suppressSelectionSync) return;
            // A roster click should switch the body column to the Character
            // panel immediately, and the left rail tint to match the body.
            // Deselects (null) leave whatever panel is showing untouched.
            if (Roster.SelectedPlayer != null)
            {
                // -1 matches no nav row, which clears the rail highlight; it routes through
                // ApplyNavSelection and lands on Character.
                NavSelectedIndex = -1;
                SetActivePanel(MainPanelKind.Character);
            }
        };

        // Mirror account-panel avatar changes into the roster.
        Account.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AccountPanelViewModel.UserAvatar))
                Roster.StaffAvatar = Account.UserAvatar;
        };
        // Seeds the roster with the current avatar, because the handler above only reacts to later
        // changes.
        Roster.StaffAvatar = Account.UserAvatar;

        // Queue panel sub-VM mutates its own properties; forward to the parent
        // PropertyChanged stream so XAML bindings re-evaluate. CanJoin /
        // CanLeave / CanSwap / JoinButtonText all depend on the underlying
        // QueueState which PropertyChanged on the sub-VM signals.
        Queue.PropertyChanged += (_, e) =>
        {
            // A null name means "all properties changed"; it is dropped here rather than
            // forwarded.
            if (e.PropertyName is null) return;
            // Forwarded by name, so each relay here must keep the same property name as on
            // QueueActionsViewModel or its binding stops updating.
            OnPropertyChanged(e.PropertyName);
            // Re-fire the launch-card visibility flag explicitly so the home
            // panel reacts the instant the queue reports ready.
            if (e.PropertyName == nameof(QueueActionsViewModel.IsReadyToLaunch))
                OnPropertyChanged(nameof(ShowLegacyReady));
            // Join selectors track InQueue / HasActiveSession, so re-fire explicitly.
            if (e.PropertyName is nameof(QueueActionsViewModel.InQueue)
                or nameof(QueueActionsViewModel.HasActiveSession))
            {
                OnPropertyChanged(nameof(ShowJoinSelectors));
                OnPropertyChanged(nameof(ShowQueueJoinAction));
            }
            // Each fresh queue snapshot is one chime evaluation.
            if (e.PropertyName == nameof(QueueActionsViewModel.QueueState))
            {
                // Called once per QueueState change, so each poll that assigns a snapshot counts
                // as one chime evaluation.
                _chimeTrigger.Observe(Queue.QueueState);
                Roster.ApplyAutoSelection(Queue.QueueState);
            }
            // Column mirrors season changes.
            if (e.PropertyName == nameof(QueueActionsViewModel.SelectedSeason))
                Column.SetSeason(Queue.SelectedSeason?.Id);
        };
        Launch.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is null) return;
            OnPropertyChanged(e.PropertyName);
        };

        // Body column swaps to the operation details panel while a multi-step
        // action is in flight. Flip the binding driver on any change to IsDetailsVisible.
        OperationStatus.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OperationStatusViewModel.IsDetailsVisible))
                OnPropertyChanged(nameof(IsBodyContentVisible));
        };

        // Column selection switches position to Character and relays the
        // viewed player so bindings (panel card, save state) stay coherent.
        Column.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(CharacterColumnViewModel.ViewedPlayer)) return;
            OnPropertyChanged(nameof(ViewedPlayer));
            OnPropertyChanged(nameof(HasViewedPlayer));
            // Mirrors the roster handler; clearing the viewed player leaves the current panel as
            // it is.
            if (Column.ViewedPlayer != null)
            {
                NavSelectedIndex = -1;
                SetActivePanel(MainPanelKind.Character);
            }
        };
    }

    /// <summary>Kick off the poll loop. Safe to call multiple times — only spawns once.</summary>
    public void Activate()
    {
        // The token source doubles as the "running" flag: Deactivate nulls it, so Activate after
        // Deactivate starts a new loop.
        if (_pollCts is not null) return;
        _pollCts = new CancellationTokenSource();
        var ct = _pollCts.Token;
        _pollTask = Task.Run(() => PollLoopAsync(ct), ct);
        Launch.StartCountdown();
    }

    /// <summary>Stop polling and drop cached state — called on sign-out so the
    /// next sign-in doesn't flash the previous user's player/queue data before
    /// the fresh fetch lands.</summary>
    public void Deactivate()
    {
        // The old task is not awaited. A pass already inside a UI-thread callback can still run
        // once, which is why the WLP callbacks re-check IsCancellationRequested.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
        _pollTask = null;
        // Cached queue, server, column and roster data are cleared only for WLP; the legacy flow
        // keeps them until the next poll overwrites them, which the reset anchors make the first.
        _lastQueueOverview = _lastQueueMe = _lastServerStatus = DateTime.MinValue;
        if (UsesWlp)
        {
            Queue.Reset();
            Server.ApplyWlpStatuses(null);
            Server.WlpConnectionError = null;
            Column.Reset();
            Roster.Clear();
        }
        Roster.ResetUserInteraction();
        Launch.StopCountdown();
    }

    /// <summary>
    /// The WLP path never reaches the legacy PeriodicTimer loop below, and the legacy path never
    /// starts the per-lane pollers.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken ct)
    {
        if (UsesWlp)
        {
            try
            {
                // Each lane runs on its own cadence: queue every 5 s, servers every 10 s, roster
                // every 30 s. A slow lane does not delay the others.
                await Task.WhenAll(
                    Account.LoadAsync(ct),
                    PollAtIntervalAsync(PollWlpQueueAsync, BaseTick, ct),
                    PollAtIntervalAsync(PollWlpServersAsync, TimeSpan.FromSeconds(10), ct),
                    // 30s roster reloads.
                    PollAtIntervalAsync(
                        c => Roster.LoadAsync(QueueState, c),
                        TimeSpan.FromSeconds(30), ct)
                ).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            return;
        }

        // Initial loads, one after the other.
        await Account.LoadAsync(ct).ConfigureAwait(false);

        // Stateless roster fetch so the selector / left-rail cards know who's
        // playing before the user clicks Login as Player.
        await Roster.LoadAsync(QueueState, ct).ConfigureAwait(false);

        // Run a first pass immediately so the UI isn't waiting for the first tick.
        await PollOnceAsync(ct).ConfigureAwait(false);
        using var timer = new PeriodicTimer(BaseTick);
        try
        {
            // Each tick is BaseTick (5 s). PollOnceAsync decides per endpoint whether it is due,
            // so the effective rates are 5 or 30 s for /me, 30 s for overview and 60 s for status.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // Posted, not awaited, so a PZ process check never holds up the network poll.
                Dispatcher.UIThread.Post(Launch.RefreshPzRunning);
                await PollOnceAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* shutdown */ }
    }

    /// <summary>Poll on a dedicated lane, starting right away and then on every tick.</summary>
    private static async Task PollAtIntervalAsync(
        Func<CancellationToken, Task> poll, TimeSpan interval, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval);
        // do/while runs the first poll immediately, then waits one interval per pass. A tick that
        // comes due while a slow poll is still running is coalesced by PeriodicTimer, so passes on
        // one lane never overlap.
        do
        {
            // An exception other than cancellation escapes here and ends this lane, which faults
            // the Task.WhenAll in PollLoopAsync; the two WLP poll methods catch their own errors
            // for this reason.
            await poll(ct).ConfigureAwait(false);
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }

    private async Task PollWlpQueueAsync(CancellationToken ct)
    {
        // Snapshot the version before the request so a join, leave or swap that finishes while
        // GetMeAsync is in flight makes this reply stale; the UI-thread check below then drops it
        // instead of overwriting the newer state.
        var mutation = Queue.MutationVersion;
        if (Queue.IsBusy || !_auth.IsSignedIn) return;
        try
        {
            var me = await _queue.GetMeAsync(ct).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Re-checked on the UI thread because cancellation, a busy action or a mutation
                // can all land between the fetch and this callback; any of them means the snapshot
                // must not replace QueueState.
                if (ct.IsCancellationRequested || Queue.IsBusy || mutation != Queue.MutationVersion) return;
                Launch.RefreshPzRunning();
                Queue.QueueConnectionError = null;
                Queue.QueueState = me;
                Queue.HasQueueSnapshot = true;
                // Fire-and-forget; it runs on every accepted snapshot with the same cancellation
                // token as the poll loop, so Deactivate stops it too.
                _ = Launch.AssistLinkedTravelAsync(me, ct);
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "WLP queue status failed.");
            Dispatcher.UIThread.Post(() =>
            {
                // Same staleness guard as the success path, so a failed poll that raced a user
                // action doesn't raise a reconnect banner over fresh state. IsBusy is not checked
                // here, so the banner can appear while an action runs.
                if (ct.IsCancellationRequested || mutation != Queue.MutationVersion) return;
                Queue.QueueConnectionError = "Couldn’t refresh your queue. Reconnecting…";
            });
        }
    }

    private async Task PollWlpServersAsync(CancellationToken ct)
    {
        if (!_auth.IsSignedIn) return;
        try
        {
            var statuses = await _serverApi.GetWlpStatusesAsync(ct).ConfigureAwait(false);
            Dispatcher.UIThread.Post(() =>
            {
                if (ct.IsCancellationRequested) return;
                Server.WlpConnectionError = null;
                Server.ApplyWlpStatuses(statuses);
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "WLP server status failed.");
            Dispatcher.UIThread.Post(() =>
            {
                if (ct.IsCancellationRequested) return;
                Server.WlpConnectionError = "Couldn’t refresh server status.";
            });
        }
    }

    [RelayCommand]
    private async Task CheckForLauncherUpdatesAsync()
    {
        if (!_updates.IsSupported)
        {
            _opStatus.Start("Launcher updates", false);
            _opStatus.Append("Self-update unavailable in this build (dev/portable).");
            _opStatus.Complete(true, null);
            return;
        }

        _opStatus.Start("Checking for launcher updates…", false);
        try
        {
            // Passes a default token, so this manual check cannot be cancelled by sign-out.
            var update = await _updates.CheckAsync(true, default).ConfigureAwait(false);
            if (update is null)
            {
                _opStatus.Append("Launcher is up to date.");
                _opStatus.Complete(true, null);
                return;
            }

            _opStatus.Append($"Update available: {update.Version}");
            _opStatus.Complete(true, null);
            // The window must be created on the UI thread; the check above may finish on a pool
            // thread because of ConfigureAwait(false).
            await Dispatcher.UIThread.InvokeAsync(() => ShowUpdatePrompt(update));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Manual launcher update check failed.");
            _opStatus.Complete(false, "Launcher update check failed.");
        }
    }

    private void ShowUpdatePrompt(AvailableUpdate update)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime
                is not IClassicDesktopStyleApplicationLifetime desktop
            || desktop.MainWindow is not { } owner)
        {
            // No desktop lifetime or main window means there is no owner for a modal, so the
            // prompt is skipped silently.
            return;
        }

        var vm = _sp.GetRequiredService<UpdatePromptViewModel>();
        vm.SetUpdate(update);
        var window = new UpdatePromptWindow { DataContext = vm };
        // Not awaited, so the command finishes as soon as the dialog opens.
        _ = window.ShowDialog(owner);
    }

    /// <summary>
    /// One round of polling — pulls whichever of (overview, /me, status) the
    /// throttler says is due this tick, then applies the results on the UI
    /// thread.
    /// </summary>
    private async Task PollOnceAsync(CancellationToken ct)
    {
        if (!_auth.IsSignedIn) return;
        var now = DateTime.UtcNow;

        // Queue-me cadence depends on whether we're actively in a queue.
        // 5s while inQueue so the Continue button + position refresh feel live.
        // 30s while idle.
        bool inQueue = QueueState?.InQueue == true ||
                       QueueState?.HasActiveSession == true;
        var meInterval = inQueue ? QueueMeInQueueInterval : QueueMeIdleInterval;

        Task<QueueOverview>? overviewTask = null;
        Task<QueueMe>? meTask = null;
        Task<ServerStatus>? statusTask = null;

        // With the MinValue anchors, the first call makes every check pass, so the first pass
        // fetches all three endpoints.
        if (now - _lastQueueOverview >= QueueOverviewInterval)
        {
            overviewTask = _queue.GetOverviewAsync(ct);
            // The anchor is stamped when the request starts, not when it succeeds, so a failed
            // call is not retried until its full interval passes again.
            _lastQueueOverview = now;
        }
        if (now - _lastQueueMe >= meInterval)
        {
            meTask = _queue.GetMeAsync(ct);
            _lastQueueMe = now;
        }
        if (now - _lastServerStatus >= ServerStatusInterval)
        {
            statusTask = _serverApi.GetStatusAsync(ct);
            _lastServerStatus = now;
        }

        var pending = new List<Task>(3);
        if (overviewTask != null) pending.Add(overviewTask);
        if (meTask != null)       pending.Add(meTask);
        if (statusTask != null)   pending.Add(statusTask);
        // Usually hit on 5 s ticks while idle: /me has a 30 s interval, so e.g. at t=5 s since the
        // last fetch nothing is due.
        if (pending.Count == 0) return;

        try
        {
            // If any call fails, the results of the others are discarded too, and their anchors
            // stay stamped, so those endpoints wait a full interval as well.
            await Task.WhenAll(pending).ConfigureAwait(false);

            var overview = overviewTask is null ? null : await overviewTask.ConfigureAwait(false);
            var me       = meTask       is null ? null : await meTask.ConfigureAwait(false);
            var status   = statusTask   is null ? null : await statusTask.ConfigureAwait(false);

            Dispatcher.UIThread.Post(() =>
            {
                // Guarded by the task, not by the value, so only endpoints fetched this pass are
                // applied; a null result from a fetched call is still passed on.
                if (overviewTask != null)
                {
                    Server.ApplyOverview(overview);
                    // Only allow an immediate join when the server reports an open slot.
                    CanJoinImmediately = (overview?.OpenSpots ?? 0) > 0;
                }
                if (statusTask != null) Server.ApplyStatus(status);
                if (meTask != null)     QueueState = me;
                // Any successful pass clears the banner, including errors raised by queue or
                // launch actions.
                Error = null;
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Poll failed.");
            Dispatcher.UIThread.Post(() => Error = ex.Message);
        }
    }
}
