using Avalonia.Media.Imaging;

namespace GaldaRia.App.Services;

public interface IImageCache
{
    /// <summary>
    /// Gives back a string that callers then pass to GetAsync as its url.
    /// </summary>
    string ResolveUrl(string pathOrUrl);

    /// <summary>Returns a cached bitmap, or null on failure.</summary>
    Task<Bitmap?> GetAsync(string url, CancellationToken ct = default);
}
