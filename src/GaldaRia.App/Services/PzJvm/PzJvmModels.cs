/*
 * Enums for the garbage collector choice, the settings profile, and the outcome of applying
 * settings.
 */
namespace GaldaRia.App.Services.PzJvm;

public enum PzGc
{
    Default,
    G1GC,
    ZGC
}

public enum PzProfile
{
    Safe,
    Baseline,
    Smooth,
    Ultra,
    Custom,
}

public enum PzJvmApplyResult
{
    Success,
    ElevationDeclined,
    Failed
}
