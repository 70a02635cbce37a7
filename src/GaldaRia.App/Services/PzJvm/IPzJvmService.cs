/*
 * Contract for probing JVM settings, applying an argument list, comparing argument lists, and
 * reading system RAM and CPU thread counts.
 */
namespace GaldaRia.App.Services.PzJvm;

public interface IPzJvmService
{
    Task<PzJvmSnapshot> ProbeAsync(CancellationToken ct = default);
    Task<PzJvmApplyResult> ApplyAsync(PzJvmSnapshot snapshot, IReadOnlyList<string> args, CancellationToken ct = default);

    bool ArgsEqual(IReadOnlyList<string> current, IReadOnlyList<string> desired);

    int GetSystemRamGb();
    int GetCpuThreads();
}
