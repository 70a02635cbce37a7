/*
 * Shows a proposed PZ JVM profile and saves the user's answer to preferences. Callers must pass a
 * snapshot to SetSnapshot first, which keeps it and fills the display strings from the profile
 * built for it. Consent and Decline then each set the management mode, the selected profile and a
 * cleared args override. Each then saves, sets Result and raises CloseRequested.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services;
using GaldaRia.App.Services.PzJvm;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// Modal ViewModel for the one-time PZ JVM auto-tune consent prompt.
/// Populates its display fields from a <see cref="PzJvmSnapshot"/>
/// supplied by the caller before the dialog is shown.
/// </summary>
public partial class PzJvmConsentViewModel : ViewModelBase
{
    private readonly IUserPreferencesStore _prefs;
    private readonly ILogger<PzJvmConsentViewModel> _log;

    /// <summary>
    /// Null until SetSnapshot runs. Consent reads the recommended profile from it.
    /// </summary>
    private PzJvmSnapshot? _snapshot;

    /// <summary>Outcome of the dialog; drives caller flow control.</summary>
    public PzJvmConsentResult Result { get; private set; }

    public event EventHandler? CloseRequested;

    /// <summary>
    /// The display fields start as a dash, so a dialog shown without a snapshot shows placeholders.
    /// </summary>
    [ObservableProperty]
    private string _profileDisplay = "—";

    [ObservableProperty]
    private string _systemRamDisplay = "—";

    [ObservableProperty]
    private string _heapDisplay = "—";

    [ObservableProperty]
    private string _gcDisplay = "—";

    [ObservableProperty]
    private string _preTouchDisplay = "—";

    [ObservableProperty]
    private string _pauseTargetDisplay = "—";

    public PzJvmConsentViewModel(
        IUserPreferencesStore prefs,
        ILogger<PzJvmConsentViewModel> log)
    {
        _prefs = prefs;
        _log = log;
    }

    /// <summary>
    /// Populates the display fields from a detected snapshot.
    /// Must be called before the dialog is shown.
    /// </summary>
    public void SetSnapshot(PzJvmSnapshot snapshot)
    {
        _snapshot = snapshot;
        // The catalog turns the recommended profile into concrete settings using the machine's RAM
        // size and SSD flag.
        var profile = PzProfileCatalog.Materialize(
            snapshot.RecommendedProfile, snapshot.SystemRamGb, snapshot.IsSsd);

        this.ProfileDisplay = profile.DisplayName;
        this.SystemRamDisplay = $"{snapshot.SystemRamGb} GB · {snapshot.CpuThreads} threads";
        this.HeapDisplay = $"-Xms{profile.InitialHeapGb}g / -Xmx{profile.MaxHeapGb}g";
        // Any Gc value other than G1GC or ZGC is shown as "Default".
        this.GcDisplay = profile.Gc switch
        {
            PzGc.G1GC => "G1GC",
            PzGc.ZGC => "ZGC",
            _ => "Default",
        };
        this.PreTouchDisplay = profile.AlwaysPreTouch ? "On" : "Off";
        // A null pause target shows as a dash, while a value of 200 becomes "200 ms".
        this.PauseTargetDisplay = profile.MaxGCPauseMillis is int pause
            ? $"{pause} ms"
            : "—";
    }

    [RelayCommand]
    private void Consent()
    {
        // Without a snapshot there is no profile to store, so it logs, closes, and leaves Result
        // and the preferences unchanged.
        if (this._snapshot is null)
        {
            this._log.LogWarning("Consent fired without a snapshot.");
            this.CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        this._prefs.Current.PzJvmManagement = PzJvmManagementMode.Enabled;
        this._prefs.Current.SelectedPzProfile = this._snapshot.RecommendedProfile;
        // The override is also cleared in Decline, so neither answer keeps earlier custom
        // arguments.
        this._prefs.Current.PzArgsOverride = null;
        this._prefs.Save();

        this.Result = PzJvmConsentResult.Consented;
        this.CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Decline()
    {
        // Declining turns management off and drops any selected profile before saving.
        this._prefs.Current.PzJvmManagement = PzJvmManagementMode.Disabled;
        this._prefs.Current.SelectedPzProfile = null;
        this._prefs.Current.PzArgsOverride = null;
        this._prefs.Save();

        this.Result = PzJvmConsentResult.Declined;
        this.CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
