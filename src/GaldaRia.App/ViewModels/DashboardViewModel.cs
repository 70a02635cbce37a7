/*
 * Loads the signed-in user's profile and avatar URL, and polls server status while the view is
 * active. Loading runs at construction and again each time AuthService reports a sign-in; loading
 * and polling both do nothing while signed out. Activate starts a background loop that polls at
 * once and then every ten seconds, posting each status to the UI thread. Deactivate cancels the
 * loop. The derived flags re-notify whenever Status changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.Core.Api;
using GaldaRia.Core.Auth;
using GaldaRia.Core.Models;

namespace GaldaRia.App.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    private static readonly TimeSpan StatusPollInterval = TimeSpan.FromSeconds(10);

    private readonly MeClient _me;
    private readonly ServerClient _server;
    private readonly AuthService _auth;
    private readonly ILogger<DashboardViewModel> _log;

    /// <summary>
    /// Non-null only between Activate and Deactivate, which also makes it the guard against
    /// starting a second loop.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private Task? _pollTask;

    [ObservableProperty] private Me? _user;
    [ObservableProperty] private string? _avatarUrl;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _error;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus), nameof(IsOnline), nameof(IsRestarting),
                              nameof(IsOffline), nameof(DropBackEnabled))]
    private ServerStatus? _status;

    public bool HasStatus => Status is not null;
    /// <summary>
    /// IsOnline and IsOffline both require not restarting, so a restarting status sets only
    /// IsRestarting. With no status, all three are false.
    /// </summary>
    public bool IsOnline => Status is { IsOnline: true, IsRestarting: false };
    public bool IsRestarting => Status?.IsRestarting ?? false;
    public bool IsOffline => Status is { IsOnline: false, IsRestarting: false };
    /// <summary>
    /// Enabled only when both the per-session count and the minutes are positive; a null status
    /// disables it.
    /// </summary>
    public bool DropBackEnabled =>
        Status is { MaxDropBacksPerSession: > 0, DropBackMinutes: > 0 };

    public DashboardViewModel(MeClient me, ServerClient server, AuthService auth,
        ILogger<DashboardViewModel> log)
    {
        _me = me;
        _server = server;
        _auth = auth;
        _log = log;
        _auth.AuthStateChanged += (_, signedIn) =>
        {
            // Posted to the UI thread so that LoadAsync, which sets bound properties, runs there
            // whichever thread raises the event.
            if (signedIn) Dispatcher.UIThread.Post(async () => await LoadAsync());
        };
        // Not awaited. LoadAsync catches its own exceptions and returns at once when signed out.
        _ = LoadAsync();
    }

    public void Activate()
    {
        if (_pollCts != null) return;
        _pollCts = new CancellationTokenSource();
        var ct = _pollCts.Token;
        // The loop runs on the thread pool and marshals results back through the Dispatcher
        // itself.
        _pollTask = Task.Run(() => PollLoopAsync(ct), ct);
    }

    public void Deactivate()
    {
        // Cancelling ends the loop at its next awaited wait or request. The task is dropped
        // without being awaited.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
        _pollTask = null;
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        // The first poll happens immediately rather than after the first ten-second tick.
        await PollStatusOnceAsync(ct).ConfigureAwait(false);

        using var timer = new PeriodicTimer(StatusPollInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await PollStatusOnceAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    private async Task PollStatusOnceAsync(CancellationToken ct)
    {
        if (!_auth.IsSignedIn) return;
        try
        {
            var status = await _server.GetStatusAsync(ct).ConfigureAwait(false);
            // Posted because, after ConfigureAwait(false), this code runs on a pool thread while
            // Status drives bound flags.
            Dispatcher.UIThread.Post(() => Status = status);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.LogWarning(ex, "Server status poll failed."); }
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (!_auth.IsSignedIn) return;
        IsLoading = true;
        Error = null;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property sets that
            // follow happen there.
            User = await _me.GetMeAsync().ConfigureAwait(true);
            AvatarUrl = BuildAvatarUrl(User);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Dashboard load failed.");
            // On failure User keeps its previous value; only the message is exposed.
            Error = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private static string? BuildAvatarUrl(Me? me)
    {
        if (me?.Avatar == null) return null;
        return $"https://cdn.discordapp.com/avatars/{me.DiscordId}/{me.Avatar}.png?size=128";
    }
}
