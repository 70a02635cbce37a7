/*
 * Stores the account index as indented JSON in the launcher data directory, using one semaphore so
 * loads and saves through the same instance run one at a time. Loading turns a missing, null or
 * unreadable file into an empty index. Saving writes a temporary file next to the real one, then
 * moves it into place.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GaldaRia.Core;
using GaldaRia.Core.Auth;

#pragma warning disable CA1869

namespace GaldaRia.Platform;

/// <summary>Atomic file-backed account-index store at <c>%LOCALAPPDATA%/GaldaRia/accounts.json</c>.</summary>
public sealed class AccountIndexStore(ILogger<AccountIndexStore> log) : IAccountIndexStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the file
    /// round-trips through this one options instance.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly ILogger<AccountIndexStore> _log = log;
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <inheritdoc />
    public async ValueTask<AccountIndexFile> LoadAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var path = AppPaths.AccountsIndexPath;
            if (!File.Exists(path))
                return new AccountIndexFile();
            try
            {
                var json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
                // A file that holds only a JSON null deserializes to null, which also yields an
                // empty index.
                return JsonSerializer.Deserialize<AccountIndexFile>(json, Options) ?? new AccountIndexFile();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Corrupt JSON and I/O errors are logged and swallowed, while the filter lets
                // cancellation reach the caller.
                _log.LogWarning(ex, "Failed to load accounts index; returning empty.");
                return new AccountIndexFile();
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask SaveAsync(AccountIndexFile index, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var path = AppPaths.AccountsIndexPath;
            var tmp = path + ".tmp";
            var json = JsonSerializer.Serialize(index, Options);
            // Because the write goes to the .tmp file before the move, a reader never sees a
            // half-written accounts.json. If the write throws, the existing file stays unchanged
            // and the exception reaches the caller.
            await File.WriteAllTextAsync(tmp, json, ct).ConfigureAwait(false);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            _lock.Release();
        }
    }
}
