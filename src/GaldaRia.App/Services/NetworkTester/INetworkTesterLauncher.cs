/*
 * Contract for starting a network tester asynchronously, with optional cancellation.
 */
namespace GaldaRia.App.Services.NetworkTester;

public interface INetworkTesterLauncher
{
    Task LaunchAsync(CancellationToken ct = default);
}
