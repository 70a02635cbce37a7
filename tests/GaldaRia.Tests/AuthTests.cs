/*
 * Exercises AuthService's device-code sign-in, token refresh and multi-account sessions against a
 * portal that each test steers through Control calls. Each test reads back both the service's
 * state and the token and account-index files on disk. Log lines of method, path and status pin
 * the exact calls made and their order. The paths show that Legacy runs use /api/v1 while a plain
 * Start uses /api/launcher/v1.
 */
using System.Text.Json.Nodes;
using GaldaRia.Core.Api;
using GaldaRia.Core.Auth;
using GaldaRia.Platform;
using Xunit;

namespace GaldaRia.Tests;

/// <summary>Device-flow sign-in through AuthService with the real token and index stores.</summary>
public sealed class SignInTests : PortalTest
{
    [Fact]
    public async Task Approved_code_signs_in_and_saves_tokens_and_the_account_index()
    {
        var l = Start();
        var states = new List<bool>();
        // Records each AuthStateChanged value so the test can check that one sign-in raises
        // exactly one event, carrying true.
        l.Auth.AuthStateChanged += (_, s) => states.Add(s);

        var id = await SignIn(l);

        Assert.True(l.Auth.IsSignedIn);
        Assert.Equal([true], states);
        Assert.True(File.Exists(AppPaths.TokensPathFor(id)));
        var index = JsonNode.Parse(File.ReadAllText(AppPaths.AccountsIndexPath))!;
        Assert.Equal(id, (string?)index["activeAccountId"]);
        Assert.Equal(id, (string?)index["accounts"]![0]!["id"]);
        Assert.Equal("Ann", (await l.Me.GetMeAsync())!.Username);
        // The log pins the order: the device code is issued, one token poll succeeds, and only
        // then is the profile fetched.
        Assert.Equal(["POST /api/launcher/v1/device/code 200", "POST /api/launcher/v1/device/token 200", "GET /api/launcher/v1/me 200"], await Log());
        Assert.True(await AllFromLauncher());
    }

    [Fact]
    public async Task Denied_code_ends_sign_in_with_AccessDenied()
    {
        var l = Start(Legacy);
        // The callback receives the issued user code and has the portal deny it; the pending run
        // must then fault with AccessDeniedException.
        var run = await BeginSignIn(l, code => Control($"device/{code}/deny"));
        await Assert.ThrowsAsync<AccessDeniedException>(() => run);
        Assert.False(l.Auth.IsSignedIn);
        // A denied sign-in must not create the account index file at all, not even an empty one.
        Assert.False(File.Exists(AppPaths.AccountsIndexPath));
    }

    [Fact]
    public async Task Code_expired_at_the_portal_ends_sign_in_with_DeviceCodeExpired()
    {
        var l = Start();
        var run = await BeginSignIn(l, code => Control($"device/{code}/expire"));
        await Assert.ThrowsAsync<DeviceCodeExpiredException>(() => run);
        Assert.False(l.Auth.IsSignedIn);
    }
}

/// <summary>Refresh ahead of expiry, on a 401, and a revoked refresh chain.</summary>
public sealed class RefreshTests : PortalTest
{
    [Fact]
    public async Task Token_inside_the_leeway_is_refreshed_before_the_call_and_rotates()
    {
        await Control("tokens/lifetime?seconds=60"); // 60 s < RefreshLeeway (5 min)
        var l = Start();
        await SignIn(l);
        var old = (await l.Tokens())!;
        // n is the log length before the call, so Log(n) below holds only the requests that
        // GetMeAsync caused.
        var n = (await Log()).Length;

        Assert.NotNull(await l.Me.GetMeAsync());

        Assert.Equal(["POST /api/launcher/v1/auth/refresh 200", "GET /api/launcher/v1/me 200"], await Log(n));
        var now = (await l.Tokens())!;
        // Rotation: both tokens change, and the old refresh token is afterwards refused as a
        // revoked chain, so it cannot be replayed.
        Assert.NotEqual(old.RefreshToken, now.RefreshToken);
        Assert.NotEqual(old.AccessToken, now.AccessToken);
        await Assert.ThrowsAsync<RefreshChainRevokedException>(() => l.Get<AuthClient>().RefreshAsync(old.RefreshToken));
    }

    [Fact]
    public async Task Call_answered_401_refreshes_once_and_is_replayed()
    {
        var l = Start(Legacy);
        await SignIn(l);
        // Expiring only the access token makes the next call come back 401 while the refresh token
        // still works.
        await Control("tokens/expire-access");
        var n = (await Log()).Length;

        Assert.Equal(3, (await l.Me.GetPlayersAsync()).Length);

        // Exactly one refresh sits between the failed call and the replayed one; a second 401 or
        // refresh would add lines and fail the comparison.
        Assert.Equal(["GET /api/v1/me/players 401", "POST /api/v1/auth/refresh 200", "GET /api/v1/me/players 200"], await Log(n));
    }

