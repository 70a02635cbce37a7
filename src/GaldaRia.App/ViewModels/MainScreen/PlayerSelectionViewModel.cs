/*
 * Loads the signed-in user's roster into a filtered, ordered Catalog, shows a season-filtered
 * subset in Players, and keeps a selection whose character detail is fetched on demand. LoadAsync
 * fetches off the UI thread, then replaces the catalog on the dispatcher, reusing row view models
 * whose records are unchanged. RebuildPlayers then narrows the rows by season and restores the
 * prior selection before AutoSelectionStrategy may move it. Three flags record whether a selection
 * came from the user, came from auto-selection, or was dismissed, and OnSelectedPlayerChanged
 * reads them. Detail is cached per character and refetched once older than the TTL, and a fetch
 * started by a selection change is cancelled when the selection changes again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services;
using GaldaRia.App.Services.MainScreen;
using GaldaRia.Core.Api;
using GaldaRia.Core.Auth;
using GaldaRia.Core.Models;

namespace GaldaRia.App.ViewModels.MainScreen;

/// <summary>
/// Player/character list for the launch screen. Owns refresh, auto-selection,
/// and lazy detail loading so <see cref="MainScreenViewModel"/> just coordinates.
/// </summary>
public partial class PlayerSelectionViewModel : ViewModelBase
{
    /// <summary>
    /// A cached entry older than this is still shown at once, but it also triggers a refetch.
    /// </summary>
    private static readonly TimeSpan DetailCacheTtl = TimeSpan.FromMinutes(30);

    private readonly MeClient _me;
    private readonly AuthService _auth;
    private readonly IImageCache _images;
    private readonly ILogger<PlayerSelectionViewModel> _log;
    /// <summary>
    /// Keyed by CharacterId and kept across catalog rebuilds, so new rows pick up detail in
    /// CreatePlayer; only Clear empties it.
    /// </summary>
    private readonly Dictionary<Guid, CachedDetail> _detailCache = new();

    /// <summary>
    /// Passed to AutoSelectionStrategy; set by user picks and cleared only by ResetUserInteraction.
    /// </summary>
    private bool _userInteractedSelection;
    /// <summary>
    /// Raised around programmatic assignments so OnSelectedPlayerChanged does not count them as
    /// user picks.
    /// </summary>
    private bool _applyingAutoSelection;
    /// <summary>
    /// While set, ApplyAutoSelection does nothing; a user pick or ResetUserInteraction clears it.
    /// </summary>
    private bool _selectionCleared;
    /// <summary>
    /// Covers the one fetch started by OnSelectedPlayerChanged; replaced on every selection change.
    /// </summary>
    private CancellationTokenSource? _detailCts;

    [ObservableProperty] private bool _hasLoaded;
    [ObservableProperty] private string? _loadError;
    /// <summary>
    /// Null means no season filter.
    /// </summary>
    private Guid? _seasonId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private PlayerVm? _selectedPlayer;

    [ObservableProperty] private Bitmap? _staffAvatar;

    public event EventHandler<string>? ErrorRaised;
    public event EventHandler? CatalogChanged;

    public ObservableCollection<PlayerVm> Players { get; } = [];
    public IReadOnlyList<PlayerVm> Catalog { get; private set; } = [];
    public IReadOnlyList<QueueSeason> AvailableSeasons { get; private set; } = [];
    public bool HasSelection => SelectedPlayer is not null;

    public PlayerSelectionViewModel(
        MeClient me,
        AuthService auth,
        IImageCache images,
        ILogger<PlayerSelectionViewModel> log)
    {
        _me = me;
        _auth = auth;
        _images = images;
        _log = log;
    }

    public async Task LoadAsync(QueueMe? queueState, CancellationToken ct)
    {
        // Signed out: nothing is fetched and current state is left as it is.
        if (!_auth.IsSignedIn) return;

        Player[] ordered;
        QueueSeason[] seasons;

        try
        {
            var roster = await _me.GetRosterAsync(ct).ConfigureAwait(false);
            var records = roster.Item1 ?? [];
            seasons = roster.Item2;

            // Staff are always kept; characters only when alive and usable. Characters sort before
            // staff, newest LastPlayedAt first within each group, and a null LastPlayedAt counts
            // as MinValue so never-played rows go last.
            ordered = records
                .Where(p => p.Type == PlayerType.Staff
                    || (p.CharacterStatus == CharacterStatus.Alive && p.CanUseCredentials))
                .OrderBy(p => p.Type == PlayerType.Staff ? 1 : 0)
                .ThenByDescending(p => p.LastPlayedAt ?? DateTime.MinValue)
                .ToArray();

            // Catalog and Players are bound to the view, so they change on the UI thread; the
            // token is checked again because it may be cancelled while queued.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (ct.IsCancellationRequested) return;

                LoadError = null;
                var existing = Catalog.ToDictionary(player => player.PlayerId);
                var currentSeasons = seasons ?? [];
                // When nothing has moved the existing rows survive intact.
                if (currentSeasons.SequenceEqual(AvailableSeasons)
                    && ordered.Length == Catalog.Count
                    && ordered.Zip(Catalog).All(pair => RecordMatches(pair.First, pair.Second.Player)))
                {
                    // Unchanged roster: no CatalogChanged and no Players rebuild, so the selection
                    // and its detail are left alone.
                    HasLoaded = true;
                    return;
                }

                AvailableSeasons = currentSeasons;
                Catalog = ordered.Select(player =>
                {
                    // Reuse a row only when nothing the UI derives from it moved.
                    return existing.TryGetValue(player.PlayerId, out var vm) && RecordMatches(player, vm.Player)
                        ? vm : CreatePlayer(player);
                }).ToArray();
                HasLoaded = true;
                CatalogChanged?.Invoke(this, EventArgs.Empty);
                // Runs after CatalogChanged so Players reflects the new catalog under the current
                // season filter.
                RebuildPlayers(queueState);
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // The previous catalog stays in place; the error is shown inline and raised to
            // listeners.
            _log.LogError(ex, "Player list load failed.");
            Dispatcher.UIThread.Post(() =>
            {
                if (ct.IsCancellationRequested) return;
                const string error = "Couldn’t refresh your character list.";
                LoadError = error;
                ErrorRaised?.Invoke(this, error);
            });
        }
    }

    private PlayerVm CreatePlayer(Player player)
    {
        var vm = new PlayerVm(player, _images, isOwned: true);
        // Cached detail is applied whatever its age; freshness is only checked when the row is
        // selected.
        if (player.CharacterId is { } characterId
            && _detailCache.TryGetValue(characterId, out var cached))
        {
            vm.Detail = cached.Detail;
        }
        // Staff rows without their own image share the staff avatar; if it is not loaded yet,
        // OnStaffAvatarChanged fills it in later.
        if (vm.IsStaff && player.CharacterImageUrl is null && StaffAvatar is not null)
            vm.Avatar = StaffAvatar;
        return vm;
    }

    /// <summary>True when every field the UI derives from equals the last record seen.</summary>
    private static bool RecordMatches(Player current, Player previous)
        => current with { QueueServers = null, UnavailableReasons = null }
               == previous with { QueueServers = null, UnavailableReasons = null }
           && (current.QueueServers ?? [])
               .SequenceEqual(previous.QueueServers ?? [])
           && (current.UnavailableReasons ?? [])
               .SequenceEqual(previous.UnavailableReasons ?? []);

    public void ApplySeason(Guid? seasonId, QueueMe? queueState)
    {
        // Same season: no rebuild, so a new queueState alone is not applied here.
        if (_seasonId == seasonId) return;

        _seasonId = seasonId;
        RebuildPlayers(queueState);
    }

    private void RebuildPlayers(QueueMe? queueState)
    {
        var previous = SelectedPlayer?.PlayerId;
        // Staff rows pass every season filter.
        var visible = Catalog
            .Where(vm => _seasonId is null || vm.IsStaff || vm.Player.SeasonId == _seasonId)
            .ToArray();

        // Restoring the selection below must not count as user interaction.
        _applyingAutoSelection = true;
        try
        {
            // An unchanged row list is left in place so bound views keep their state.
            if (!visible.SequenceEqual(Players))
            {
                Players.Clear();
                foreach (var player in visible)
                    Players.Add(player);
            }

            // Matched by id, so a rebuilt row replacing the old one stays selected; a row filtered
            // out leaves the selection null.
            SelectedPlayer = Players.FirstOrDefault(player => player.PlayerId == previous);
        }
        finally
        {
            _applyingAutoSelection = false;
        }

        // Called outside the guard because ApplyAutoSelection sets it itself.
        ApplyAutoSelection(queueState);
    }

    /// <summary>Reset on sign-out so a new user doesn't inherit the previous selection.</summary>
    public void Clear()
    {
        // Assigning through the property cancels any pending detail fetch via
        // OnSelectedPlayerChanged.
        SelectedPlayer = null;
        Players.Clear();
        Catalog = [];
        AvailableSeasons = [];
        _seasonId = null;
        _detailCache.Clear();
        HasLoaded = false;
        LoadError = null;
        CatalogChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>User dismissed the selected player.</summary>
    public void ClearSelection()
    {
        // Set before assigning; OnSelectedPlayerChanged resets it only for non-null values, so it
        // stays set.
        _selectionCleared = true;
        SelectedPlayer = null;
    }

    public void ApplyAutoSelection(QueueMe? queueState)
    {
        if (_selectionCleared) return;

        var pick = AutoSelectionStrategy.Pick(Players, queueState, SelectedPlayer, _userInteractedSelection);
        // Skipping an identical pick avoids a change notification and a detail reload.
        if (pick is null || ReferenceEquals(pick, SelectedPlayer)) return;

        _applyingAutoSelection = true;
        try { SelectedPlayer = pick; }
        finally { _applyingAutoSelection = false; }
    }

    /// <summary>New launch-screen visit: auto-pick may move the selection again.</summary>
    public void ResetUserInteraction()
    {
        _userInteractedSelection = false;
        _selectionCleared = false;
    }

    /// <summary>
    /// Fetch detail for the currently selected card if not freshly cached.
    /// No-op for staff or when the cached copy is still fresh.
    /// </summary>
    public async Task RefreshSelectedDetailAsync(CancellationToken ct)
    {
        // Staff rows and rows without a CharacterId have no detail to fetch.
        if (SelectedPlayer is not { IsCharacter: true, Player.CharacterId: { } characterId }) return;
        if (IsCacheFresh(characterId)) return;

        await LoadDetailAsync(SelectedPlayer, characterId, ct).ConfigureAwait(false);
    }

    private bool IsCacheFresh(Guid characterId)
        => _detailCache.TryGetValue(characterId, out var cached)
           && DateTime.UtcNow - cached.FetchedAt < DetailCacheTtl;

    [RelayCommand]
    private void SelectPlayer(PlayerVm? player)
    {
        if (player is null) return;
        // Set explicitly because reselecting the current row raises no change, so
        // OnSelectedPlayerChanged would not run.
        _userInteractedSelection = true;
        SelectedPlayer = player;
    }

    private async Task LoadDetailAsync(PlayerVm vm, Guid characterId, CancellationToken ct)
    {
        try
        {
            var detail = await _me.GetCharacterAsync(characterId, ct).ConfigureAwait(false);
            // A null result leaves any older cache entry in place.
            if (detail is null || ct.IsCancellationRequested) return;

            Dispatcher.UIThread.Post(() =>
            {
                if (ct.IsCancellationRequested) return;

                // Cached even if the selection has moved on, so reselecting the row needs no new
                // fetch.
                _detailCache[characterId] = new(detail, DateTime.UtcNow);

                if (SelectedPlayer == vm
                    || vm.Player.CharacterId is { } id && id == characterId)
                {
                    // Rows rebuilt since the fetch began get this detail from the cache in
                    // CreatePlayer instead.
                    vm.Detail = detail;
                }
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Failure is only logged; the row keeps whatever detail it had.
            _log.LogWarning(ex, "Character detail load failed for {CharacterId}.", characterId);
        }
    }

    private readonly record struct CachedDetail(CharacterDetail Detail, DateTime FetchedAt);

    partial void OnSelectedPlayerChanged(PlayerVm? value)
    {
        // Only non-null assignments made outside auto-selection count as user picks and lift a
        // dismissal.
        if (!_applyingAutoSelection && value is not null)
        {
            _userInteractedSelection = true;
            _selectionCleared = false;
        }

        // Stops the previous row's fetch; fetches from RefreshSelectedDetailAsync use the caller's
        // token and are not affected.
        _detailCts?.Cancel();
        _detailCts?.Dispose();
        _detailCts = null;

        if (value is not { IsCharacter: true, Player.CharacterId: { } characterId }) return;

        // Stale detail is shown immediately while a fresh copy loads.
        if (_detailCache.TryGetValue(characterId, out var cached))
            value.Detail = cached.Detail;

        if (IsCacheFresh(characterId)) return;

        _detailCts = new CancellationTokenSource();
        var ct = _detailCts.Token;
        // Not awaited; LoadDetailAsync catches its own failures.
        _ = LoadDetailAsync(value, characterId, ct);
    }

    partial void OnStaffAvatarChanged(Bitmap? value)
    {
        // A null avatar leaves rows' current avatars unchanged.
        if (value is null) return;
        foreach (var vm in Players)
        {
            // Only fills staff rows with no own image and no avatar yet.
            if (vm.IsStaff && vm.Player.CharacterImageUrl is null && vm.Avatar is null)
                vm.Avatar = value;
        }
    }
}
