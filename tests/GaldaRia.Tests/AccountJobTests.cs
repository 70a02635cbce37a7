using Avalonia.Headless.XUnit;
using GaldaRia.App.Services;
using GaldaRia.App.ViewModels;
using GaldaRia.Core.Auth;
using Xunit;

namespace GaldaRia.Tests;

/// <summary>J8 sign out, J9 profile, J10 multi-account unlock, J11–J13 switch, add and remove accounts.</summary>
public sealed class AccountJobTests : AppTest
{
    private AuthService Auth => Get<AuthService>();

    [AvaloniaFact]
    public async Task Sign_out_revokes_the_session_and_returns_to_the_login_screen()
    {
        await SignedIn();
        await Until(() => Main.Players.Count > 0);
        // The request log's length before signing out, so the revoke check below looks only at
        // requests made after it.
        var n = (await Log()).Length;

        Main.Account.SignOutCommand.Execute(null);

        await Until(() => Shell.Content is LoginViewModel);
        Assert.Contains("POST /api/launcher/v1/auth/revoke 200", await Log(n));
        Assert.Empty(Auth.ListAccounts());
        // Leaving the main screen drops the member's roster.
        Assert.Empty(Main.Players);
    }

    [AvaloniaFact]
    public async Task Profile_shows_the_members_name_and_avatar_and_updates_the_saved_account()
    {
        await SignedIn();

        await Until(() => Main.Account is { User.Username: "Ann", UserAvatar: not null });
        Assert.Contains(await Log(), line => line.StartsWith("GET /images/avatars/"));
        Assert.Equal(("Ann", "100000000000000001"), (Auth.ListAccounts()[0].DisplayName, Auth.ListAccounts()[0].DiscordId));
    }

    [AvaloniaFact]
    public async Task Seven_quick_taps_on_the_version_unlock_multi_account_mode_for_good()
    {
        await SignedIn();
        // Six taps stay one short of the seven the unlock needs.
        for (var i = 0; i < 6; i++) Main.Account.AppVersionTapCommand.Execute(null);
        Assert.False(Main.Account.IsMultiAccountEnabled);

        Main.Account.AppVersionTapCommand.Execute(null);

        Assert.True(Main.Account.IsMultiAccountEnabled);
        await Until(() => Shell is { IsToastVisible: true, ToastMessage: "Multi-account mode enabled" });
        // Restarting over the same home shows that the unlock was saved and not only held in
        // memory.
        await RestartApp();
        Assert.True(Main.Account.IsMultiAccountEnabled);
    }

    [AvaloniaFact]
    public async Task Adding_an_account_signs_it_in_and_relaunches_on_it()
    {
        await SignedIn(Legacy);

        Main.Account.StartAddAccount();
        Assert.True(Shell.Content is LoginViewModel { AddAccountMode: true });
        await SignInFromLoginScreen(Bob);

        // Adding signs Bob in and asks for one relaunch, which leaves both Ann's and Bob's saved
        // accounts.
        Assert.Equal(1, Relaunches);
        Assert.Equal(2, Auth.ListAccounts().Count);
        await RestartApp();
        await Until(() => Main.Account.User?.Username == "Bob");
    }

    [AvaloniaFact]
    public async Task Switching_relaunches_on_the_chosen_account_and_removing_the_current_one_on_the_next()
    {
        await SignedIn(Legacy);
        Main.Account.StartAddAccount();
        await SignInFromLoginScreen(Bob);
        await RestartApp();
        var ann = Auth.ListAccounts()[0].Id;
        var menu = Main.Account.BuildAccountMenuItems();
        // One switch item for each saved account (Ann, then Bob), then the separator, add and sign
        // out; the second is active because the relaunch landed on Bob.
        Assert.Equal(["switch", "switch", "separator", "add", "signout"], menu.Select(item => item.Kind));
        Assert.True(menu[1].IsActive);

        await Main.Account.SwitchAccountAsync(ann);
        // Switching is the second relaunch, after the one from adding Bob.
        Assert.Equal((2, ann), (Relaunches, Auth.ActiveAccountId));
        await RestartApp();
        await Until(() => Main.Account.User?.Username == "Ann");

        // Signing out Ann, the current account, removes her and relaunches on Bob, the one account
        // left.
        await Main.Account.SignOutCurrentAsync();
        Assert.Equal(3, Relaunches);
        await RestartApp();
        await Until(() => Main.Account.User?.Username == "Bob");
        Assert.Single(Auth.ListAccounts());
    }
}
