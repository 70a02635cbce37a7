namespace GaldaRia.App.Services.PzJvm;

public static class PzProfileRecommender
{
    private static int RequiredThreadsFor(PzProfile p) => p switch
    {
        PzProfile.Safe     => 0,
        PzProfile.Baseline => 6,
        PzProfile.Smooth   => 8,
        PzProfile.Ultra    => 12,
        _ => 0,
    };

    private static bool RequiresPreTouch(PzProfile p, int ramGb, bool isSsd) =>
        PzProfileCatalog.Materialize(p, ramGb, isSsd).AlwaysPreTouch;

    private static PzProfile DowngradeOnce(PzProfile p) => p switch
    {
        PzProfile.Ultra    => PzProfile.Smooth,
        PzProfile.Smooth   => PzProfile.Baseline,
        PzProfile.Baseline => PzProfile.Safe,
        _ => PzProfile.Safe,
    };

    /// <summary>
    /// Picks by RAM first, then each of the two checks can step down one level, so at most two
    /// levels in total.
    /// </summary>
    public static PzProfile Recommend(int ramGb, int cpuThreads, bool isSsd)
    {
        PzProfile p = ramGb switch
        {
            < 16 => PzProfile.Safe,
            < 32 => PzProfile.Baseline,
            < 64 => PzProfile.Smooth,
            _    => PzProfile.Ultra,
        };

        // A thread count of zero or less means unknown and skips this check; e.g. 48 GB RAM with 6
        // threads steps Smooth down to Baseline.
        if (cpuThreads > 0 && cpuThreads < RequiredThreadsFor(p))
            p = DowngradeOnce(p);

        // Only runs on non-SSD machines, and downgrades only if the chosen profile pre-touches
        // even when materialized as on a non-SSD drive; with the current catalog that is just Ultra.
        if (!isSsd && RequiresPreTouch(p, ramGb, isSsd: false))
            p = DowngradeOnce(p);

        return p;
    }
}
