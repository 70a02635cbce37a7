namespace GaldaRia.Core;

/// <summary>
/// Bound from configuration. Swap <see cref="ApiBaseUrl"/> to point at dev/staging/prod.
/// </summary>
public sealed class LauncherOptions
{
    public const string SectionName = "Launcher";

    /// <summary>Version prefix of the newer launcher API. Any other prefix targets the older
    /// <c>/api/v1</c> endpoints.</summary>
    public const string WlpApiPrefix = "/api/launcher/v1";

    /// <summary>
    /// Parsed as an absolute Uri when each named client is built, so a value without a scheme
    /// throws there.
    /// </summary>
    public string ApiBaseUrl { get; set; } = "https://game-portal.example";
    /// <summary>
    /// Leaving this at "/api/v1" selects the older endpoints; only the exact WlpApiPrefix string
    /// switches to the newer contract.
    /// </summary>
    public string ApiVersionPrefix { get; set; } = "/api/v1";

    /// <summary>True when targeting the newer launcher API.</summary>
    public bool UsesWlp => ApiVersionPrefix == WlpApiPrefix;

    /// <summary>Refresh the launcher token when it has less life than this left.</summary>
    public TimeSpan RefreshLeeway { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Where the launcher looks for updates.</summary>
    public string UpdateFeedUrl { get; set; } = "https://updates.game-portal.example/releases";

    public bool AutoCheckUpdates { get; set; } = true;

    /// <summary>Directory holding bundled Java runtimes; null when none is bundled.</summary>
    public string? JavaBundleDirectory { get; set; }
}
