using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services;
using GaldaRia.App.Services.PzRam;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// VM for the standalone RamAllocationWindow. Shows the user's current
/// <c>-Xmx</c> state, proposes a recommendation based on system RAM,
/// and lets the user consent (write to prefs and signal apply) or decline
/// (wipe saved pref and signal launch-without-management).
///
/// <para>Lifecycle: snapshot supplied via <see cref="SetSnapshot"/>, then the
/// window awaits <see cref="CloseRequested"/> / <see cref="Result"/>.</para>
/// </summary>
public partial class RamAllocationViewModel : ViewModelBase
{
    private readonly IUserPreferencesStore _prefs;
    private readonly ILogger<RamAllocationViewModel> _log;
    private PzRamSnapshot? _snapshot;

    /// <summary>Signal the host window to close. The host can check
    /// <see cref="Result"/> to see what the user chose.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>The user's answer; null until they click Consent or Decline.</summary>
    public RamAllocationResult? Result { get; private set; }

    [ObservableProperty]
    private string _currentDisplay = "—";

    [ObservableProperty]
    private string _recommendedDisplay = "—";

    [ObservableProperty]
    private string _systemRamDisplay = "—";

    public RamAllocationViewModel(IUserPreferencesStore prefs, ILogger<RamAllocationViewModel> log)
    {
        _prefs = prefs;
        _log = log;
    }

    /// <summary>
    /// Plug the snapshot into the UI-displayed strings.
    /// </summary>
    public void SetSnapshot(PzRamSnapshot snapshot)
    {
        // Kept so Consent can save the exact recommendation that was displayed.
        _snapshot = snapshot;
        // A null normalized value means the game has no heap setting, shown as "unset / default"
        // rather than a size.
        CurrentDisplay = snapshot.CurrentXmxNormalized is { } xmx
            ? PzRamService.XmxToFriendlyGb(xmx)
            : "unset / default";
        RecommendedDisplay = PzRamService.XmxToFriendlyGb(snapshot.RecommendedXmx);
        SystemRamDisplay = $"{snapshot.SystemRamGb} GB";
    }

    [RelayCommand]
    private void Consent()
    {
        // Consent is not recorded here: with no snapshot there is no recommendation to save, so
        // the window closes with Result still null and preferences untouched.
        if (_snapshot is null)
        {
            _log.LogWarning("Consent fired without a snapshot.");
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        _prefs.Current.RamManagement = RamManagementMode.Enabled;
        _prefs.Current.DesiredPzRamXmx = _snapshot.RecommendedXmx;
        // Both fields are set before a single Save so the stored preferences never hold Enabled
        // without a value.
        _prefs.Save();
        // Result is assigned before CloseRequested fires, so a host reading it in the handler sees
        // the choice.
        Result = RamAllocationResult.Consented;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Decline()
    {
        // Decline needs no snapshot; it clears the saved value even if one was stored earlier.
        _prefs.Current.RamManagement = RamManagementMode.Disabled;
        _prefs.Current.DesiredPzRamXmx = null;
        _prefs.Save();
        Result = RamAllocationResult.Declined;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
