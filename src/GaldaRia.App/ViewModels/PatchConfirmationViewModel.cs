using System;
using CommunityToolkit.Mvvm.Input;
using GaldaRia.App.Services;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// ViewModel for the patch confirmation dialog.
/// Uses IBrowserLauncher to open Steam URLs (dependency injection).
/// </summary>
public partial class PatchConfirmationViewModel : ViewModelBase
{
    private const string SteamValidateUrl = "steam://validate/108600";

    private readonly IBrowserLauncher _browser;

    /// <summary>Result of the confirmation dialog.</summary>
    public PatchConfirmationResult Result { get; private set; }

    /// <summary>Event raised when the dialog should close.</summary>
    public event EventHandler? CloseRequested;

    public PatchConfirmationViewModel(IBrowserLauncher browser)
    {
        _browser = browser;
    }

    [RelayCommand]
    private void Continue()
    {
        Result = PatchConfirmationResult.Continue;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ValidateViaSteam()
    {
        // The browser opens the Steam link before Result is set, so a throwing Open leaves Result
        // unchanged and the dialog open.
        _browser.Open(SteamValidateUrl);
        Result = PatchConfirmationResult.Validate;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Result stays at the enum's default until a command runs, so closing the window another
        // way returns that default rather than Cancel.
        Result = PatchConfirmationResult.Cancel;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
