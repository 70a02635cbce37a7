using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services;
using GaldaRia.App.ViewModels.MainScreen;
using GaldaRia.Core.Auth;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// Sign-in view. Drives the device-auth flow.
///
/// <list type="bullet">
///   <item><description><see cref="AddAccountMode"/>: set while the user is adding another account.
///     On successful sign-in the flag is cleared and the app restarts on the new account.</description></item>
///   <item><description>Otherwise a plain sign-in for the current user.</description></item>
/// </list>
///
/// Launch panel here: we embed a copy of <see cref="LaunchPanelViewModel"/> so the game can still be
/// launched from this view without signing in first.
/// </summary>
public partial class LoginViewModel : ViewModelBase
{
    private readonly AuthService _auth;
    private readonly IBrowserLauncher _browser;
    private readonly IAppRestartService _restart;
    private readonly ILogger<LoginViewModel> _log;
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStandaloneLaunch))]
    private bool _addAccountMode;
    [ObservableProperty] private string? _userCode;
    [ObservableProperty] private string? _verificationUri;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStandaloneLaunch))]
    private bool _isPolling;

    /// <summary>Reusable launch panel.</summary>
    public LaunchPanelViewModel Launch { get; }

    /// <summary>
    /// Whether to show the embedded <see cref="Launch"/> panel as a standalone element. Requires the
    /// panel to support standalone launching. Hidden in add-account mode and while signing in
    /// (Cancel takes that funnel).
    /// </summary>
    public bool ShowStandaloneLaunch => Launch.SupportsStandaloneLaunch && !AddAccountMode && !IsPolling;

    public LoginViewModel(
        AuthService auth,
        IBrowserLauncher browser,
        IAppRestartService restart,
        ILogger<LoginViewModel> log,
        LaunchPanelViewModel launch)
    {
        _auth = auth;
        _browser = browser;
        _restart = restart;
        _log = log;
        Launch = launch;
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        // This guard keeps a second click from starting a parallel flow and replacing _cts while
        // the first is still polling.
        if (IsPolling) return;

        ErrorMessage = null;
        StatusMessage = "Requesting device code...";
        IsPolling = true;
        // Each attempt gets a fresh source, so Cancel acts only on the current attempt.
        _cts = new CancellationTokenSource();

        try
        {
            await _auth.SignInAsync(code =>
            {
                // The code callback may run off the UI thread, so the bound properties are set
                // through the UI dispatcher.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    UserCode = code.UserCode;
                    VerificationUri = code.VerificationUriComplete;
                    StatusMessage = "Approve in your browser. Waiting...";
                    // A browser failure is only logged, so the code and URL stay on screen for
                    // manual entry.
                    try { _browser.Open(code.VerificationUriComplete); }
                    catch (Exception ex) { _log.LogWarning(ex, "Failed to open browser; user must copy URL manually."); }
                });
            }, _cts.Token);

            // Coming out of AddAccountMode means the user just added a different account.
            // Restart so the launcher boots fresh on the new account.
            // No-op if AddAccountMode wasn't set.
            if (AddAccountMode)
            {
                // The flag is cleared before the restart, so the add-account state does not carry
                // past this sign-in.
                AddAccountMode = false;
                _restart.RelaunchAndExit();
            }
        }
        catch (AccessDeniedException)
        {
            ErrorMessage = "Sign-in was denied.";
        }
        catch (DeviceCodeExpiredException)
        {
            ErrorMessage = "Code expired before approval. Try again.";
        }
        catch (OperationCanceledException) when (_cts?.IsCancellationRequested ?? false)
        {
            // User clicked Cancel — fall through.
        }
        catch (TaskCanceledException httpTimeout)
        {
            // This is reached only when our token was not cancelled, so the cancellation came from
            // the HTTP client's timeout.
            _log.LogError(httpTimeout, "Sign-in timed out reaching the API.");
            ErrorMessage = "Could not reach the server (timed out). Check the API base URL in Settings — production typically does not use port 5101.";
        }
        catch (HttpRequestException netEx)
        {
            _log.LogError(netEx, "Sign-in network error.");
            ErrorMessage = "Network error: " + netEx.Message;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Sign-in failed.");
            ErrorMessage = ex.Message;
        }
        finally
        {
            // This runs on every outcome, including cancel, so the view returns to idle and the
            // standalone launch panel can show again.
            IsPolling = false;
            StatusMessage = null;
            UserCode = null;
            VerificationUri = null;
        }
    }

    /// <summary>
    /// Before the first sign-in _cts is null, so this does nothing.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _cts?.Cancel();
}
