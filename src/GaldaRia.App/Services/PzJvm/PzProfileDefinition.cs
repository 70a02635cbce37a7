/*
 * Immutable JVM settings a catalog profile resolves to, where null pause or thread values leave
 * those flags out.
 */
namespace GaldaRia.App.Services.PzJvm;

public sealed record PzProfileDefinition(
    PzProfile Profile, string DisplayName, int InitialHeapGb, int MaxHeapGb, PzGc Gc,
    bool AlwaysPreTouch, bool DisableExplicitGc, bool ParallelRefProcEnabled, bool CreateCoredumpOnCrash,
    int? MaxGCPauseMillis, int? ConcGCThreads);
