namespace GaldaRia.App.Services.Necroid;

/// <summary>The Necroid mods on offer when the catalog was read.</summary>
public sealed record NecroidCatalogSnapshot(IReadOnlyList<NecroidCatalogMod> Mods);

public sealed record NecroidCatalogMod(
    string BaseName,
    string Category,
    string Description,
    bool ClientOnly,
    IReadOnlyList<string> Dependencies,
    IReadOnlyList<string> IncompatibleWith,
    string Version);
