/*
 * Checks the per-account encrypted token store and the account index store against files under a
 * temporary home. xUnit builds a fresh instance for each test, so every test gets its own TempHome
 * and stores, and Dispose removes the home afterwards. The token tests cover round trips,
 * isolation between accounts, corrupted files or keys loading as signed out, and one-time adoption
 * of the single legacy token file. The index test covers a round trip and invalid JSON loading as
 * an empty index.
 */
using GaldaRia.Core.Auth;
using GaldaRia.Platform;
using GaldaRia.Platform.Posix;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GaldaRia.Tests;

public sealed class PlatformStoreTests : IDisposable
{
    private readonly TempHome _home = new();
    private readonly AesFileTokenStore _tokens = new(NullLogger<AesFileTokenStore>.Instance);
    private readonly AccountIndexStore _index = new(NullLogger<AccountIndexStore>.Instance);

    public void Dispose() => _home.Dispose();

    [Fact]
    public async Task Token_sets_round_trip_per_account_and_clear_only_their_own()
    {
        var a = new TokenSet("access-a", "refresh-a", DateTimeOffset.UtcNow.AddMinutes(10));
        var b = new TokenSet("access-b", "refresh-b", DateTimeOffset.UtcNow.AddMinutes(20));
        await _tokens.SaveAsync("a", a);
        await _tokens.SaveAsync("b", b);

        Assert.Equal(a, await _tokens.LoadAsync("a"));
        Assert.Equal(b, await _tokens.LoadAsync("b"));
        // The refresh token must not appear as plain text in the account's file, so the store has
        // to encrypt before writing.
        Assert.DoesNotContain("refresh-a", File.ReadAllText(AppPaths.TokensPathFor("a")));

        // Clearing "a" must leave "b" loadable, which holds only because each account has its own
        // file from TokensPathFor.
        await _tokens.ClearAsync("a");
        Assert.Null(await _tokens.LoadAsync("a"));
        Assert.Equal(b, await _tokens.LoadAsync("b"));
    }

    [Fact]
    public async Task Tampered_file_or_replaced_key_reads_as_signed_out()
    {
        await _tokens.SaveAsync("a", new TokenSet("x", "y", DateTimeOffset.UtcNow));
        var path = AppPaths.TokensPathFor("a");
        var blob = File.ReadAllBytes(path);
        // XOR with 0xFF inverts every bit of the last byte, so decryption or its integrity check
        // fails; the load must return null rather than throw.
        blob[^1] ^= 0xFF;
        File.WriteAllBytes(path, blob);
        Assert.Null(await _tokens.LoadAsync("a"));

        await _tokens.SaveAsync("b", new TokenSet("x", "y", DateTimeOffset.UtcNow));
        // A five-byte key file replaces the key used for the earlier save, so account "b" must
        // also load as null.
        File.WriteAllBytes(AppPaths.KeyPath, new byte[5]);
        Assert.Null(await _tokens.LoadAsync("b"));
    }

    [Fact]
    public async Task Legacy_tokens_are_adopted_once_and_never_over_newer_ones()
    {
        await _tokens.SaveAsync("old", new TokenSet("legacy", "r", DateTimeOffset.UtcNow));
        // The legacy file is built by saving under a throwaway account and moving that file to
        // TokensPath, so it has the store's own format.
        File.Move(AppPaths.TokensPathFor("old"), AppPaths.TokensPath);

        Assert.True(await _tokens.AdoptLegacyAsync("new"));
        Assert.Equal("legacy", (await _tokens.LoadAsync("new"))!.AccessToken);
        // A second account gets nothing after the first adoption, so the legacy tokens are taken
        // only once.
        Assert.False(await _tokens.AdoptLegacyAsync("other"));

        // A legacy file that reappears later must not overwrite tokens the account already holds:
        // adoption returns false and the access token stays "legacy".
        File.WriteAllText(AppPaths.TokensPath, "stale");
        Assert.False(await _tokens.AdoptLegacyAsync("new"));
        Assert.Equal("legacy", (await _tokens.LoadAsync("new"))!.AccessToken);
    }

    [Fact]
    public async Task Account_index_round_trips_and_a_corrupt_file_reads_empty()
    {
        var index = new AccountIndexFile { ActiveAccountId = "b" };
        index.Accounts.Add(new AccountRecord("a", "1", "Ann", "hash", DateTimeOffset.UnixEpoch));
        // The null! fields check that nulls survive a save and load and that the records still
        // compare equal.
        index.Accounts.Add(new AccountRecord("b", null!, null!, null!, DateTimeOffset.UnixEpoch));
        await _index.SaveAsync(index);

        var loaded = await _index.LoadAsync();
        Assert.Equal("b", loaded.ActiveAccountId);
        Assert.Equal(index.Accounts, loaded.Accounts);

        // Unparsable JSON must load as an empty index with no active account instead of throwing.
        File.WriteAllText(AppPaths.AccountsIndexPath, "{ not json");
        loaded = await _index.LoadAsync();
        Assert.Null(loaded.ActiveAccountId);
        Assert.Empty(loaded.Accounts);
    }
}
