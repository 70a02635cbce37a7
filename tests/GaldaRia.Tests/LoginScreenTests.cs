/*
 * Walks the login screen end to end: device-code sign-in opens the verification address and lands
 * on the main screen. Cancel, deny and expiry each end back on the login screen with their own
 * message, and an unreachable portal shows a network error. A saved session reopens on restart,
 * and a refused refresh sends the user back to sign in. Two tests also assert that OffUiThread
 * stays empty after their flow.
 */
using Avalonia.Headless.XUnit;
using GaldaRia.App.ViewModels;
using GaldaRia.App.Views;
using GaldaRia.Core.Auth;
using Xunit;

namespace GaldaRia.Tests;

/// <summary>J7 sign in, J2 the saved session, J3 a refused refresh.</summary>
public sealed class LoginScreenTests : AppTest
{
    [AvaloniaFact]
    public async Task Device_code_sign_in_opens_the_address_and_lands_on_the_main_screen()
    {
        await StartApp();
        WatchThread(Get<LoginViewModel>());
        await SignInFromLoginScreen();

        await Until(() => Shell.Content is MainScreenViewModel && Find<MainScreenView>() is not null);
        // The verification address carrying the user code was handed to the browser opener.
        Assert.Contains("/device?user_code=", File.ReadAllText(BrowserLog));
        Assert.Single(Get<AuthService>().ListAccounts());
        Assert.Empty(OffUiThread);
    }

    [AvaloniaFact]
    public async Task Cancelled_denied_and_expired_codes_end_on_the_login_screen_with_their_message()
    {
        await StartApp();
        var login = Get<LoginViewModel>();
        // The stand-in opener then visits the verification page for no member, so nothing approves.
        Environment.SetEnvironmentVariable("GALDARIA_APPROVE_AS", "nobody");

        // Starts a sign-in, waits for a user code, acts on it, then waits for polling to stop and
        // returns whatever error is shown.
        async Task<string?> Attempt(Func<string, Task> act)
        {
            login.SignInCommand.Execute(null);
            await Until(() => login.UserCode is not null);
            await act(login.UserCode!);
            await Until(() => !login.IsPolling);
            return login.ErrorMessage;
        }

        // Cancelling leaves no message, while deny and expiry map to their own texts; the same
        // view model serves all three attempts.
        Assert.Null(await Attempt(_ => { login.CancelCommand.Execute(null); return Task.CompletedTask; }));
        Assert.Equal("Sign-in was denied.", await Attempt(code => Control($"device/{code}/deny")));
        Assert.Equal("Code expired before approval. Try again.", await Attempt(code => Control($"device/{code}/expire")));
        Assert.IsType<LoginViewModel>(Shell.Content);
        Assert.Empty(Get<AuthService>().ListAccounts());
    }

    [AvaloniaFact]
    public async Task Unreachable_portal_shows_a_network_error()
    {
        // ApiBaseUrl points at an address that nothing answers, so the sign-in fails on its first
        // request.
        await StartApp(Wlp, ("ApiBaseUrl", "http://127.0.0.1:9"));
        var login = Get<LoginViewModel>();

        login.SignInCommand.Execute(null);
        await Until(() => login.ErrorMessage is not null);

        Assert.StartsWith("Network error:", login.ErrorMessage);
        Assert.False(login.IsPolling);
    }

    [AvaloniaFact]
    public async Task Saved_session_opens_the_main_screen_at_the_next_start()
    {
        await StartApp(Legacy);
        await SignInFromLoginScreen();

        // RestartApp comes up over the saved files with no sign-in step, and the main screen must
        // appear with the signed-in user.
        await RestartApp();

        await Until(() => Shell.Content is MainScreenViewModel && Main.Account.User?.Username == "Ann");
        Assert.Empty(OffUiThread);
    }

    [AvaloniaFact]
    public async Task Refused_refresh_returns_to_the_login_screen()
    {
        await StartApp();
        await SignInFromLoginScreen();
        await Until(() => Shell.Content is MainScreenViewModel);

        await Control("tokens/revoke-all");
        await Control("tokens/expire-access");

        // The next poll is answered 401, its refresh invalid_grant.
        await Until(() => Shell.Content is LoginViewModel && Find<LoginView>() is not null);
        // The refused refresh also removed the account, so the login screen starts with none
        // saved.
        Assert.Empty(Get<AuthService>().ListAccounts());
    }
}
