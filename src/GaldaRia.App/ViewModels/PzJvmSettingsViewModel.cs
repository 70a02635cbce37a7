/*
 * Binds the game JVM heap size and the G1 collector toggle to the user preference store, saving
 * and raising change notification only when a value actually changes. The heap choices are a fixed
 * list of four options, where the null entry means automatic and its label shows the size resolved
 * from installed memory. The getter picks the option whose GiB matches the stored value after
 * PzHeap.Normalize.
 */
using System.Collections.Generic;
using System.Linq;
using GaldaRia.App.Services;
using GaldaRia.App.Services.PzJvm;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// Backs the Settings → PZ JVM block. Pure preference binding.
/// </summary>
public sealed class PzJvmSettingsViewModel : ViewModelBase
{
    private readonly IUserPreferencesStore _prefs;

    public PzJvmSettingsViewModel(IUserPreferencesStore prefs)
    {
        _prefs = prefs;

        // Resolved once at construction, so the automatic label keeps this size even if the
        // resolution inputs later change.
        var autoHeapGiB = PzHeap.Resolve(null, PzMemory.InstalledGiB);
        HeapOptions =
        [
            new HeapOption(null, $"Automatic ({autoHeapGiB} GiB)"),
            new HeapOption(4, "4 GiB · Low memory"),
            new HeapOption(6, "6 GiB · Recommended for most PCs"),
            new HeapOption(8, "8 GiB · Extra headroom"),
        ];
    }

    public IReadOnlyList<HeapOption> HeapOptions { get; }

    public HeapOption SelectedHeap
    {
        // Normalize must yield null, 4, 6 or 8, since First throws when no option matches.
        get => HeapOptions.First(option => option.GiB == PzHeap.Normalize(_prefs.Current.PzHeapGiB));
        set
        {
            // A null selection is ignored, and an unchanged raw value skips both the save and the
            // notification.
            if (value is not null && _prefs.Current.PzHeapGiB != value.GiB)
            {
                _prefs.Current.PzHeapGiB = value.GiB;
                _prefs.Save();
                OnPropertyChanged();
            }
        }
    }

    public bool UseG1
    {
        get => _prefs.Current.PzUseG1;
        set
        {
            if (_prefs.Current.PzUseG1 == value) return;
            _prefs.Current.PzUseG1 = value;
            _prefs.Save();
            OnPropertyChanged();
        }
    }

    public sealed record HeapOption(int? GiB, string Label)
    {
        public override string ToString() => Label;
    }
}
