/*
 * Contract for launching a GUI asynchronously and signalling when Java is missing.
 */
namespace GaldaRia.App.Services.Necroid;

public interface INecroidGuiLauncher
{
    Task LaunchAsync(CancellationToken ct = default);
    event EventHandler? JavaToolMissing;
}
