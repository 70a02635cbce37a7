/*
 * Keeps sign-in state for a list of saved accounts: an account index saved through
 * IAccountIndexStore, and the active account's token set held in memory and saved per account id
 * through ITokenStore. Each public async method except SignInAsync holds the one-slot semaphore
 * for its whole body. The private Locked helpers expect the caller to hold it already.
 * SemaphoreSlim is not reentrant, so calling a locking method from inside a locked section,
 * including from an event handler raised there, would deadlock. LoadFromStoreAsync fills _index
 * and _tokens. After that, GetAccessTokenAsync and ForceRefreshAsync refresh the active account's
 * tokens, and the other methods edit the index and save it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GaldaRia.Core.Api;

namespace GaldaRia.Core.Auth;

/// <summary>
/// Owns the in-memory access/refresh tokens. Persistence delegated to
/// ITokenStore. Concurrent callers serialize through a single async lock so
/// only one HTTP refresh fires at a time.
/// </summary>
public sealed class AuthService
{
    private readonly DeviceFlowClient _deviceFlow;
    private readonly AuthClient _auth;
    private readonly ITokenStore _store;
    private readonly IAccountIndexStore _indexStore;
    private readonly LauncherOptions _options;
    private readonly ILogger<AuthService> _log;

    /// <summary>
    /// A null value means signed out, and IsSignedIn reads only this field. It is changed only
    /// while _tokenLock is held.
    /// </summary>
    private TokenSet? _tokens;
    /// <summary>
    /// Kept equal to _index.ActiveAccountId. Every path that moves the active account sets both.
    /// </summary>
    private string? _activeAccountId;
    /// <summary>
    /// Has a capacity of 1, so it acts as an async mutex over _tokens, _activeAccountId and _index.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    /// <summary>
    /// LoadFromStoreAsync replaces this whole. Other methods change it in place and then save it.
    /// </summary>
    private AccountIndexFile _index = new();

    public AuthService(
        DeviceFlowClient deviceFlow,
        AuthClient auth,
        ITokenStore store,
        IAccountIndexStore indexStore,
        IOptions<LauncherOptions> options,
        ILogger<AuthService> log)
    {
        _deviceFlow = deviceFlow;
        _auth = auth;
        _store = store;
        _indexStore = indexStore;
        _options = options.Value;
        _log = log;
    }

    public event EventHandler<bool>? AuthStateChanged;
    public event EventHandler? ReauthRequired;

    public bool IsSignedIn => _tokens is not null;
    public string? ActiveAccountId => _activeAccountId;

    /// <summary>
    /// Snapshot of the known-account list in insertion order (most recently
    /// added last).
    /// </summary>
    public IReadOnlyList<AccountRecord> ListAccounts() => _index.Accounts.ToArray();

    public async Task LoadFromStoreAsync(CancellationToken ct = default)
    {
        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _index = await _indexStore.LoadAsync(ct).ConfigureAwait(false);

            // One-time adoption of legacy single-account tokens into a fresh index entry.
            if (_index.Accounts.Count == 0 && _index.ActiveAccountId is null)
            {
                // The "N" format gives 32 hex digits with no dashes. The same id form is used in
                // SignInAsync.
                var newId = Guid.NewGuid().ToString("N");
                // An index entry is added only when the store reports that it adopted legacy
                // tokens under newId. Otherwise the index stays empty and nothing is saved.
                if (await _store.AdoptLegacyAsync(newId, ct).ConfigureAwait(false))
                {
                    _index.Accounts.Add(new AccountRecord(newId, null, null, null, DateTimeOffset.UtcNow));
                    _index.ActiveAccountId = newId;
                    await _indexStore.SaveAsync(_index, ct).ConfigureAwait(false);
                }
            }

            _activeAccountId = _index.ActiveAccountId;
            if (_activeAccountId is not null)
            {
                _tokens = await _store.LoadAsync(_activeAccountId, ct).ConfigureAwait(false);
                // The account's token file is missing. The record is dropped, the first remaining
                // account is promoted, and its tokens are loaded once. If that account has no
                // tokens either, it stays active while _tokens stays null.
                if (_tokens is null)
                {
                    _log.LogWarning("Active account {AccountId} has no token file; clearing.", _activeAccountId);
                    _index.Accounts.RemoveAll(a => a.Id == _activeAccountId);
                    _index.ActiveAccountId = _index.Accounts.FirstOrDefault()?.Id;
                    _activeAccountId = _index.ActiveAccountId;
                    await _indexStore.SaveAsync(_index, ct).ConfigureAwait(false);
                    if (_activeAccountId is not null)
                        _tokens = await _store.LoadAsync(_activeAccountId, ct).ConfigureAwait(false);
                }
            }

            // Only a successful load raises an event. A load that finds no tokens raises nothing.
            if (_tokens is not null)
                AuthStateChanged?.Invoke(this, true);
        }
        finally { _tokenLock.Release(); }
    }

    /// <summary>
    /// Returns null when signed out. Otherwise it returns the access token, refreshing it first
    /// when it is within RefreshLeeway of expiry. A revoked refresh chain reaches the caller as an
    /// exception, not as null.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_tokens is null) return null;
            if (_tokens.IsExpired(_options.RefreshLeeway))
                await RefreshLockedAsync(ct).ConfigureAwait(false);
            return _tokens?.AccessToken;
        }
        finally { _tokenLock.Release(); }
    }

    /// <summary>Force a refresh. Used by BearerHandler on 401.</summary>
    public async Task<bool> ForceRefreshAsync(CancellationToken ct = default)
    {
        // Refreshes whatever the expiry time is. A successful refresh sets _tokens, so false comes
        // back only when there were no tokens to begin with. Revocation is thrown, not returned.
        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_tokens is null) return false;
            await RefreshLockedAsync(ct).ConfigureAwait(false);
            return _tokens is not null;
        }
        finally { _tokenLock.Release(); }
    }

    /// <summary>
    /// The caller must hold _tokenLock. Errors other than revocation propagate and leave the old
    /// tokens in memory.
    /// </summary>
    private async Task RefreshLockedAsync(CancellationToken ct)
    {
        if (_tokens is null || _activeAccountId is null) return;
        try
        {
            // The new tokens are put in memory before they are saved. Later calls use them even if
            // SaveAsync throws.
            var resp = await _auth.RefreshAsync(_tokens.RefreshToken, ct).ConfigureAwait(false);
            _tokens = ToTokenSet(resp);
            await _store.SaveAsync(_activeAccountId, _tokens, ct).ConfigureAwait(false);
            _log.LogDebug("Refreshed access token; expires at {Exp:o}", _tokens.AccessExpiresAt);
        }
        catch (RefreshChainRevokedException)
        {
            // The active account is cleared before the events fire, so handlers already see
            // IsSignedIn as false. The rethrow lets GetAccessTokenAsync and ForceRefreshAsync
            // callers see the failure.
            _log.LogWarning("Refresh chain revoked. Clearing tokens for account {AccountId}.", _activeAccountId);
            await ClearActiveLockedAsync(ct).ConfigureAwait(false);
            ReauthRequired?.Invoke(this, EventArgs.Empty);
            AuthStateChanged?.Invoke(this, false);
            throw;
        }
    }

    /// <summary>
    /// Signing out removes the active account's record and token file, not just its tokens. The
    /// next saved account becomes active but its tokens are not loaded, so the event reports false.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_tokens is not null)
            {
                // Revoke errors are swallowed; local clear is the source of truth.
                try { await _auth.RevokeAsync(_tokens.RefreshToken, ct).ConfigureAwait(false); }
                catch (Exception ex) { _log.LogWarning(ex, "Revoke failed; clearing local tokens anyway."); }
            }
            await ClearActiveLockedAsync(ct).ConfigureAwait(false);
            AuthStateChanged?.Invoke(this, false);
        }
        finally { _tokenLock.Release(); }
    }

    /// <summary>
    /// Remove an account from the index and clear its token file. If it is the
    /// active account, its refresh token is revoked first and the next remaining
    /// account becomes active.
    /// </summary>
    public async Task RemoveAccountAsync(string accountId, CancellationToken ct = default)
    {
        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only the active account's refresh token is revoked. An inactive account's token file
            // is cleared without contacting the server.
            if (accountId == _activeAccountId && _tokens is not null)
            {
                try { await _auth.RevokeAsync(_tokens.RefreshToken, ct).ConfigureAwait(false); }
                catch (Exception ex) { _log.LogWarning(ex, "Revoke failed; clearing local tokens anyway."); }
                _tokens = null;
            }

            await _store.ClearAsync(accountId, ct).ConfigureAwait(false);
            _index.Accounts.RemoveAll(a => a.Id == accountId);
            if (_index.ActiveAccountId == accountId)
            {
                // The promoted account's tokens are not loaded here, so _tokens stays null after
                // the active account is removed.
                _index.ActiveAccountId = _index.Accounts.FirstOrDefault()?.Id;
                _activeAccountId = _index.ActiveAccountId;
            }
            await _indexStore.SaveAsync(_index, ct).ConfigureAwait(false);

            // Cases: removing the active account leaves _tokens null, so the event fires with
            // false. Removing another account while signed in fires nothing. Removing any account
            // while signed out fires false.
            if (accountId == _activeAccountId || _tokens is null)
                AuthStateChanged?.Invoke(this, _tokens is not null);
        }
        finally { _tokenLock.Release(); }
    }

    /// <summary>
    /// Switch the active account to an existing record and load its saved tokens.
    /// </summary>
    public async Task SwitchActiveAccountAsync(string accountId, CancellationToken ct = default)
    {
        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An unknown id throws before any state changes.
            if (_index.Accounts.All(a => a.Id != accountId))
                throw new InvalidOperationException($"Unknown account id: {accountId}");
            _index.ActiveAccountId = accountId;
            _activeAccountId = accountId;
            // A null result leaves the chosen account active but signed out. This method raises no
            // AuthStateChanged event.
            _tokens = await _store.LoadAsync(accountId, ct).ConfigureAwait(false);
            await _indexStore.SaveAsync(_index, ct).ConfigureAwait(false);
        }
        finally { _tokenLock.Release(); }
    }

    /// <summary>
    /// Patch the active account's display metadata so the saved-accounts list
    /// stays in sync with the user's current identity without forcing a
    /// sign-out cycle.
    /// </summary>
    public async Task UpdateActiveAccountMetadataAsync(
        string? discordId, string? displayName, string? avatarHash,
        CancellationToken ct = default)
    {
        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Does nothing when no account is active or its record has left the index.
            if (_activeAccountId is null) return;
            var idx = _index.Accounts.FindIndex(a => a.Id == _activeAccountId);
            if (idx < 0) return;
            var cur = _index.Accounts[idx];
            // `with` builds a new record that replaces the old one in the list. Null arguments
            // overwrite the stored values rather than keeping them.
            _index.Accounts[idx] = cur with
            {
                DiscordId   = discordId,
                DisplayName = displayName,
                AvatarHash  = avatarHash,
            };
            await _indexStore.SaveAsync(_index, ct).ConfigureAwait(false);
        }
        finally { _tokenLock.Release(); }
    }

    /// <summary>
    /// Polling runs without the lock, so other callers are not blocked for the whole device-code
    /// lifetime. The lock is taken only to commit the new account.
    /// </summary>
    public async Task SignInAsync(Action<DeviceCodeResponse> onCodeReady, CancellationToken ct = default)
    {
        var code = await _deviceFlow.StartAsync(ct).ConfigureAwait(false);
        // Called synchronously before any polling, so the user code can be shown while the loop
        // waits.
        onCodeReady(code);

        // Clamped to at least one second. For example, an interval of 0 polls every 1 s.
        var interval = TimeSpan.FromSeconds(Math.Max(1, code.Interval));
        // For example, an ExpiresIn of 600 gives up ten minutes after the code was received.
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(code.ExpiresIn);

        while (!ct.IsCancellationRequested)
        {
            // The delay comes before each poll, including the first. Cancellation makes Task.Delay
            // throw.
            await Task.Delay(interval, ct).ConfigureAwait(false);
            if (DateTimeOffset.UtcNow >= deadline)
                throw new DeviceCodeExpiredException();

            try
            {
                // A pending authorization throws OAuthPendingException. Reaching the next line
                // means tokens were issued.
                var token = await _deviceFlow.PollAsync(code.DeviceCode, ct).ConfigureAwait(false);
                await _tokenLock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    var newId = Guid.NewGuid().ToString("N");
                    var tokens = ToTokenSet(token);
                    // The token file is written before the index entry, and memory is updated
                    // last, after both saves succeed.
                    await _store.SaveAsync(newId, tokens, ct).ConfigureAwait(false);
                    _index.Accounts.Add(new AccountRecord(newId, null, null, null, DateTimeOffset.UtcNow));
                    _index.ActiveAccountId = newId;
                    await _indexStore.SaveAsync(_index, ct).ConfigureAwait(false);
                    _tokens = tokens;
                    _activeAccountId = newId;
                }
                finally { _tokenLock.Release(); }
                // Raised after the lock is released, unlike the other methods in this class.
                AuthStateChanged?.Invoke(this, true);
                return;
            }
            catch (OAuthPendingException ex) when (ex.SlowDown)
            {
                // The extra time persists for the rest of the loop. For example, 5 s becomes 10 s,
                // then 15 s after a second slow-down.
                interval += TimeSpan.FromSeconds(5);
            }
            catch (OAuthPendingException)
            {
                // continue polling
            }
        }

        // The loop exits only when cancellation is requested, so this always throws
        // OperationCanceledException.
        ct.ThrowIfCancellationRequested();
    }
    /// <summary>
    /// The caller must hold _tokenLock. The token file is cleared before the index is saved. The
    /// first remaining account becomes active with no tokens loaded.
    /// </summary>
    private async Task ClearActiveLockedAsync(CancellationToken ct)
    {
        if (_activeAccountId is null) { _tokens = null; return; }
        var idToClear = _activeAccountId;
        await _store.ClearAsync(idToClear, ct).ConfigureAwait(false);
        _index.Accounts.RemoveAll(a => a.Id == idToClear);
        _index.ActiveAccountId = _index.Accounts.FirstOrDefault()?.Id;
        _activeAccountId = _index.ActiveAccountId;
        _tokens = null;
        await _indexStore.SaveAsync(_index, ct).ConfigureAwait(false);
    }


    /// <summary>
    /// Expiry is measured from the local clock at conversion. For example, an ExpiresIn of 3600
    /// gives the current time plus one hour.
    /// </summary>
    private static TokenSet ToTokenSet(TokenResponse resp) =>
        new(resp.AccessToken, resp.RefreshToken, DateTimeOffset.UtcNow.AddSeconds(resp.ExpiresIn));
}
