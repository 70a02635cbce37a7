using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using GaldaRia.Core.Api;

namespace GaldaRia.App.ViewModels.MainScreen;

// Composes the tab toggle (My characters / Online players / Character search) and owns
// the "currently viewed character" signal.
// My-tab navigation hands the player back via Mine.SelectedPlayer; the online / search
// tabs hand theirs back via Online.SelectedPlayer / Search.SelectedPlayer. Either way all
// three converge on ViewedPlayer, which the host view binds to.
//
// Detail fetch policy: the row's PlayerVm is laid in immediately with preview identity,
// then the full progression lands once PublicCharacterDetail returns (cancels on selection
// change so a fast click doesn't paint stale data).
public partial class CharacterColumnViewModel : ViewModelBase
{
    // Detail fetch state.
    private readonly PlayersClient _players;
    private readonly ILogger<CharacterColumnViewModel> _log;
    private CancellationTokenSource? _detailCts;

    public PlayerSelectionViewModel Mine { get; }
    public OnlinePlayersViewModel Online { get; }
    public PlayerSearchViewModel Search { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMineTab))]
    [NotifyPropertyChangedFor(nameof(IsOnlineTab))]
    [NotifyPropertyChangedFor(nameof(IsSearchTab))]
    private int _activeTabIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasViewedPlayer))]
    private PlayerVm? _viewedPlayer;

    public bool IsMineTab => ActiveTabIndex == 0;
    public bool IsOnlineTab => ActiveTabIndex == 1;
    public bool IsSearchTab => ActiveTabIndex == 2;
    public bool HasViewedPlayer => ViewedPlayer is not null;

    public CharacterColumnViewModel(
        PlayerSelectionViewModel mine,
        OnlinePlayersViewModel online,
        PlayerSearchViewModel search,
        PlayersClient players,
        ILogger<CharacterColumnViewModel> log)
    {
        Mine = mine;
        Online = online;
        Search = search;
        _players = players;
        _log = log;

        // My-tab tile selection: sets ViewedPlayer when on My.
        Mine.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(PlayerSelectionViewModel.SelectedPlayer)) return;
            // Switching to My because the player just picked one even if we were on another tab.
            if (Mine.SelectedPlayer is not null) ActiveTabIndex = 0;
            if (IsMineTab) ViewedPlayer = Mine.SelectedPlayer;
        };

        // Online tab tile selection: publish to ViewedPlayer + kick public detail fetch.
        Online.PropertyChanged += (_, e) =>
        {
            if (IsOnlineTab && e.PropertyName == nameof(OnlinePlayersViewModel.SelectedPlayer))
                SetViewedPublicPlayer(Online.SelectedPlayer);
        };

        // Search tab row selection: mirrors Online behavior.
        Search.PropertyChanged += (_, e) =>
        {
            if (IsSearchTab && e.PropertyName == nameof(PlayerSearchViewModel.SelectedPlayer))
                SetViewedPublicPlayer(Search.SelectedPlayer);
        };
    }

    private void SetViewedPublicPlayer(PlayerVm? player)
    {
        // The previous fetch is cancelled first so its result cannot land on the newly viewed
        // player.
        CancelDetail();
        ViewedPlayer = player;
        // Players without a CharacterId are shown with preview data only and no detail fetch is
        // made.
        if (player?.Player.CharacterId is { } id)
            _ = LoadPublicDetailAsync(player, id);
    }

    public void SetSeason(Guid? seasonId)
    {
        Online.SetSeason(seasonId);
        Search.SetSeason(seasonId);
    }

    // Clears every tab's selection and the viewed player.
    public void ClearSelection()
    {
        CancelDetail();
        Mine.ClearSelection();
        Online.SelectedPlayer = null;
        Search.SelectedPlayer = null;
        ViewedPlayer = null;
    }

    // Full reset for "leaving the picker for good" — same as ClearSelection plus tab → My.
    public void Reset()
    {
        ClearSelection();
        // Setting the index to 0 runs OnActiveTabIndexChanged, which already deactivates Online;
        // the calls below also cover the case where the tab was already My.
        ActiveTabIndex = 0;
        Online.Deactivate();
        Online.Clear();
        Search.Query = string.Empty;
    }

    private void CancelDetail()
    {
        _detailCts?.Cancel();
        _detailCts?.Dispose();
        _detailCts = null;
    }

    private async Task LoadPublicDetailAsync(PlayerVm vm, Guid characterId)
    {
        // Each fetch owns a new source; CancelDetail is the only place that cancels and disposes
        // it.
        _detailCts = new CancellationTokenSource();
        var ct = _detailCts.Token;
        try
        {
            var detail = await _players.GetCharacterByIdAsync(characterId, ct).ConfigureAwait(false);
            // Cancellation is checked here as well as on the UI thread because the request may
            // finish just as the selection changes.
            if (detail is null || ct.IsCancellationRequested) return;
            Dispatcher.UIThread.Post(() =>
            {
                if (ct.IsCancellationRequested) return;
                // Also ignores the result if the viewed player changed by a path that did not
                // cancel this fetch.
                if (!ReferenceEquals(ViewedPlayer, vm)) return;
                vm.ApplyPublicDetail(detail);
            });
        }
        catch (OperationCanceledException) { /* selection changed mid-flight */ }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Public character detail load failed for {CharacterId}.", characterId);
        }
    }

    // Keep each per-tab VM's selection in sync with the active tab and only poll
    // online players while the Online tab is shown.
    partial void OnActiveTabIndexChanged(int value)
    {
        // Leaving a tab clears its selection, so returning to it never brings back a stale
        // selection.
        if (!IsMineTab) Mine.ClearSelection();
        // Online polling runs only while the Online tab is active.
        if (!IsOnlineTab) { Online.Deactivate(); Online.SelectedPlayer = null; }
        if (!IsSearchTab) Search.SelectedPlayer = null;
        if (IsOnlineTab) Online.Activate();
        // Only the My tab keeps its selection across a tab change; the Online and Search tabs
        // start with nothing viewed.
        ViewedPlayer = IsMineTab ? Mine.SelectedPlayer : null;
    }
}
