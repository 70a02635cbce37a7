using System.Collections.Concurrent;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GaldaRia.Core;

namespace GaldaRia.App.Services;

/// <summary>
/// Downloads pictures and avatars once per URL and keeps the bitmaps for the session. Relative
/// portal paths are resolved against <see cref="LauncherOptions.ApiBaseUrl"/>.
/// </summary>
public sealed class HttpImageCache(
    IHttpClientFactory http,
    IOptions<LauncherOptions> options,
    ILogger<HttpImageCache> log) : IImageCache
{
    private readonly ConcurrentDictionary<string, Task<Bitmap?>> _cache = new();

    /// <summary>Null for a row with no picture, so its caller starts no download.</summary>
    public string ResolveUrl(string pathOrUrl) =>
        string.IsNullOrWhiteSpace(pathOrUrl) ? null!
        : Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https"
            ? absolute.ToString()
            : new Uri(new Uri(options.Value.ApiBaseUrl), pathOrUrl).ToString();

    public async Task<Bitmap?> GetAsync(string url, CancellationToken ct = default)
    {
        var resolved = ResolveUrl(url);
        var bitmap = await _cache.GetOrAdd(resolved, DownloadAsync).ConfigureAwait(false);
        // A failed download is forgotten so the next request tries again.
        if (bitmap is null) _cache.TryRemove(resolved, out _);
        return bitmap;
    }

    private async Task<Bitmap?> DownloadAsync(string url)
    {
        try
        {
            var bytes = await http.CreateClient(nameof(HttpImageCache)).GetByteArrayAsync(url).ConfigureAwait(false);
            return new Bitmap(new MemoryStream(bytes));
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Image download failed for {Url}.", url);
            return null;
        }
    }
}
