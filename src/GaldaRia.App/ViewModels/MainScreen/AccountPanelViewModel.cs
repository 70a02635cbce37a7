using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services;
using GaldaRia.Core.Api;
using GaldaRia.Core.Auth;
using GaldaRia.Core.Models;

namespace GaldaRia.App.ViewModels.MainScreen;

// Session-identity popover content: Discord avatar + handle + sign-out. LoadAsync
// fetches /me; never throws — if /me fails the panel still renders without
// the avatar / handle so the user can sign out.
public partial class AccountPanelViewModel : ViewModelBase
{
    private readonly MeClient _me;
    private readonly AuthService _auth;
    private readonly IImageCache _images;
    private readonly IUserPreferencesStore _prefs;
    private readonly IToastService _toast;
    private readonly IAppRestartService _restart;
    private readonly IServiceProvider _sp;
    private readonly ILogger<AccountPanelViewModel> _log;

    private const int AccountCap = 3;
    /// <summary>
    /// Seven taps within three seconds flip the setting; the queue holds only taps still inside
    /// that window.
    /// </summary>
    private const int VersionTapsRequired = 7;
    private static readonly TimeSpan VersionTapWindow = TimeSpan.FromSeconds(3);
    private readonly Queue<DateTimeOffset> _versionTaps = new();

    public AccountPanelViewModel(
        MeClient me,
        AuthService auth,
        IImageCache images,
        IUserPreferencesStore prefs,
        IToastService toast,
        IAppRestartService restart,
        IServiceProvider sp,
        ILogger<AccountPanelViewModel> log)
    {
        _me = me;
        _auth = auth;
        _images = images;
        _prefs = prefs;
        _toast = toast;
        _restart = restart;
        _sp = sp;
        _log = log;
        // Falls back to "0.1.0" when the assembly carries no version.
        _appVersion = typeof(AccountPanelViewModel).Assembly.GetName().Version?.ToString() ?? "0.1.0";
        // Seeded from saved preferences so the multi-account menu survives restarts.
        _isMultiAccountEnabled = _prefs.Current.MultiAccountEnabled;
    }

    [ObservableProperty] private Me? _user;
    [ObservableProperty] private string? _avatarUrl;
    [ObservableProperty] private Bitmap? _userAvatar;
    [ObservableProperty] private string _appVersion;
    [ObservableProperty] private bool _isMultiAccountEnabled;

    // Loads /me and the avatar; does nothing when no session is signed in.
    public async Task LoadAsync(CancellationToken ct)
    {
        if (!_auth.IsSignedIn) return;

        try
        {
            var user = await _me.GetMeAsync(ct).ConfigureAwait(false);
            var avatarUrl = BuildDiscordAvatarUrl(user);

            // The awaits above resume without the UI context, so bound properties are set through
            // the UI dispatcher.
            Dispatcher.UIThread.Post(() =>
            {
                User = user;
                AvatarUrl = avatarUrl;
            });

            // Catch up SSO-cycled accounts whose /me was not reachable at token time.
            if (user is not null)
            {
                try
                {
                    // A metadata write failure is logged and swallowed so it never hides an avatar
                    // that already loaded.
                    await _auth.UpdateActiveAccountMetadataAsync(
                        user.DiscordId, user.Username, user.Avatar, ct).ConfigureAwait(false);
                }
                catch (Exception ex) { _log.LogWarning(ex, "Failed to persist account metadata."); }
            }

            if (avatarUrl is not null)
            {
                // A null bitmap leaves any earlier avatar in place rather than clearing it.
                var bmp = await _images.GetAsync(avatarUrl, ct).ConfigureAwait(false);
                if (bmp is not null)
                {
                    Dispatcher.UIThread.Post(() => UserAvatar = bmp);
                }
            }
        }
        catch (OperationCanceledException) { /* popover closed */ }
        catch (Exception ex)
        {
            // Avatar / handle degrade gracefully; sign-out still works because
            // IsSignedIn is the source of truth for the panel's button.
            _log.LogWarning(ex, "Load /me failed.");
        }
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        try
        {
            // CancellationToken.None so sign-out is not abandoned when the popover closes.
            await _auth.SignOutAsync(CancellationToken.None).ConfigureAwait(false);
            // No restart — MainWindowViewModel subscribes to IsSignedInChanged and rebuilds
            // the main screen; the main window stays open behind the login overlay.
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Sign-out failed.");
        }
    }

