namespace GaldaRia.App.Services.Update;

public interface IUpdateService
{
    bool IsSupported { get; }

    /// <summary>
    /// The result is nullable; check for null before passing it to DownloadAsync or
    /// ApplyAndRestart.
    /// </summary>
    Task<AvailableUpdate?> CheckAsync(bool force = false, CancellationToken ct = default);

    /// <summary>Download the update; 0–100 progress.</summary>
    Task DownloadAsync(AvailableUpdate update, IProgress<int> progress, CancellationToken ct = default);

    /// <summary>Apply the update and restart.</summary>
    void ApplyAndRestart(AvailableUpdate update);
}
