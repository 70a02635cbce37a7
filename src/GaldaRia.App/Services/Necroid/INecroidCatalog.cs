/*
 * Contract for fetching a catalog snapshot, with a flag to force a refresh.
 */
namespace GaldaRia.App.Services.Necroid;

public interface INecroidCatalog
{
    Task<NecroidCatalogSnapshot> GetAsync(bool forceRefresh = false, CancellationToken ct = default);
}
