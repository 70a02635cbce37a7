namespace GaldaRia.Core.Auth;

/// <summary>
/// Token persistence keyed by account id.
/// </summary>
public interface ITokenStore
{
    /// <summary>
    /// Null means no tokens are stored for this account id, so callers must treat it as signed out.
    /// </summary>
    ValueTask<TokenSet?> LoadAsync(string accountId, CancellationToken ct = default);
    /// <summary>
    /// Saving again for the same account id replaces its stored token set.
    /// </summary>
    ValueTask SaveAsync(string accountId, TokenSet tokens, CancellationToken ct = default);
    /// <summary>
    /// Affects only the given account id; tokens of other accounts stay stored.
    /// </summary>
    ValueTask ClearAsync(string accountId, CancellationToken ct = default);

    /// <summary>
    /// One-time migration: if a pre-accounts.json token set exists, move it to newAccountId.
    /// Returns whether a migration happened.
    /// </summary>
    ValueTask<bool> AdoptLegacyAsync(string newAccountId, CancellationToken ct = default);
}
