/*
 * Exposes the running assembly's version and a sign-out command to the settings screen. Sign-out
 * failures are logged as warnings and swallowed.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.Core.Auth;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// Backing model for the Settings screen.
/// Surfaces the sign-out action and a read-only app version stamp.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly AuthService _auth;
    private readonly ILogger<SettingsViewModel> _log;

    [ObservableProperty]
    private string _appVersion;

    public SettingsViewModel(AuthService auth, ILogger<SettingsViewModel> log)
    {
        _auth = auth;
        _log = log;
        // Falls back to "0.1.0" when the assembly name carries no version.
        _appVersion = typeof(SettingsViewModel).Assembly.GetName().Version?.ToString() ?? "0.1.0";
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        try
        {
            // ConfigureAwait(false) may resume off the UI thread; only logging follows, and no
            // bound property is touched.
            await _auth.SignOutAsync().ConfigureAwait(false);
        }
#pragma warning disable CA1031 // best-effort sign-out — failing here must not bubble up to the UI thread
        catch (Exception ex)
#pragma warning restore CA1031
        {
            _log.LogWarning(ex, "Sign-out failed.");
        }
    }
}
