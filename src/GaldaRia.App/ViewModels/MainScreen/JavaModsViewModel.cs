/*
 * Backs a picker for optional Java mods. ReloadAsync loads a selection from ClientJavaMods on a
 * background thread and wraps each module in a JavaModItem, and ApplyAsync writes the checked ids
 * back through Save. The stored _selection is the baseline that HasChanges compares checkboxes
 * against. IsBusy disables both commands while either one runs.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services.MainScreen;

namespace GaldaRia.App.ViewModels.MainScreen;

public sealed partial class JavaModsViewModel : ViewModelBase
{
    private readonly ClientJavaMods _mods;
    private readonly ILogger<JavaModsViewModel> _log;
    /// <summary>
    /// Null until a load succeeds. While it is null, HasChanges is false, so Apply stays disabled.
    /// </summary>
    private ClientJavaMods.Selection? _selection;

    [ObservableProperty] private IReadOnlyList<JavaModItem> _items = [];
    [ObservableProperty] private string? _error, _status, _unavailable;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ApplyCommand)), NotifyCanExecuteChangedFor(nameof(ReloadCommand))]
    private bool _isBusy;

    public JavaModsViewModel(ClientJavaMods mods, ILogger<JavaModsViewModel> log) { _mods = mods; _log = log; }
    /// <summary>
    /// True when any checkbox differs from the loaded enabled set, or when unavailable ids exist,
    /// because saving drops them. Example: enabled is {a}, and items a and b are both off; a
    /// differs, so the result is true.
    /// </summary>
    private bool HasChanges => _selection is { } selection && (selection.Unavailable.Length is not 0 || Items.Any(item => item.Enabled != selection.Enabled.Contains(item.Id)));

    /// <summary>
    /// Skips the reload when there are unsaved edits, so reopening the screen keeps them.
    /// </summary>
    public Task OpenAsync() => HasChanges || IsBusy ? Task.CompletedTask : ReloadAsync();

    [RelayCommand(CanExecute = nameof(CanReload))]
    private async Task ReloadAsync()
    {
        IsBusy = true;
        Status = "Loading Java mods…";
        Error = null;
        Unavailable = null;
        // Cleared before loading so that a failed load leaves nothing to save.
        _selection = null;
        Items = [];
        try
        {
            var selection = await Task.Run(_mods.Load);
            _selection = selection;
            Items = [.. selection.Modules.Select(module =>
            {
                var item = new JavaModItem(module, selection.Enabled.Contains(module.Id));
                // Each toggle re-queries CanApply, because HasChanges raises no change
                // notification of its own.
                item.PropertyChanged += (_, _) =>
                {
                    Status = null;
                    ApplyCommand.NotifyCanExecuteChanged();
                };
                return item;
            })];
            if (selection.Unavailable.Length is not 0)
            {
                Unavailable = "These selected mods are missing from this bundle and will be removed when you save: " +
                              string.Join(", ", selection.Unavailable) + ".";
            }

            Status = Items.Count is 0 ? "This build has no optional Java mods." : null;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not load the Java mod picker.");
            Error = ex.Message;
            Status = null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        if (_selection is not { } selection || !CanApply()) return;
        var enabled = Items.Where(item => item.Enabled).Select(item => item.Id).ToArray();
        IsBusy = true;
        Status = null;
        Error = null;
        try
        {
            var source = await Task.Run(() => _mods.Save(selection, enabled));
            // The saved ids become the new baseline, so Apply disables until the next edit.
            _selection = selection with { Enabled = enabled.ToHashSet(StringComparer.Ordinal), Unavailable = [], Source = source };
            Unavailable = null;
            Status = "Saved. Your selection applies the next time Project Zomboid starts.";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not save the Java mod selection.");
            // _selection stays unchanged, so the edits remain pending and Apply can be retried.
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanApply()
    {
        return !IsBusy && HasChanges;
    }

    private bool CanReload()
    {
        return !IsBusy;
    }
}
