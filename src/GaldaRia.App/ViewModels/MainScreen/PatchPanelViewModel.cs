using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services;
using GaldaRia.App.Services.OperationStatus;

namespace GaldaRia.App.ViewModels.MainScreen;

/// <summary>
/// Mirrors the patch service into bindable state and forwards its log, status and progress into
/// the shared footer operation. All handlers post to the UI thread, so the fields below are
/// only touched there.
/// </summary>
public partial class PatchPanelViewModel : ViewModelBase
{
    private readonly IPatchService _patch;
    private readonly IOperationStatusService _status;
    private readonly IServiceProvider _sp;
    private readonly ILogger<PatchPanelViewModel> _log;
    /// <summary>
    /// Number of patch log lines already appended to the footer; lines from this index on are new.
    /// </summary>
    private int _forwardedLineCount;
    /// <summary>
    /// True from the first Patching state, log line or status change until OperationCompleted, so
    /// only one footer operation is open per cycle.
    /// </summary>
    private bool _operationActive;
    /// <summary>
    /// Needed to detect the Patching to Patched transition that raises PatchApplied.
    /// </summary>
    private PatchState _previousPatchState;

    public PatchPanelViewModel(
        IPatchService patch,
        IOperationStatusService status,
        IServiceProvider sp,
        ILogger<PatchPanelViewModel> log)
    {
        _patch = patch;
        _status = status;
        _sp = sp;
        _log = log;
        // Seeded from the service so bindings show the current state before any event arrives.
        _patchState = patch.State;
        _previousPatchState = patch.State;
        _hasModUpdates = patch.HasModUpdates;
        _isBootstrapping = patch.IsBootstrapping;

        // Service events may fire off the UI thread; posting keeps footer calls and property
        // notifications on the dispatcher.
        patch.StateChanged += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var state = patch.State;

            // An in-progress state from the service means a NECROID run is
            // actually running, so the footer operation is (re)started.
            if (state == PatchState.Patching)
            {
                if (!_operationActive)
                {
                    _operationActive = true;
                    _forwardedLineCount = 0;
                    _status.Start("Running NECROID…");
                }
                else
                {
                    // A new Patching state while an operation is already open restarts the footer
                    // and its line count, so the new run's log starts from its first line.
                    _status.Start("Running NECROID…");
                    _forwardedLineCount = 0;
                }
            }

            // Capture the predecessor state before _previousPatchState is
            // overwritten so the PatchApplied transition check sees the
            // actual transition rather than a stale comparison.
            var wasPatching = _previousPatchState == PatchState.Patching;
            _previousPatchState = state;
            PatchState = state;
            HasModUpdates = patch.HasModUpdates;
            IsBootstrapping = patch.IsBootstrapping;
            // PatchButtonText also reads the service's ButtonLabel, which can change without
            // PatchState changing, so it is raised here on every state event.
            OnPropertyChanged(nameof(PatchButtonText));

            // Announce the patch transition so listeners can react to the now-patched state.
            if (wasPatching && state == PatchState.Patched)
            {
                PatchApplied?.Invoke(this, EventArgs.Empty);
            }
        });

        // Watch the log stream — forward any newly appended lines into the footer buffer.
        // This keeps background re-checks (which never touch the Patch button) visible.
        patch.LogAppended += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Log lines can arrive without a Patching state, for example from background
            // re-checks, so the first one opens a footer operation.
            if (!_operationActive)
            {
                _operationActive = true;
                _forwardedLineCount = 0;
                _status.Start("Updating NECROID…");
            }

            var lines = patch.LogLines;
            // If the log was cleared or replaced, the saved count would skip lines. For example, a
            // count of 40 with a new log of 5 lines would append nothing, so the count starts
            // again from zero.
            if (lines.Count < _forwardedLineCount)
            {
                // Log shrank — restart from scratch.
                _forwardedLineCount = 0;
            }

            // Appends only the lines added since the last event. For example, a count of 3 and 5
            // lines appends lines 3 and 4, and the count becomes 5.
            for (var i = _forwardedLineCount; i < lines.Count; i++)
                _status.Append(lines[i]);
            _forwardedLineCount = lines.Count;
        });

        patch.StatusChanged += (_, s) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!_operationActive)
            {
                _operationActive = true;
                _forwardedLineCount = 0;
                _status.Start("Updating NECROID…");
            }
            _status.SetStatus(s);
        });
        patch.ProgressChanged += (_, p) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Only drive the op's progress while an operation is active.
            if (!_operationActive)
                return;
            _status.SetProgress(p);
        });

        // Complete the operation when the patch cycle ends (success or failure).
        patch.OperationCompleted += (_, success) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Ignores a completion without an open operation, so Complete is never called twice
            // for one Start.
            if (!_operationActive)
                return;
            _operationActive = false;
            _status.Complete(success, success ? null : "NECROID failed — see log for details.");
        });
    }

    public event EventHandler<string>? ErrorRaised;

    /// <summary>
    /// Fires when a NECROID run transitions from Patching into Patched — i.e. a
    /// patch just completed.
    /// </summary>
    public event EventHandler? PatchApplied;

    /// <summary>Runs a silent update check through the patch service.</summary>
    public Task EnsureUpToDateAsync(CancellationToken ct) =>
        _patch.EnsureUpToDateAsync(force: false, ct);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PatchStateText))]
    [NotifyPropertyChangedFor(nameof(PatchStateIsPatched))]
    [NotifyPropertyChangedFor(nameof(PatchStateIsNotPatched))]
    [NotifyPropertyChangedFor(nameof(PatchStateIsUnknown))]
    [NotifyPropertyChangedFor(nameof(PatchStateIsChecking))]
    [NotifyPropertyChangedFor(nameof(PatchStateIsPatching))]
    [NotifyPropertyChangedFor(nameof(IsPatchButtonEnabled))]
    [NotifyPropertyChangedFor(nameof(PillSuccess))]
    [NotifyPropertyChangedFor(nameof(PillAttention))]
    [NotifyPropertyChangedFor(nameof(PatchButtonText))]
    [NotifyPropertyChangedFor(nameof(ShowPatchButton))]
    private PatchState _patchState;

    /// <summary>
    /// True when the patch service reports pending mod updates. While patched,
    /// switches the patch button and status text to their mod-update wording
    /// without changing the Patched pill itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PatchStateText))]
    [NotifyPropertyChangedFor(nameof(PatchButtonText))]
    [NotifyPropertyChangedFor(nameof(ShowPatchButton))]
    [NotifyPropertyChangedFor(nameof(PillSuccess))]
    [NotifyPropertyChangedFor(nameof(PillAttention))]
    private bool _hasModUpdates;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPatchButtonEnabled))]
    private bool _isBootstrapping;

    [RelayCommand]
    private async Task CheckForNecroidUpdatesAsync()
    {
        // Does nothing while the service is busy, matching the checks in IsPatchButtonEnabled.
        if (_patch.IsBootstrapping ||
            _patch.State is PatchState.Patching or PatchState.Checking)
            return;

        try
        {
            // force: true makes this a visible check past the interval, unlike the silent EnsureUpToDateAsync above.
            // Failures are only logged.
            await _patch.EnsureUpToDateAsync(force: true, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Manual NECROID update check failed.");
        }
    }

    public string PatchButtonText => HasModUpdates && PatchState == PatchState.Patched
        ? "Apply Mod Updates"
        : _patch.ButtonLabel;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the button shows whenever mod updates are pending, even
    /// in Checking. Otherwise it shows for any state except Patched or Checking.
    /// </summary>
    public bool ShowPatchButton =>
        PatchState != PatchState.Patched && PatchState != PatchState.Checking || HasModUpdates;

    public string PatchStateText => (HasModUpdates && PatchState == PatchState.Patched) ? "Mod Updates Available" : PatchState switch
    {
        PatchState.Patched => "Game Patched",
        PatchState.NotPatched => "Not Patched",
        PatchState.Patching => "Patching…",
        PatchState.Checking => "Checking…",
        _ => "Patch Status Unknown"
    };

    public bool PatchStateIsPatched => PatchState == PatchState.Patched;
    public bool PatchStateIsNotPatched => PatchState == PatchState.NotPatched;
    public bool PatchStateIsUnknown => PatchState == PatchState.Unknown;
    public bool PatchStateIsChecking => PatchState == PatchState.Checking;
    public bool PatchStateIsPatching => PatchState == PatchState.Patching;

    public bool IsPatchButtonEnabled =>
        !PatchStateIsPatching && !PatchStateIsChecking && !IsBootstrapping;

    /// <summary>Pill sub-label "Active" — fully green, no warnings.</summary>
    public bool PillSuccess => PatchState == PatchState.Patched && !HasModUpdates;

    /// <summary>Pill sub-label when the patch is missing or mod updates are pending — stands out in attention orange.</summary>
    public bool PillAttention => PatchState == PatchState.NotPatched
        || PatchState == PatchState.Patched && HasModUpdates;

    [RelayCommand]
    private async Task PatchAsync()
    {
        // ConfigureAwait(true) keeps the code after the dialog on the UI thread.
        switch (await ShowPatchConfirmationAsync().ConfigureAwait(true))
        {
            case PatchConfirmationResult.Continue:
                try { await _patch.PatchAsync(CancellationToken.None); }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Patch failed.");
                }
                break;

            case PatchConfirmationResult.Validate:
                // The patch is not run here; the player must start it again after validation.
                ErrorRaised?.Invoke(this, "Validating PZ via Steam — wait for it to complete, then click Patch again.");
                break;

            case PatchConfirmationResult.Cancel:
                // User decided not to proceed — no action needed.
                break;
        }
    }

    private async Task<PatchConfirmationResult> ShowPatchConfirmationAsync()
    {
        // Without a desktop main window to own the dialog, the result counts as a cancel and
        // nothing is patched.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
            return PatchConfirmationResult.Cancel;

        // Resolved for each dialog; whether it is a new instance depends on how it was registered.
        var vm = _sp.GetRequiredService<PatchConfirmationViewModel>();
        var window = new Views.PatchConfirmationWindow { DataContext = vm };
        await window.ShowDialog(owner).ConfigureAwait(true);
        // Read after the dialog closes, so it holds whatever the dialog set.
        return vm.Result;
    }
}
