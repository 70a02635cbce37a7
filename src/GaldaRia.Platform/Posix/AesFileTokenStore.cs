/*
 * Keeps each account's tokens in its own file, encrypted with AES-GCM under one random 32-byte key
 * held in a separate key file. SaveAsync serializes the token set, encrypts it with a fresh nonce
 * and writes nonce, tag and ciphertext as one blob, and LoadAsync splits that blob at the same
 * offsets to decrypt it. Both get the key through GetOrCreateKeyAsync, so the first save or load
 * creates it. Any load failure other than cancellation yields null, which callers treat as signed
 * out.
 */
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using GaldaRia.Core.Auth;

namespace GaldaRia.Platform.Posix;

public sealed class AesFileTokenStore : ITokenStore
{
    /// <summary>
    /// These sizes fix the blob layout of nonce, then tag, then ciphertext; for example, a 100-byte
    /// plaintext becomes a 128-byte file.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    private readonly ILogger<AesFileTokenStore> _log;

    public AesFileTokenStore(ILogger<AesFileTokenStore> log) { _log = log; }

    public async ValueTask<TokenSet?> LoadAsync(string accountId, CancellationToken ct = default)
    {
        var path = AppPaths.TokensPathFor(accountId);
        if (!File.Exists(path)) return null;
        try
        {
            var blob = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            // A file shorter than nonce plus tag (28 bytes) cannot hold a blob; a file of exactly
            // 28 bytes passes this check and decrypts to an empty plaintext.
            if (blob.Length < NonceSize + TagSize) return null;

            var key = await GetOrCreateKeyAsync(ct).ConfigureAwait(false);
            var nonce = blob.AsSpan(0, NonceSize).ToArray();
            var tag = blob.AsSpan(NonceSize, TagSize).ToArray();
            var cipher = blob.AsSpan(NonceSize + TagSize).ToArray();

            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(key, TagSize);
            // Decrypt throws when the tag does not match, as with an altered file or a different
            // key; the catch below turns that into null.
            aes.Decrypt(nonce, cipher, tag, plain);
            return TokenStoreSerialization.Deserialize(plain);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Failed to load token store for account {AccountId}; treating as signed-out.", accountId);
            return null;
        }
    }

    public async ValueTask SaveAsync(string accountId, TokenSet tokens, CancellationToken ct = default)
    {
        var plain = TokenStoreSerialization.Serialize(tokens);
        var key = await GetOrCreateKeyAsync(ct).ConfigureAwait(false);
        // Drawing a fresh random nonce on every save means no nonce is reused under the shared key
        // across accounts or rewrites.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[plain.Length];

        using (var aes = new AesGcm(key, TagSize))
        {
            aes.Encrypt(nonce, plain, cipher, tag);
        }

        var blob = new byte[NonceSize + TagSize + cipher.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
        Buffer.BlockCopy(tag, 0, blob, NonceSize, TagSize);
        Buffer.BlockCopy(cipher, 0, blob, NonceSize + TagSize, cipher.Length);

        var path = AppPaths.TokensPathFor(accountId);
        // The blob goes to a sibling temp file, which is restricted and then moved over the
        // target, so the real path is replaced by a finished file instead of being written in
        // place.
        var tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, blob, ct).ConfigureAwait(false);
        TrySetUserOnly(tmp);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Deletion errors are logged and swallowed, so clearing never fails the caller; the work runs
    /// synchronously.
    /// </summary>
    public ValueTask ClearAsync(string accountId, CancellationToken ct = default)
    {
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

    /// One-time, offline: move the pre-multi-account monolithic tokens.bin into the new id's
    /// file so no re-login is needed. No-op if the legacy file is absent or the target exists.
    public ValueTask<bool> AdoptLegacyAsync(string newAccountId, CancellationToken ct = default)
    {
        try
        {
            var legacy = AppPaths.TokensPath;
            var target = AppPaths.TokensPathFor(newAccountId);
            if (File.Exists(legacy) && !File.Exists(target))
            {
                File.Move(legacy, target);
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

    /// <summary>
    /// The key file is reused only when it holds exactly 32 bytes; otherwise a new key overwrites
    /// it, and files encrypted under the earlier key then fail to decrypt and load as null.
    /// </summary>
    private static async Task<byte[]> GetOrCreateKeyAsync(CancellationToken ct)
    {
        var path = AppPaths.KeyPath;
        if (File.Exists(path))
        {
            var existing = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            if (existing.Length == KeySize) return existing;
        }
        var key = RandomNumberGenerator.GetBytes(KeySize);
        await File.WriteAllBytesAsync(path, key, ct).ConfigureAwait(false);
        TrySetUserOnly(path);
        return key;
    }

    private static void TrySetUserOnly(string path)
    {
        // Windows has no Unix mode bits, so the call is skipped there; elsewhere the file becomes
        // readable and writable by its owner only (0600).
        if (OperatingSystem.IsWindows()) return;
        try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        catch { /* best effort — e.g. on filesystems that don't support mode bits */ }
    }
}
