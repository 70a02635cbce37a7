/*
 * Drives the app shell: the constructor subscribes to auth events, and StartAsync loads the stored
 * token, picks the login or main view, may queue a changelog dialog, then starts game preparation
 * and an update check without awaiting them. Auth changes raised on any thread are posted to the
 * UI dispatcher before IsSignedIn and Content change. The last-seen changelog version in user
 * preferences is shared state. It is seeded on first run, advanced when nothing is unseen, and
 * otherwise advanced only when the changelog dialog closes. Both dialogs need the desktop main
 * window as owner and are skipped when there is none.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services;
using GaldaRia.App.Services.Changelogs;
using GaldaRia.App.Services.OperationStatus;
using GaldaRia.App.Services.Update;
using GaldaRia.App.Views;
using GaldaRia.Core.Auth;

namespace GaldaRia.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly AuthService _auth;
    private readonly IServiceProvider _sp;
    private readonly IUpdateService _updates;
    private readonly IChangelogService _changelogs;
    private readonly IUserPreferencesStore _prefs;
    private readonly ILogger<MainWindowViewModel> _log;

    [ObservableProperty] private ViewModelBase _content = default!;
    [ObservableProperty] private bool _isSignedIn;

    [ObservableProperty] private string _toastMessage = default!;
    [ObservableProperty] private bool _isToastVisible;

    public MainWindowViewModel(
        AuthService auth,
        IServiceProvider sp,
        IUpdateService updates,
        IChangelogService changelogs,
        IUserPreferencesStore prefs,
        ILogger<MainWindowViewModel> log)
    {
        _auth = auth;
        _sp = sp;
        _updates = updates;
        _changelogs = changelogs;
        _prefs = prefs;
        _log = log;
        _auth.AuthStateChanged += OnAuthStateChanged;
        // A re-auth request is handled as a sign-out: it goes through the same handler with
        // signedIn false, so the login screen is shown.
        _auth.ReauthRequired += (_, _) => OnAuthStateChanged(this, false);
    }

    /// <summary>
    /// Loads the persisted token and either shows the login screen or
    /// the main screen.
    /// </summary>
    public async Task StartAsync()
    {
        // A failing token store is logged and swallowed so startup still reaches ApplyAuthState,
        // which then uses whatever IsSignedIn reports.
        try { await _auth.LoadFromStoreAsync(); }
        catch (Exception ex) { _log.LogWarning(ex, "Token store load failed."); }
        // Resumes on the UI thread, which sets Content.
        ApplyAuthState(_auth.IsSignedIn);

        ShowWhatsNewIfNeeded();

        // The task is discarded; PrepareGameAsync catches its own exceptions and reports them
        // through the log and a toast.
        _ = PrepareGameAsync();

        // Runs on the thread pool, and any prompt is posted back to the UI thread before a window
        // is created.
        _ = Task.Run(CheckForUpdatesAsync);
    }

    private async Task PrepareGameAsync()
    {
        try
        {
            await _sp.GetRequiredService<Services.MainScreen.PzJoinRuntime>()
                .PrepareOnStartupAsync(_sp.GetRequiredService<IOperationStatusService>())
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Project Zomboid could not be prepared for one-click join.");
            // Besides the log, the exception message is shown to the user as a toast for eight
            // seconds.
            _sp.GetRequiredService<IToastService>().Show(ex.Message, TimeSpan.FromSeconds(8));
        }
    }

    private void ShowWhatsNewIfNeeded()
    {
        var current = GetCurrentAppVersion();
        if (current is null) return;

        var stored = _prefs.Current.LastSeenChangelogVersion;
        var lastSeen = TryParseStoredVersion(stored);
        // With no parsable stored version, such as on first run, the current version is recorded
        // and nothing is shown, so a fresh install sees no backlog of entries.
        if (lastSeen is null)
        {
            _prefs.Current.LastSeenChangelogVersion = current.ToString();
            _prefs.Save();
            return;
        }

        var unseen = _changelogs.GetUnseen(lastSeen, current);
        if (unseen.Count == 0)
        {
            // Saves only when the stored text differs, for example a stored "v1.2" that parses
            // equal but is not the string "1.2".
            if (_prefs.Current.LastSeenChangelogVersion != current.ToString())
            {
                _prefs.Current.LastSeenChangelogVersion = current.ToString();
                _prefs.Save();
            }
            return;
        }

        // The last-seen version is not written here; ShowWhatsNew persists it when the dialog
        // closes.
        Dispatcher.UIThread.Post(() => ShowWhatsNew(unseen, current));
    }

    private void ShowWhatsNew(IReadOnlyList<ChangelogEntry> entries, Version current)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return;
        var owner = lifetime.MainWindow;
        if (owner is null) return;

        var vm = _sp.GetRequiredService<WhatsNewViewModel>();
        vm.SetEntries(entries);
        var window = new WhatsNewWindow { DataContext = vm };
        window.Closed += (_, _) =>
        {
            _prefs.Current.LastSeenChangelogVersion = current.ToString();
            _prefs.Save();
        };
        // The ShowDialog task is not awaited; the Closed handler above does the follow-up work
        // instead.
        _ = window.ShowDialog(owner);
    }

    private static Version? GetCurrentAppVersion()
    {
        var asm = typeof(MainWindowViewModel).Assembly;
        // An informational version such as 1.4.2-beta.1+abc is cut at '+' then at '-' to 1.4.2
        // before parsing; if that still fails, the assembly version is returned.
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var bare = info;
            var buildMeta = bare.IndexOf('+');
            if (buildMeta >= 0) bare = bare[..buildMeta];
            var pre = bare.IndexOf('-');
            if (pre >= 0) bare = bare[..pre];
            if (Version.TryParse(bare, out var parsed)) return parsed;
        }
        return asm.GetName().Version;
    }

    private static Version? TryParseStoredVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // A leading v or V is dropped and a '-' suffix cut, so v1.3.0-rc1 becomes 1.3.0; a '+'
        // suffix is not removed here, and such a value fails to parse and returns null.
        var s = raw.StartsWith('v') || raw.StartsWith('V') ? raw[1..] : raw;
        var pre = s.IndexOf('-');
        if (pre >= 0) s = s[..pre];
        return Version.TryParse(s, out var v) ? v : null;
    }

    private async Task CheckForUpdatesAsync()
    {
        // Platforms where updates are unsupported skip the check entirely.
        if (!_updates.IsSupported) return;
        try
        {
            var update = await _updates.CheckAsync(force: false).ConfigureAwait(false);
            // A null result means there is no update to offer.
            if (update is null) return;
            Dispatcher.UIThread.Post(() => ShowUpdatePrompt(update));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Background update check failed.");
        }
    }

    private void ShowUpdatePrompt(AvailableUpdate update)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return;
        var owner = lifetime.MainWindow;
        if (owner is null) return;

        var vm = _sp.GetRequiredService<UpdatePromptViewModel>();
        vm.SetUpdate(update);
        var window = new UpdatePromptWindow { DataContext = vm };
        _ = window.ShowDialog(owner);
    }

    private void OnAuthStateChanged(object? sender, bool signedIn)
    {
        // Flipping views must happen on the UI thread.
        Dispatcher.UIThread.Post(() => ApplyAuthState(signedIn));
    }

    private void ApplyAuthState(bool signedIn)
    {
        IsSignedIn = signedIn;
        // Content is replaced wholesale, so the view bound to it swaps between the login and main
        // screens.
        Content = signedIn ? Get<MainScreenViewModel>() : Get<LoginViewModel>();
    }

    /// <summary>
    /// The result is cast to ViewModelBase without a null check, so an unregistered T gives null.
    /// </summary>
    private ViewModelBase Get<T>() where T : ViewModelBase
        => (ViewModelBase)_sp.GetService(typeof(T))!;
}