    [RelayCommand]
    private void AppVersionTap()
    {
        var now = DateTimeOffset.UtcNow;
        _versionTaps.Enqueue(now);
        // Drop taps older than the window from the front; timestamps are enqueued in order, so the
        // oldest is always at the head.
        while (_versionTaps.Count > 0 && now - _versionTaps.Peek() > VersionTapWindow)
            _versionTaps.Dequeue();

        if (_versionTaps.Count < VersionTapsRequired) return;

        // Clearing after a toggle means the next toggle needs seven fresh taps, not one more tap
        // on top of the old run.
        _versionTaps.Clear();
        var newValue = !_prefs.Current.MultiAccountEnabled;
        // The preference store is the source of truth; the observable copy is updated only after
        // the save so the UI matches what was persisted.
        _prefs.Current.MultiAccountEnabled = newValue;
        _prefs.Save();
        IsMultiAccountEnabled = newValue;
        _toast.Show(newValue
            ? "Multi-account mode enabled"
            : "Multi-account mode disabled");
    }

    // ----- Multi-account menu actions -----

    // Display list for the multi-account menu: per-account rows tagged with
    // Kind=switch/separator/add/signout so the XAML can dispatch clicks differently.
    public IReadOnlyList<AccountMenuItem> BuildAccountMenuItems()
    {
        var accounts = _auth.ListAccounts();
        var activeId = _auth.ActiveAccountId;
        var items = new List<AccountMenuItem>();
        var n = 0;
        foreach (var a in accounts)
        {
            n++;
            // Accounts without a display name get a 1-based position label, e.g. the second
            // unnamed account shows "Account 2".
            var display = !string.IsNullOrWhiteSpace(a.DisplayName) ? a.DisplayName : $"Account {n}";
            items.Add(new AccountMenuItem(
                Header: display,
                IsActive: a.Id == activeId,
                IsEnabled: true,
                Kind: "switch",
                AccountId: a.Id));
        }
        items.Add(new AccountMenuItem("-", false, false, "separator", null!));
        // With AccountCap 3, two accounts allow adding; at three the row stays visible but
        // disabled with the cap in its label.
        var canAdd = accounts.Count < AccountCap;
        items.Add(new AccountMenuItem(
            Header: canAdd ? "Add account…" : $"Add account… (max {AccountCap})",
            IsActive: false,
            IsEnabled: canAdd,
            Kind: "add",
            AccountId: null!));
        items.Add(new AccountMenuItem(
            "Sign out current", false,
            IsEnabled: _auth.IsSignedIn,
            Kind: "signout",
            AccountId: null!));
        return items;
    }

    public async Task SwitchAccountAsync(string accountId)
    {
        // Switching to the already active account is a no-op and does not relaunch.
        if (accountId == _auth.ActiveAccountId) return;
        try
        {
            await _auth.SwitchActiveAccountAsync(accountId).ConfigureAwait(false);
            // The app relaunches only after the switch call succeeds; a failure shows a toast and
            // keeps the current session running.
            _restart.RelaunchAndExit();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Switch account failed.");
            _toast.Show("Switch failed");
        }
    }

    public void StartAddAccount()
    {
        // Flip the login VM's AddAccount flag and push it onto the window's Content.
        if (_auth.ListAccounts().Count >= AccountCap)
        {
            _toast.Show($"Account limit reached ({AccountCap})");
            return;
        }
        var shell = _sp.GetService<MainWindowViewModel>()!;
        var login = _sp.GetService<LoginViewModel>()!;
        // The flag is set before the login view is shown so it opens in add-account mode.
        login.AddAccountMode = true;
        shell.Content = login;
    }

    public async Task SignOutCurrentAsync()
    {
        var aid = _auth.ActiveAccountId;
        if (aid is null) return;
        try
        {
            await _auth.RemoveAccountAsync(aid).ConfigureAwait(false);
            // If another account promoted, restart so the new active session wires up.
            if (_auth.ActiveAccountId is not null) _restart.RelaunchAndExit();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Sign-out current failed.");
            _toast.Show("Sign-out failed");
        }
    }

    // Discord avatar URL from /me: the explicit AvatarUrl when present, otherwise a .png
    // CDN URL built from the avatar hash. Returns null when avatar is unset.
    private static string? BuildDiscordAvatarUrl(Me? me)
    {
        // An explicit AvatarUrl from /me takes precedence over the CDN URL built from the hash.
        if (me?.AvatarUrl is { } url) return url;
        if (me?.Avatar is null) return null;
        return $"https://cdn.discordapp.com/avatars/{me.DiscordId}/{me.Avatar}.png?size=128";
    }
}
