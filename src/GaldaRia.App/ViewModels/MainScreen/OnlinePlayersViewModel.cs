/*
 * Keeps a list of online characters in step with the server while its view is shown. Activate
 * loads once and then again every 30 seconds through a dispatcher timer, and Deactivate stops the
 * timer and cancels any request in flight. Each RefreshAsync cancels the previous request through
 * the shared _cts, fetches off the UI thread and posts the results back. Apply then merges them
 * into Players in place, so existing row objects and the selection survive. SetSeason changes the
 * filter and empties the list, and it reloads only while the timer runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services;
using GaldaRia.Core.Api;
using GaldaRia.Core.Auth;

namespace GaldaRia.App.ViewModels.MainScreen;

/// <summary>The launcher's Online Players tab.</summary>
public partial class OnlinePlayersViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Polling period. A refresh also runs immediately on Activate, so the first load does not wait
    /// 30 seconds.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    private readonly PlayersClient _players;
    private readonly AuthService _auth;
    private readonly IImageCache _images;
    private readonly ILogger<OnlinePlayersViewModel> _log;

    /// <summary>
    /// Non-null while polling is active. Activate uses it to ignore a second call, and SetSeason
    /// uses it to decide whether to reload.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// Belongs to the newest refresh. Each posted UI update checks its token, so a superseded or
    /// stopped request changes nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Guid? _seasonId;

    public OnlinePlayersViewModel(PlayersClient players, AuthService auth, IImageCache images, ILogger<OnlinePlayersViewModel> log)
    {
        _players = players;
        _auth = auth;
        _images = images;
        _log = log;
    }

    /// <summary>Starts the poll when the view appears.</summary>
    public void Activate()
    {
        // Already polling. Without this check a repeated Activate would start a second timer and
        // double the requests.
        if (_timer != null)
            return;
        RefreshAsync();
        _timer = new DispatcherTimer { Interval = PollInterval };
        _timer.Tick += (_, _) => RefreshAsync();
        _timer.Start();
    }

    /// <summary>Stops the poll when the view disappears.</summary>
    public void Deactivate()
    {
        _timer?.Stop();
        _timer = null;
        // Cancelling makes the pending posts of the in-flight refresh skip their updates,
        // including the IsRefreshing reset, which is why the flag is cleared here directly.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        IsRefreshing = false;
    }

    /// <summary>Switches the season filter, clears the list and reloads while polling.</summary>
    public void SetSeason(Guid? seasonId)
    {
        if (_seasonId == seasonId)
            return;
        _seasonId = seasonId;
        // The old request's results belong to the previous season, and cancelling keeps them out
        // of the list that is about to be cleared. IsRefreshing is reset here because that
        // request's finally block no longer will.
        _cts?.Cancel();
        IsRefreshing = false;
        Clear();
        if (_timer != null)
            RefreshAsync();
    }

    /// <summary>Empties the list and any selection.</summary>
    public void Clear()
    {
        Players.Clear();
        SelectedPlayer = null;
        IsLoaded = false;
        ErrorText = null;
        LastUpdatedAt = null;
    }

    /// <summary>The characters currently online.</summary>
    public ObservableCollection<PlayerVm> Players { get; } = new();

    public bool HasSelection => SelectedPlayer != null;

    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [ObservableProperty] private PlayerVm? _selectedPlayer;
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [ObservableProperty] private bool _isLoaded;
    public bool IsEmpty => IsLoaded && Players.Count == 0;
    [ObservableProperty] private bool _isRefreshing;
    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private DateTime? _lastUpdatedAt;

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Nothing is fetched when signed out, or when the client uses WLP and no season is chosen
        // yet.
        if (!_auth.IsSignedIn || (_players.UsesWlp && _seasonId is null))
            return;

        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        IsRefreshing = true;
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, so every state
            // change below is posted to Dispatcher.UIThread.
            var list = await _players.GetOnlineAsync(ct, seasonId: _seasonId).ConfigureAwait(false);
            if (ct.IsCancellationRequested)
                return;
            // The token is checked again on the UI thread because a newer refresh, SetSeason or
            // Deactivate may cancel it between the post and its execution.
            Dispatcher.UIThread.Post(() => { if (!ct.IsCancellationRequested) Apply(list); });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Online players load failed.");
            Dispatcher.UIThread.Post(() => { if (!ct.IsCancellationRequested) ErrorText = "Couldn’t refresh online characters."; });
        }
        finally
        {
            // Own cleanup gets its own post, off the catch path, so a failure can't skip it and leave Refresh spinning indefinitely.
            Dispatcher.UIThread.Post(() => { if (!ct.IsCancellationRequested) IsRefreshing = false; });
        }
    }

    // Online-count change must raise IsEmpty too.
    private void Apply(IReadOnlyList<GaldaRia.Core.Models.CharacterSummary> list)
    {
        // Duplicate ids from the server are dropped and the first occurrence is kept, so the
        // server's order becomes the final order of Players.
        var ordered = list.DistinctBy(character => character.CharacterId).ToArray();
        var ids = ordered.Select(character => character.CharacterId).ToHashSet();

        // Walks backwards so RemoveAt does not shift indices still to be visited. Rows without a
        // CharacterId are removed as well.
        for (var i = Players.Count - 1; i >= 0; i--)
        {
            if (Players[i].Player.CharacterId is { } characterId && ids.Contains(characterId))
                continue;
            Players.RemoveAt(i);
        }

        // After the removal pass every remaining row has a CharacterId that occurs in ids, so
        // Value is present.
        var existing = Players.ToDictionary(player => player.Player.CharacterId!.Value);
        // Moves or inserts rows so that position i matches ordered[i]. For example, with Players
        // [B, A] and list [A, C, B], A moves from 1 to 0, C is inserted at 1 and B is already at
        // 2, giving [A, C, B].
        for (var i = 0; i < ordered.Length; i++)
        {
            var character = ordered[i];
            if (existing.TryGetValue(character.CharacterId, out var player))
            {
                var current = Players.IndexOf(player);
                if (current != i)
                    Players.Move(current, i);
            }
            else
            {
                Players.Insert(i, PlayerVm.FromCharacterSummary(character, _images));
            }
        }

        // Clears a selection whose character went offline. A row that is kept stays selected
        // because its object is reused.
        if (SelectedPlayer is { } selected && !Players.Contains(selected))
            SelectedPlayer = null;

        IsLoaded = true;
        ErrorText = null;
        LastUpdatedAt = DateTime.UtcNow;
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Disposing only stops polling and cancels the pending request.
    /// </summary>
    public void Dispose() => Deactivate();
}
