/*
 * Turns a profile choice plus optional per-field overrides into final JVM settings and renders
 * them as launcher arguments. Resolve takes one of two paths: Custom builds every field from the
 * override with fixed fallbacks, while other profiles start from the RAM- and SSD-scaled catalog
 * definition and replace only the fields the override sets. Render then emits the constant
 * arguments, the heap and collector flags, the tuning flags and finally the extra arguments.
 */
using System.Globalization;

namespace GaldaRia.App.Services.PzJvm;

public sealed record PzVmArgs(
    int InitialHeapGb, int MaxHeapGb, PzGc Gc,
    bool AlwaysPreTouch, bool DisableExplicitGc, bool ParallelRefProcEnabled, bool CreateCoredumpOnCrash,
    int? MaxGCPauseMillis, int? ConcGCThreads, IReadOnlyList<string> ExtraArgs)
{
    public static PzVmArgs Resolve(PzProfile profile, PzVmArgsOverride? @override, int systemRamGb, bool isSsd)
    {
        // Custom skips the catalog entirely, and here DisableExplicitGc falls back to true.
        if (profile == PzProfile.Custom)
        {
            var o = @override ?? new PzVmArgsOverride();
            return new PzVmArgs(
                o.InitialHeapGb ?? 8, o.MaxHeapGb ?? 8, o.Gc ?? PzGc.Default,
                o.AlwaysPreTouch ?? false, o.DisableExplicitGc ?? true,
                o.ParallelRefProcEnabled ?? false, o.CreateCoredumpOnCrash ?? false,
                o.MaxGCPauseMillis, o.ConcGCThreads,
                o.ExtraArgs?.ToArray() ?? Array.Empty<string>());
        }
        // Example: Baseline on 16 GB with an SSD and an override of MaxHeapGb 10 gives 8 GB
        // initial, 10 GB max, G1, pre-touch, a pause of 150 and two concurrent threads. A null
        // override field can never clear a definition value.
        var def = PzProfileCatalog.Materialize(profile, systemRamGb, isSsd);
        return new PzVmArgs(
            @override?.InitialHeapGb ?? def.InitialHeapGb,
            @override?.MaxHeapGb     ?? def.MaxHeapGb,
            @override?.Gc            ?? def.Gc,
            @override?.AlwaysPreTouch ?? def.AlwaysPreTouch,
            @override?.DisableExplicitGc ?? def.DisableExplicitGc,
            @override?.ParallelRefProcEnabled ?? def.ParallelRefProcEnabled,
            @override?.CreateCoredumpOnCrash  ?? def.CreateCoredumpOnCrash,
            @override?.MaxGCPauseMillis ?? def.MaxGCPauseMillis,
            @override?.ConcGCThreads    ?? def.ConcGCThreads,
            @override?.ExtraArgs?.ToArray() ?? Array.Empty<string>());
    }

    public string[] Render()
    {
        var inv = CultureInfo.InvariantCulture;
        var list = new List<string>();
        list.AddRange(PzJvmConstants.AlwaysOnArgs);
        list.Add($"-Xms{InitialHeapGb}g");
        list.Add($"-Xmx{MaxHeapGb}g");
        // Default adds no collector flag.
        switch (Gc)
        {
            case PzGc.G1GC: list.Add("-XX:+UseG1GC"); break;
            case PzGc.ZGC:  list.Add("-XX:+UseZGC");  break;
        }
        if (ParallelRefProcEnabled) list.Add("-XX:+ParallelRefProcEnabled");
        if (DisableExplicitGc)      list.Add("-XX:+DisableExplicitGC");
        // The coredump flag is always written, either enabled or disabled.
        list.Add(CreateCoredumpOnCrash ? "-XX:+CreateCoredumpOnCrash" : "-XX:-CreateCoredumpOnCrash");
        if (AlwaysPreTouch)         list.Add("-XX:+AlwaysPreTouch");
        if (MaxGCPauseMillis is { } m) list.Add($"-XX:MaxGCPauseMillis={m.ToString(inv)}");
        if (ConcGCThreads    is { } c) list.Add($"-XX:ConcGCThreads={c.ToString(inv)}");
        list.AddRange(ExtraArgs);
        return list.ToArray();
    }
}
