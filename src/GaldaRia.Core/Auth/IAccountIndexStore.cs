/*
 * Contract for asynchronously loading and saving the whole account index.
 */
namespace GaldaRia.Core.Auth;

public interface IAccountIndexStore
{
    ValueTask<AccountIndexFile> LoadAsync(CancellationToken ct = default);
    ValueTask SaveAsync(AccountIndexFile index, CancellationToken ct = default);
}
