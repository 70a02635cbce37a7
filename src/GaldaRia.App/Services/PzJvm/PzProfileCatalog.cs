/*
 * Maps each profile to a concrete set of JVM settings, scaling heap sizes by installed RAM and
 * pre-touch by the SSD flag. For example, Safe on 8 GB gives a 2 GB initial and 4 GB max heap, and
 * on 12 GB or more a 6 GB max.
 */
namespace GaldaRia.App.Services.PzJvm;

public static class PzProfileCatalog
{
    /// <summary>
    /// Custom and Ultra ignore both ramGb and isSsd, and any value outside the enum throws.
    /// </summary>
    public static PzProfileDefinition Materialize(PzProfile profile, int ramGb, bool isSsd)
    {
        return profile switch
        {
            PzProfile.Safe     => new PzProfileDefinition(PzProfile.Safe,     "Safe",     2, ramGb < 12 ? 4 : 6, PzGc.G1GC, false, true,  true,  false, MaxGCPauseMillis: 200,  ConcGCThreads: null),
            PzProfile.Baseline => new PzProfileDefinition(PzProfile.Baseline, "Baseline", 8, ramGb < 32 ? 8 : 12, PzGc.G1GC, isSsd,  true,  true,  false, MaxGCPauseMillis: 150,  ConcGCThreads: 2),
            PzProfile.Smooth   => new PzProfileDefinition(PzProfile.Smooth,   "Smooth",   ramGb < 64 ? 12 : 16, ramGb < 64 ? 12 : 16, PzGc.ZGC, isSsd,  true,  false, false, MaxGCPauseMillis: null, ConcGCThreads: null),
            PzProfile.Ultra    => new PzProfileDefinition(PzProfile.Ultra,    "Ultra",    16, 16, PzGc.ZGC, true,  true,  false, false, MaxGCPauseMillis: null, ConcGCThreads: null),
            PzProfile.Custom   => new PzProfileDefinition(PzProfile.Custom,   "Custom",   8,  8,  PzGc.Default, false, false, false, false, MaxGCPauseMillis: null, ConcGCThreads: null),
            _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, null),
        };
    }

    /// <summary>
    /// Includes Custom, which PzProfileRecommender.Recommend never returns.
    /// </summary>
    public static IReadOnlyList<PzProfile> SelectableProfiles { get; } = new[]
    {
        PzProfile.Safe, PzProfile.Baseline, PzProfile.Smooth, PzProfile.Ultra, PzProfile.Custom,
    };
}