    [Fact]
    public async Task Revoked_refresh_chain_drops_the_account_and_asks_for_sign_in()
    {
        var l = Start();
        var id = await SignIn(l);
        var reauth = 0;
        l.Auth.ReauthRequired += (_, _) => reauth++;
        // Revoking every refresh token and then expiring the access token forces a refresh that
        // the portal refuses.
        await Control("tokens/revoke-all");
        await Control("tokens/expire-access");

        await Assert.ThrowsAsync<RefreshChainRevokedException>(() => l.Me.GetMeAsync());

        // The refused refresh raises ReauthRequired exactly once and removes the account from
        // memory and from its token file. It also removes it from the index, which stays on disk
        // with an empty accounts array.
        Assert.Equal(1, reauth);
        Assert.False(l.Auth.IsSignedIn);
        Assert.Empty(l.Auth.ListAccounts());
        Assert.False(File.Exists(AppPaths.TokensPathFor(id)));
        Assert.Empty(JsonNode.Parse(File.ReadAllText(AppPaths.AccountsIndexPath))!["accounts"]!.AsArray());
    }
}

/// <summary>Sign-out, several accounts, and opening the saved session again.</summary>
public sealed class SessionTests : PortalTest
{
    [Fact]
    public async Task Sign_out_revokes_the_refresh_token_and_clears_the_index()
    {
        var l = Start();
        var id = await SignIn(l);
        var refresh = (await l.Tokens())!.RefreshToken;

        await l.Auth.SignOutAsync();

        Assert.Contains("POST /api/launcher/v1/auth/revoke 200", await Log());
        // The revoke call must invalidate the refresh token on the portal itself, not just drop it
        // locally.
        await Assert.ThrowsAsync<RefreshChainRevokedException>(() => l.Get<AuthClient>().RefreshAsync(refresh));
        Assert.False(l.Auth.IsSignedIn);
        Assert.Empty(l.Auth.ListAccounts());
        Assert.False(File.Exists(AppPaths.TokensPathFor(id)));
    }

    [Fact]
    public async Task Switching_accounts_changes_the_caller_and_removing_the_active_one_leaves_the_next_signed_out()
    {
        var l = Start();
        var ann = await SignIn(l, Ann);
        var bob = await SignIn(l, Bob);
        // Accounts are listed in sign-in order, and the latest sign-in becomes the active caller.
        Assert.Equal([ann, bob], l.Auth.ListAccounts().Select(a => a.Id));
        Assert.Equal("Bob", (await l.Me.GetMeAsync())!.Username);

        await l.Auth.SwitchActiveAccountAsync(ann);
        Assert.Equal("Ann", (await l.Me.GetMeAsync())!.Username);

        // Removing the active account moves ActiveAccountId to the remaining one but leaves it
        // signed out; its token file is kept.
        await l.Auth.RemoveAccountAsync(ann);
        Assert.Contains("POST /api/launcher/v1/auth/revoke 200", await Log());
        Assert.Equal(bob, l.Auth.ActiveAccountId);
        Assert.False(l.Auth.IsSignedIn);
        Assert.Equal([bob], l.Auth.ListAccounts().Select(a => a.Id));
        Assert.False(File.Exists(AppPaths.TokensPathFor(ann)));
        Assert.True(File.Exists(AppPaths.TokensPathFor(bob)));
    }

    [Fact]
    public async Task Fresh_service_opens_the_saved_session_from_the_store()
    {
        // The first Start signs in and saves; the second builds a new service over the same files,
        // so only the store carries the session across.
        var id = await SignIn(Start(Legacy), Bob);
        var restarted = Start(Legacy);
        var states = new List<bool>();
        restarted.Auth.AuthStateChanged += (_, s) => states.Add(s);

        await restarted.Auth.LoadFromStoreAsync();

        Assert.Equal([true], states);
        Assert.Equal(id, restarted.Auth.ActiveAccountId);
        Assert.Equal("Bob", (await restarted.Me.GetMeAsync())!.Username);
    }

    [Fact]
    public async Task Active_account_without_a_token_file_is_dropped_for_the_next_one_on_load()
    {
        // The index names an active account whose token file is never written; only "kept" gets
        // tokens below.
        var index = new AccountIndexFile { ActiveAccountId = "gone" };
        index.Accounts.Add(new AccountRecord("gone", null!, null!, null!, DateTimeOffset.UtcNow));
        index.Accounts.Add(new AccountRecord("kept", null!, null!, null!, DateTimeOffset.UtcNow));
        var l = Start();
        await l.Get<IAccountIndexStore>().SaveAsync(index);
        await l.Get<ITokenStore>().SaveAsync("kept", new TokenSet("a", "r", DateTimeOffset.UtcNow.AddHours(1)));

        // Loading must skip the account without tokens, make "kept" active and signed in, and
        // rewrite the index without the dropped record.
        await l.Auth.LoadFromStoreAsync();

        Assert.True(l.Auth.IsSignedIn);
        Assert.Equal("kept", l.Auth.ActiveAccountId);
        Assert.Equal(["kept"], (await l.Get<IAccountIndexStore>().LoadAsync()).Accounts.Select(a => a.Id));
    }
}
