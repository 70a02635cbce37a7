namespace GaldaRia.App.Services.PzJvm;

/// <summary>What the JVM probe found on this machine, and the profile it suggests.</summary>
public sealed record PzJvmSnapshot(PzProfile RecommendedProfile, int SystemRamGb, bool IsSsd, int CpuThreads);

/// <summary>The user's changes to a JVM profile; an unset field keeps the profile's value.</summary>
public sealed class PzVmArgsOverride
{
    public int? InitialHeapGb { get; set; }
    public int? MaxHeapGb { get; set; }
    public PzGc? Gc { get; set; }
    public bool? AlwaysPreTouch { get; set; }
    public bool? DisableExplicitGc { get; set; }
    public bool? ParallelRefProcEnabled { get; set; }
    public bool? CreateCoredumpOnCrash { get; set; }
    public int? MaxGCPauseMillis { get; set; }
    public int? ConcGCThreads { get; set; }
    public IEnumerable<string>? ExtraArgs { get; set; }
}

public static class PzJvmConstants
{
    /// <summary>Arguments every managed profile starts with.</summary>
    public static IEnumerable<string> AlwaysOnArgs { get; } = ["-Djava.awt.headless=true", "-XX:-OmitStackTraceInFastThrow"];
}
