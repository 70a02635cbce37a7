/*
 * Keeps one token file per account in the launcher data directory, encrypted with DPAPI in
 * current-user scope plus fixed entropy, so only the same Windows user can decrypt it. Loading
 * treats any read, decrypt or parse failure as no tokens. Saving writes a temporary file and moves
 * it into place. Clearing and adopting log errors and swallow them. Adopting renames the shared
 * tokens.bin to one account's own file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using GaldaRia.Core;
using GaldaRia.Core.Auth;

// Failures are logged and swallowed; callers see a missing TokenSet.
#pragma warning disable CA1031

namespace GaldaRia.Platform.Windows;

/// <summary>
/// Windows implementation of <see cref="ITokenStore"/> using DPAPI <c>CurrentUser</c> scope.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore(ILogger<DpapiTokenStore> log) : ITokenStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy; changing it makes every existing token file
    /// fail to decrypt and load as signed out.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GaldaRia.v1");
    private readonly ILogger<DpapiTokenStore> _log = log;

    /// <inheritdoc />
    public async ValueTask<TokenSet?> LoadAsync(string accountId, CancellationToken ct = default)
    {
        var path = AppPaths.TokensPathFor(accountId);
        if (!File.Exists(path)) return null;
        try
        {
            var blob = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            // Unprotect throws for a blob made by another user or with different entropy, and the
            // filter below turns that into null while letting cancellation escape.
            var plain = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
            return TokenStoreSerialization.Deserialize(plain);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Failed to load token store for account {AccountId}; treating as signed-out.", accountId);
            return null;
        }
    }

    /// <inheritdoc />
    public async ValueTask SaveAsync(string accountId, TokenSet tokens, CancellationToken ct = default)
    {
        var plain = TokenStoreSerialization.Serialize(tokens);
        var blob = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        var path = AppPaths.TokensPathFor(accountId);
        var tmp = path + ".tmp";
        // Save catches nothing, so write or move failures reach the caller. Writing to the temp
        // file first keeps an earlier token file intact until the new one is complete.
        await File.WriteAllBytesAsync(tmp, blob, ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }

    /// <inheritdoc />
    public ValueTask ClearAsync(string accountId, CancellationToken ct = default)
    {
        // Deletion errors are only logged, so this call always completes successfully.
        try
        {
            var path = AppPaths.TokensPathFor(accountId);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to delete token file for account {AccountId}.", accountId);
        }
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask<bool> AdoptLegacyAsync(string newAccountId, CancellationToken ct = default)
    {
        try
        {
            var legacy = AppPaths.TokensPath;
            var dest = AppPaths.TokensPathFor(newAccountId);
            // The file is moved only when the destination is absent, so an account's existing
            // tokens are never overwritten. A second call finds no tokens.bin and returns false.
            if (File.Exists(legacy) && !File.Exists(dest))
            {
                File.Move(legacy, dest);
                _log.LogInformation("Migrated legacy tokens.bin to per-account file for {AccountId}.", newAccountId);
                return ValueTask.FromResult(true);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to adopt legacy token file.");
        }
        return ValueTask.FromResult(false);
    }
}
