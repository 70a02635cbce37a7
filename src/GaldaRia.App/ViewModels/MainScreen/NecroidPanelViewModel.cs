using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GaldaRia.App.ViewModels.MainScreen;

/// <summary>
/// ViewModel for the inline Mods panel. Hosts a catalog-driven checklist of
/// Necroid mods, grouped by category. Selection is persisted
/// to <c>UserPreferences.EnabledNecroidMods</c>, and Apply hands the list off
/// to <see cref="Services.IPatchService"/>. A "Open full manager…" escape
/// hatch shells out to Necroid's own GUI.
/// </summary>
public partial class NecroidPanelViewModel : ViewModelBase
{
    private readonly Services.IUserPreferencesStore _prefs;
    private readonly Services.IPatchService         _patch;
    private readonly Services.Necroid.INecroidCatalog _catalog;
    private readonly Services.Necroid.INecroidGuiLauncher _necroidGui;
    private readonly IServiceProvider _sp;
    private readonly ILogger<NecroidPanelViewModel> _log;

    /// <summary>Prevents stacking multiple JDK-missing dialog windows if the
    /// patch service and the full-manager launcher both report a missing JDK.</summary>
    private bool _jdkDialogOpen;

    public NecroidPanelViewModel(
        Services.IUserPreferencesStore prefs,
        Services.IPatchService patch,
        Services.Necroid.INecroidCatalog catalog,
        Services.Necroid.INecroidGuiLauncher necroidGui,
        IServiceProvider sp,
        ILogger<NecroidPanelViewModel> log)
    {
        _prefs = prefs;
        _patch = patch;
        _catalog = catalog;
        _necroidGui = necroidGui;
        _sp = sp;
        _log = log;

        _patchState = patch.State;
        // Snapshot the initial busy state from the service in addition to
        // listening for changes going forward.
        _isBusy = patch.State == Services.PatchState.Patching || patch.IsBootstrapping;

        // Patch events may fire off the UI thread, so every handler marshals through the
        // dispatcher before touching bound properties.
        patch.StateChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            PatchState = _patch.State;
            IsBusy = _patch.State == Services.PatchState.Patching || _patch.IsBootstrapping;
        });

        patch.LogAppended += (_, _) =>
            Dispatcher.UIThread.Post(() => LogChanged?.Invoke(this, EventArgs.Empty));

        // Missing-JDK prompt. Surfaces an install dialog so the user can pull a
        // JDK without leaving the launcher when an Apply attempt fails because
        // the JDK is absent.
        patch.JavaToolMissing += (_, _) =>
            Dispatcher.UIThread.Post(ShowJdkMissingDialog);

        // Full-manager escape hatch surfaces the same dialog when Necroid's
        // own JDK gate trips before launching the GUI.
        necroidGui.JavaToolMissing += (_, _) =>
            Dispatcher.UIThread.Post(ShowJdkMissingDialog);

        // After a successful apply, the installed mod list is the authoritative
        // source of which mods are installed. Sync the saved selection from it
        // so the UI reflects reality rather than just the user's last clicks.
        patch.OperationCompleted += (_, success) => Dispatcher.UIThread.Post(async () =>
        {
            // A failed apply leaves preferences as Apply saved them, keeping the user's intended
            // selection for a retry.
            if (!success) return;
            var installed = _patch.GetInstalledMods();
            // A null result means the installed list could not be read; the saved selection is
            // left untouched rather than cleared.
            if (installed is not null)
            {
                // Sorted ordinally so the saved list has a stable order regardless of the order
                // the patch service reports installed mods.
                _prefs.Current.EnabledNecroidMods = installed.OrderBy(x => x, StringComparer.Ordinal).ToList();
                _prefs.Save();
            }

            // Reload the catalog so cards pick up new installed-version values.
            // Swallow failures — a stale catalog is strictly better than a
            // crashed handler.
            try { await LoadAsync(forceRefresh: true).ConfigureAwait(true); }
            catch (Exception ex) { _log.LogDebug(ex, "Post-apply reload failed."); }
        });
    }

    public event EventHandler?    LogChanged;
    public event EventHandler<string>? ErrorRaised;

    /// <summary>Convenience flags the XAML binds against directly so the
    /// template doesn't have to carry three converters.</summary>
    public bool HasError => !string.IsNullOrEmpty(CatalogError);
    public bool IsReady  => !IsLoadingCatalog && !IsBusy;

    public string StateText => PatchState switch
    {
        Services.PatchState.Patched    => "Mods Applied",
        Services.PatchState.NotPatched => "Apply needed",
        Services.PatchState.Patching   => "Applying…",
        Services.PatchState.Checking   => "Checking…",
        _ => ""
    };

    public bool PillSuccess   => PatchState == Services.PatchState.Patched;
    public bool PillAttention => PatchState == Services.PatchState.NotPatched;

    // ----- Catalog state -------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _catalogError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    private bool _isLoadingCatalog;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private bool _isDirty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText))]
    [NotifyPropertyChangedFor(nameof(PillSuccess))]
    [NotifyPropertyChangedFor(nameof(PillAttention))]
    private Services.PatchState _patchState;

    public ObservableCollection<NecroidModCategory> Categories { get; } = new();

    /// <summary>Log output of the patch service.</summary>
    public IReadOnlyList<string> LogLines => _patch.LogLines;

    /// <summary>Selection that matches UserPreferences on load and after an
    /// apply. Compared against the live checkbox state to compute
    /// <see cref="IsDirty"/>.</summary>
    private HashSet<string> _savedSelection = new(StringComparer.Ordinal);

    // ----- Load ----------------------------------------------------------

    private bool _hasLoaded;

    /// <summary>Pulls the catalog and builds the Category/Item tree against
    /// the persisted selection. Subsequent calls do nothing unless
    /// <paramref name="forceRefresh"/> is set.</summary>
    public async Task LoadAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        if (_hasLoaded && !forceRefresh) return;
        IsLoadingCatalog = true;
        CatalogError = null;
        try
        {
            var snapshot = await _catalog.GetAsync(forceRefresh, ct).ConfigureAwait(true);
            // An empty saved list is treated the same as none, so clearing every mod is never
            // persisted as a real choice; CanApply and ApplyAsync also refuse an empty selection.
            var initial  = _prefs.Current.EnabledNecroidMods is { Count: > 0 } list
                ? list
                : Services.Necroid.NecroidPatchService.FirstRunDefaults;
            // The baseline for IsDirty is the list the checkboxes were built from, so a first run
            // starts clean even though nothing is saved yet.
            _savedSelection = new HashSet<string>(initial, StringComparer.Ordinal);
            BuildCategories(snapshot, initial);
            _hasLoaded = true;
            // Set after BuildCategories because building items with isSelected does not go through
            // RecomputeIsDirty, so IsDirty is cleared explicitly.
            IsDirty = false;
            // IsDirty may already be false, in which case the generated setter raises no
            // CanExecute change, yet the set of items has changed.
            ApplyCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Necroid catalog load failed.");
            // The previous Categories are left in place on failure, and _hasLoaded stays false so
            // the next non-forced load retries.
            CatalogError = ex.Message;
        }
        finally
        {
            IsLoadingCatalog = false;
        }
    }

    private void BuildCategories(
        Services.Necroid.NecroidCatalogSnapshot snapshot,
        IReadOnlyList<string> initial)
    {
        Categories.Clear();

        // A null or empty catalog falls through to the fallback list below instead of showing an
        // empty panel.
        if (snapshot is not null && snapshot.Mods is { Count: > 0 })
        {
            var initialSet = new HashSet<string>(initial, StringComparer.Ordinal);
            // Mods that were never installed have no entry, so the card
            // renders "not installed" semantics.
            var installedVersions = _patch.GetInstalledModVersions()
                            ?? new Dictionary<string, string>();

            // Categories and mods are sorted ordinally so the layout is stable between refreshes
            // whatever order the catalog returns.
            foreach (var group in snapshot.Mods
                         .GroupBy(m => m.Category, StringComparer.Ordinal)
                         .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var items = group
                    .OrderBy(m => m.BaseName, StringComparer.Ordinal)
                    .Select(m =>
                    {
                        // Lookup is by BaseName; an installed mod missing from the catalog gets no
                        // card at all.
                        var installed = installedVersions.TryGetValue(m.BaseName, out var v) ? v : null;
                        return new NecroidModItem(
                            baseName: m.BaseName,
                            category: m.Category,
                            description: m.Description,
                            clientOnly: m.ClientOnly,
                            deps: m.Dependencies,
                            incompat: m.IncompatibleWith,
                            availableVersion: m.Version,
                            installedVersion: installed,
                            isSelected: initialSet.Contains(m.BaseName),
                            onToggled: RecomputeIsDirty);
                    })
                    .ToList();
                Categories.Add(new NecroidModCategory(group.Key, items));
            }
            return;
        }

        // Catalog missing or empty. Fall back to the first-run defaults so
        // the user still has the baseline selection; per-card data will be
        // missing (no descriptions/versions/dependency metadata) but the
        // selection / preferences stuff still works.
        var fallbackItems = Services.Necroid.NecroidPatchService.FirstRunDefaults
            .Select(name => new NecroidModItem(
                baseName: name,
                category: "",
                description: "",
                clientOnly: false,
                deps: Array.Empty<string>(),
                incompat: Array.Empty<string>(),
                availableVersion: "",
                installedVersion: null,
                isSelected: true,
                onToggled: RecomputeIsDirty))
            .ToList();
        // Fallback items are all pre-selected, matching the first-run selection, so IsDirty starts
        // false even with no catalog.
        Categories.Add(new NecroidModCategory("mods", fallbackItems));
    }

    // ----- Selection state -----------------------------------------------

    private IEnumerable<NecroidModItem> AllItems =>
        Categories.SelectMany(c => c.Items);

    private void RecomputeIsDirty()
    {
        var current = new HashSet<string>(
            AllItems.Where(i => i.IsSelected).Select(i => i.BaseName),
            StringComparer.Ordinal);
        // Compared as sets, so re-checking the same mods in a different order does not mark the
        // panel dirty.
        IsDirty = !current.SetEquals(_savedSelection);
        // IsDirty's own notification only fires when it changes, but CanApply also depends on
        // whether anything is selected.
        ApplyCommand.NotifyCanExecuteChanged();
    }

    // ----- Commands ------------------------------------------------------

    private bool CanApply() => !IsBusy && AllItems.Any(i => i.IsSelected);

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        var selected = AllItems.Where(i => i.IsSelected).Select(i => i.BaseName).ToList();
        // Guards direct calls; the command's CanExecute already blocks an empty selection.
        if (selected.Count == 0) return;

        // Save before kicking off the patch so the selection is kept even
        // if the apply fails (e.g. the JDK is missing).
        _prefs.Current.EnabledNecroidMods = selected;
        _prefs.Save();
        _savedSelection = new HashSet<string>(selected, StringComparer.Ordinal);
        IsDirty = false;

        try
        {
            // Errors are logged only; the JDK case reaches the user through the JavaToolMissing
            // event instead.
            await _patch.PatchAsync();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Necroid apply failed.");
        }
    }

    [RelayCommand]
    private void ResetToDefaults()
    {
        var defaults = new HashSet<string>(
            Services.Necroid.NecroidPatchService.FirstRunDefaults,
            StringComparer.Ordinal);
        // Changing IsSelected calls RecomputeIsDirty for each item, so the dirty state follows the
        // reset with no save made.
        foreach (var item in AllItems)
            item.IsSelected = defaults.Contains(item.BaseName);
    }

    [RelayCommand]
    private async Task RefreshCatalogAsync() => await LoadAsync(forceRefresh: true);

    /// <summary>
    /// Runs as async void from dispatcher posts, so every failure is caught here; an exception
    /// escaping would go unobserved. The flag is set only after the window checks pass, so a missed
    /// prompt can show again on the next trigger.
    /// </summary>
    private async void ShowJdkMissingDialog()
    {
        if (_jdkDialogOpen) return;
        // Only desktop lifetimes with a main window can host a modal dialog; otherwise the prompt
        // is dropped silently.
        if (Avalonia.Application.Current?.ApplicationLifetime
                is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime
            || lifetime.MainWindow is null) return;

        _jdkDialogOpen = true;
        try
        {
            var vm = _sp.GetRequiredService<NecroidJdkMissingViewModel>();
            var view = new Views.NecroidJdkMissingWindow { DataContext = vm };
            await view.ShowDialog(lifetime.MainWindow).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to show JDK-missing dialog.");
        }
        finally
        {
            // Cleared in finally so a dialog that throws while opening does not block every later
            // JDK prompt.
            _jdkDialogOpen = false;
        }
    }

    [RelayCommand]
    private async Task OpenFullManagerAsync()
    {
        try
        {
            await _necroidGui.LaunchAsync();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Necroid GUI launch failed.");
            // Launcher failures go to ErrorRaised for the view, unlike apply failures, which are
            // only logged.
            ErrorRaised?.Invoke(this, ex.Message);
        }
    }
}
