/*
 * Holds the member's current queue state and turns it into flags, status text and commands for
 * joining, leaving, swapping characters, extending login and dropping back, with separate rules
 * for WLP and legacy queue modes. Each command goes through RunAsync, which calls QueueClient and
 * publishes the returned state into QueueState only if no newer mutation has started. Changes to
 * QueueState, IsBusy, the connection error and the selections re-raise the derived properties and
 * command CanExecute states. In WLP mode, UpdateDestinations rebuilds the season and server
 * choices from the roster catalog and server statuses, and it is re-run on roster, catalog,
 * server-status and queue-server changes.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.Core.Api;
using GaldaRia.Core.Models;

namespace GaldaRia.App.ViewModels.MainScreen;

public partial class QueueActionsViewModel : ViewModelBase
{
    private readonly QueueClient _queue;
    /// <summary>
    /// Supplies the selected player, the catalog, available seasons and load state, and receives
    /// the chosen season through ApplySeason.
    /// </summary>
    private readonly PlayerSelectionViewModel _roster;
    /// <summary>
    /// Supplies per-server WLP disabled flags, the selected WLP status, drop-back settings and
    /// limits; SelectStatusServer tells it which server to track.
    /// </summary>
    private readonly ServerInfoViewModel _server;
    private readonly ILogger<QueueActionsViewModel> _log;

    /// <summary>
    /// Latest queue snapshot; a null value makes every derived flag false and the status text
    /// "Waiting in queue". OnQueueStateChanged adds join eligibility, destination and command
    /// refreshes on top of these notifications.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(InQueue)),
     NotifyPropertyChangedFor(nameof(HasActiveSession)),
     NotifyPropertyChangedFor(nameof(ShowActiveSession)),
     NotifyPropertyChangedFor(nameof(Position)),
     NotifyPropertyChangedFor(nameof(IsOnline)),
     NotifyPropertyChangedFor(nameof(IsIdle)),
     NotifyPropertyChangedFor(nameof(CanJoin)),
     NotifyPropertyChangedFor(nameof(CanLeave)),
     NotifyPropertyChangedFor(nameof(CanSwap)),
     NotifyPropertyChangedFor(nameof(CanExtendLogin)),
     NotifyPropertyChangedFor(nameof(CanDropBack)),
     NotifyPropertyChangedFor(nameof(CanDropBackLegacy)),
     NotifyPropertyChangedFor(nameof(ShowDropBackPicker)),
     NotifyPropertyChangedFor(nameof(MaxDropBackPositions)),
     NotifyPropertyChangedFor(nameof(DropBackButtonText)),
     NotifyPropertyChangedFor(nameof(DropBackPreview)),
     NotifyPropertyChangedFor(nameof(IsCharacterCreating)),
     NotifyPropertyChangedFor(nameof(IsReadyToLaunch)),
     NotifyPropertyChangedFor(nameof(CanJoinOrRejoinGame)),
     NotifyPropertyChangedFor(nameof(DropBacksUsedText)),
     NotifyPropertyChangedFor(nameof(ActiveCharacterName)),
     NotifyPropertyChangedFor(nameof(QueueStatusText))]
    private QueueMe? _queueState;

    /// <summary>
    /// Set around each RunAsync call and cleared only by the newest mutation or by Reset;
    /// OnIsBusyChanged also refreshes JoinBlockReason and every command.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(CanJoin)),
     NotifyPropertyChangedFor(nameof(CanLeave)),
     NotifyPropertyChangedFor(nameof(CanSwap)),
     NotifyPropertyChangedFor(nameof(CanExtendLogin)),
     NotifyPropertyChangedFor(nameof(CanDropBack)),
     NotifyPropertyChangedFor(nameof(CanDropBackLegacy)),
     NotifyPropertyChangedFor(nameof(CanChangeDestination))]
    private bool _isBusy;

    /// <summary>
    /// Chosen by UpdateDestinations as the previous choice if still joinable, otherwise the first
    /// joinable option; changing it re-points the tracked status server.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanJoin)),
     NotifyCanExecuteChangedFor(nameof(JoinCommand))]
    private QueueServerOption? _selectedQueueServer;

    /// <summary>
    /// Changing it re-runs UpdateDestinations, which filters the server options to this season plus
    /// season-less servers.
    /// </summary>
    [ObservableProperty]
    private QueueSeason? _selectedSeason;

    [ObservableProperty]
    private IReadOnlyList<QueueSeason> _seasons = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ServerPlaceholder))]
    private IReadOnlyList<QueueServerOption> _queueServers = [];

    /// <summary>
    /// In WLP mode, joining stays blocked until this is true; Reset sets it back to false.
    /// </summary>
    [ObservableProperty]
    private bool _hasQueueSnapshot;

    /// <summary>
    /// In WLP mode a non-null value blocks joining, rejoining, extending login and dropping back.
    /// </summary>
    [ObservableProperty]
    private string? _queueConnectionError;

    /// <summary>
    /// WLP failure message from the newest mutation; cleared when a mutation starts.
    /// </summary>
    [ObservableProperty]
    private string? _actionError;

    /// <summary>
    /// Re-entrancy guard: setting SelectedSeason inside UpdateDestinations fires
    /// OnSelectedSeasonChanged, which would otherwise rebuild the destinations again mid-update.
    /// </summary>
    private bool _updatingDestination;

    public QueueActionsViewModel(
        QueueClient queue,
        PlayerSelectionViewModel roster,
        ServerInfoViewModel server,
        ILogger<QueueActionsViewModel> log)
    {
        _queue = queue;
        _roster = roster;
        _server = server;
        _log = log;
        // Destinations and join eligibility follow the roster, its catalog and the server statuses.
        _roster.PropertyChanged += OnRosterSelectionChanged;
        _roster.PropertyChanged += OnRosterLoadStateChanged;
        _roster.CatalogChanged += OnCatalogChanged;
        _server.WlpStatusesChanged += OnServerStatusesChanged;
        _server.PropertyChanged += OnServerPropertyChanged;
    }

    public event EventHandler<string>? ErrorRaised;

    /// <summary>
    /// Incremented by each RunAsync call and by Reset; a running call publishes only while its
    /// captured value still matches.
    /// </summary>
    public long MutationVersion { get; private set; }
    public bool UsesWlp => _queue.UsesWlp;
    /// <summary>
    /// For example, three options where none has CanJoin set show "No joinable servers".
    /// </summary>
    public string ServerPlaceholder => QueueServers.Count == 0
        ? "No servers available"
        : QueueServers.Any(server => server.CanJoin) ? "Choose a server" : "No joinable servers";
    public bool CanChangeDestination => !InQueue && !HasActiveSession && !IsBusy;

    /// <summary>
    /// Seasons are merged from the roster, the players and the servers, and DistinctBy keeps the
    /// first entry per Id, so a roster season's name wins. Lists are reassigned only when their
    /// contents differ, which avoids needless change notifications. NotifyJoinEligibility sits
    /// after the finally, so it runs only when the update completes without throwing.
    /// </summary>
    private void UpdateDestinations()
    {
        // Legacy mode has no seasons or server choices, so the lists stay untouched.
        if (!UsesWlp || _updatingDestination) return;
        _updatingDestination = true;
        try
        {
            var catalog = _roster.Catalog.Select(player => player.Player).ToArray();
            var servers = catalog.SelectMany(player => player.QueueServers ?? [])
                .ToArray();
            var seasons = _roster.AvailableSeasons
                .Concat(catalog.Where(player => player.SeasonId.HasValue)
                    .Select(player => new QueueSeason(
                        player.SeasonId!.Value, player.SeasonName ?? "Unnamed season")))
                .Concat(servers.Where(server => server.SeasonId.HasValue)
                    .Select(server => new QueueSeason(
                        server.SeasonId!.Value, server.SeasonName ?? "Unnamed season")))
                .DistinctBy(season => season.Id)
                .ToArray();
            // Keeps the current season; with none chosen, it falls back to the season of the
            // server the queue entry is on.
            var selectedSeasonId = SelectedSeason?.Id
                ?? servers.FirstOrDefault(server => server.Id == QueueState?.ServerId)
                    ?.SeasonId;
            if (!seasons.SequenceEqual(Seasons)) Seasons = seasons;
            SelectedSeason = Seasons.FirstOrDefault(season => season.Id == selectedSeasonId)
                             ?? Seasons.FirstOrDefault();
            _roster.ApplySeason(SelectedSeason?.Id, QueueState);
            var selectedServerId = SelectedQueueServer?.Id;
            // Example: servers A (season 1), B (no season) and C (season 2) with season 1 selected
            // give options A and B, sorted by name, each with its block reason.
            var options = servers
                .Where(server => server.Enabled
                                 && !_server.IsWlpServerDisabled(server.Id)
                                 && (server.SeasonId is null
                                     || server.SeasonId == SelectedSeason?.Id))
                .DistinctBy(server => server.Id).OrderBy(server => server.Name)
                .Select(server => new QueueServerOption(
                    server.Id, server.Name, ServerBlockReason(server.Id))).ToArray();
            if (!options.SequenceEqual(QueueServers)) QueueServers = options;
            SelectedQueueServer = QueueServers.FirstOrDefault(
                                      server => server.Id == selectedServerId && server.CanJoin)
                                  ?? QueueServers.FirstOrDefault(
                                      server => server.CanJoin);
            // Runs after SelectedQueueServer is settled so that the queue-state or selected server
            // drives the status.
            SelectStatusServer();
        }
        finally { _updatingDestination = false; }
        NotifyJoinEligibility();
    }

    /// <summary>
    /// Checks run in order and the first failure wins; null means the selected character may join
    /// this server. The per-server rules come from the selected player's own server entry, not from
    /// the catalog-wide list.
    /// </summary>
    private string? ServerBlockReason(Guid serverId)
    {
        if (_roster.SelectedPlayer is not { } player) return "Select a character first.";
        if (!player.Player.CanUseCredentials)
            return player.Player.UnavailableReasons?.FirstOrDefault() ??
                   "This character cannot join the queue.";
        var server = player.Player.QueueServers?.FirstOrDefault(server => server.Id == serverId);
        if (server is null) return "This character can’t join this server.";
        if (!server.Enabled || _server.IsWlpServerDisabled(serverId))
            return "This server is closed.";
        if (!server.MeetsQueueRole) return "This server requires a Discord role you don’t have.";
        return server.QueueUnavailableReason;
    }

    /// <summary>
    /// Priority: the server of the live queue entry, then the chosen option, then the only option
    /// when exactly one exists, else null.
    /// </summary>
    private void SelectStatusServer() =>
        _server.SelectWlpServer(QueueState?.ServerId
                                ?? SelectedQueueServer?.Id
                                ?? (QueueServers.Count == 1 ? QueueServers[0].Id : null));

    /// <summary>
    /// JoinBlockReason and CanJoin are computed, not observable, so bindings and the command's
    /// CanExecute must be told explicitly.
    /// </summary>
    private void NotifyJoinEligibility()
    {
        OnPropertyChanged(nameof(JoinBlockReason));
        OnPropertyChanged(nameof(CanJoin));
        JoinCommand.NotifyCanExecuteChanged();
    }

    // ===== Computed state =====

    public bool InQueue => QueueState?.InQueue ?? false;
    public bool HasActiveSession => QueueState?.HasActiveSession ?? false;
    public bool ShowActiveSession => HasActiveSession && !IsOnline;
    /// <summary>
    /// Zero or negative positions are treated as unknown, e.g. 0 gives null.
    /// </summary>
    public int? Position => QueueState?.Position is > 0 ? QueueState.Position : null;
    /// <summary>
    /// Unknown statuses, including a null state, fall to the last two arms: a positive position
    /// shows it, otherwise "Waiting in queue"; "Waiting" without a position also ends there.
    /// </summary>
    public string QueueStatusText => QueueState?.WlpStatus switch
    {
        "Waiting" when Position is { } position => $"Queue position: {position}",
        "Provisioning" => "Preparing your connection",
        "Ready" when QueueState!.Paused => "Connection window paused",
        "Ready" => "Ready to connect",
        "Reconnecting" => "Reconnecting",
        "Connected" => "In game",
        "Removing" => "Releasing your queue spot",
        _ when Position is { } position => $"Queue position: {position}",
        _ => "Waiting in queue"
    };

    /// <summary>
    /// Online either by session state or by the selected player's live flag.
    /// </summary>
    public bool IsOnline =>
        QueueState?.SessionState == SessionState.Online
        || QueueState?.SelectedPlayer?.IsOnlineNow == true;

    public bool IsIdle => _roster.HasSelection && !InQueue && !HasActiveSession;

    /// <summary>
    /// True when the session is in the created state but the selected character
    /// has not been created yet.
    /// </summary>
    public bool IsCharacterCreating =>
        QueueState?.SessionState == SessionState.Joining
        && QueueState.SelectedPlayer is { IsCreated: false };

    /// <summary>
    /// True when the character is created and ready to launch the game.
    /// </summary>
    public bool IsReadyToLaunch =>
        QueueState?.SessionState == SessionState.Joining
        && QueueState.SelectedPlayer is { IsCreated: true } && (!UsesWlp || CanJoinOrRejoinGame);

    /// <summary>True when the member can join, or rejoin, the game.</summary>
    public bool CanJoinOrRejoinGame => UsesWlp
        ? QueueConnectionError is null && QueueState is
        {
            // WLP requires no connection error, an unpaused joining entry and an expiry later than
            // the clock at the time of reading. In legacy mode, && binds tighter than ||, so the
            // second branch (online with server info) stands alone.
            EntryId: not null, Paused: false, SessionState: SessionState.Joining,
            ExpiresAt: { } expiresAt
        } && expiresAt > DateTimeOffset.UtcNow
        : QueueState is { SelectedPlayer.IsCreated: true } and
              ({ JoinGameTime: not null } or { LeaveGameTime: not null })
          || IsOnline && QueueState is { SelectedPlayer: not null, ServerInfo: not null };

    // ===== Commands =====
    public bool CanJoin => JoinBlockReason is null;

    /// <summary>
    /// Ordered checks, first match wins; null means join is allowed. Legacy mode stops after a
    /// character is selected, so only the busy, queue, session and selection checks apply to it.
    /// </summary>
    public string? JoinBlockReason
    {
        get
        {
            if (IsBusy) return "Your queue action is in progress.";
            if (InQueue) return "You already have a spot in the queue.";
            if (HasActiveSession) return "You already have an active game session.";
            if (UsesWlp && QueueConnectionError is not null)
                return "Waiting to reconnect to the WLP queue.";
            if (UsesWlp && !HasQueueSnapshot) return "Checking your WLP queue status.";
            if (UsesWlp && _roster.LoadError is not null) return "Couldn’t refresh your character list. Retrying…";
            if (UsesWlp && !_roster.HasLoaded) return "Loading your WLP accounts.";
            if (_roster.SelectedPlayer is not { } player)
                return _roster.Players.Count == 0
                    ? "No characters are available for this season."
                    : "Select a character.";
            if (!UsesWlp) return null;
            if (!player.Player.CanUseCredentials)
                return player.Player.UnavailableReasons?.FirstOrDefault()
                       ?? "This character cannot join the queue.";
            if (SelectedQueueServer is not { } selected)
                return QueueServers.Count == 0
                    ? "No enabled servers are available for this season."
                    : QueueServers.Any(server => server.CanJoin)
                        ? "Select a server."
                        : "This character can’t join any of the available servers.";
            var server = player.Player.QueueServers?.FirstOrDefault(server => server.Id == selected.Id);
            if (server is null) return "This character can’t join the selected server.";
            // Uses the tracked status of the selected server, which SelectStatusServer keeps
            // pointed at this selection when no queue entry exists.
            if (!server.Enabled || _server.SelectedWlpStatus is { Enabled: false })
                return "The selected server is closed.";
            if (!server.MeetsQueueRole) return "This server requires a Discord role you don’t have.";
            return server.QueueUnavailableReason;
        }
    }

    /// <summary>
    /// WLP relies on the server's MemberCanLeave flag; legacy allows leaving while queued or while
    /// a session exists that is not yet online.
    /// </summary>
    public bool CanLeave => (UsesWlp
        ? QueueState?.MemberCanLeave == true
        : (InQueue || (HasActiveSession && !IsOnline))) && !IsBusy;

    /// <summary>
    /// Legacy only: a swap needs the roster selection to differ from the queued character.
    /// </summary>
    public bool CanSwap => !UsesWlp && (InQueue || HasActiveSession || IsOnline)
                           && !IsBusy
                           && _roster.SelectedPlayer is not null
                           && QueueState?.SelectedPlayer is not null
                           && _roster.SelectedPlayer.PlayerId != QueueState.SelectedPlayer.PlayerId;

    /// <summary>
    /// WLP needs the server's permission and an unexpired entry; legacy allows one extension
    /// (DidExtendLoginChance false) once a join or leave time exists.
    /// </summary>
    public bool CanExtendLogin => UsesWlp ?
        !IsBusy && QueueConnectionError is null && QueueState?.MemberCanExtendLogin == true
        && QueueState.ExpiresAt is { } expiresAt && expiresAt > DateTimeOffset.UtcNow :
        !IsBusy && (InQueue || HasActiveSession)
        && QueueState is { DidExtendLoginChance: false } and
            ({ JoinGameTime: not null } or { LeaveGameTime: not null });

    /// <summary>
    /// Legacy requires the server feature, no recorded join time and IsOnlineNow explicitly false;
    /// null counts as online. Example: 1 used of 2 allows a drop-back, 2 of 2 blocks it; a missing
    /// server status gives a limit of 0.
    /// </summary>
    public bool CanDropBack
    {
        get
        {
            if (IsBusy) return false;
            if (UsesWlp) return QueueConnectionError is null && ShowDropBackPicker
                && QueueState is not null
                && (QueueState.ExpiresAt is not { } expiresAt || expiresAt > DateTimeOffset.UtcNow);
            if (!InQueue || !_server.DropBackEnabled) return false;
            if (QueueState is { JoinGameTime: not null } ||
                QueueState?.SelectedPlayer?.IsOnlineNow != false) return false;
            return QueueState.DropBacksUsedThisSession
                < (_server.ServerStatus?.MaxDropBacksPerSession ?? 0);
        }
    }

    public bool CanDropBackLegacy => !UsesWlp && CanDropBack;

    /// <summary>A WLP drop-back also needs a valid distance in the picker.</summary>
    public bool CanSubmitDropBack => CanDropBack && (!UsesWlp || SelectedDropBackDistance is not null);

    public bool ShowDropBackPicker => UsesWlp && QueueState is { MemberCanDropBack: true, MaxDropBackPositions: > 0 };
    /// <summary>
    /// Clamped to at least 1 so the picker always has a valid upper bound even when the server
    /// reports 0.
    /// </summary>
    public int MaxDropBackPositions => Math.Max(1, QueueState?.MaxDropBackPositions ?? 0);

    /// <summary>
    /// Only whole numbers from 1 to the maximum count: with a maximum of 3, 2 gives 2 while 2.5, 0
    /// and 4 give null.
    /// </summary>
    private int? SelectedDropBackDistance =>
        DropBackPositions is >= 1 and var value
        && value <= MaxDropBackPositions && value == decimal.Truncate(value)
            ? (int)value : null;

    /// <summary>
    /// Example: 1 gives "Drop back 1 place", 3 gives "Drop back 3 places".
    /// </summary>
    public string DropBackButtonText =>
        SelectedDropBackDistance is not { } value ? "Drop Back" :
        $"Drop back {value} {(value == 1 ? "place" : "places")}";

    /// <summary>
    /// Example: position 5 and distance 3 give "Estimated position #5 → #8"; no valid distance
    /// gives null.
    /// </summary>
    public string? DropBackPreview =>
        Position is not { } position
            ? "Give up this slot and return to the queue."
            : SelectedDropBackDistance is not { } distance
                ? null : $"Estimated position #{position} → #{position + distance}";

    /// <summary>
    /// Empty when the server sets no positive limit or there is no queue state.
    /// </summary>
    public string DropBacksUsedText =>
        _server.ServerStatus is { MaxDropBacksPerSession: > 0 } status && QueueState is not null
            ? $"Drop-backs used: {QueueState.DropBacksUsedThisSession}/{status.MaxDropBacksPerSession}"
            : string.Empty;

    /// <summary>
    /// Only switches JoinButtonText between "Join Now" and "Join Queue".
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(JoinButtonText))]
    private bool _canJoinImmediately;

    public string JoinButtonText => CanJoinImmediately ? "Join Now" : "Join Queue";

    /// <summary>
    /// Name of the currently queued or active character, for display on the queue screen.
    /// </summary>
    public string? ActiveCharacterName =>
        QueueState?.SelectedPlayer?.CharacterName
        ?? QueueState?.SelectedPlayer?.Username
        ?? _roster.SelectedPlayer?.DisplayName;

    /// <summary>
    /// Every command's CanExecute is a computed property, so each must be told to re-query.
    /// </summary>
    private void NotifyAllCommandsCanExecuteChanged()
    {
        JoinCommand.NotifyCanExecuteChanged();
        LeaveCommand.NotifyCanExecuteChanged();
        SwapCommand.NotifyCanExecuteChanged();
        ExtendLoginCommand.NotifyCanExecuteChanged();
        DropBackCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Decimal so it can bind to a numeric picker; SelectedDropBackDistance validates it before
    /// use.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DropBackCommand)),
     NotifyPropertyChangedFor(nameof(DropBackButtonText)),
     NotifyPropertyChangedFor(nameof(DropBackPreview))]
    private decimal? _dropBackPositions;

    partial void OnQueueStateChanged(QueueMe? oldValue, QueueMe? newValue)
    {
        // Defaults the picker to 3, capped at the maximum (a maximum of 2 gives 2), for a new
        // entry or when a maximum first appears; otherwise the user's choice is kept.
        if (ShowDropBackPicker && (oldValue?.EntryId != newValue?.EntryId
                                   || oldValue?.MaxDropBackPositions is null or 0))
            DropBackPositions = Math.Min(3, MaxDropBackPositions);
        if (oldValue?.ServerId != newValue?.ServerId)
        {
            // A server change can move the season; SelectStatusServer is called again because
            // UpdateDestinations returns early in legacy mode.
            UpdateDestinations();
            SelectStatusServer();
        }
        OnPropertyChanged(nameof(CanChangeDestination));
        NotifyJoinEligibility();
        NotifyAllCommandsCanExecuteChanged();
    }

    partial void OnIsBusyChanged(bool value)
    {
        NotifyJoinEligibility();
        NotifyAllCommandsCanExecuteChanged();
    }

    partial void OnSelectedQueueServerChanged(QueueServerOption? value)
    {
        SelectStatusServer();
        NotifyJoinEligibility();
    }

    partial void OnSelectedSeasonChanged(QueueSeason? value) => UpdateDestinations();

    partial void OnHasQueueSnapshotChanged(bool value) => NotifyJoinEligibility();

    /// <summary>
    /// These properties read the connection error but are not listed on the field, so they are
    /// raised here.
    /// </summary>
    partial void OnQueueConnectionErrorChanged(string? value)
    {
        NotifyJoinEligibility();
        OnPropertyChanged(nameof(IsReadyToLaunch));
        OnPropertyChanged(nameof(CanJoinOrRejoinGame));
        OnPropertyChanged(nameof(CanExtendLogin));
        OnPropertyChanged(nameof(CanDropBack));
        ExtendLoginCommand.NotifyCanExecuteChanged();
        DropBackCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// In WLP mode nothing happens without a selected server.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanJoin))]
    private async Task JoinAsync()
    {
        if (_roster.SelectedPlayer is not { } player) return;
        if (UsesWlp)
        {
            if (SelectedQueueServer is { } server)
                await RunAsync(ct => _queue.JoinWlpAsync(player.PlayerId, server.Id, ct), "Queue join failed.");
            return;
        }
        await RunAsync(ct => _queue.JoinAsync(player.PlayerId, ct), "Queue join failed.");
    }

    [RelayCommand(CanExecute = nameof(CanLeave))]
    private async Task LeaveAsync() =>
        await RunAsync(_queue.LeaveAsync, "Queue leave failed.");

    /// <summary>
    /// The roster selection is read again inside the lambda when the call runs.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSwap))]
    private async Task SwapAsync()
    {
        if (_roster.SelectedPlayer is null) return;
        await RunAsync(ct => _queue.SwapAsync(_roster.SelectedPlayer.PlayerId, ct),
            "Queue swap failed.");
    }

    [RelayCommand(CanExecute = nameof(CanExtendLogin))]
    private async Task ExtendLoginAsync()
    {
        // WLP extends the specific entry by its id; nothing happens without one.
        if (UsesWlp) { if (QueueState?.EntryId is { } id) await RunAsync(ct => _queue.ExtendLoginAsync(id, ct), "Extend login failed."); return; }
        await RunAsync(_queue.ExtendLoginAsync, "Extend login failed.");
    }

    /// <summary>
    /// The WLP branch repeats the checks when it runs and does nothing once the state no longer
    /// allows a drop-back; legacy sends no distance.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSubmitDropBack))]
    private async Task DropBackAsync()
    {
        if (UsesWlp)
        {
            if (CanDropBack && QueueState?.EntryId is { } id && SelectedDropBackDistance is { } positions)
                await RunAsync(ct => _queue.DropBackAsync(id, positions, ct), "Drop back failed.");
            return;
        }
        await RunAsync(_queue.DropBackAsync, "Drop back failed.");
    }

    /// <summary>
    /// Runs a queue mutation. Each mutation bumps <see cref="MutationVersion"/>;
    /// only the latest mutation publishes its result and clears <see cref="IsBusy"/>,
    /// so a completion never stomps a state published by a newer mutation.
    ///
    /// Failure is logged and reported via <see cref="ActionError"/> (WLP) or
    /// <see cref="ErrorRaised"/> rather than thrown.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task<QueueMe>> action,
        string errorLabel)
    {
        // Example: mutation 4 starts, then 5; when 4 finishes the versions differ, so its result
        // and error are dropped and IsBusy stays true until 5 finishes.
        var mutation = ++MutationVersion;
        IsBusy = true;
        ActionError = null;
        try
        {
            // No cancellation is passed, so a superseded call still runs to completion and only
            // its result is ignored.
            var state = await action(CancellationToken.None);
            if (mutation == MutationVersion) QueueState = state;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, errorLabel);
            if (mutation == MutationVersion)
            {
                if (UsesWlp) ActionError = ex.Message; else ErrorRaised?.Invoke(this, ex.Message);
            }
        }
        finally
        {
            if (mutation == MutationVersion) IsBusy = false;
        }
    }

    /// <summary>
    /// Logout: bump the epoch so an in-flight completion cannot leak the prior
    /// account's queue state into an idle UI, then clear everything.
    /// </summary>
    public void Reset()
    {
        // Clearing IsBusy here is needed because a pending call's version no longer matches, so
        // its finally will not clear it; setting QueueState to null also re-raises every derived
        // property.
        MutationVersion++;
        IsBusy = false;
        QueueState = null;
        HasQueueSnapshot = false;
        ActionError = null;
        QueueConnectionError = null;
    }

    private void OnRosterSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the selected player affects destinations, join eligibility, idle state
        // and swap.
        if (e.PropertyName != "SelectedPlayer") return;
        UpdateDestinations();
        NotifyJoinEligibility();
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(CanSwap));
        SwapCommand.NotifyCanExecuteChanged();
    }

    private void OnCatalogChanged(object? sender, EventArgs e) => UpdateDestinations();

    private void OnServerStatusesChanged(object? sender, EventArgs e) => UpdateDestinations();

    private void OnRosterLoadStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Join is blocked while the roster is loading or failed, so either change refreshes it.
        if (e.PropertyName is "HasLoaded" or "LoadError") NotifyJoinEligibility();
    }

    private void OnServerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The selected WLP status feeds the closed-server check in JoinBlockReason; ServerStatus
        // feeds only the legacy drop-back limits and text.
        if (e.PropertyName == "SelectedWlpStatus") NotifyJoinEligibility();
        if (e.PropertyName != "ServerStatus") return;
        OnPropertyChanged(nameof(CanDropBack));
        OnPropertyChanged(nameof(CanDropBackLegacy));
        OnPropertyChanged(nameof(DropBacksUsedText));
        DropBackCommand.NotifyCanExecuteChanged();
    }
}
