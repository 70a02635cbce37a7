using Microsoft.Extensions.Options;
using GaldaRia.Core;
using Velopack;

namespace GaldaRia.App.Services.Update;

/// <summary>A release newer than the running launcher, as the update feed describes it.</summary>
public sealed record AvailableUpdate(string Version, string? ReleaseNotes, UpdateInfo Info);

/// <summary>
/// Checks, downloads and applies launcher updates with Velopack from
/// <see cref="LauncherOptions.UpdateFeedUrl"/>.
/// </summary>
public sealed class VelopackUpdateService(IOptions<LauncherOptions> options) : IUpdateService
{
    private readonly UpdateManager _manager = new(options.Value.UpdateFeedUrl);

    /// <summary>Only an installed launcher can update itself; a build output or portable copy cannot.</summary>
    public bool IsSupported => _manager.IsInstalled;

    public async Task<AvailableUpdate?> CheckAsync(bool force = false, CancellationToken ct = default)
    {
        var info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        return info is null
            ? null
            : new AvailableUpdate(info.TargetFullRelease.Version.ToString(), info.TargetFullRelease.NotesMarkdown, info);
    }

    public Task DownloadAsync(AvailableUpdate update, IProgress<int> progress, CancellationToken ct = default) =>
        _manager.DownloadUpdatesAsync(update.Info, progress.Report, ct);

    public void ApplyAndRestart(AvailableUpdate update) =>
        _manager.ApplyUpdatesAndRestart(update.Info.TargetFullRelease);
}
