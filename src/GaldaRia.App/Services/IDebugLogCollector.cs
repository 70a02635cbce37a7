/*
 * Enumerates debug-log candidates, then zips a chosen subset asynchronously, yielding a string.
 */
namespace GaldaRia.App.Services;

public interface IDebugLogCollector
{
    IReadOnlyList<DebugLogCandidate> EnumerateCandidates();

    Task<string> CreateZipAsync(IEnumerable<DebugLogCandidate> selected, CancellationToken ct = default);
}
