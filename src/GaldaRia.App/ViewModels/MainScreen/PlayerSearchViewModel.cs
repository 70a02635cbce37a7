/*
 * Runs a character search as the user types and pages through the results. Changing Query or the
 * season goes through RestartSearch, which clears everything and, for a trimmed query of at least
 * two characters, starts a search that waits 300 ms first. LoadMoreAsync fetches the next page at
 * once and appends it. StartSearchAsync cancels any request in flight through the shared _cts, so
 * only the newest request's results, error and IsSearching reset reach the UI thread. Page, Total
 * and _pageSize from each response drive HasMoreResults and CanGoNext.
 */
using System;
using System.Collections.ObjectModel;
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

/// <summary>Debounced, cancellable per-keystroke "Characters" search and pager — one request per settled keystroke, the superseded in-flight request cancelled.</summary>
public partial class PlayerSearchViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// A keystroke within this window cancels the delay, so only the last settled query is sent.
    /// </summary>
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Compared against the trimmed query: "a" or " a " starts no search, while "ab" does.
    /// </summary>
    private const int MinQueryLength = 2;

    private readonly PlayersClient _players;
    private readonly AuthService _auth;
    private readonly IImageCache _images;
    private readonly ILogger<PlayerSearchViewModel> _log;

    private CancellationTokenSource? _cts;
    private Guid? _seasonId;

    public PlayerSearchViewModel(PlayersClient players, AuthService auth, IImageCache images, ILogger<PlayerSearchViewModel> log)
    {
        _players = players;
        _auth = auth;
        _images = images;
        _log = log;
    }

    /// <summary>Re-runs the current query against a different WLP season, or no season at all without WLP.</summary>
    public void SetSeason(Guid? seasonId)
    {
        if (_seasonId == seasonId)
            return;
        _seasonId = seasonId;
        RestartSearch();
    }

    public ObservableCollection<PlayerVm> Results { get; } = new();

    public bool HasSelection => SelectedPlayer != null;
    public bool IsNoResults => HasSearched && Results.Count == 0 && !IsSearching;
    /// <summary>
    /// For example, with a page size of 12 and Total 30, page 1 gives 12 &lt; 30 so more results
    /// exist, while page 3 gives 36 so none remain.
    /// </summary>
    public bool HasMoreResults => Page * _pageSize < Total;
    public bool CanGoNext => !IsSearching && HasMoreResults;

    [ObservableProperty] private string _query = string.Empty;
    /// <summary>
    /// Every edit restarts from page 1, and the debounce in StartSearchAsync turns fast typing into
    /// one request.
    /// </summary>
    partial void OnQueryChanged(string value)
    {
        RestartSearch();
    }

    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [ObservableProperty] private PlayerVm? _selectedPlayer;
    [NotifyPropertyChangedFor(nameof(IsNoResults))]
    [ObservableProperty] private bool _hasSearched;
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    [NotifyPropertyChangedFor(nameof(IsNoResults))]
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private string? _errorText;

    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    [NotifyPropertyChangedFor(nameof(HasMoreResults))]
    [ObservableProperty] private int _total;
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    [NotifyPropertyChangedFor(nameof(HasMoreResults))]
    [ObservableProperty] private int _page = 1;
    private int _pageSize = 12;

    [RelayCommand]
    private Task LoadMoreAsync() => CanGoNext ? StartSearchAsync(Query.Trim(), Page + 1, debounce: false) : Task.CompletedTask;

    /// <summary>Resets the page to 1 and kicks a fresh debounced search.</summary>
    private void RestartSearch()
    {
        // Cancels first so that a request for the old query or season cannot append into the
        // emptied list.
        CancelSearch();
        SelectedPlayer = null;
        Results.Clear();
        Page = 1;
        Total = 0;
        HasSearched = false;
        // Reset directly because the cancelled request's finally block skips its own reset.
        IsSearching = false;
        ErrorText = null;
        var query = Query.Trim();
        // Under WLP a season must be chosen before anything is searched.
        if (query.Length >= MinQueryLength && (!_players.UsesWlp || _seasonId.HasValue))
            StartSearchAsync(query, 1, debounce: true);
    }

    private async Task StartSearchAsync(string query, int page, bool debounce)
    {
        // One request at a time: a Load More or a new query supersedes whatever is running.
        CancelSearch();
        if (!_auth.IsSignedIn)
            return;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Captured now so the request uses the season that was current when it started.
        var season = _seasonId;
        IsSearching = true;
        ErrorText = null;
        try
        {
            if (debounce)
                await Task.Delay(DebounceInterval, ct).ConfigureAwait(false);

            // A cancellation raised while ct is cancelled is swallowed. Any other failure,
            // including a cancellation while ct is not cancelled, is logged and shown as
            // ErrorText.
            var result = await _players.SearchAsync(query, page: page, onlyOnline: false, playStyle: null, ct: ct, seasonId: season).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Rechecked on the UI thread because a new query or Load More may cancel the token
                // while this call waits to run.
                if (ct.IsCancellationRequested)
                    return;
                foreach (var character in result.Results)
                    Results.Add(PlayerVm.FromCharacterSummary(character, _images));
                // Falls back to 12 when the response reports no positive page size, so
                // HasMoreResults never multiplies by zero.
                _pageSize = result.PageSize > 0 ? result.PageSize : 12;
                // Page comes from the response rather than from the requested number.
                Page = result.Page;
                Total = result.Total;
                HasSearched = true;
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Search failed for {Query}.", query);
            Dispatcher.UIThread.Post(() => { if (!ct.IsCancellationRequested) ErrorText = "Couldn’t search characters."; });
        }
        finally
        {
            // Own cleanup gets its own post, off the catch path — a failed search must not leave the spinner stuck.
            Dispatcher.UIThread.Post(() => { if (!ct.IsCancellationRequested) IsSearching = false; });
        }
    }

    private void CancelSearch()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Disposing only cancels the in-flight search, since this class has no timer.
    /// </summary>
    public void Dispose() => CancelSearch();
}
