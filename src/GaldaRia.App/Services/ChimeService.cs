using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GaldaRia.App.Services;

/// <summary>Plays the "ready to join" sound beside the program through the system's player.</summary>
public sealed class ChimeService(ILogger<ChimeService> log) : IChimeService
{
    private static readonly string SoundPath = Path.Combine(AppContext.BaseDirectory, "Assets", "chime.wav");

    public void PlayChime()
    {
        try
        {
            var start = OperatingSystem.IsWindows()
                ? new ProcessStartInfo("powershell", ["-NoProfile", "-Command", $"(New-Object Media.SoundPlayer '{SoundPath}').PlaySync()"])
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "afplay" : "aplay", OperatingSystem.IsMacOS() ? [SoundPath] : ["-q", SoundPath]);
            start.CreateNoWindow = true;
            using var _ = Process.Start(start);
        }
        catch (Exception ex)
        {
            // A machine with no player stays silent; the queue card still shows the ready state.
            log.LogDebug(ex, "Chime could not play.");
        }
    }
}
