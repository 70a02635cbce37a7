using System.Collections.Generic;

namespace GaldaRia.App.Services.PzRam;

/// <summary>
/// A settings file that carries the game's heap line, with its current
/// <c>-Xmx</c> value.
/// </summary>
public sealed record PzRamJsonFile(string Path, string CurrentXmx);

/// <summary>
/// Snapshot of the game's heap state, sampled at gate-fire time.
/// Values captured here are immutable; the modal uses them for display.
/// </summary>
public sealed record PzRamSnapshot(
    string PzInstallDir,
    IReadOnlyList<PzRamJsonFile> Files,
    string? CurrentXmxNormalized,
    int SystemRamGb,
    string RecommendedXmx);
